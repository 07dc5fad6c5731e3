// Network units BIx12-LCD and IC1020FRT through IncubadoraFRLCD, IncubadoraFRT and
// BootpCSharp, against stubs/units/net_unit.py on 127.0.0.61 (LCD) and 127.0.0.62 (FRT) and an
// update server in a file:// folder. Run inside a network namespace with lo up, where this
// machine's host name resolves to 127.0.0.1 (the README's test command): the BOOTP reply is a
// broadcast on lo.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BioUpdate.Tests
{
    public class NetworkUnitTests : IDisposable
    {
        const string Lcd = "127.0.0.61", Frt = "127.0.0.62", LcdMac = "AABBCCDDEE61", FrtMac = "AABBCCDDEE62";
        static readonly string Repo = FirmwareFileTests.Repo;
        readonly string dir = Path.Combine(Path.GetTempPath(), "bioupd-net-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> units = new List<Process>();
        readonly byte[] lcdFirmware = Bytes(1300, 1), frtFirmware = Bytes(2100, 2);

        public NetworkUnitTests()
        {
            string screen = Path.Combine(dir, "SCRN_16");
            Directory.CreateDirectory(screen);
            File.WriteAllBytes(Path.Combine(screen, "SCRN_16.AF"), Bytes(700, 3));
            File.WriteAllBytes(Path.Combine(screen, "BACK.GCI"), Bytes(1024, 4));
            File.WriteAllBytes(Path.Combine(screen, "BAR3.GCI"), Bytes(300, 5));
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddDirectory(screen, "SCRN_16");
                zip.Save(Path.Combine(dir, "screen.zip"));
            }
            File.WriteAllBytes(Path.Combine(dir, "lcd.bin"), lcdFirmware);
            File.WriteAllBytes(Path.Combine(dir, "frt.bin"), frtFirmware);
            // The pass phrases the classes give Utilities.HashPascal; the screen package is read by
            // IncubadoraFRLCD.DownloadFirm.
            Package("FIRMWARE_PASSWORD", "screen.zip", "firmwarepantalla.dat", "SCRN16.crypt");
            Package("FIRMWARE_PASSWORD", "lcd.bin", "firmwarelcd.dat", "FRLCD-R1.0.0.16.crypt");
            Package("<FIRMWARE_PASSPHRASE>", "frt.bin", "firmwareFRT.dat", "FRT-R1.0.0.7.crypt");
            Program.ftpPath = new Uri(Path.Combine(dir, "server") + "/").AbsoluteUri;
        }

        public void Dispose()
        {
            foreach (Process p in units)
            {
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        static byte[] Bytes(int n, int seed)
        {
            var b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        void Package(string pass, string plain, string list, string encrypted)
        {
            Directory.CreateDirectory(Path.Combine(dir, "server"));
            FirmwareTool.Encrypt(pass, File.ReadAllBytes(Path.Combine(dir, plain)), Path.Combine(dir, "server", encrypted));
            File.WriteAllText(Path.Combine(dir, "server", list), encrypted + "\r\n");
        }

        string Image(string ip) => Path.Combine(dir, "image-" + ip);

        void Start(string ip, string model, string mac, string options = "")
        {
            units.Add(Process.Start(new ProcessStartInfo("python3", string.Format("{0}/stubs/units/net_unit.py {1} {2} {3} --screen {4}/screen-{1} --image {5} {6}",
                Repo, ip, model, mac, dir, Image(ip), options)) { UseShellExecute = false }));
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient(ip, 23).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        static BackgroundWorker Worker() => new BackgroundWorker { WorkerReportsProgress = true };

        [Fact]
        public void LcdUpdateUploadsTheScreenFilesThenTheFirmware()
        {
            Start(Lcd, "IC1020FRLCD", LcdMac);
            var lcd = new IncubadoraFRLCD();
            lcd.GetLocalIPAddress();
            lcd.setFirmFile(null);
            lcd.wipeOutSD = false;
            Assert.Equal(0, lcd.UpdateFirm(Lcd + "#" + LcdMac, Worker(), null));
            string[] package = Directory.GetFiles(Path.Combine(dir, "SCRN_16")), card = Directory.GetFiles(Path.Combine(dir, "screen-" + Lcd));
            Assert.Equal(package.Select(Path.GetFileName).OrderBy(n => n), card.Select(Path.GetFileName).OrderBy(n => n));
            foreach (string f in package)
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(dir, "screen-" + Lcd, Path.GetFileName(f))));
            Assert.Equal(lcdFirmware, File.ReadAllBytes(Image(Lcd)));
        }

        [Fact]
        public async System.Threading.Tasks.Task LcdUpdateFormatsAnOldCardAndUploadsAPackageOfManyFiles()
        {
            // The card holds an older screen, whose names the unit answers in two parts; the package's
            // 24 names fill more than 255 bytes of the card's update list.
            string card = Path.Combine(dir, "screen-" + Lcd), screen = Path.Combine(dir, "SCRN_16");
            Directory.CreateDirectory(card);
            File.WriteAllBytes(Path.Combine(card, "SCRN_15.AF"), Bytes(100, 7));
            File.WriteAllBytes(Path.Combine(card, "WAVE.GCI"), Bytes(100, 8));
            for (int i = 0; i < 21; i++)
                File.WriteAllBytes(Path.Combine(screen, "PICTURE" + (char)('A' + i) + ".GCI"), Bytes(200, 10 + i));
            using (var zip = new Ionic.Zip.ZipFile()) { zip.AddDirectory(screen, "SCRN_16"); zip.Save(Path.Combine(dir, "screen.zip")); }
            Package("FIRMWARE_PASSWORD", "screen.zip", "firmwarepantalla.dat", "SCRN16.crypt");
            Start(Lcd, "IC1020FRLCD", LcdMac, "--slow-names");
            var lcd = new IncubadoraFRLCD();
            lcd.GetLocalIPAddress();
            var update = System.Threading.Tasks.Task.Run(() => lcd.UpdateFirm(Lcd + "#" + LcdMac, Worker(), null));
            Assert.Same(update, await System.Threading.Tasks.Task.WhenAny(update, System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(5))));
            Assert.Equal(0, await update);
            Assert.Equal(Directory.GetFiles(screen).Select(Path.GetFileName).OrderBy(n => n), Directory.GetFiles(card).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FrtUpdateSendsTheFirmware()
        {
            Start(Frt, "IC1020FRT", FrtMac);
            var frt = new IncubadoraFRT();
            frt.GetLocalIPAddress();
            frt.setFirmFile(null);
            Assert.Equal(0, frt.UpdateFirm(Frt + "#" + FrtMac, Worker(), null));
            Assert.Equal(frtFirmware, File.ReadAllBytes(Image(Frt)));
            Assert.Equal("FRT-R1.0.0.7.crypt", frt.GetNewFirmVer());
        }

        [Fact]
        public void BusyUnitRefusesTheUpdate()
        {
            Start(Frt, "IC1020FRT", FrtMac, "--busy \"IB IN PROGRESS\"");
            var frt = new IncubadoraFRT();
            frt.GetLocalIPAddress();
            Assert.Equal(79, frt.UpdateFirm(Frt + "#" + FrtMac, Worker(), null));
            Assert.False(File.Exists(Image(Frt)));
        }

        [Fact]
        public void DecliningTheLongLcdUpdateGivesTheButtonsBack()
        {
            ProgramTests.OnUiThread(() =>
            {
                Start(Lcd, "IC1020FRLCD", LcdMac);
                var form = new BioUpdateF();
                form.AddIncubatorRow("BIx12-LCD", "IP", Lcd + "-----" + LcdMac);
                form.incubatorsGridView.Rows[0].Selected = true;
                ProgramTests.Answering(() => ProgramTests.Call(form, "startButton_Click", null, EventArgs.Empty), "Yes", "No");
                Assert.False(Program.updating);
                Assert.True(((System.Windows.Forms.Button)typeof(BioUpdateF).GetField("startButton", ProgramTests.Hidden).GetValue(form)).Enabled);
                Assert.False(File.Exists(Image(Lcd)));
            });
        }

        [Fact]
        public void ClockSyncSetsBothModelsAndFailsWithoutAUnit()
        {
            Start(Lcd, "IC1020FRLCD", LcdMac);
            Start(Frt, "IC1020FRT", FrtMac);
            Assert.Equal(8, new IncubadoraFRLCD().ClockSync(Lcd));
            Assert.Equal(8, new IncubadoraFRT().ClockSync(Frt));
            Assert.Equal(61, new IncubadoraFRLCD().ClockSync("127.0.0.63"));
        }

        [Fact]
        public void ConfigSetsLotSerialAndTheMacOnlyOnce()
        {
            Start(Lcd, "IC1020FRLCD", LcdMac);
            Start(Frt, "IC1020FRT", FrtMac);
            var lcd = new IncubadoraFRLCD();
            Assert.Equal(3, lcd.ConfigMode(Lcd + "@70-B3-D5-9C-E0-00", "0007", "041"));
            Assert.Equal(4, lcd.ConfigMode(Lcd + "@70-B3-D5-9C-E0-01", "0007", "042"));
            Assert.Contains("<serialNumber>IC1020FRLCD 0007-042<", new WebClient().DownloadString("http://" + Lcd + ":49152/description.xml"));
            Assert.Equal(3, new IncubadoraFRT().ConfigMode(Frt + "@70-B3-D5-9C-E0-02", "0007", "043"));
        }

        [Fact]
        public void CalibrationReportMakesThePdfCertificate()
        {
            Start(Lcd, "IC1020FRLCD", LcdMac, "--lot 0077");
            string template = "/Plantillas/Certificado_calidad_BIx12-LCD_SELTATOR.dotx";
            Directory.CreateDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/Plantillas");
            File.Copy(Repo + "/src" + template, Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + template, true);
            string res = new IncubadoraFRLCD().Calib(Lcd, "37.5");
            Assert.True(new CalibCertif().HacerCertificado("BIx12-LCD", res.Split(new[] { "DATA" }, StringSplitOptions.None)[1], "SELTATOR", false));
            string pdf = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/SELTATOR - BIx12-LCD0077/SELTATOR - BIx12-LCD0077-005.pdf";
            string text = File.ReadAllText(pdf, System.Text.Encoding.GetEncoding(1252));
            Directory.Delete(Path.GetDirectoryName(pdf), true);
            Assert.Contains("60 °C: 61.1", text);
            Assert.Contains("37 °C: 37.5", text);
            Assert.Contains("DATA 0077 005 61.1 37.5", new IncubadoraFRLCD().Calib(Lcd, ""));
        }

        [Fact]
        public void LedCalibrationReturnsTheResult()
        {
            Start(Lcd, "IC1020FRLCD", LcdMac);
            Assert.Contains("CALIBRACION", new IncubadoraFRLCD().LedCalib(Lcd).ToUpper());
        }

        [Fact]
        public void BootpTransferResendsTheBlockWhoseAckIsLost()
        {
            Start(Frt, "IC1020FRT", FrtMac, "--lose-ack 2");
            var bootp = new BootpCSharp();
            Assert.Equal(0, bootp.StartBootL(Frt));
            Assert.Equal(0u, bootp.StartBOOTPUpdate(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x62 }, "127.0.0.1", Frt, Path.Combine(dir, "frt.bin")));
            Assert.Equal(frtFirmware, File.ReadAllBytes(Image(Frt)));
        }

        [Fact]
        public void BootpTransferOfWholeBlocksEndsWithAnEmptyBlock()
        {
            Start(Frt, "IC1020FRT", FrtMac);
            byte[] image = Bytes(1024, 6);
            File.WriteAllBytes(Path.Combine(dir, "whole.bin"), image);
            var bootp = new BootpCSharp();
            Assert.Equal(0, bootp.StartBootL(Frt));
            Assert.Equal(0u, bootp.StartBOOTPUpdate(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x62 }, "127.0.0.1", Frt, Path.Combine(dir, "whole.bin")));
            Assert.Equal(image, File.ReadAllBytes(Image(Frt)));
        }
    }
}
