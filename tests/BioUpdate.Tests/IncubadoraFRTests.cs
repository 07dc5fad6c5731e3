using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BioUpdate;
using Xunit;

/// <summary>
/// The IC1020FR through IncubadoraFR as the form calls it, against the serial unit stand-in
/// (stubs/units/fr_unit.py behind socat), which keeps its flash and state in this test's folder.
/// </summary>
public class IncubadoraFRTests : IDisposable
{
    static readonly string Repo = FirmwareFileTests.Repo;
    readonly string dir = "/tmp/fr-tests/" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
    Process unit;
    string server;

    public void Dispose()
    {
        if (!unit.HasExited)
            unit.Kill();
        Directory.Delete(dir, true);
        if (server != null)
            Directory.Delete(server, true);
    }

    /// <summary>Starts a unit on a pseudo-terminal in this test's folder (options start with a space); returns the port.</summary>
    string Unit(string options = "")
    {
        Directory.CreateDirectory(dir);
        unit = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={dir}/tty EXEC:\"python3 " +
            $"{Repo}/stubs/units/fr_unit.py --flash {dir}/flash.bin --state {dir}/state.json{options}\"") { UseShellExecute = false });
        for (int i = 0; i < 50 && !File.Exists(dir + "/tty"); i++)
            Thread.Sleep(100);
        return dir + "/tty";
    }

    string Held(string key) => Regex.Match(File.ReadAllText(dir + "/state.json"), "\"" + key + "\": \"([^\"]*)").Groups[1].Value;

    static int Data(int address) => (address * 7 + 3) & 0xFF;

    /// <summary>Intel HEX of 1000 bytes from 0xC41 (partial blocks at both ends); bad spoils a checksum.</summary>
    static string Hex(bool bad = false)
    {
        var hex = new StringBuilder(":020000040000FA\n");
        for (int a = 0xC41; a < 0xC41 + 1000; a += 16)
        {
            int count = Math.Min(16, 0xC41 + 1000 - a), sum = count + (a >> 8) + a;
            hex.AppendFormat(":{0:X2}{1:X4}00", count, a);
            for (int i = 0; i < count; i++)
            {
                sum += Data(a + i);
                hex.Append(Data(a + i).ToString("X2"));
            }
            hex.AppendFormat("{0:X2}\n", (bad && a > 0xE00 ? 1 - sum : -sum) & 0xFF);
        }
        return hex + ":00000001FF\n";
    }

    [Fact]
    public void UpdateFlashesTheServedImage()
    {
        server = FirmwareFileTests.Serve("FIRMWARE_KEY_PLACEHOLDER", Encoding.ASCII.GetBytes(Hex()), "firmware.dat", "IC1020FR-R1.2.3.4.crypt");
        var fr = new IncubadoraFR();
        Assert.Equal(0, fr.UpdateFirm(Unit(), worker, null));
        Assert.Equal("IC1020FR-R1.2.3.4.crypt", fr.GetNewFirmVer());
        // The unit unscrambles the even addresses it is written; the rest of its flash stays erased.
        byte[] expected = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();
        for (int a = 0xC41; a < 0xC41 + 1000; a++)
            expected[a] = (byte)(a % 2 == 0 ? Data(a) ^ ((a >> 8) + a) : Data(a));
        for (int i = 0; i < 50 && !(File.Exists(dir + "/flash.bin") && new FileInfo(dir + "/flash.bin").Length == 0x20000); i++)
            Thread.Sleep(100);
        Assert.Equal(expected, File.ReadAllBytes(dir + "/flash.bin"));
    }

    [Fact]
    public void BootLoaderReadsTheCrcsOfMoreThan512Blocks()
    {
        var port = new FTDI_USBConverter();
        port.OpenUSBConverter(Unit(), 115200);
        byte[] command = Encoding.ASCII.GetBytes("FIRMWARE DOWNLOAD\r");
        port.WriteUSBConverter(ref command, (uint)command.Length);
        Thread.Sleep(300);
        port.Purge();
        var boot = new MicrochipBootloader(port);
        int[] crc = new int[600];
        Assert.Equal(0, boot.ReadCRCFlashMemory(0, 600, ref crc));
        // The unit's flash is erased: each CRC is of the first n blocks of 0xFF.
        Assert.Equal((int)boot.CRC16(Enumerable.Repeat((byte)0xFF, 600 * 128).ToArray(), 600 * 128), crc[599]);
        port.CloseUSBConverter();
    }

    [Fact]
    public void CustomFirmwareWithABadLineChecksumGives37()
    {
        string port = Unit();
        File.WriteAllText(dir + "/custom.hex", Hex(bad: true));
        var fr = new IncubadoraFR();
        fr.setFirmFile(dir + "/custom.hex");
        BioUpdateF.developMode = true;
        try
        {
            Assert.Equal(37, fr.UpdateFirm(port, worker, null));
        }
        finally
        {
            BioUpdateF.developMode = false;
        }
    }

    [Fact]
    public void UpdateOfAUnitBusyWithAnIbRunGives79()
    {
        server = FirmwareFileTests.Serve("FIRMWARE_KEY_PLACEHOLDER", Encoding.ASCII.GetBytes(Hex()), "firmware.dat", "IC1020FR-R1.2.3.4.crypt");
        Assert.Equal(79, new IncubadoraFR().UpdateFirm(Unit(" --busy IB"), worker, null));
    }

    [Fact]
    public void ClockSyncSetsTheUnitClockToNow()
    {
        Assert.Equal(0, new IncubadoraFR().ClockSync(Unit()));
        Assert.InRange((DateTime.Now - DateTime.Parse(Held("clock"))).TotalMinutes, 0, 2);
    }

    [Fact]
    public void ConfigThenClockSyncAsTheFormDoesSetsLotAndSerial()
    {
        string port = Unit();
        var fr = new IncubadoraFR();
        Assert.Equal(0, fr.ConfigMode(port, "0007", "041"));
        Assert.Equal(0, fr.ClockSync(port));
        Assert.Equal("0007", Held("lot"));
        Assert.Equal("041", Held("serial"));
    }
}
