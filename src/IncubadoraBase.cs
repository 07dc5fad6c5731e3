namespace BioUpdate
{
    using System.ComponentModel;

    /// <summary>
    /// What the form calls on every incubator class through its workers.
    /// </summary>
    internal interface IncubadoraBase
    {
        int UpdateFirm(string targetPort, BackgroundWorker worker, DoWorkEventArgs e);

        string GetNewFirmVer();
    }
}
