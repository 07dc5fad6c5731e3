namespace BioUpdate.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The images in Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("BioUpdate.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap logo1
        {
            get { return (Bitmap)resourceManager.GetObject("logo1"); }
        }
    }
}
