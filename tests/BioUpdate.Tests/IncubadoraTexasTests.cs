using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BioUpdate;
using Xunit;

/// <summary>
/// The Texas models through IncubadoraTexas, against the serial unit stand-in
/// (stubs/units/texas_unit.py) and the lmdfu stand-in, whose DFU devices live in this test's folder.
/// </summary>
public class IncubadoraTexasTests : IDisposable
{
    static readonly string Repo = FirmwareFileTests.Repo;
    readonly string dir = "/tmp/texas-tests/" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly List<Process> units = new List<Process>();
    string server;
    readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

    public IncubadoraTexasTests()
    {
        Directory.CreateDirectory(dir + "/dfu");
        Environment.SetEnvironmentVariable("LMDFU_DIR", dir + "/dfu");
    }

    public void Dispose()
    {
        units.ForEach(p => { p.Kill(); p.WaitForExit(); });
        Directory.Delete(dir, true);
        if (server != null)
            Directory.Delete(server, true);
    }

    /// <summary>Starts a unit of the finder's model name, holding state; returns its port.</summary>
    string Unit(string model, string state = "{}", string options = "")
    {
        File.WriteAllText(dir + "/state.json", state);
        units.Add(Process.Start(new ProcessStartInfo("python3",
            $"{Repo}/stubs/units/texas_unit.py {model} {dir}/tty {dir}/state.json {options}") { UseShellExecute = false }));
        for (int i = 0; i < 50 && !File.Exists(dir + "/tty"); i++)
            Thread.Sleep(100);
        return dir + "/tty";
    }

    string Held(string key) =>
        Regex.Match(File.ReadAllText(dir + "/state.json"), "\"" + key + "\": \"?([^\",}]*)").Groups[1].Value;

    byte[] ServeImage(string listName)
    {
        byte[] image = new byte[5000];
        new Random(5).NextBytes(image);
        server = FirmwareFileTests.Serve("FIRMWARE_KEY_PLACEHOLDER", image, listName, "Texas-R2.1.0.crypt");
        return image;
    }

    [Fact]
    public void UpdateOverSerialSwitchesTheUnitToDfuAndFlashesTheImage()
    {
        byte[] image = ServeImage("firmwareminibio.dat");
        var texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, Unit("ICminiBIO"));
        Assert.Equal(0, texas.UpdateFirm(worker, null));
        Assert.Equal("Texas-R2.1.0.crypt", texas.GetNewFirmVer());
        // The reset took the unit out of DFU mode: its flash file is hidden and its terminal is back.
        Assert.Equal(image, File.ReadAllBytes(dir + "/dfu/.tty").Skip(0x1800).Take(image.Length));
        Assert.Equal(0, texas.ClockSync());
    }

    [Fact]
    public void UpdateOfAUnitListedInDfuModeErasesTheApplicationAndWritesTheImage()
    {
        byte[] image = ServeImage("firmwarenanobio.dat");
        File.WriteAllBytes(dir + "/dfu/unit0", new byte[0x40000]);
        Assert.Equal(0, new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, "DFU0").UpdateFirm(worker, null));
        byte[] flash = File.ReadAllBytes(dir + "/dfu/.unit0");
        Assert.True(flash.Take(0x1800).All(b => b == 0), "the boot loader stays");
        Assert.Equal(image, flash.Skip(0x1800).Take(image.Length));
        Assert.True(flash.Skip(0x1800 + image.Length).All(b => b == 0xFF), "the rest is erased");
    }

    [Fact]
    public void DfuAndUnitErrorsGiveTheirGlobalErrorCodes()
    {
        ServeImage("firmwareminipro.dat");
        var dfu0 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, "DFU0");
        Assert.Equal((int)BioUpdateF.GlobalError.DFU_ERR_NOT_FOUND, dfu0.UpdateFirm(worker, null));
        // A flash that refuses writes fails the erase.
        Process.Start("ln", $"-s /dev/full {dir}/dfu/unit0").WaitForExit();
        Assert.Equal((int)BioUpdateF.GlobalError.FLASH_MEMORY_ERASE_ERROR, dfu0.UpdateFirm(worker, null));
        var busy = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, Unit("ICminiPRO", "{}", "--busy PRO"));
        Assert.Equal((int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS, busy.UpdateFirm(worker, null));
    }

    [Fact]
    public void FormRunsTheSelectedRowsModel()
    {
        ProgramTests.OnUiThread(() =>
        {
            byte[] image = ServeImage("firmwarenanobio.dat");
            File.WriteAllBytes(dir + "/dfu/unit0", new byte[0x40000]);
            var form = new BioUpdateF();
            form.AddIncubatorRow("BIx2", "USB", "DFU0");
            form.AddIncubatorRow("BIx12", "USB", Unit("IC1020FRLC"));
            form.incubatorsGridView.Rows[0].Selected = true;
            ProgramTests.Answering(() =>
            {
                ProgramTests.Call(form, "startButton_Click", null, EventArgs.Empty);
                while (Program.updating)
                    System.Windows.Forms.Application.DoEvents();
            }, "Yes", "OK");
            Assert.Equal(image, File.ReadAllBytes(dir + "/dfu/.unit0").Skip(0x1800).Take(image.Length));

            form.incubatorsGridView.ClearSelection();
            form.incubatorsGridView.Rows[1].Selected = true;
            ProgramTests.Answering(() => ProgramTests.Call(form, "clockSynButton_Click", null, EventArgs.Empty), "Yes", "OK");
            Assert.NotEqual("", Held("clock"));
        });
    }

    [Fact]
    public void CustomizedOpenTakesTheAskedDeviceWhoseImageCheckReadsTheImage()
    {
        File.WriteAllBytes(dir + "/dfu/unit0", new byte[0x40000]);
        File.WriteAllBytes(dir + "/dfu/unit1", new byte[0x40000]);
        var dfu = new TexasDFU(1);
        Assert.Equal(0, dfu.__LMDFUDeviceOpenCustomized(1, ref dfu.psDevInfo, ref dfu.lmdfuHandle, 0x1CBE, 0x00FF, Guid.NewGuid().ToString()));
        // A DFU image: TI's prefix (0x01, address 0x1800 / 1024, payload length), the payload, the DFU suffix.
        var image = new List<byte> { 1, 0, 6, 0, 100, 0, 0, 0 };
        image.AddRange(new byte[100]);
        image.AddRange(new byte[] { 0, 0, 0xFF, 0x00, 0xBE, 0x1C, 0, 1, (byte)'U', (byte)'F', (byte)'D', 16 });
        uint crc = 0xFFFFFFFF;
        foreach (byte b in image)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = crc >> 1 ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
        }
        image.AddRange(BitConverter.GetBytes(crc));
        bool tiva = false;
        Assert.Equal(0, dfu.__LMDFUIsValidImage(dfu.lmdfuHandle, image.ToArray(), (uint)image.Count, ref tiva));
        Assert.True(tiva);
        dfu.__LMDFUDeviceClose(dfu.lmdfuHandle, true);
        Assert.True(File.Exists(dir + "/dfu/.unit1"));
    }

    [Fact]
    public void ClockSyncSetsTheUnitsClock()
    {
        var texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, Unit("IC1020FRLC"));
        Func<string> now = () => (BioUpdateF.debugMode ? DateTime.UtcNow : DateTime.Now).ToString("dd'/'MM'/'yy - HH':'mm");
        string before = now();
        Assert.Equal(0, texas.ClockSync());
        Assert.Contains(Held("clock"), new[] { before, now() });
    }

    [Fact]
    public void ConfigSetsLotAndSerialThenSyncsTheClock()
    {
        var texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, Unit("ICminiBIO"));
        Assert.Equal(0, texas.ConfigMode("0012", "007"));
        Assert.Equal(0, texas.ClockSync());
        Assert.Equal("0012", Held("lot"));
        Assert.Equal("007", Held("serial"));
    }

    [Fact]
    public void CalibrationReportMakesThePdfCertificate()
    {
        string templates = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/Plantillas";
        Directory.CreateDirectory(templates);
        foreach (string t in Directory.GetFiles(Repo + "/src/Plantillas"))
            File.Copy(t, Path.Combine(templates, Path.GetFileName(t)), true);
        var texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO,
            Unit("ICNanoBIO", "{\"lot\": \"9801\", \"serial\": \"5\"}"));

        string oem = texas.GetOEM();
        string res = texas.Calib("37.5");
        Assert.Contains("DATA 9801 5 60.0 37.5", res);
        Assert.True(new CalibCertif().HacerCertificado("BIx2", res.Split(new[] { "DATA" }, StringSplitOptions.None)[1], oem, false));
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string pdf = desktop + "/SELTATOR - BIx29801/SELTATOR - BIx29801-005.pdf";
        string text = File.ReadAllText(pdf, System.Text.Encoding.GetEncoding(1252));
        Directory.Delete(Path.GetDirectoryName(pdf), true);
        Assert.Contains("Lote: 9801", text);
        Assert.Contains("Serie: 005", text);
        Assert.Contains("60 °C: 60.0", text);
        Assert.Contains("37 °C: 37.5", text);
    }

    [Fact]
    public void LedCalibrationReportsCalibracion()
    {
        var texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, Unit("ICminiPRO"));
        Assert.Contains("CALIBRACION", texas.LedCalib().ToUpper());
        Assert.Equal("1", Held("led_calibrations"));
    }
}
