using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using BioUpdate;
using Xunit;

public class ProgramTests
{
    public const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    internal static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        return type.GetMethod(name, Hidden).Invoke(target is Type ? null : target, args);
    }

    static string[] Rows(BioUpdateF form)
    {
        return form.getAllRows().Cast<DataGridViewRow>()
            .Select(r => r.Cells[0].Value + "|" + r.Cells[2].Value + "|" + r.Cells[3].Value).ToArray();
    }

    static string[] Refresh(BioUpdateF form, string units)
    {
        File.WriteAllText(Environment.GetEnvironmentVariable("INCUBATOR_UNITS"), units);
        Call(typeof(Program), "Connect", "localhost", "Refresh");
        return Rows(form);
    }

    [Fact]
    public void RefreshListsTheFinderUnitsAndDropsTheGoneOnes()
    {
        OnUiThread(() =>
        {
            Environment.SetEnvironmentVariable("INCUBATOR_UNITS", Path.Combine(Path.GetTempPath(), "units-program.txt"));
            BioUpdateF form = new BioUpdateF();
            typeof(Program).GetField("nuevoBio", Hidden).SetValue(null, form);
            Assert.True((bool)Call(typeof(Program), "IniciarServicio"));

            string units = "IC1020FR\tUSB\t/tmp/ttyA\nICminiBIO\tUSB\tDFU\nICNanoBIO\tUSB\tDFU\nIC1020FRLCD\tIP\t0.0.0.0-----AABBCCDDEEFF\n";
            for (int i = 0; i < 50 && form.CountRows() == 0; i++)
            {
                Thread.Sleep(100);
                Refresh(form, units);
            }
            Assert.Equal(new[] { "IC1020FR|/tmp/ttyA|", "BIx3|DFU0|", "BIx2|DFU1|", "BIx12-LCD|0.0.0.0|AABBCCDDEEFF" }, Rows(form));
            Assert.Equal(new[] { "IC1020FR|/tmp/ttyA|", "BIx3|DFU0|", "BIx2|DFU1|" }, Refresh(form, units.Substring(0, units.IndexOf("IC1020FRLCD"))));
            Assert.Empty(Refresh(form, ""));
            // A list longer than one read of the reply (256 bytes) is read whole.
            Assert.Equal(12, Refresh(form, string.Concat(Enumerable.Range(10, 12).Select(i => "IC1020FR\tUSB\t/tmp/ttyUSB" + i + "\n"))).Length);
            Assert.Empty(Refresh(form, ""));

            ((CheckBox)typeof(BioUpdateF).GetField("FilterLCDcBox", Hidden).GetValue(form)).Checked = true;
            Assert.Equal(new[] { "IC1020FR|/tmp/ttyA|" }, Refresh(form, units.Substring(0, units.IndexOf('\n') + 1) + units.Substring(units.LastIndexOf("IC1020FRLCD"))));
            Program.filterLCD = false;
        });
    }

    [Fact]
    public void CommandLineModesAreSwitchedOn()
    {
        string log = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + "/TraceabilitySoftware/Updater" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".txt";
        long start = File.Exists(log) ? new FileInfo(log).Length : 0;
        Process app = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" debug develop lcd") { UseShellExecute = false });
        string text = "";
        try
        {
            for (int i = 0; i < 300 && !text.Contains("LCD MODE ACTIVATED"); i++)
            {
                Thread.Sleep(100);
                using (FileStream f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    f.Position = start;
                    text = new StreamReader(f).ReadToEnd();
                }
            }
        }
        finally
        {
            app.Kill();
        }
        Assert.Contains("PRODUCTIVO MODE ACTIVATED", text);
        Assert.Contains("DEVELOP MODE ACTIVATED", text);
        Assert.Contains("LCD MODE ACTIVATED", text);
    }

    [Fact]
    public void ExportLogZipsTheUpdaterLogs()
    {
        OnUiThread(() =>
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/TraceabilitySoftware";
            Program.logPath = folder + "/Updater" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".txt";
            Program.Logger("export me");
            string zip = Path.Combine(Path.GetTempPath(), "exported-" + Guid.NewGuid().ToString("N") + ".zip");
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-subfolder"));

            BioUpdateF form = new BioUpdateF();
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 300 };
            answer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    ComboBox name = Descendants(open).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    Button ok = Descendants(open).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Open") || b.Text == "OK");
                    if (name != null && ok != null)
                    {
                        name.Text = zip;
                        ok.PerformClick();
                    }
                    else if (ok != null)
                        ok.PerformClick();
                }
            };
            answer.Start();
            Call(form, "exportLOGToolStripMenuItem_Click", null, EventArgs.Empty);
            answer.Stop();

            using (Ionic.Zip.ZipFile archive = Ionic.Zip.ZipFile.Read(zip))
            {
                Ionic.Zip.ZipEntry entry = archive[Path.GetFileName(Program.logPath)];
                Assert.Contains("export me", new StreamReader(entry.OpenReader()).ReadToEnd());
            }
        });
    }

    /// <summary>
    /// Runs action while each message box that opens is answered with the next of answers, the
    /// last one repeated.
    /// </summary>
    internal static void Answering(Action action, params string[] answers)
    {
        int next = 0;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (s, e) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                Button answer = Descendants(open).OfType<Button>().FirstOrDefault(b => b.Text == answers[Math.Min(next, answers.Length - 1)]);
                if (answer != null)
                {
                    next++;
                    answer.PerformClick();
                }
            }
        };
        timer.Start();
        action();
        timer.Stop();
    }

    static readonly BlockingCollection<Action> uiWork = StartUiThread();

    static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Runs body on the one thread that all the tests' windows live on, as the program's own UI
    /// thread, so that workers report back where the form is.
    /// </summary>
    internal static void OnUiThread(Action body)
    {
        ExceptionDispatchInfo failure = null;
        var done = new ManualResetEventSlim();
        uiWork.Add(() =>
        {
            try { body(); }
            catch (Exception x) { failure = ExceptionDispatchInfo.Capture(x); }
            done.Set();
        });
        done.Wait();
        failure?.Throw();
    }

    [Fact]
    public void WorkerThatThrowsEndsTheUpdateAsAnUnexpectedExit()
    {
        OnUiThread(() =>
        {
            BioUpdateF form = new BioUpdateF { targetPort = "/tmp/ttyA" };
            Program.updating = true;
            Answering(() => Call(form, "backgroundWorker1_RunWorkerCompleted", null, new RunWorkerCompletedEventArgs(null, new IOException("port gone"), false)), "OK");
            Assert.False(Program.updating);
            Assert.Contains("Unexpected exit", ((TextBox)typeof(BioUpdateF).GetField("deviceInfoTB", Hidden).GetValue(form)).Text);
        });
    }

    static Control[] Descendants(Control c)
    {
        return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x))).ToArray();
    }
}
