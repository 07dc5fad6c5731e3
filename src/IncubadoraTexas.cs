namespace BioUpdate
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The Texas-based models. The terminal goes through the serial port of TexasDFU, and the
    /// firmware through TI's DFU library once the unit has switched to DFU mode. A port named
    /// DFU&lt;n&gt; is a unit the finder already lists in DFU mode, found at DFU index n.
    /// </summary>
    internal class IncubadoraTexas : IncubadoraBase
    {
        public enum IncubadorasTexas { IC1020FRLC, MINIBIO, NANOBIO, MINIPRO }

        private IncubadorasTexas model;
        private string port;
        private TexasDFU texasDFU;
        public string filenameTemp;
        private string verString;

        public IncubadoraTexas(IncubadorasTexas model, string port)
        {
            this.model = model;
            this.port = port;
            if (port.StartsWith("DFU"))
                texasDFU = new TexasDFU(int.Parse(port.Substring(3)));
            else
                texasDFU = new TexasDFU(port);
        }

        public void setFirmFile(string FirmFile)
        {
            filenameTemp = FirmFile;
        }

        public String GetNewFirmVer()
        {
            return verString;
        }

        /// <summary>
        /// Opens the terminal and asks for the prompt, "&lt;model&gt; &gt;", up to five times.
        /// </summary>
        private bool Connect()
        {
            try
            {
                if (!texasDFU._serialPort.IsOpen)
                    texasDFU._serialPort.Open();
            }
            catch (Exception ex)
            {
                Program.Logger("Exception opening " + port + ": " + ex.Message);
                return false;
            }
            for (int i = 0; i < 5; i++)
            {
                texasDFU._serialPort.Write("\r");
                if (Read(300).EndsWith(" >"))
                    return true;
            }
            Disconnect();
            return false;
        }

        private void Disconnect()
        {
            if (texasDFU._serialPort.IsOpen)
                texasDFU._serialPort.Close();
        }

        /// <summary>
        /// Reads until the next prompt, or until nothing has come for silenceMs.
        /// </summary>
        private string Read(int silenceMs)
        {
            string text = "";
            DateTime last = DateTime.Now;
            while (last.AddMilliseconds(silenceMs) > DateTime.Now && !text.TrimEnd().EndsWith(" >"))
            {
                string part = texasDFU._serialPort.BytesToRead > 0 ? texasDFU._serialPort.ReadExisting() : "";
                if (part.Length > 0)
                {
                    text += part;
                    last = DateTime.Now;
                }
                else
                    Thread.Sleep(10);
            }
            return text.TrimEnd();
        }

        /// <summary>
        /// Sends a command and returns the reply up to the next prompt, without the prompt line.
        /// </summary>
        private string SendCommand(string command)
        {
            texasDFU._serialPort.Write(command + "\r");
            string reply = Read(2000);
            return reply.EndsWith(" >") ? reply.Substring(0, Math.Max(reply.LastIndexOf('\n'), 0)) : reply;
        }

        public int ClockSync()
        {
            if (!Connect())
                return (int)BioUpdateF.GlobalError.INCUBATOR_NOT_RESPONSE;
            DateTime dt = BioUpdateF.debugMode ? DateTime.UtcNow : DateTime.Now;
            string reply;
            try
            {
                reply = SendCommand("TIME:" + dt.ToString("HH.mm.dd.MM.yy"));
            }
            catch (Exception ex)
            {
                Program.Logger("Exception: " + ex.Message);
                Disconnect();
                return (int)BioUpdateF.GlobalError.CLOCK_SYNCHRONIZATION_FAIL;
            }
            Disconnect();
            string finalTest = "Clock setting: " + dt.ToString("dd'/'MM'/'yy - HH':'mm");
            if (!reply.Contains(finalTest))
                return (int)BioUpdateF.GlobalError.CLOCK_SETTING_FAIL;
            Program.Logger(finalTest);
            return 0;
        }

        public int ConfigMode(string lote, string serie)
        {
            if (!Connect())
                return (int)BioUpdateF.GlobalError.CONFIG_ERROR;
            int result = 0;
            foreach (string command in new[] { "pass:development", "serial:" + serie, "lot:" + lote })
            {
                // The unit echoes each command it takes.
                if (result == 0 && !SendCommand(command).StartsWith(command))
                    result = (int)BioUpdateF.GlobalError.CONFIG_ERROR;
            }
            Disconnect();
            return result;
        }

        private string Report(string command)
        {
            if (!Connect())
                return "The incubator at " + port + " is not responding.";
            string reply = SendCommand(command);
            Disconnect();
            return reply;
        }

        public string Calib(string temp)
        {
            return Report(temp == "" ? "verif report" : "verif:" + temp);
        }

        public string LedCalib()
        {
            return Report("led calib");
        }

        /// <summary>
        /// The OEM line of the unit's status, or the default model name when it has none.
        /// </summary>
        public string GetOEM()
        {
            foreach (string line in Report("status").Split('\n'))
                if (line.Trim().StartsWith("OEM: "))
                    return line.Trim().Substring(5);
            return "SELTATOR";
        }

        /// <summary>
        /// The port was given to the constructor; targetPort names the same unit.
        /// </summary>
        public int UpdateFirm(string targetPort, BackgroundWorker worker, DoWorkEventArgs e)
        {
            return UpdateFirm(worker, e);
        }

        public int UpdateFirm(BackgroundWorker worker, DoWorkEventArgs e)
        {
            worker.ReportProgress(10);
            string filename = Path.GetTempPath() + "decry.dat";
            if (BioUpdateF.developMode && !string.IsNullOrEmpty(filenameTemp))
            {
                filename = filenameTemp;
                verString = filenameTemp;
            }
            else
            {
                IncubadoraFR download = new IncubadoraFR();
                if (!download.DownloadFirm("firmware" + model.ToString().ToLower() + ".dat"))
                    return (int)BioUpdateF.GlobalError.DOWNLOAD_ERROR;
                verString = download.GetNewFirmVer();
            }
            BioUpdateF.ShowInfoMessage("Download OK. Updating...");
            worker.ReportProgress(20);

            if (!port.StartsWith("DFU"))
            {
                try
                {
                    texasDFU._serialPort.Open();
                }
                catch (Exception ex)
                {
                    Program.Logger("Exception opening " + port + ": " + ex.Message);
                    return (int)BioUpdateF.GlobalError.PORT_FINDING_ERROR;
                }
                if (!Connect())
                    return (int)BioUpdateF.GlobalError.INCUBATOR_NOT_RESPONSE;
                string reply = SendCommand("FIRMWARE DOWNLOAD");
                try
                {
                    Disconnect();
                }
                catch (Exception)
                {
                    return (int)BioUpdateF.GlobalError.PORT_CLOSING_ERROR;
                }
                if (reply.Contains("IB IN PROGRESS"))
                    return (int)BioUpdateF.GlobalError.LCD_IB_PROGRESS;
                if (reply.Contains("PRO IN PROGRESS"))
                    return (int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS;
                if (!reply.Contains("FIRMWARE UPDATE STARTED"))
                    return (int)BioUpdateF.GlobalError.BOOTLOADER_STARTING_ERROR;
                Thread.Sleep(2000);
            }
            worker.ReportProgress(30);

            try
            {
                int dfuError = texasDFU.__LMDFUInit();
                if (dfuError == 0)
                    dfuError = texasDFU.__LMDFUDeviceOpen(texasDFU.iDevIndex, ref texasDFU.psDevInfo, ref texasDFU.lmdfuHandle);
                if (dfuError != 0)
                    return dfuError;
                dfuError = texasDFU.__LMDFUParamsGet(texasDFU.lmdfuHandle, ref texasDFU.pDFU);
                Err result = Err.OK;
                if (dfuError == 0)
                {
                    Program.Logger("---- Erasing Flash Memory...");
                    worker.ReportProgress(40);
                    result = texasDFU.ClearFlash(texasDFU.lmdfuHandle, ref texasDFU.pDFU);
                }
                if (dfuError == 0 && result == Err.OK)
                {
                    Program.Logger("---- Writing Flash Memory...");
                    worker.ReportProgress(60);
                    result = texasDFU.DownloadImage(texasDFU.lmdfuHandle, ref texasDFU.pDFU, ref filename);
                }
                bool reset = dfuError == 0 && result == Err.OK;
                if (texasDFU.__LMDFUDeviceClose(texasDFU.lmdfuHandle, reset) != 0 && reset)
                    return (int)BioUpdateF.GlobalError.REBOOT_EROR;
                if (dfuError != 0)
                    return dfuError;
                if (result != Err.OK)
                    return (int)result;
            }
            catch (DllNotFoundException ex)
            {
                Program.Logger("Exception: " + ex.Message);
                return (int)BioUpdateF.GlobalError.DLL_ERROR;
            }
            catch (EntryPointNotFoundException ex)
            {
                Program.Logger("Exception: " + ex.Message);
                return (int)BioUpdateF.GlobalError.DLL_ERROR;
            }
            worker.ReportProgress(99);
            return 0;
        }
    }
}
