using System;
using System.ComponentModel;
using System.IO;
using BioUpdate;
using Xunit;

public class FirmwareFileTests
{
    /// <summary>The checkout, found upwards from the test binaries, for the stand-ins' scripts.</summary>
    public static readonly string Repo = FindRepo(Path.GetDirectoryName(typeof(FirmwareFileTests).Assembly.Location));

    static string FindRepo(string d) =>
        File.Exists(Path.Combine(d, "BioUpdate.csproj")) ? d : FindRepo(Path.GetDirectoryName(d.TrimEnd('/')));

    /// <summary>
    /// Serves plain as an encrypted firmware listed by listName, from a file:// folder.
    /// </summary>
    public static string Serve(string passPhrase, byte[] plain, string listName, string encryptedName)
    {
        string folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        FirmwareTool.Encrypt(passPhrase, plain, Path.Combine(folder, encryptedName));
        File.WriteAllText(Path.Combine(folder, listName), encryptedName + "\r\n");
        Program.ftpPath = new Uri(folder).AbsoluteUri + "/";
        return folder;
    }

    [Fact]
    public void DownloadFirmDecryptsTheServedFileAndRefusesACorruptOrEscapingOne()
    {
        byte[] plain = new byte[1000];
        new Random(7).NextBytes(plain);
        string folder = Serve("FIRMWARE_KEY_PLACEHOLDER", plain, "firmware.dat", "FR-R1.2.3.4.crypt");

        IncubadoraFR fr = new IncubadoraFR();
        Assert.True(fr.DownloadFirm("firmware.dat"));
        Assert.Equal(plain, File.ReadAllBytes(Path.GetTempPath() + "decry.dat"));
        Assert.Equal("FR-R1.2.3.4.crypt", fr.GetNewFirmVer());

        string encrypted = Path.Combine(folder, "FR-R1.2.3.4.crypt");
        byte[] bytes = File.ReadAllBytes(encrypted);
        bytes[bytes.Length - 20] ^= 0x55;
        File.WriteAllBytes(encrypted, bytes);
        Assert.False(fr.DownloadFirm("firmware.dat"));

        File.WriteAllText(Path.Combine(folder, "firmware.dat"), "../FR-R1.2.3.4.crypt\r\n");
        Assert.False(fr.DownloadFirm("firmware.dat"));
    }

    [Fact]
    public void TexasUnitWithoutAnswerOrFirmwareGivesItsErrorCodes()
    {
        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        IncubadoraTexas texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, "/tmp/no-such-tty");
        Assert.Equal(11, texas.ClockSync());
        Assert.Equal(1, texas.ConfigMode("0007", "041"));

        Program.ftpPath = new Uri(Path.GetTempPath()).AbsoluteUri + "no-such-folder/";
        Assert.Equal(2, texas.UpdateFirm(worker, null));

        string image = Path.GetTempFileName();
        BioUpdateF.developMode = true;
        texas.setFirmFile(image);
        try
        {
            Assert.Equal(97, texas.UpdateFirm(worker, null));
        }
        finally
        {
            BioUpdateF.developMode = false;
        }
    }
}
