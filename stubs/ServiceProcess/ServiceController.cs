// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController, which
// Mono does not implement on Linux. It starts, stops and reports the IncubatorFinder stand-in
// (stubs/IncubatorFinder/IncubatorFinder.py), a process that every instance finds through its pid file.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        private string PidFile
        {
            get { return Path.Combine(Path.GetTempPath(), serviceName + ".pid"); }
        }

        private Process Running()
        {
            try
            {
                Process p = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile).Trim()));
                return p.HasExited ? null : p;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return Running() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (Running() != null)
                throw new InvalidOperationException(serviceName + " is already running");
            string script = Path.Combine(Path.GetDirectoryName(typeof(ServiceController).Assembly.Location), serviceName + ".py");
            if (!File.Exists(script))
                throw new InvalidOperationException("Service " + serviceName + " was not found");
            var info = new ProcessStartInfo("python3", "\"" + script + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            File.WriteAllText(PidFile, Process.Start(info).Id.ToString());
        }

        public void Stop()
        {
            Process p = Running();
            if (p == null)
                throw new InvalidOperationException(serviceName + " is not running");
            p.Kill();
            p.WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new System.TimeoutException("Timeout waiting for " + serviceName);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The service manager's handle is released here; this stand-in keeps none between calls.
        /// </summary>
        public void Close()
        {
        }
    }
}
