/*
 * Connects to the incubator's LCD controller over TCP and carries out several jobs: updating the
 * screen files, flashing the main firmware, setting the clock, reading the firmware version,
 * configuring the serial/lot/MAC, and running calibration. UpdateFirm walks the local IPv4
 * addresses that GetLocalIPAddress stored, and hands each one to UpdateFirmSub. UpdateFirmSub
 * first runs UpdateScreen, which syncs the files in the downloaded screen package onto the device.
 * It then starts the bootloader, decrypts the firmware package with DownloadFirm, and pushes it
 * through BootpCSharp. UpdateScreen and UploadFile share a binary file protocol on port 26, in
 * which UPDTR.DAT on the device holds the list of files still to upload. Timing state (waitTime,
 * contadorErrores) and the device file handle (fileHandle) are fields that all these methods
 * share, so calls must not overlap on one instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using System.Threading;

namespace BioUpdate
{
    /// <summary>
    /// Every field below is shared per-update state that several methods read and write, so one
    /// instance must run only one operation at a time.
    /// </summary>
    class IncubadoraFRLCD : IncubadoraBase
    {
        public int WaitToUpdate = 3000;
        public string RemoteIP;
        /// <summary>
        /// Twelve hex digits with no separators. UpdateFirmSub splits them into six bytes for the
        /// BOOTP update.
        /// </summary>
        public string RemoteMAC;
        /// <summary>
        /// When BioUpdateF.developMode is on and this is non-empty, UpdateFirmSub flashes this
        /// local file. It then skips the screen update and the download.
        /// </summary>
        public string filenameTemp; // Esto si ya estamos desarrollando
        /// <summary>
        /// Base wait in ms after the firmware download, multiplied by (i + 1), where i is the
        /// screen-attempt index. Success on the second attempt (i = 1) waits 10000 ms.
        /// </summary>
        int downloadTimeOut = 5000;
        /// <summary>
        /// Filled only by GetLocalIPAddress. UpdateFirm reads its Length, so it must be called
        /// first, or UpdateFirm throws on a null array.
        /// </summary>
        private string[] myIPList;
        /// <summary>
        /// Index into myIPList. UpdateFirm resets it to 0 and advances it, and GetAnIpFromList
        /// reads it.
        /// </summary>
        private int ipIndex;
        /// <summary>
        /// The local address used for the current attempt. It is the BOOTP source address, and it
        /// supplies the first three octets when the device has no address.
        /// </summary>
        string selectedIp = "";
        private bool downloadFlag;
        /// <summary>
        /// Forces a full wipe of the device storage and a re-upload, even when the screen versions
        /// match. UpdateScreen sets it when more than one .af file is found, and nothing in this
        /// class clears it.
        /// </summary>
        public bool wipeOutSD;
        /// <summary>
        /// Two-byte device file handle, taken from reply bytes 1 and 2 of an open command. Every
        /// open overwrites it, so UploadFile, RellenoUpdtr and UpdateScreen must reopen a file
        /// before using it again.
        /// </summary>
        private byte[] fileHandle;
        /// <summary>
        /// Counts commands sent. It appears only in log output.
        /// </summary>
        private int contadorEnvios;
        /// <summary>
        /// Each failed packet adds one and each successful packet subtracts one, never going below
        /// zero. Every point adds 10 ms to each TryToSend poll. UploadFile stops its verification
        /// pass once the count passes 30.
        /// </summary>
        private int contadorErrores;
        /// <summary>
        /// Base poll delay in ms for TryToSend. It is 150 or 300 during updates and 300 or 400 for
        /// the console commands. Each method sets it before it starts talking to the device.
        /// </summary>
        private int waitTime;
        public bool necessaryUpdate;
        /// <summary>
        /// Set once StartBootL succeeds and never cleared. Later UpdateFirmSub runs, such as the
        /// next local address, skip starting the bootloader again.
        /// </summary>
        private bool bootloaderStarted;
        /// <summary>
        /// The first line of the last firmware descriptor DownloadFirm read, or the development
        /// file path. GetNewFirmVer returns it, and it stays "0" until one of those runs.
        /// </summary>
        private string verString = "0";

        /// <summary>
        /// Returns true without opening anything. Each operation below opens its own sockets.
        /// </summary>
        public bool Connect()
        {
            return true;
        }
        public void setFirmFile(string FirmFile)
        {
            filenameTemp = FirmFile;
        }
        /// <summary>
        /// Downloads in two stages. The descriptor at Program.ftpPath + fileName holds on its first
        /// line the name of the encrypted package; that package is downloaded, decrypted into temp
        /// "decry.dat", and checked against its embedded MD5. It returns true only when the digests
        /// match. Callers then use decry.dat: UpdateFirmSub flashes it, and UpdateScreen renames it
        /// to a zip.
        /// </summary>
        public bool DownloadFirm(string fileName)
        {
            string firmFileName;
            FileStream wstrm = null, rstrm = null;

            // Descargar archivo binario que indica qué archivo se necesita (FTP).
            try
            {
                // Removes any leftover copy in the temp folder before downloading. The same path
                // is deleted again once its first line has been read.
                if (File.Exists(Path.GetTempPath() + fileName)) File.Delete(Path.GetTempPath() + fileName);
                WebClient request = new WebClient();
                request.DownloadFile(Program.ftpPath + fileName, Path.GetTempPath() + fileName);
                // The descriptor is opened and the output file decry.dat is created before the
                // name is checked. wstrm stays open through the decryption block below.
                rstrm = File.Open(Path.GetTempPath() + fileName, FileMode.Open);
                if (File.Exists(Path.GetTempPath() + "decry.dat")) File.Delete(Path.GetTempPath() + "decry.dat");
                wstrm = File.Create(Path.GetTempPath() + "decry.dat");
                StreamReader reader = new StreamReader(rstrm);
                // Only the first line matters. It becomes verString even if the name is rejected
                // just after.
                firmFileName = reader.ReadLine();
                verString = firmFileName;
                reader.Dispose();
                rstrm.Close();
                File.Delete(Path.GetTempPath() + fileName);
                // Rejects an empty name, and any name that resolves outside the temp folder once
                // GetFullPath collapses it. A first line of "..\x.dat" resolves to the parent
                // folder and fails.
                if (string.IsNullOrEmpty(firmFileName) || !IsInsideFolder(Path.GetTempPath(), Path.GetTempPath() + firmFileName))
                {
                    Program.Logger("Invalid firmware file name: " + firmFileName);
                    wstrm.Close();
                    return false;
                }
                if (File.Exists(Path.GetTempPath() + firmFileName)) File.Delete(Path.GetTempPath() + firmFileName);
                // Reuses the same WebClient and base URL. The package is saved in the temp folder
                // under the name taken from the descriptor.
                request.DownloadFile(Program.ftpPath + firmFileName, Path.GetTempPath() + firmFileName);  // Descargar uno de los dos firm que se busca en la página (LCD/ECO)
            }
            catch (Exception) { if (rstrm != null) rstrm.Close(); if (wstrm != null) wstrm.Close(); return false; }


            // Package layout: 8-byte salt, then an IV of BlockSize/8 bytes, then the 16-byte MD5
            // of the plaintext, then the ciphertext up to the end of the file.
            try
            {

                rstrm = File.Open(Path.GetTempPath() + firmFileName, FileMode.Open);
                byte[] salt = new byte[8];
                rstrm.Read(salt, 0, salt.Length);
                // Key = SHA-256(salt followed by the UTF-8 password bytes), giving 32 bytes.
                // TransformBlock with a null output buffer only feeds the salt into the hash.
                string password = Utilities.HashPascal("FIRMWARE_PASSWORD");
                byte[] passBytes = Encoding.UTF8.GetBytes(password);
                SHA256 sha256 = SHA256.Create();
                sha256.Initialize();
                // Derivar el key del archivo usando el password.
                sha256.TransformBlock(salt, 0, salt.Length, null, 0);
                sha256.TransformFinalBlock(passBytes, 0, passBytes.Length);
                byte[] key = sha256.Hash;

                // Establecer el algoritmo, cifrado, modo de encadenamiento
                TwofishManaged algorithm = new TwofishManaged();
                // The IV length follows the cipher's block size. A 128-bit block gives 16 bytes,
                // so the header is 8 + 16 + 16 = 40 bytes.
                byte[] iv = new byte[algorithm.BlockSize / 8];
                rstrm.Read(iv, 0, iv.Length);
                // The stored digest is compared later with the MD5 of the decrypted output.
                byte[] checkhash = new byte[16];
                rstrm.Read(checkhash, 0, checkhash.Length);
                // Hashear lo que viene
                algorithm.Key = key;
                algorithm.Mode = CipherMode.CBC;
                algorithm.IV = iv;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                CryptoStream cStreamWrite = new CryptoStream(wstrm, decryptor, CryptoStreamMode.Write);
                // The array is as long as the whole file, but the read starts after the header. It
                // therefore holds the ciphertext followed by as many zero bytes as the header is
                // long, and all of it goes to the decryptor. fileLenght is the ciphertext length
                // only.
                byte[] encContent = new byte[rstrm.Length];
                long fileLenght = rstrm.Length - rstrm.Position;
                rstrm.Read(encContent, 0, encContent.Length);
                cStreamWrite.Write(encContent, 0, encContent.Length);
                // Cuts the output back to the ciphertext length, then reads the final byte as the
                // pad count and removes that many bytes. With 1024 bytes of ciphertext and a last
                // byte of 5, decry.dat ends at 1019 bytes.
                wstrm.SetLength(fileLenght);
                wstrm.Position = wstrm.Length - 1;
                int padLength = wstrm.ReadByte();
                wstrm.SetLength(wstrm.Length - padLength);
                rstrm.Dispose();
                wstrm.Dispose();
                // Comprobar que están bien los hashes
                rstrm = File.Open(Path.GetTempPath() + "decry.dat", FileMode.Open);
                MD5 md5 = MD5.Create();
                byte[] fileBytes = new byte[rstrm.Length];
                rstrm.Read(fileBytes, 0, fileBytes.Length);
                md5.Initialize();
                md5.TransformFinalBlock(fileBytes, 0, fileBytes.Length);
                byte[] computedHash = md5.Hash;
                rstrm.Dispose();
                rstrm.Close();
                wstrm.Close();
                wstrm.Dispose();

                // Only the encrypted package is deleted. decry.dat stays behind for the caller.
                File.Delete(Path.GetTempPath() + firmFileName);

                // Element-by-element comparison of the two 16-byte digests.
                return computedHash.SequenceEqual<byte>(checkhash);
            }
            catch (Exception ex)
            {
                // Any failure while decrypting or hashing closes the streams and reports false.
                rstrm.Close();
                wstrm.Close();
                Program.Logger("Exception downloading firm: " + ex.Message);
                return false;
            }

        }
        /// <summary>
        /// Accepts a parent form but stores nothing.
        /// </summary>
        public void setParent(BioUpdateF parent)
        {

        }
        /// <summary>
        /// Tries each local IPv4 address in turn as the source of the update and stops at the first
        /// run that returns 0. If every address fails, the code from the last address is returned.
        /// With an empty list the loop never runs and -1 is returned.
        /// </summary>
        public int UpdateFirm(string targetPort, BackgroundWorker worker, DoWorkEventArgs e)
        {
            int returnedValue = -1;
            ipIndex = 0;

            // ipIndex is a field, so GetAnIpFromList sees the current position.
            while (ipIndex < myIPList.Length)
            {
                selectedIp = GetAnIpFromList();
                returnedValue = UpdateFirmSub(targetPort, worker, e);
                Program.Logger("Corrida N°" + ipIndex + " Resultado: " + returnedValue);
                if (returnedValue == 0) break;
                ipIndex++;
            }

            return returnedValue;
        }
        /// <summary>
        /// One update attempt using selectedIp. It parses "IP#MAC" and decides whether the screen
        /// needs an update. It then updates the screen with retries and starts the bootloader, or
        /// invents an address when the device has none. Last, it gets the firmware and flashes it
        /// with two BOOTP attempts. It returns 0 on success or a code from the step that failed.
        /// </summary>
        public int UpdateFirmSub(string targetPort, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Resets the error count, so the timing in TryToSend starts with no error penalty on
            // each attempt.
            contadorErrores = 0;
            worker.ReportProgress(5);
            // Input without '#' throws IndexOutOfRangeException here. Nothing in this method
            // catches it.
            RemoteIP = targetPort.Split('#')[0];
            RemoteMAC = targetPort.Split('#')[1];
            Program.Logger("MAC de incubadora: " + RemoteMAC);
            // IsUpdateNecessary calls GetFirmVersion, which sets waitTime to 300. The assignment
            // just below then overwrites it, so this order must stay.
            if (!wipeOutSD) necessaryUpdate = IsUpdateNecessary(RemoteIP);
            else necessaryUpdate = true;
            // Espera un poco más y desacelera todo en Seven
            OperatingSystem os = Environment.OSVersion;
            // Windows version 6.1 (Windows 7) starts TryToSend at 300 ms; other versions start at
            // 150 ms.
            if (os.Version.Major == 6 && os.Version.Minor == 1) waitTime = 300;
            else waitTime = 150;

            BootpCSharp bootp = new BootpCSharp();
            int i = 0;
            // The screen and the bootloader can only be driven over the network when the device
            // already reports an address.
            if (RemoteIP != "0.0.0.0")
            {
                int result = 1;
                // Up to four screen attempts. Each failure adds 100 ms to waitTime before a
                // 15-second pause, so 150 ms becomes 250, 350, 450 and then 550.
                for (i = 0; i < 4; i++)
                {
                    // The screen update is skipped, counting as success, when a development file
                    // is set or no update is needed.
                    if ((BioUpdateF.developMode == true && filenameTemp != null && filenameTemp != "") || !necessaryUpdate) result = 0;    // Hack para debugear mas facil
                    else result = UpdateScreen(RemoteIP, worker);
                    Program.Logger("Pantalla finish con código: " + result.ToString());
                    // A busy incubator, or one not on its information screen, makes the method
                    // return at once without retrying. Any other nonzero code goes to the retry
                    // branch.
                    if (result == 0) break;

                    // Incubadora ocupada o fuera de la pantalla de información
                    if (result == (int)BioUpdateF.GlobalError.LCD_IB_PROGRESS || result == (int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS || result == (int)BioUpdateF.GlobalError.LCD_NOT_INFORMATION) return result;

                    else
                    {
                        // The longer delay carries over into the firmware stage, because waitTime
                        // is a field.
                        waitTime = waitTime + 100;
                        Program.Logger("Retry " + (i + 1) + " en 15 segundos con " + waitTime + "ms");
                        DateTime now = DateTime.Now;
                        // Busy-waits 15 seconds by polling the clock, keeping the thread occupied
                        // instead of sleeping.
                        do { }
                        while (now.AddMilliseconds(15000) > DateTime.Now);
                    }
                }

                // i reaches 4 only when all four screen attempts failed. The last screen code is
                // then returned to UpdateFirm.
                if (i == 4) return result;
                DateTime start = DateTime.Now;  // Espera un segundo después de terminado el screen update para prender bootloader (era un error del micro)
                do { } while (start.AddMilliseconds(1000) > DateTime.Now);
                int BLresult = -1;
                // Because bootloaderStarted persists, a retry from the next local address treats
                // the bootloader as already running.
                if (!bootloaderStarted) BLresult = bootp.StartBootL(RemoteIP);
                else BLresult = 0;
                if (BLresult == 0)
                {
                    Program.Logger("Bootloader Started");
                    bootloaderStarted = true;
                }
                else
                {
                    // Any nonzero code from StartBootL becomes this attempt's result, and
                    // UpdateFirm moves on to the next local address.
                    Program.Logger("Problem while starting bootloader,error " + BLresult);
                    return BLresult;
                }
            }
            else
            {
                // NextDouble() * 30 + 180 lies in [180, 210). Truncating it gives a whole number
                // from 180 to 209, such as 195.7 becoming 195.
                double r = new Random().NextDouble() * 30 + 180;
                r = Math.Truncate(r);
                // Keeps the first three octets of selectedIp and puts the random number last, so
                // a.b.c.d becomes a.b.c.195.
                RemoteIP = selectedIp.Split('.')[0] + "." + selectedIp.Split('.')[1] + "." + selectedIp.Split('.')[2] + "." + r;
                Program.Logger("Ip assigned: " + RemoteIP);
            }
            // Removes the decrypted file from any earlier run before DownloadFirm writes it again.
            if (File.Exists(Path.GetTempPath() + "decry.dat")) File.Delete(Path.GetTempPath() + "decry.dat");

            BioUpdateF.PararServicio();

            string filename = Path.GetTempPath() + "decry.dat";
            // The development path stands in for the downloaded firmware. verString then reports
            // the path.
            if (BioUpdateF.developMode == true && filenameTemp != null && filenameTemp != "")
            {
                filename = filenameTemp;
                verString = filename;
                downloadFlag = true;                // Hack para debugear mas facil
            }
            else
            {
                // Fetches the firmware package named by the descriptor "firmwarelcd.dat" and
                // decrypts it into temp decry.dat.
                downloadFlag = DownloadFirm("firmwarelcd.dat");
                // Waits downloadTimeOut * (i + 1) ms whatever the outcome. When the device had no
                // address, i stays 0, so the wait is 5000 ms.
                DateTime now = DateTime.Now;
                do { }
                while (now.AddMilliseconds((downloadTimeOut * (i + 1))) > DateTime.Now);
                now = DateTime.Now;
                // The extra wait does not repeat the download. downloadFlag keeps its value.
                if (!downloadFlag)
                {
                    Program.Logger("Esperando un rato más para bajar firm lcd");
                    do { }
                    while (now.AddMilliseconds(downloadTimeOut * (i + 1)) > DateTime.Now);
                }
            }
            if (downloadFlag == true)
            {
                Program.Logger("Firmware downloaded OK");
                BioUpdateF.ShowInfoMessage("Download OK. Updating firmware...");

                Program.Logger("Starting firmware upgrade");
                // The MAC is then rebuilt as pairs joined by ':', split again, and each pair is
                // parsed as hex. "A1B2C3D4E5F6" gives {0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6}. Fewer
                // than 12 characters throws IndexOutOfRangeException.
                worker.ReportProgress(20);
                // Mac en bytes como se requiere
                byte[] bytemac = (RemoteMAC[0].ToString() + RemoteMAC[1].ToString() + ":" + RemoteMAC[2].ToString() + RemoteMAC[3].ToString() + ":" + RemoteMAC[4].ToString() + RemoteMAC[5].ToString() + ":"
                    + RemoteMAC[6].ToString() + RemoteMAC[7].ToString() + ":" + RemoteMAC[8].ToString() + RemoteMAC[9].ToString() + ":" + RemoteMAC[10].ToString() + RemoteMAC[11].ToString()).Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
                worker.ReportProgress(65);
                uint returnVal = (uint)BioUpdateF.GlobalError.LCD_FIRM_TIMEOUT;
                // Two BOOTP attempts, each after a 2-second busy-wait. The loop stops at the first
                // one that returns 0.
                for (int j = 0; j < 2; j++)
                {
                    DateTime start = DateTime.Now;
                    do { } while (start.AddSeconds(2) > DateTime.Now); // Es que sin esto no anda. No sé por qué
                    // Sends the decrypted or development file from the local address selectedIp to
                    // RemoteIP, using the six MAC bytes.
                    returnVal = bootp.StartBOOTPUpdate(bytemac, selectedIp, RemoteIP, filename);
                    Program.Logger("Updater finish errorcode: " + returnVal);
                    if (returnVal == 0) break;  // Corre una segunda ves en caso de que la primera falle, dado que siempre falla la primera :%
                }
                // A nonzero result from the second attempt is cast to int and becomes the result.
                if (returnVal != 0) return (int)returnVal;

                worker.ReportProgress(99);
            }
            else return (int)BioUpdateF.GlobalError.DOWNLOAD_ERROR;

            // 0 means the screen step, the bootloader and the flash all succeeded.
            return 0;
        }
        /// <summary>
        /// Sets the device clock over the telnet console on port 23. It wakes the prompt with
        /// carriage returns, then sends "TIMEZONE:&lt;minutes&gt;" and "TIME:HH.mm.dd.MM.yy". Each
        /// step is checked for the expected text in the echo. It returns 8 on success,
        /// INCUBATOR_NOT_RESPONSE when no prompt appears, and CLOCK_SETTING_FAIL otherwise.
        /// </summary>
        public int ClockSync(string targetPort)
        {
            bool done = false;
            int finalResult = 0;
            try
            {
                bool foundPrompt;
                TimeZoneInfo timezone;
                DateTime servDateTime;

                // In debug mode UTC is used for both the offset (zero) and the time. Otherwise the
                // local zone and local time are used.
                if (BioUpdateF.debugMode == false)
                {
                    timezone = TimeZoneInfo.Local;
                    servDateTime = DateTime.Now;
                }
                else
                {
                    timezone = TimeZoneInfo.Utc;
                    servDateTime = DateTime.UtcNow;
                }

                // Only byte 0, a carriage return, is ever sent from this buffer.
                byte[] senddata = new byte[100];
                senddata[0] = 13;
                Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                try
                {
                    // Telnet port 23. A name that does not parse as an IP throws, which the outer
                    // catch turns into CLOCK_SETTING_FAIL.
                    soquete.Connect(new IPEndPoint(IPAddress.Parse(targetPort), 23));//Connect to the server
                    byte[] rpta1 = new byte[1];
                    rpta1[0] = senddata[0];
                    soquete.Send(rpta1);
                    Console.WriteLine("Sending Command\n");
                    byte[] received_byte = new byte[255]; //Cantidad máxima de bytes esperada
                    // A 2-second busy-wait gives the console time to answer before the first read.
                    DateTime now = DateTime.Now;
                    do { }
                    while (now.AddMilliseconds(2000) > DateTime.Now);
                    soquete.Receive(received_byte);
                    // The 5-second timeout applies only to the reads after this line.
                    soquete.ReceiveTimeout = 5000;
                    string PalabraClave = System.Text.Encoding.UTF8.GetString(received_byte);
                    int contador = 0;
                    foundPrompt = false; 
                    now = DateTime.Now;
                    // Every 500 ms the buffer is checked for the prompt. If it is missing, a
                    // carriage return is sent again and another read follows. The buffer is never
                    // cleared, so a shorter reply overlays only the start of the earlier bytes.
                    do
                    {
                        PalabraClave = System.Text.Encoding.UTF8.GetString(received_byte);
                        if (now.AddMilliseconds(500) < DateTime.Now)
                        {
                            if (PalabraClave.Contains("IC1020FRLCD >"))
                            {
                                done = true;
                                foundPrompt = true;
                            }
                            else
                            {
                                soquete.Send(rpta1);
                                PalabraClave = "";
                                soquete.Receive(received_byte);
                                contador++;
                                now = DateTime.Now;
                            }
                        }
                        // Five resends without a prompt end the loop with foundPrompt still false.
                        // For example, a prompt that appears after the third resend ends it with
                        // contador = 3.
                        if (contador == 5) done = true;
                    } while (!done);
                    if (foundPrompt)
                    {
                        // Primero, chequear timezone
                        string timeCommand = "TIMEZONE:" + timezone.BaseUtcOffset.TotalMinutes.ToString();
                        // The offset goes in whole minutes, taken from BaseUtcOffset, which
                        // ignores daylight saving. UTC-3 is sent as "TIMEZONE:-180".
                        byte[] sendcommand = Encoding.UTF8.GetBytes(timeCommand + "\r");

                        soquete.Send(sendcommand);
                        // The first read holds the echoed command, with NULs trimmed. The second
                        // holds the device's answer, and the two are joined for the check.
                        soquete.Receive(received_byte);
                        string echoSend = Encoding.UTF8.GetString(received_byte).Trim('\0');
                        soquete.Receive(received_byte);
                        string ackZone = echoSend + Encoding.UTF8.GetString(received_byte);
                        string timeVerifyZone = "Time zone: ";
                        // Builds the expected text. A zero-padded hour applies only to offsets
                        // from 0 to 9. Minutes are unpadded and have no sign, so +5:30 expects
                        // "Time zone: 05:30" and -3:00 expects "Time zone: -3:0".
                        if (timezone.BaseUtcOffset.Hours > -1)
                        {
                            if (timezone.BaseUtcOffset.Hours < 10) timeVerifyZone += "0";
                        }
                        timeVerifyZone += timezone.BaseUtcOffset.Hours.ToString() + ":" + Math.Abs(timezone.BaseUtcOffset.Minutes).ToString();
                        // Contains is used, so "-3:0" also matches a reply of "-3:00".
                        if (!ackZone.Contains(timeVerifyZone))
                        {
                            Console.WriteLine("");
                            Program.Logger("Timezone error");
                            finalResult = (int)BioUpdateF.GlobalError.CLOCK_SETTING_FAIL;
                            return finalResult;
                        }

                        // Ahora, comprobar tiempo

                        int hours = servDateTime.Hour, minutes = servDateTime.Minute, day = servDateTime.Day, month = servDateTime.Month,
                            year = servDateTime.Year;
                        while (year > 100) year = year - 100;

                        // The loop above keeps the last two digits of the year by subtracting 100
                        // until 100 or less remains. 9:05 on day 3 of month 11 in a year ending in
                        // 07 gives "TIME:09.05.03.11.07".
                        string timeCommand2 = "TIME:" + hours.ToString("D2") + ".";
                        timeCommand2 = timeCommand2 + minutes.ToString("D2") + ".";
                        timeCommand2 = timeCommand2 + day.ToString("D2") + ".";
                        timeCommand2 = timeCommand2 + month.ToString("D2") + ".";
                        timeCommand2 = timeCommand2 + year.ToString("D2");
                        // Like the timezone command, this is terminated by a carriage return only.
                        byte[] sendcommand2 = Encoding.UTF8.GetBytes(timeCommand2 + "\r");
                        soquete.Send(sendcommand2);
                        soquete.Receive(received_byte);
                        string echoSend2 = Encoding.UTF8.GetString(received_byte).Trim('\0');
                        soquete.Receive(received_byte);
                        echoSend2 = echoSend2 + Encoding.UTF8.GetString(received_byte);
                        string ackNew = "Clock setting: ";
                        // The expected acknowledgement takes the form "dd/MM/20yy - HH:mm", with
                        // the century written as a fixed "20".
                        ackNew = ackNew + day.ToString("D2") + "/" + month.ToString("D2") + "/20" + year.ToString("D2") + " - ";
                        ackNew = ackNew + hours.ToString("D2") + ":" + minutes.ToString("D2");


                        // A missing acknowledgement returns CLOCK_SETTING_FAIL. The finally block
                        // below still disposes the socket.
                        if (!echoSend2.Contains(ackNew))
                        {
                            Console.WriteLine("");
                            Console.WriteLine("Time setting failed. Press any key to exit and try again");
                            finalResult = (int)BioUpdateF.GlobalError.CLOCK_SETTING_FAIL;
                            return finalResult;
                        }

                        Program.Logger(echoSend2);
                        // Success is 8 here, not 0; callers must compare against 8.
                        finalResult = 8;
                        return finalResult;
                    }
                    else
                    {
                        finalResult = (int)BioUpdateF.GlobalError.INCUBATOR_NOT_RESPONSE;
                        return finalResult;
                    }
                }
                finally
                {
                    // Runs on every return path inside, including the early failures.
                    if (soquete != null) soquete.Dispose();
                }
            }
            catch (Exception ex)
            {

                // Exceptions from connecting, sending or reading all become CLOCK_SETTING_FAIL.
                Program.Logger("Exception: " + ex.Message);
                finalResult = (int)BioUpdateF.GlobalError.CLOCK_SETTING_FAIL;
            }
            return finalResult;
        }
        /// <summary>
        /// Resolves the machine's own host name and keeps only IPv4 addresses, replacing myIPList.
        /// It does not reset ipIndex; UpdateFirm does that.
        /// </summary>
        public void GetLocalIPAddress()
        {
            List<string> listIP = new List<string>();

            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                // Only InterNetwork addresses are kept, so IPv6 entries never become a BOOTP
                // source.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    listIP.Add(ip.ToString());
                }
            }
            myIPList = listIP.ToArray();
        }
        /// <summary>
        /// There is no bounds check here. UpdateFirm keeps ipIndex below myIPList.Length.
        /// </summary>
        public string GetAnIpFromList()
        {
            return myIPList[ipIndex];
        }
        /// <summary>
        /// This and the next three members return fixed values without touching any connection or
        /// buffer.
        /// </summary>
        public bool TerminalSend(ref byte[] buffer, uint N)
        {
            bool Writed = true;
            return Writed;
        }
        public int TerminalRead(byte[] buffer, uint N)
        {
            int ReadChars = 1;
            return ReadChars;
        }
        public int SendCommand(string command)
        {
            int Success = 1;
            return Success;
        }
        public int CheckComand(byte[] received_byte, string expected_response, string msj)
        {
            int Success = 1;
            return Success;
        }
        
        /// <summary>
        /// Reads the firmware version from the port-23 console. It sends a carriage return, and if
        /// the banner holds the device name, sends "status " and returns the text between "FW:" and
        /// the next newline. A reply of "...FW:1.2.34\n..." gives "1.2.34". It returns "" when the
        /// banner is missing, and "ERROR" on any exception, including a status reply with no "FW:".
        /// </summary>
        public string GetFirmVersion(string IP)
        {
            // Sets the shared poll delay. UpdateFirmSub overwrites it again after calling
            // IsUpdateNecessary.
            waitTime = 300;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(IP), 23));//Connect to the server
                byte[] senddata = new byte[] { 13 };
                byte[] buffer = TryToSend(senddata, soquete);
                string palabraClave = Encoding.UTF8.GetString(buffer);
                // Only the name is checked here; ConfigMode, by contrast, requires the full
                // prompt.
                if (palabraClave.Contains("IC1020FRLCD"))
                {
                    buffer = TryToSend(Encoding.UTF8.GetBytes("status \r"), soquete);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    // The element at index 1 after the split is the text following the first
                    // "FW:". With no "FW:" present the index fails, and the catch returns "ERROR".
                    palabraClave = palabraClave.Split(new string[] { "FW:" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "\n" }, StringSplitOptions.None)[0];
                }
                else palabraClave = "";
                soquete.Close();

                return palabraClave;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception :" + ex.Message);
                return "ERROR";
            }
            finally
            {
                try
                {
                    soquete.Close();
                }
                catch (Exception) { }

            }
        }

        /// <summary>
        /// Uploads one local file to the device over the port-26 binary protocol and verifies it.
        /// Steps: delete any flagged copy; open for writing; write 512-byte chunks plus the
        /// remainder, seeking back and resending on bad echoes; close; reopen for reading and
        /// compare each chunk, rewriting after five mismatches; compare the device length with the
        /// local length; close. It returns true only when all of this passes. Every reply is taken
        /// from TryToSend, and 6 in byte 0 is treated as accepted.
        /// </summary>
        public bool UploadFile(string filePath, Socket soquete)
        {
            try
            {
                using (FileStream fStream = File.Open(filePath, System.IO.FileMode.Open))
                {
                    // The device name is the text after the last backslash, so "dir\A.GCI" becomes
                    // "A.GCI". Forward slashes are not split.
                    string fileName = filePath.Split(new string[] { "\\" }, StringSplitOptions.None)[filePath.Split(new string[] { "\\" }, StringSplitOptions.None).Length - 1];
                    try
                    {
                        // Comprobar mal formado
                        bool corrupted = false;
                        // Frame 0x00,0x05 + name + a zero byte. The trailing zero ends the name in
                        // every name-based command built this way.
                        byte[] wrctrl = GetCommand(new byte[] { 0x00, 0x05 }, fileName, new byte[1]);
                        byte[] wRead;
                        for (int i = 0; i < 3; i++)
                        {
                            wRead = TryToSend(wrctrl, soquete);
                            // Up to three queries. A reply of 6 with byte 2 equal to 1 marks a
                            // copy that is deleted before uploading. Any other reply after three
                            // tries leads straight to the upload.
                            if (wRead[2] == 1 && wRead[0] == 6)
                            {
                                corrupted = true;
                                break;
                            }
                        }

                        if (corrupted)
                        {
                            Program.Logger(fileName + " MAL SUBIDO, BORRANDO...");
                            wrctrl = GetCommand(new byte[] { 0x00, 0x03 }, fileName, new byte[1]);
                            wRead = TryToSend(wrctrl, soquete);
                            if (wRead[0] != 6)
                            {
                                Program.Logger("Error al borrar");
                                return false;
                            }
                            Program.Logger("Borrado exitosamente");
                        }
                        else Program.Logger("SUBIENDO " + fileName);

                        byte[] buffer = new byte[512];  // Buffer de 512 para facilitar escritura de firmware. No cambiar a menos que se vayan a cambiar los demás
                        // Crear archivo y abrir archivo

                        byte[] cCommand = GetCommand(new byte[] { 0x00, 0x0A }, fileName, new byte[] { 0x00, 0x61 }); // Crea o abre para escritura y lectura, pone incubadora a esperar por datos
                        byte[] cRead = TryToSend(cCommand, soquete); // Ahora se debería recibir un número para identificar al archivo y otro byte de status
                        // Without an accepted open there is no handle, so the upload stops.
                        if (cRead[0] != 6)
                        {
                            Program.Logger("Error al crear");
                            return false;
                        }
                        // Reply bytes 1 and 2 form the handle, which is appended to every write
                        // and seek below.
                        fileHandle = new byte[2] { cRead[1], cRead[2] };

                        // Esta parte escribe el archivo a la tarjeta
                        while (fStream.Length - fStream.Position >= 512)
                        {
                            // Full-chunk pass: runs while at least 512 bytes remain. A 1300-byte
                            // file gets two chunks (1024 bytes) here and leaves 276 bytes for the
                            // remainder step.
                            int retries = 0;
                            bool retry = true;
                            fStream.Read(buffer, 0, 512);   // Autoseek (normal)
                            byte[] buffer2 = new byte[buffer.Length + fileHandle.Length];
                            Buffer.BlockCopy(buffer, 0, buffer2, 0, buffer.Length);
                            Buffer.BlockCopy(fileHandle, 0, buffer2, buffer.Length, fileHandle.Length);
                            // Write frame: 0x00,0x10, length 0x0200 (512) high byte first, the 512
                            // data bytes, then the 2 handle bytes, 518 bytes in all.
                            byte[] wrCommand = GetCommand(new byte[] { 0x00, 0x10, 0x02, 0x00 }, "", buffer2);
                            // The non-short-circuit & still allows at most six attempts. After six
                            // bad echoes the loop moves to the next chunk, and the read-back pass
                            // below is what finds a chunk left wrong.
                            while (retries < 6 & retry)
                            {
                                cRead = TryToSend(wrCommand, soquete);
                                // An accepted write echoes 6 and the length just sent, 0x02 0x00.
                                if (cRead[0] != 6 || cRead[1] != 0x02 || cRead[2] != 0x00) // Éxito siguiendo el patrón de la incubadora
                                {
                                    contadorErrores++;
                                    Program.Logger("Error al enviar paquete " + (fStream.Position / 512) + ".. reenviando.");
                                    retries++;
                                    // Seek al paquete desactualizado
                                    string position = (fStream.Position - 512).ToString("X8");
                                    // The chunk start (Position - 512) becomes 8 hex digits, split
                                    // into 4 bytes with the high byte first. Position 1536 gives
                                    // 1024, which is "00000400", which is {0x00, 0x00, 0x04,
                                    // 0x00}.
                                    byte[] fPosByte = new byte[] { Convert.ToByte(position.Substring(0, 2), 16), Convert.ToByte(position.Substring(2, 2), 16), Convert.ToByte(position.Substring(4, 2), 16), Convert.ToByte(position.Substring(6, 2), 16) };
                                    byte[] cBuffer = new byte[6] { fileHandle[0], fileHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    // Offset zero uses the 0xfe,0x41 command with just the handle.
                                    // Any other offset uses 0xfe,0x4f with the handle plus the 4
                                    // offset bytes. The same split appears in every seek in this
                                    // file.
                                    if (position == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", cBuffer);
                                    // The local stream is not rewound. wrCommand already holds
                                    // this chunk, so the next attempt resends the same bytes at
                                    // the device offset just set.
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    // A seek counts as accepted only with 6 in byte 0 and 1 in
                                    // byte 2. After six failed answers the whole upload returns
                                    // false.
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {

                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                }
                                else
                                {
                                    // A clean write ends the attempts for this chunk and lowers
                                    // the error count by one, never below zero.
                                    retry = false;
                                    if (contadorErrores > 0) contadorErrores--;
                                }
                            }
                        }

                        // Escribir lo que falte del archivo del archivo
                        buffer = new byte[fStream.Length - fStream.Position];
                        // An empty remainder happens when the file size is a multiple of 512, and
                        // then this step is skipped.
                        if (buffer.Length != 0)
                        {
                            int retries = 0;
                            bool retry = true;
                            fStream.Read(buffer, 0, buffer.Length);   // Autoseek (normal). Ojo de aqui para abajo
                            byte[] buffer2 = new byte[buffer.Length + fileHandle.Length];
                            Buffer.BlockCopy(buffer, 0, buffer2, 0, buffer.Length);
                            Buffer.BlockCopy(fileHandle, 0, buffer2, buffer.Length, fileHandle.Length);

                            // The remainder length goes into two bytes through 4 hex digits. 276
                            // gives "0114", so the high byte is 0x01 and the low byte 0x14. Fewer
                            // than 512 bytes always fit.
                            string tamLeft = buffer.Length.ToString("X4");
                            byte lengthLow = Convert.ToByte(tamLeft.Substring(2), 16), lengthHigh = Convert.ToByte(tamLeft.Substring(0, 2), 16);
                            byte[] wrCommand = GetCommand(new byte[] { 0x00, 0x10, lengthHigh, lengthLow }, "", buffer2);
                            while (retries < 6 & retry)
                            {
                                cRead = TryToSend(wrCommand, soquete);
                                // Same echo rule as full chunks, but the echoed length must match
                                // the remainder's two bytes.
                                if (cRead[0] != 6 || cRead[1] != lengthHigh || cRead[2] != lengthLow) // Éxito siguiendo el patrón de la incubadora
                                {
                                    contadorErrores++;
                                    Program.Logger("Error al enviar paquete " + (fStream.Position / 512) + ".. reenviando.");
                                    retries++;
                                    // Seek al paquete desactualizado
                                    tamLeft = (fStream.Position - buffer.Length).ToString("X8");
                                    // Seeks back by the remainder length, which is where the
                                    // remainder starts on the device.
                                    byte[] fPosByte = new byte[] { Convert.ToByte(tamLeft.Substring(0, 2), 16), Convert.ToByte(tamLeft.Substring(2, 2), 16), Convert.ToByte(tamLeft.Substring(4, 2), 16), Convert.ToByte(tamLeft.Substring(6, 2), 16) };
                                    buffer2 = new byte[6] { fileHandle[0], fileHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    if (tamLeft == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", buffer2);
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {
                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                }
                                else
                                {
                                    retry = false;
                                    if (contadorErrores > 0) contadorErrores--;
                                }
                            }
                        }

                        // Cerrar archivo
                        cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                        // Closes the write handle. Success is judged on byte 2 only.
                        cRead = TryToSend(cCommand, soquete);
                        if (cRead[2] != 1)
                        {
                            Program.Logger("Error al cerrar");
                            return false;
                        }
                        // Ahora a leer
                        Program.Logger("Comenzando lectura y comprobacion de " + fileName);

                        cCommand = GetCommand(new byte[] { 0x00, 0x0A }, fileName, new byte[] { 0x00, 0x72 }); // Abre archivo para lectura. Esto es menos pesado que abrirlo para escritura. fileHandle se ignora.
                        cRead = TryToSend(cCommand, soquete); // Ahora se debería recibir un número para identificar al archivo y otro byte de status
                        // The read pass needs its own handle; a refused open stops the upload.
                        if (cRead[0] != 6)
                        {
                            Program.Logger("Error al empezar lectura");
                            return false;
                        }
                        // From here on fileHandle is the read handle, and the rewrite steps below
                        // use a separate write handle.
                        fileHandle = new byte[2] { cRead[1], cRead[2] };

                        buffer = new byte[512];
                        // Rewinds the local file so the comparison starts from its first byte.
                        fStream.Position = 0;
                        bool tamover = true;
                        byte[] tam = new byte[512];
                        // Verifies each full 512-byte chunk. Every comparison failure raises
                        // contadorErrores, and the check below stops the pass once it passes 30.
                        while (fStream.Length - fStream.Position >= 512)
                        {
                            // Passing 30 errors resets the count and fails the upload.
                            // UpdateScreen then deletes the device copy and reports
                            // LCD_FILE_ERROR.
                            if (contadorErrores > 30)   // Excede los errores permitidos
                            {
                                Program.Logger("Excesos de errores, reiniciando...");
                                contadorErrores = 0;
                                return false;
                            }
                            int retries = 0;
                            bool retry = true;
                            fStream.Read(buffer, 0, 512);   // Autoseek (normal). Ojo de aqui para abajo
                            // Read frame: 0x00,0x0C, length 0x0200, handle. It asks for the next
                            // 512 bytes at the device's current offset.
                            byte[] rCommand = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                            while (retries < 6 & retry)
                            {
                                tamover = true;
                                tam = new byte[512];
                                cRead = TryToSend(rCommand, soquete);
                                // A reply holds a 3-byte header followed by data. The 516-byte
                                // buffer from TryToSend, minus 4, gives the 512 data bytes
                                // starting at offset 3.
                                Buffer.BlockCopy(cRead, 3, tam, 0, cRead.Length - 4);
                                // Stops at the first differing byte. A reply that never arrived is
                                // all zeros and fails unless the chunk is also all zeros.
                                for (int i = 0; i < tam.Length; i++) if (tam[i] != buffer[i]) { tamover = false; break; }

                                if (!tamover)
                                {
                                    contadorErrores++;
                                    Program.Logger("Error al comprobar paquete " + (fStream.Position / 512) + "/" + (fStream.Length / 512) + ".. releyendo.");
                                    retries++;
                                    // Seek al paquete desactualizado
                                    string position = (fStream.Position - 512).ToString("X8");
                                    // Seeks the read handle back to the chunk start, so the next
                                    // attempt reads the same 512 bytes again.
                                    byte[] fPosByte = new byte[] { Convert.ToByte(position.Substring(0, 2), 16), Convert.ToByte(position.Substring(2, 2), 16), Convert.ToByte(position.Substring(4, 2), 16), Convert.ToByte(position.Substring(6, 2), 16) };
                                    byte[] cBuffer = new byte[6] { fileHandle[0], fileHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    if (position == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", cBuffer);
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {

                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                }
                                else
                                {
                                    retry = false;
                                    if (contadorErrores > 0) contadorErrores--;
                                }

                                // After five mismatches the chunk is rewritten: open for writing,
                                // seek the new handle to the chunk start, write the same 512
                                // bytes, close, then set retries to 0 so the comparison starts
                                // over.
                                if (retries == 5)   // El paquete está realmente corrupto en la incubadora
                                {
                                    contadorErrores++;
                                    // Reporgramar el paquete antes de reintentar la comparación             
                                    Program.Logger("Paquete mal escrito, reescribiendo...");
                                    // A second open for writing while the read handle is still
                                    // open. The reply gives a different handle, kept apart as
                                    // newHandle.
                                    cCommand = GetCommand(new byte[] { 0x00, 0x0A }, fileName, new byte[] { 0x00, 0x61 });

                                    cRead = TryToSend(cCommand, soquete);
                                    if (cRead[0] != 6)
                                    {
                                        Program.Logger("Error de abrir modo escritura. ");
                                        cRead = TryToSend(cCommand, soquete);
                                        if (cRead[0] != 6)
                                        {
                                            return false;
                                        }
                                    }
                                    // The rewrite uses only newHandle. fileHandle stays the read
                                    // handle for the comparison that follows.
                                    byte[] newHandle = new byte[] { cRead[1], cRead[2] };
                                    // Seek al paquete desactualizado
                                    string position = (fStream.Position - 512).ToString("X8");
                                    byte[] fPosByte = new byte[] { Convert.ToByte(position.Substring(0, 2), 16), Convert.ToByte(position.Substring(2, 2), 16), Convert.ToByte(position.Substring(4, 2), 16), Convert.ToByte(position.Substring(6, 2), 16) };
                                    byte[] cBuffer = new byte[6] { newHandle[0], newHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    if (position == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { newHandle[0], newHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", cBuffer);
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {

                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                    Program.Logger("DEBUG WRITE: FilePos: " + (fStream.Position - 512) + " Hexvalue: " + position);
                                    // Write
                                    byte[] wBuff = new byte[buffer.Length + newHandle.Length];
                                    // The write frame is the local chunk followed by newHandle,
                                    // built the same way as in the first pass.
                                    Buffer.BlockCopy(buffer, 0, wBuff, 0, buffer.Length);
                                    Buffer.BlockCopy(newHandle, 0, wBuff, buffer.Length, newHandle.Length);
                                    cCommand = GetCommand(new byte[] { 0x00, 0x10, 0x02, 0x00 }, "", wBuff);
                                    cRead = TryToSend(cCommand, soquete);
                                    if (cRead[0] != 6 || cRead[1] != 0x02 || cRead[2] != 0x00)
                                    {
                                        Program.Logger("Error del write: [0]=" + cRead[0] + " [1]=" + cRead[1] + " [2]=" + cRead[2]);
                                        return false;
                                    }
                                    cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", newHandle);
                                    cRead = TryToSend(cCommand, soquete);
                                    retries = 0;  // Reiniciar intentos para forzar lectura otra vez

                                }
                            }
                        }

                        // Leer lo que falte del archivo del archivo
                        buffer = new byte[fStream.Length - fStream.Position];
                        // Read-back of the remainder, using its own two-byte length and the same
                        // seek, compare and rewrite steps as the full chunks.
                        if (buffer.Length != 0)
                        {
                            int retries = 0;
                            bool retry = true;
                            fStream.Read(buffer, 0, buffer.Length);   // Autoseek (normal). Ojo de aqui para abajo

                            // The same length encoding as the remainder write above, so the read
                            // asks for exactly the bytes that were written.
                            string tamLeft = buffer.Length.ToString("X4");
                            byte lengthLow = Convert.ToByte(tamLeft.Substring(2), 16), lengthHigh = Convert.ToByte(tamLeft.Substring(0, 2), 16);
                            byte[] rCommand = GetCommand(new byte[] { 0x00, 0x0C, lengthHigh, lengthLow }, "", new byte[] { fileHandle[0], fileHandle[1] });
                            while (retries < 6 & retry)
                            {
                                tamover = true;
                                tam = new byte[buffer.Length];
                                cRead = TryToSend(rCommand, soquete);
                                // Copies exactly the remainder length from offset 3, ignoring the
                                // rest of the 516-byte reply.
                                Buffer.BlockCopy(cRead, 3, tam, 0, buffer.Length);
                                for (int i = 0; i < buffer.Length; i++) if (tam[i] != buffer[i]) { tamover = false; break; }

                                if (!tamover)
                                {
                                    contadorErrores++;
                                    Program.Logger("Error al comprobar paquete " + (fStream.Position / 512) + "/" + (fStream.Length / 512) + ".. releyendo.");
                                    retries++;
                                    // Seek al paquete desactualizado
                                    tamLeft = (fStream.Position - buffer.Length).ToString("X8");
                                    // The seek target is the start of the remainder, found as
                                    // Position minus its length.
                                    byte[] fPosByte = new byte[] { Convert.ToByte(tamLeft.Substring(0, 2), 16), Convert.ToByte(tamLeft.Substring(2, 2), 16), Convert.ToByte(tamLeft.Substring(4, 2), 16), Convert.ToByte(tamLeft.Substring(6, 2), 16) };
                                    byte[] cBuffer = new byte[6] { fileHandle[0], fileHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    if (tamLeft == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", cBuffer);
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {
                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                    Program.Logger("DEBUG WRITE: FilePos: " + (fStream.Position - buffer.Length) + " Hexvalue: " + tamLeft);
                                }
                                else
                                {
                                    retry = false;
                                    if (contadorErrores > 0) contadorErrores--;
                                }

                                // Unlike the full-chunk path, this rewrite does not add to
                                // contadorErrores.
                                if (retries == 5)   // El paquete está realmente corrupto en la incubadora
                                {
                                    // Reporgramar el paquete antes de reintentar la comparación             
                                    Program.Logger("Paquete mal escrito, reescribiendo...");
                                    // Opens a fresh write handle for the rewrite, leaving the read
                                    // handle as it is.
                                    cCommand = GetCommand(new byte[] { 0x00, 0x0A }, fileName, new byte[] { 0x00, 0x61 });

                                    cRead = TryToSend(cCommand, soquete);
                                    if (cRead[0] != 6)
                                    {
                                        Program.Logger("Error de abrir modo escritura. ");
                                        cRead = TryToSend(cCommand, soquete);
                                        if (cRead[0] != 6)
                                        {
                                            return false;
                                        }
                                    }
                                    byte[] newHandle = new byte[] { cRead[1], cRead[2] };
                                    // Seek al paquete desactualizado
                                    tamLeft = (fStream.Position - buffer.Length).ToString("X8");
                                    byte[] fPosByte = new byte[] { Convert.ToByte(tamLeft.Substring(0, 2), 16), Convert.ToByte(tamLeft.Substring(2, 2), 16), Convert.ToByte(tamLeft.Substring(4, 2), 16), Convert.ToByte(tamLeft.Substring(6, 2), 16) };
                                    byte[] cBuffer = new byte[6] { newHandle[0], newHandle[1], fPosByte[0], fPosByte[1], fPosByte[2], fPosByte[3] };
                                    if (tamLeft == "00000000")
                                    {
                                        cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { newHandle[0], newHandle[1] });
                                    }
                                    else cCommand = GetCommand(new byte[] { 0xfe, 0x4F }, "", cBuffer);
                                    cRead = TryToSend(cCommand, soquete);
                                    int seekTries = 0;
                                    while (cRead[2] != 1 || cRead[0] != 6)
                                    {

                                        Program.Logger("Error del seek: [0]=" + cRead[0] + " [2]=" + cRead[2]);
                                        if (++seekTries == 6) return false;
                                        cRead = TryToSend(cCommand, soquete);
                                    }
                                    // Write
                                    byte[] wBuff = new byte[buffer.Length + newHandle.Length];
                                    Buffer.BlockCopy(buffer, 0, wBuff, 0, buffer.Length);
                                    Buffer.BlockCopy(newHandle, 0, wBuff, buffer.Length, newHandle.Length);
                                    cCommand = GetCommand(new byte[] { 0x00, 0x10, lengthHigh, lengthLow }, "", wBuff);
                                    cRead = TryToSend(cCommand, soquete);
                                    if (cRead[0] != 6 || cRead[1] != lengthHigh || cRead[2] != lengthLow)
                                    {
                                        Program.Logger("Error del write: [0]=" + cRead[0] + " [1]=" + cRead[1] + " [2]=" + cRead[2]);
                                        return false;
                                    }
                                    cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", newHandle);
                                    cRead = TryToSend(cCommand, soquete);
                                    retries = 0;  // Reiniciar intentos para forzar lectura otra vez

                                }
                            }
                        }

                        // Comprobar longitud del archivo
                        cCommand = GetCommand(new byte[] { 0x00, 0x0E }, "", fileHandle);
                        // Length query 0x00,0x0E with the read handle.
                        cRead = TryToSend(cCommand, soquete);
                        // The check runs only when the query is accepted (6 and byte 2 = 1).
                        // Otherwise the upload is still reported as successful.
                        if (cRead[0] == 6 && cRead[2] == 1)
                        {
                            // Bytes 3 to 6 are a 32-bit length, high byte first. 00 00 05 14 gives
                            // 1300.
                            int fileLength = ((cRead[3] << 8 | cRead[4]) << 8 | cRead[5]) << 8 | cRead[6];
                            // A length mismatch closes the handle and fails, so UpdateScreen
                            // deletes the device copy.
                            if (fStream.Length != fileLength)
                            {
                                Program.Logger("Las longitudes de archivos no coinciden");
                                Program.Logger("fStream.Length: " + fStream.Length + " vs Filelength: " + fileLength);
                                cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                                cRead = TryToSend(cCommand, soquete);
                                return false;
                            }
                        }
                        // Cerrar archivo
                        cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                        // The reply to close is not checked on the success path.
                        cRead = TryToSend(cCommand, soquete);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception during the exchange fails the upload. The using block
                        // still closes the local file.
                        Program.Logger("Exception: " + ex.Message);
                    }
                    return false;
                }
            }
            catch (FileNotFoundException ex)
            {
                // Reached when the local file named in UPDTR.DAT does not exist. The code
                // overwrites that name in UPDTR.DAT with zeros so that later runs skip it, and
                // still returns false.
                Program.Logger("Exception: " + ex.Message);
                // Hay que truncar el updtr para eliminar el enésimo archivo cuando tenemos la tarjeta llena
                byte[] cCommand = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 });
                // Reads the first 512 bytes of UPDTR.DAT and strips the 3-byte header and trailing
                // NULs, leaving the list text.
                byte[] cRead = TryToSend(cCommand, soquete);
                fileHandle = new byte[2] { cRead[1], cRead[2] };
                cCommand = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
                cRead = TryToSend(cCommand, soquete);
                // Done entries are NUL runs, so the list keeps NULs in its middle even after
                // trailing ones are trimmed.
                string archivos = Encoding.UTF8.GetString(cRead).Substring(3);
                archivos = archivos.TrimEnd('\0');
                Program.Logger(archivos);
                cCommand = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x61 });
                cRead = TryToSend(cCommand, soquete);
                if (cRead[0] != 6) return false;
                fileHandle = new byte[2] { cRead[1], cRead[2] };
                // The pending name starts just after the last NUL. With "\0\0\0\0\0B.GCIC.GCI#"
                // the last NUL is at 4, so the name starts at 5. With no NUL, -1 + 1 gives 0.
                int lListed = archivos.LastIndexOf('\0') + 1;
                if (lListed == -1) lListed = 0;
                string positionLL = (lListed).ToString("X8");
                byte[] fPosByteLL = new byte[] { Convert.ToByte(positionLL.Substring(0, 2), 16), Convert.ToByte(positionLL.Substring(2, 2), 16), Convert.ToByte(positionLL.Substring(4, 2), 16), Convert.ToByte(positionLL.Substring(6, 2), 16) };
                byte[] cBufferLL = new byte[6] { fileHandle[0], fileHandle[1], fPosByteLL[0], fPosByteLL[1], fPosByteLL[2], fPosByteLL[3] };
                if (positionLL == "00000000") cCommand = GetCommand(new byte[] { 0xfe, 0x41 }, "", new byte[] { fileHandle[0], fileHandle[1] });
                else cCommand = GetCommand(new byte[] { 0xfe, 0x4f }, "", cBufferLL);
                cRead = TryToSend(cCommand, soquete);
                if (cRead[2] != 1)
                {
                    Program.Logger("Error al hacer seek al updtr");
                    return false;
                }
                // Ahora borrar el nombre (para no dejarlo registrado tampoco en el archivo de texto)
                byte[] fnombre2 = new byte[filePath.Split(new string[] { "\\" }, StringSplitOptions.None)[filePath.Split(new string[] { "\\" }, StringSplitOptions.None).Length - 1].Length];
                for (int i = 0; i < fnombre2.Length - 1; i++) fnombre2[i] = 0;  // Ingresar 0 en cada posición del array
                byte[] cBufferL = new byte[fnombre2.Length + fileHandle.Length];
                Buffer.BlockCopy(fnombre2, 0, cBufferL, 0, fnombre2.Length);
                Buffer.BlockCopy(fileHandle, 0, cBufferL, fnombre2.Length, fileHandle.Length);
                // The length goes in the low byte of the frame, so the name must be shorter than
                // 256 characters.
                cCommand = GetCommand(new byte[] { 0x00, 0x10, 0x00, (byte)fnombre2.Length }, "", cBufferL);
                cRead = TryToSend(cCommand, soquete);
                // The write must be accepted and echo a nonzero length in byte 2.
                if (cRead[2] == 0 || cRead[0] != 6)
                {
                    Program.Logger("Error al intentar corregir el updtr");
                    return false;
                }
                cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                cRead = TryToSend(cCommand, soquete);
    
                // False even after the list is corrected, so UpdateScreen ends this run with
                // LCD_FILE_ERROR.
                return false;
            }
        }
        /// <summary>
        /// Builds UPDTR.DAT on the device. It writes every file name from the first extracted
        /// folder, end to end with no separators, then "#" as the end mark. It closes the file,
        /// reopens it for reading, and reads the first 512 bytes. No reply is checked. The returned
        /// handle is also left in fileHandle, which UpdateScreen relies on.
        /// </summary>
        private byte[] RellenoUpdtr(Socket soquete)
        {
            Program.Logger("Rellenando updtr");
            // Needs an already extracted package. With no subdirectory, indexing [0] throws.
            string[] fnombre = Directory.GetFiles(Directory.GetDirectories(Path.GetTempPath() + "extract")[0]);

            // Reduces each path to its file name, splitting on both slash styles.
            for (int i = 0; i < fnombre.Length; i++) fnombre[i] = fnombre[i].Split('\\', '/')[fnombre[i].Split('\\', '/').Length - 1];

            // Opens UPDTR.DAT with the write mode bytes used for uploads. The handle is read
            // without checking byte 0.
            byte[] cCommand = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x61 });
            byte[] cRead = TryToSend(cCommand, soquete);
            if (BioUpdateF.developMode) Program.Logger("Archivo creado");
            fileHandle = new byte[2] { cRead[1], cRead[2] };
            for (int i = 0; i < fnombre.Length; i++)
            {
                // Frame 0x00,0x10,0x00,length + name + handle. Names must be under 256 characters,
                // and GetCommand keeps one byte per character.
                cCommand = GetCommand(new byte[] { 0x00, 0x10, 0x00, (byte)fnombre[i].Length }, fnombre[i], fileHandle);
                cRead = TryToSend(cCommand, soquete);
            }
            if (BioUpdateF.developMode) Program.Logger("Rellenado");
            // The "#" after the last name is the mark UpdateScreen stops on.
            cCommand = GetCommand(new byte[] { 0x00, 0x10, 0x00, 0x01 }, "#", fileHandle);
            cRead = TryToSend(cCommand, soquete);
            cCommand = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
            cRead = TryToSend(cCommand, soquete);
            if (BioUpdateF.developMode) Program.Logger("Cerrado");
            // Reopens for reading, so the handle left in fileHandle belongs to a read session.
            cCommand = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 });
            cRead = TryToSend(cCommand, soquete);
            fileHandle = new byte[2] { cRead[1], cRead[2] };
            cCommand = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
            cRead = TryToSend(cCommand, soquete);
            if (BioUpdateF.developMode) Program.Logger("Finalizado rellenado");
            // The read reply is discarded and only the handle is returned.
            return fileHandle;
        }
        /// <summary>
        /// Clears the temp extract folder, decry.zip and decry.dat. It then downloads and decrypts
        /// the screen package, renames it to a zip and extracts it with the path check. It reports
        /// success when at least one subdirectory was extracted.
        /// </summary>
        private bool DownloadAndUnzip()
        {
            Program.Logger("Borrando archivos viejos (si existen)...");
            string path = Path.GetTempPath() + "extract";
            if (Directory.Exists(path)) Directory.Delete(path, true);
            if (File.Exists(Path.GetTempPath() + "decry.zip")) File.Delete(Path.GetTempPath() + "decry.zip");
            if (File.Exists(Path.GetTempPath() + "decry.dat")) File.Delete(Path.GetTempPath() + "decry.dat");
            Thread.Sleep(500);
            Program.Logger("Descargando archivos pantalla...");
            DownloadFirm("firmwarepantalla.dat");
            Program.Logger("Extrayendo.");
            File.Move(Path.GetTempPath() + "decry.dat", Path.GetTempPath() + "decry.zip");
            // A missing decry.dat makes File.Move throw, and the exception leaves this method.
            using (ZipFile z = new ZipFile(Path.GetTempPath() + "decry.zip")) ExtractInsideFolder(z, path);
            if (Directory.GetDirectories(path).Length != 0)
            {
                Program.Logger("Extraccion OK");
                return true;
            }
            Program.Logger("Extraccion Fallida");
            return false;
        }

        /// <summary>
        /// True when candidate resolves to a path under baseFolder. Both are normalized with
        /// GetFullPath, so ".." segments are resolved first.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string candidate)
        {
            string basePath = Path.GetFullPath(baseFolder);
            // The added separator stops a sibling such as "baseX" from matching "base". Only
            // "base\" followed by more text passes.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(candidate);
            // The comparison ignores case.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks every entry first and throws InvalidDataException on the first bad one, before
        /// extraction starts. A bad package therefore leaves nothing extracted.
        /// </summary>
        private static void ExtractInsideFolder(ZipFile z, string path)
        {
            foreach (ZipEntry entry in z)
            {
                if (!IsInsideFolder(path, Path.Combine(path, entry.FileName)))
                    throw new InvalidDataException("Invalid entry in package: " + entry.FileName);
            }
            // Extraction runs only after every entry passed the check.
            z.ExtractAll(path);
        }

        /// <summary>
        /// Builds a frame from command bytes, then one byte per character of parametro, then
        /// parametroByte. ({0x00, 0x05}, "A.GCI", new byte[1]) gives 00 05 41 2E 47 43 49 00.
        /// </summary>
        private byte[] GetCommand(byte[] comando, string parametro, byte[] parametroByte)
        {
            int j = 0;
            byte[] frame = new byte[comando.Length + parametro.Length + parametroByte.Length];
            for (int i = 0; i < comando.Length; i++)
            {
                frame[j] = comando[i];
                j++;
            }
            for (int i = 0; i < parametro.Length; i++)
            {
                // Takes only the first UTF-8 byte of each character, so a non-ASCII character
                // keeps just its lead byte and the frame length still equals the character count.
                frame[j] = Encoding.UTF8.GetBytes(parametro.Substring(i, 1))[0];
                j++;
            }
            for (int i = 0; i < parametroByte.Length; i++)
            {
                frame[j] = parametroByte[i];
                j++;
            }
            return frame;
        }

        /// <summary>
        /// Configures serial, lot and MAC over the port-23 console. targetPort is "IP@MAC". Return
        /// codes: 3 success, 4 MAC already set, 5 MAC error, 6 lot error, 7 serial error,
        /// CONFIG_ERROR for a rejected password or an exception, INCUBATOR_NOT_FOUND_ERROR when the
        /// prompt is missing.
        /// </summary>
        public int ConfigMode(string targetPort, string lote, string serie)
        {
            waitTime = 300;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                // The MAC after '@' is sent as given. Input without '@' throws, and the catch
                // returns CONFIG_ERROR.
                string MAC = targetPort.Split(new char[] { '@' })[1];
                targetPort = targetPort.Split(new char[] { '@' })[0];
                soquete.Connect(new IPEndPoint(IPAddress.Parse(targetPort), 23));//Connect to the server
                byte[] senddata = new byte[] { 13 };
                byte[] buffer = TryToSend(senddata, soquete);
                string palabraClave = Encoding.UTF8.GetString(buffer);

                // Requires the full prompt text, not only the device name as GetFirmVersion does.
                if (palabraClave.Contains("IC1020FRLCD >"))
                {
                    // Ingresar password
                    buffer = TryToSend(Encoding.UTF8.GetBytes("pass:DEVICE_PASSWORD\r"), soquete);
                    // Every step below is judged by text in the single reply TryToSend collected.
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (!palabraClave.Contains("PASS OK"))
                    {
                        Program.Logger("Password Error");
                        soquete.Close();
                        return (int)BioUpdateF.GlobalError.CONFIG_ERROR;   // Error de comandos
                    }

                    // ingresar serial

                    buffer = TryToSend(Encoding.UTF8.GetBytes(("serial:" + serie + "\r")), soquete);
                    // A reply without "Serial Number" returns 7.
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (!palabraClave.Contains("Serial Number"))
                    {
                        Program.Logger("Serial Error");
                        soquete.Close();
                        return 7;
                    }
                    // ingresar lote

                    buffer = TryToSend(Encoding.UTF8.GetBytes(("lot:" + lote + "\r")), soquete);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (!palabraClave.Contains("Lot Number"))
                    {
                        Program.Logger("Lote Error");
                        soquete.Close();
                        return 6;
                    }

                    // Configurar MAC
                    buffer = TryToSend(Encoding.UTF8.GetBytes("MAC:" + MAC + "\r"), soquete);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    // The "already configured" reply is tested before the confirmation prompt, so
                    // it returns 4 and not the general error 5.
                    if (palabraClave.Contains("MAC Address already configured"))
                    {
                        Program.Logger("MAC Already configured");
                        soquete.Close();
                        return 4;   // Repetida
                    }
                    if (!palabraClave.Contains("Please Confirm the MAC Address"))
                    {
                        Program.Logger("MAC Error");
                        Program.Logger(palabraClave);
                        soquete.Close();
                        return 5;    // Error general
                    }
                    // The same MAC command is sent a second time to answer the confirmation
                    // prompt.
                    buffer = TryToSend(Encoding.UTF8.GetBytes("MAC:" + MAC + "\r"), soquete);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (!palabraClave.Contains("New MAC Address:"))
                    {
                        Program.Logger("MAC Error");
                        Program.Logger(palabraClave);
                        soquete.Close();
                        return 5;    // Error general
                    }
                    soquete.Close();

                    // 3 means success here, a different code from the other methods in this class.
                    return 3; // Success
                }
                else palabraClave = "";
                soquete.Close();
                return (int)BioUpdateF.GlobalError.INCUBATOR_NOT_FOUND_ERROR;
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try
                {
                    soquete.Close();
                }
                catch (Exception) { }
                return (int)BioUpdateF.GlobalError.CONFIG_ERROR; // Desconexion de red
            }
        }
        /// <summary>
        /// Runs a temperature check on the port-23 console. It sends "verif:&lt;temp&gt;", or
        /// "verif report" when temp is empty, and returns the text collected until the prompt comes
        /// back. Other results are "TIMEOUT PW", "TIMEOUT PROMPT" or "ERROR".
        /// </summary>
        public string Calib(string targetPort, string temp)
        {
            waitTime = 400;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(targetPort), 23));//Connect to the server
                byte[] senddata = new byte[] { 13 };
                byte[] buffer = TryToSend(senddata, soquete);
                string palabraClave = Encoding.UTF8.GetString(buffer);
                if (palabraClave.Contains("IC1020FRLCD"))
                {
                    buffer = TryToSend(Encoding.UTF8.GetBytes("pass:DEVICE_PASSWORD\r"), soquete);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (!palabraClave.Contains("PASS OK"))
                    {
                        Program.Logger("Pass Error");
                        soquete.Close();
                        return "TIMEOUT PW";
                    }
                    int i = 0;
                    palabraClave = "";
                    // The command goes out through a plain Send, because the reply arrives over
                    // several seconds and is read by the loop below.
                    if (temp != "") soquete.Send(Encoding.UTF8.GetBytes("verif:" + temp + "\r"));
                    else soquete.Send(Encoding.UTF8.GetBytes("verif report\r"));
                    int total = 0;
                    // Four polls one second apart. Each poll that finds data appends one read, and
                    // the loop stops early once the prompt appears.
                    for (; i < 4; i++)
                    {
                        // Each chunk is decoded from the whole 516-byte buffer, so the returned
                        // text and total include trailing NUL characters.
                        buffer = new byte[516];
                        DateTime start = DateTime.Now;
                        do { } while (start.AddMilliseconds(1000) > DateTime.Now);
                        if (soquete.Available > 0)
                        {
                            soquete.Receive(buffer);
                            palabraClave += Encoding.UTF8.GetString(buffer);
                            total = palabraClave.Length;
                        }
                        if (palabraClave.Contains("IC1020FRLCD >")) break;
                    }
                    Program.Logger(total.ToString() + " bytes recibidos (contando desde el string)");
                    soquete.Close();
                    // Returns the raw text, NULs included. Callers must trim them.
                    return palabraClave;
                }
                else palabraClave = "";
                soquete.Close();

                return "TIMEOUT PROMPT";
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try
                {
                    soquete.Close();
                }
                catch (Exception) { }
                return "ERROR";
            }
        }
        /// <summary>
        /// Compares the third dot-separated field of the device version with a number taken from
        /// the first line of the "firmwarepantalla.dat" descriptor. A descriptor line of
        /// "xxxx35.dat" gives 35, and device "1.2.34" gives 34, so an update is needed. Any failure
        /// returns false, meaning no update.
        /// </summary>
        public bool IsUpdateNecessary(string IP)
        {
            // No address means no console to ask.
            if (IP == "0.0.0.0") return false;
            try
            {
                string fVersion = GetFirmVersion(IP);
                // "" (no banner) and "ERROR" both skip the update.
                if (fVersion.Length < 3 || fVersion.ToUpper().Contains("ERROR")) return false;
                Program.Logger("Firmware version: " + fVersion);

                // A version with fewer than three dot fields throws, which the catch turns into
                // false.
                string fVer = fVersion.Split('.')[2];
                string lVer = "0";

                string filename = "firmwarepantalla.dat"; // Usando FTP
                if (File.Exists(Path.GetTempPath() + filename)) File.Delete(Path.GetTempPath() + filename);
                WebClient request = new WebClient();
                // Leaves the descriptor in the temp folder. DownloadFirm deletes the same file the
                // next time it downloads it.
                request.DownloadFile(Program.ftpPath + filename, Path.GetTempPath() + filename);
                using (Stream rstrm = File.Open(Path.GetTempPath() + filename, FileMode.Open))
                {
                    StreamReader reader = new StreamReader(rstrm);
                    lVer = reader.ReadLine();
                    reader.Dispose();
                    rstrm.Close();
                }

                // Lines longer than 4 characters lose their first 4 characters and everything from
                // the first dot. Shorter lines are parsed whole.
                if (lVer.Length > 4)
                {
                    lVer = lVer.Split('.')[0].Substring(4);
                }

                float lVerF=0, fVerF = 0;
                // Text that fails to parse counts as 0, so an unreadable server version never
                // triggers an update.
                float.TryParse(lVer, out lVerF);
                float.TryParse(fVer, out fVerF);

                // Only a strictly greater server number triggers an update.
                if (lVerF > fVerF)  return true; // Si el ultimo firm es mayor, hacer update
                else return false;
            }
            catch (Exception ex)
            {
                Program.Logger("Excepton: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// verString is filled by DownloadFirm or by the development path in UpdateFirmSub.
        /// </summary>
        public string GetNewFirmVer()
        {
            return verString;
        }
        /// <summary>
        /// Runs LED calibration on the port-23 console and returns the collected output after the
        /// first 516 characters. It returns "TIMEOUT PROMPT" when the banner is missing, and
        /// "ERROR" on any exception.
        /// </summary>
        public string LedCalib(string targetPort)
        {
            waitTime = 400;
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                soquete.Connect(new IPEndPoint(IPAddress.Parse(targetPort), 23));//Connect to the server
                byte[] senddata = new byte[] { 13 };
                byte[] buffer = TryToSend(senddata, soquete);
                string palabraClave = Encoding.UTF8.GetString(buffer);
                if (palabraClave.Contains("IC1020FRLCD"))
                {
                    int i = 0;
                    palabraClave = "";
                    soquete.Send(Encoding.UTF8.GetBytes("led calib \r"));
                    int total = 0;
                    // Polls every 2 seconds. Each poll that finds data is not counted, so four
                    // polls in a row without data end the loop. The loop also ends when the prompt
                    // appears.
                    for (; i < 4; i++)
                    {
                        buffer = new byte[516];
                        DateTime start = DateTime.Now;
                        do { } while (start.AddSeconds(2) > DateTime.Now);
                        if (soquete.Available > 0)
                        {
                            // Offsets the loop's own increment, so polls that find data never use
                            // up the four tries.
                            i--;
                            soquete.Receive(buffer);
                            palabraClave += Encoding.UTF8.GetString(buffer);
                            total = palabraClave.Length;
                        }
                        if (palabraClave.Contains("IC1020FRLCD >")) break;
                    }
                    Program.Logger(total.ToString() + " bytes recibidos (contando desde el string)");
                    soquete.Close();
                    // NULs are trimmed from both ends and the first 516 characters dropped.
                    // Shorter text makes Substring throw, and the catch returns "ERROR".
                    palabraClave = palabraClave.Trim('\0').Substring(516);
                    return palabraClave;
                }
                else palabraClave = "";
                soquete.Close();

                return "TIMEOUT PROMPT";
            }
            catch (Exception ex)
            {
                Program.Logger(ex.Message);
                try
                {
                    soquete.Close();
                }
                catch (Exception) { }
                return "ERROR";
            }
        }

        /// <summary>
        /// Syncs the screen files. Port 23 starts download mode, and port 26 carries the binary
        /// file protocol. It reads the device's .af version, downloads and extracts the screen
        /// package, and compares the versions. If they differ, or when UPDTR.DAT is present or a
        /// wipe is requested, it clears the device when needed and rebuilds UPDTR.DAT. It then
        /// uploads each listed file, zeroing the file's name in UPDTR.DAT once it is uploaded.
        /// Returns 0 on success or when nothing needed doing.
        /// </summary>
        public int UpdateScreen(string IP, BackgroundWorker worker)
        {
            Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            // The control socket on port 23 only starts the mode. The file protocol runs on the
            // other socket.
            Socket controlsoquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                try
                {
                    int i = 0;
                    controlsoquete.Connect(new IPEndPoint(IPAddress.Parse(IP), 23));//Connect to the server
                    Console.WriteLine("Sending Command\n");
                    string palabraClave = "";
                    byte[] buffer = new byte[255];
                    controlsoquete.ReceiveTimeout = 5000;
                    controlsoquete.SendTimeout = 5000;
                    // After this command the reply is read once, 5 seconds later, and only if data
                    // is waiting.
                    controlsoquete.Send(Encoding.ASCII.GetBytes("LCD DOWNLOAD \r\n"));

                    // Esperar cinco segundos
                    Thread.Sleep(5000);

                    // With nothing waiting, the buffer stays zero and the checks below end in
                    // LCD_TIMEOUT.
                    if (controlsoquete.Available > 0) controlsoquete.Receive(buffer);
                    palabraClave = Encoding.UTF8.GetString(buffer);
                    if (palabraClave.Contains("IB IN PROGRESS")) return (int)BioUpdateF.GlobalError.LCD_IB_PROGRESS;
                    if (palabraClave.Contains("PRO IN PROGRESS")) return (int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS;
                    if (palabraClave.Contains("NOT IN INFORMATION SCREEN")) return (int)BioUpdateF.GlobalError.LCD_NOT_INFORMATION;
                    // i is still 0 here, so the result depends on "STARTED" appearing in the
                    // reply.
                    if (i == 4 || !palabraClave.Contains("STARTED"))
                    {
                        Program.Logger("LCD DOWNLOAD NOT STARTED");
                        return (int)BioUpdateF.GlobalError.LCD_TIMEOUT;
                    }
                }
                catch (Exception ex)
                {
                    Program.Logger("Exception: " + ex.Message);
                    controlsoquete.Close();
                    return (int)BioUpdateF.GlobalError.LCD_TIMEOUT; // no se inició bien
                }

                try
                {
                    Thread.Sleep(100);
                    // Port 26 carries the binary commands used for the rest of this method and by
                    // UploadFile.
                    soquete.Connect(new IPEndPoint(IPAddress.Parse(IP), 26));//Connect to the server
                    worker.ReportProgress(15);
                    Thread.Sleep(100);
                    byte[] command = new byte[] { 0xfe, 0x3b };
                    // 0xfe,0x3b is sent first and its reply ignored. The reply to 0xfe,0x3c
                    // decides the mount check below.
                    byte[] wRead = TryToSend(command, soquete);
                    command = new byte[] { 0xfe, 0x3c };
                    wRead = TryToSend(command, soquete);
                    if (wRead[0] != 6 || (wRead[1] + wRead[2]) == 0) // La cosa es que me aparece [0]=0x06 [1]=0x00 [2]=0x04, y no existe el dispositivo
                    {
                        Program.Logger("Mount error");
                        return (int)BioUpdateF.GlobalError.LCD_MOUNT_ERROR;
                    }
                    command = new byte[] { 0xff, 0x82 }; // flush
                    wRead = TryToSend(command, soquete);
                    command = new byte[] { 0xff, 0x42, 0x00, 0x00 }; // Unprotect device
                    wRead = TryToSend(command, soquete);
                    // Command 0x00,0x18 carries a status text followed by a zero byte. Each
                    // progress line below is sent the same way.
                    command = GetCommand(new byte[] { 0x00, 0x18 }, "  Checking screen version...\r\n", new byte[1]);
                    wRead = TryToSend(command, soquete);
                    // Command 0x00,0x01 with a pattern returns in byte 2 the number of matching
                    // files.
                    command = GetCommand(new byte[] { 0x00, 0x01 }, "*.af", new byte[1]);
                    wRead = TryToSend(command, soquete);

                    int actualLCDScreenVersion;
                    // Any .af file present means its name is read to find the current version.
                    // None at all means version 0, so the versions differ and an upload follows.
                    if (wRead[0] == 6 && wRead[2] != 0)
                    {
                        // More than one .af file turns on the full wipe for this run and for later
                        // runs.
                        if (wRead[2] > 1)
                        {
                            Program.Logger(wRead[2].ToString() + " .af detectados, iniciando formateo.");
                            wipeOutSD = true;
                        }
                        string archivos = "";
                        // Ahora comprobar si existe algún .af
                        command = GetCommand(new byte[] { 0x00, 0x24 }, "*.af", new byte[1]);
                        wRead = TryToSend(command, soquete);
                        if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                        archivos = Encoding.UTF8.GetString(wRead).Trim('\0');
                        Program.Logger("DEBUG 1: " + archivos);

                        // Keeps reading until ".af" has arrived, since a name can come split
                        // across reads. It blocks on the socket while it waits.
                        while (!archivos.ToLower().Contains(".af"))
                        {
                            Thread.Sleep(100);
                            soquete.Receive(wRead);
                            archivos += Encoding.UTF8.GetString(wRead).Trim('\0');
                            Program.Logger("Completando...: " + archivos);
                        }
                        try
                        {
                            // Skips the 3-byte header and keeps 10 characters. The version is
                            // characters 5 and 6 of those, so "xxxxx12.af" gives 12.
                            archivos = archivos.Substring(3, 10);
                            Program.Logger("IC AF File: " + archivos);
                            // A non-numeric pair leaves the version at 0.
                            int.TryParse(archivos.Substring(5, 2), out actualLCDScreenVersion);
                            Program.Logger("Actual IC screen version: " + actualLCDScreenVersion);
                        }
                        catch (Exception ex)
                        {
                            Program.Logger("Exception: " + ex.Message);
                            return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                        }
                    }
                    else
                    {
                        // Version 0 never equals a parsed package version above 0, so an upload
                        // follows.
                        actualLCDScreenVersion = 0;
                        Program.Logger("El .af no fue encontrado");
                    }
                    Thread.Sleep(500);

                    int netScreenVersion = 0;

                    Program.Logger("Borrando temporales viejos...");
                    string path = Path.GetTempPath() + "extract";
                    // Clears what earlier runs left, so extraction only sees this download.
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    if (File.Exists(Path.GetTempPath() + "decry.zip")) File.Delete(Path.GetTempPath() + "decry.zip");
                    if (File.Exists(Path.GetTempPath() + "decry.dat")) File.Delete(Path.GetTempPath() + "decry.dat");
                    Thread.Sleep(500);
                    Program.Logger("Descargando archivos pantalla...");
                    // The result only decides whether to wait longer. A failed download shows up
                    // at File.Move below.
                    bool success = DownloadFirm("firmwarepantalla.dat");
                    BioUpdateF.ShowInfoMessage("Download OK. Updating screen...");
                    worker.ReportProgress(25);
                    // Waits 15 seconds after the download, and another 15 if it failed.
                    DateTime now = DateTime.Now;
                    do { }
                    while (now.AddMilliseconds(15000) > DateTime.Now);
                    now = DateTime.Now;
                    if (!success) // Si no pudo descargar, volver a esperar
                    {

                        Program.Logger("Esperando un rato más para descargar");
                        do { }
                        while (now.AddMilliseconds(15000) > DateTime.Now);

                    }

                    
                    Thread.Sleep(1500);
                    Program.Logger("Extrayendo.");
                    // Throws FileNotFoundException when the download produced no decry.dat. The
                    // outer catch then returns LCD_UPGRADE_ERROR.
                    File.Move(Path.GetTempPath() + "decry.dat", Path.GetTempPath() + "decry.zip");
                    ZipFile z = new ZipFile(Path.GetTempPath() + "decry.zip");
                    // A failed path check disposes the archive before rethrowing, so the zip file
                    // is not left open.
                    try { ExtractInsideFolder(z, path); } catch (Exception) { z.Dispose(); throw; }
                    now = DateTime.Now;
                    // A 5-second pause before the extracted folder is listed.
                    do { }
                    while (now.AddMilliseconds(5000) > DateTime.Now);
                    string[] subdirectoryEntries = Directory.GetDirectories(path);
                    Program.Logger("Subdir lenght: " + subdirectoryEntries.Length);
                    z.Dispose();
                    bool success2;
                    if (subdirectoryEntries.Length != 0) // Encontrar versión de archivo remoto
                    {
                        success2 = true;
                        try
                        {

                            // Only the name of the first extracted folder is kept. Its characters
                            // 5 and 6 give the package version, as with the device .af name.
                            subdirectoryEntries[0] = subdirectoryEntries[0].Split('\\', '/')[subdirectoryEntries[0].Split('\\', '/').Length - 1];
                            Program.Logger("Net AF File: " + subdirectoryEntries[0]);
                            int.TryParse(subdirectoryEntries[0].Substring(5, 2), out netScreenVersion);
                            Program.Logger("Actual net screen version: " + netScreenVersion);
                        }
                        catch (Exception ex)
                        {
                            Program.Logger("Exception: " + ex.Message);
                            Program.Logger("No se pudo leer bien la ultima version firm");
                            // 74 means the folder name was too short to hold a version.
                            return 74;
                        }

                    }
                    else success2 = false;
                    if (!success2) return (int)BioUpdateF.GlobalError.DOWNLOAD_ERROR;

                    // =====================================================================================================================================================
                    // ==========================================================Borrado de actual firm=====================================================================
                    // =====================================================================================================================================================



                    // Comprobar si existe updtr.dat en placa LCD
                    bool isNew = false;
                    // Asks whether UPDTR.DAT exists, using the same query as UploadFile's check.
                    command = GetCommand(new byte[] { 0x00, 0x05 }, "UPDTR.DAT", new byte[1]);
                    wRead = TryToSend(command, soquete);
                    if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                    // isNew is true when byte 2 is 1.
                    if (wRead[2] == 1) isNew = true;

                    // With equal versions, isNew false and no wipe requested, nothing is uploaded,
                    // and the method goes on to close and return 0.
                    if (!(netScreenVersion == actualLCDScreenVersion) || isNew == true || wipeOutSD == true)
                    {
                        string updtr = "UPDTR.DAT";
                        string archivos = "";
                        // With a wipe requested, an existing UPDTR.DAT is deleted first. It is
                        // then reopened by name just below.
                        if (wipeOutSD == true && isNew == true)
                        {
                            command = GetCommand(new byte[] { 0x00, 0x03 }, updtr, new byte[1]);
                            wRead = TryToSend(command, soquete);
                        }
                        // When the query did not report UPDTR.DAT, it is opened with mode
                        // 0x00,0x77 and closed at once, the step the log calls loading an empty
                        // list.
                        if (isNew == false)
                        {
                            Program.Logger("Cargando Updtr vacío");
                            command = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x77 });
                            wRead = TryToSend(command, soquete);
                            if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                            command = GetCommand(new byte[] { 0xfe, 0x51 }, "", new byte[2] { wRead[1], wRead[2] });
                            wRead = TryToSend(command, soquete);
                            if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                        }
                        else
                        {
                            Program.Logger("Releyendo Updtr");
                        }
                        // Reads up to 512 bytes of the list with a read handle. Byte 0 must be 6.
                        command = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 });
                        wRead = TryToSend(command, soquete);
                        if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                        else fileHandle = new byte[2] { wRead[1], wRead[2] };
                        command = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
                        wRead = TryToSend(command, soquete);
                        // Drops the 3-byte header. NULs from done entries or an empty file are
                        // trimmed at both ends.
                        archivos = Encoding.UTF8.GetString(wRead).Substring(3);
                        archivos = archivos.Trim('\0');
                        // An empty list, or a requested wipe, deletes every file except UPDTR.DAT
                        // and then rebuilds the list from the extracted package.
                        if (archivos == "" || wipeOutSD == true) // Archivo vacío o se debe formatear
                        {
                            command = GetCommand(new byte[] { 0x00, 0x18 }, "  Preparing update files. \r\n ", new byte[1]);
                            wRead = TryToSend(command, soquete);
                            command = GetCommand(new byte[] { 0x00, 0x01 }, "*.*", new byte[1]);
                            wRead = TryToSend(command, soquete);
                            if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                            // The file count arrives in a single byte, so at most 255 can be
                            // reported.
                            int aFiles = wRead[2];
                            Program.Logger("Updtr vacío, formateando..." + aFiles + " restantes");

                            while (aFiles > 1)   // Parece que el 1 es el Updtr
                            {
                                
                                string filename;
                                bool deleted = false;

                                // Each pass asks again for the first match, since deleting a file
                                // changes what comes first.
                                command = GetCommand(new byte[] { 0x00, 0x24 }, "*.*", new byte[1]);    // Flag de termino
                                wRead = TryToSend(command, soquete);
                                if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                                filename = Encoding.UTF8.GetString(wRead).Substring(3);
                                filename = filename.Trim('\0');

                                // Byte 2 holds the full name length. A shorter decoded name is
                                // completed from the next read: byte 2 = 12 with 8 characters
                                // received appends 4 more.
                                if (filename.Length != wRead[2]) // No vino completo el string
                                {
                                    int correction = wRead[2] - filename.Length; // Numero de caracteres que faltan por llegar
                                    Program.Logger(filename + " nombre incompleto, faltan char: " + correction);
                                    soquete.Receive(wRead);
                                    filename += Encoding.UTF8.GetString(wRead).Trim('\0').Substring(0, correction);
                                    Program.Logger(filename);
                                }

                                // The list file is never deleted here. If it comes first, the
                                // find-next branch below picks another name.
                                if (filename.ToLower() != "updtr.dat")
                                {
                                    command = GetCommand(new byte[] { 0x00, 0x03 }, filename, new byte[1]);
                                    wRead = TryToSend(command, soquete);
                                    if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                                    aFiles--;
                                    deleted = true;
                                    Program.Logger(filename + " borrado.");
                                }
                                // Command 0x00,0x25 asks for the next match after UPDTR.DAT.
                                if (!deleted && aFiles > 1)
                                {
                                    command = GetCommand(new byte[] { 0x00, 0x25 }, "", new byte[0]);
                                    wRead = TryToSend(command, soquete);
                                    if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                                    filename = Encoding.UTF8.GetString(wRead).Substring(3);
                                    filename = filename.Trim('\0');

                                    if (filename.Length != wRead[2]) // No vino completo el string
                                    {
                                        int correction = wRead[2] - filename.Length; // Numero de caracteres que faltan por llegar
                                        Program.Logger(filename);
                                        soquete.Receive(wRead);
                                        filename += Encoding.UTF8.GetString(wRead).Trim('\0').Substring(0, correction);
                                        Program.Logger(filename);
                                    }

                                    if (filename.ToLower() != "updtr.dat")
                                    {
                                        command = GetCommand(new byte[] { 0x00, 0x03 }, filename, new byte[1]);
                                        // Deleting a .gci name bypasses TryToSend. The reply is
                                        // polled five times at a fixed 500 ms instead of
                                        // TryToSend's waitTime-based schedule.
                                        if (!filename.ToLower().Contains(".gci"))
                                        {
                                            wRead = TryToSend(command, soquete);
                                        }
                                        else
                                        {
                                            // A poll that never finds data leaves wRead all zeros,
                                            // which fails the byte-0 check.
                                            contadorEnvios++;
                                            int ctr = 0;
                                            wRead = new byte[516];
                                            soquete.Send(command);
                                            for (; ctr < 5; ctr++)
                                            {
                                                Thread.Sleep(500);
                                                if (soquete.Available > 0)
                                                {
                                                    soquete.Receive(wRead);
                                                    break;
                                                }
                                            }
                                        }
                                        // Any refused delete aborts the update with
                                        // LCD_COMAND_ERROR.
                                        if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                                        aFiles--;
                                        Program.Logger(filename + " borrado.");
                                    }
                                }
                            }
                            // Recounts after a short pause. Exactly one file, UPDTR.DAT, must
                            // remain.
                            command = GetCommand(new byte[] { 0x00, 0x01 }, "*.*", new byte[1]);
                            Thread.Sleep(500);
                            wRead = TryToSend(command, soquete);
                            if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                            // 40 means files were left over after the wipe.
                            if (wRead[2] != 1) // Se debería restar la escritura
                            {
                                Program.Logger("Error al contar archivos. Debería dar 1, y se obtuvo " + wRead[2]);
                                return 40;
                            }

                            // Writes the new list. The handle it returns is ignored, and the list
                            // is read again just below.
                            RellenoUpdtr(soquete);
                            worker.ReportProgress(30);
                            // Releer updtr para lectura
                            command = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 });
                            wRead = TryToSend(command, soquete);
                            if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                            else fileHandle = new byte[2] { wRead[1], wRead[2] };
                            command = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
                            wRead = TryToSend(command, soquete);
                            archivos = Encoding.UTF8.GetString(wRead).Substring(3);
                            archivos = archivos.Trim('\0');
                        }
                        // A list without the "#" end mark is deleted and rebuilt. The read below
                        // uses the fileHandle that RellenoUpdtr left behind.
                        if (!archivos.Contains('#'))
                        {
                            Program.Logger("Updtr corrupto");
                            command = GetCommand(new byte[] { 0x00, 0x03 }, "UPDTR.DAT", new byte[1]);
                            wRead = TryToSend(command, soquete);
                            RellenoUpdtr(soquete);
                            command = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
                            wRead = TryToSend(command, soquete);
                            archivos = Encoding.UTF8.GetString(wRead).Substring(3);
                        }

                        worker.ReportProgress(40);
                        // Progress starts at 40 and grows by 3 per uploaded file, held at 98 so
                        // that 99 stays for the finish.
                        double porcentaje = 40;
                        int archivosCuenta = 0;

                        /******************************************************************************************
                         * **************** INICIO DE LOS SEEKS Y ESCRITURAS DE UPDTR.DAT ***********************
                         * ***************************************************************************************/

                        try
                        {
                            if (BioUpdateF.developMode) Program.Logger("Empezando lectura y subida");

                            command = GetCommand(new byte[] { 0x00, 0x18 }, "  Screen version update started. \r\n", new byte[1]);
                            wRead = TryToSend(command, soquete);

                            // Each pass reopens UPDTR.DAT, reads its first 512 bytes, and either
                            // stops at "#" or uploads the next pending name.
                            while (true)
                            {
                                // Leer siguiente archivo para subir a screen
                                command = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 }); // Abrir
                                // The open reply is not checked. Bytes 1 and 2 become the handle
                                // regardless.
                                wRead = TryToSend(command, soquete);
                                fileHandle = new byte[2] { wRead[1], wRead[2] };
                                command = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle); // Leer en el seek
                                wRead = TryToSend(command, soquete);
                                archivos = Encoding.UTF8.GetString(wRead).Substring(3);
                                //Por alguna razón finaliza
                                while (archivos.TrimEnd('\0') == "")
                                {
                                    // An all-NUL read is retried. A 0,0 handle triggers a fresh
                                    // open, and reads repeat until some text arrives.
                                    if(fileHandle[0].ToString() == "0" && fileHandle[1].ToString() == "0")
                                    {
                                        command = GetCommand(new byte[] { 0x00, 0x0A }, "UPDTR.DAT", new byte[] { 0x00, 0x72 }); // Abrir
                                        wRead = TryToSend(command, soquete);
                                        Program.Logger("Intento recuperar handler " + wRead[0] + wRead[1] + wRead[2]);
                                        fileHandle = new byte[2] { wRead[1], wRead[2] };
                                        command = GetCommand(new byte[] { 0x00, 0x0C, 0x02, 0x00 }, "", fileHandle);
                                    }
                                    wRead = TryToSend(command, soquete);
                                    archivos = Encoding.UTF8.GetString(wRead).Substring(3);
                                    if (BioUpdateF.developMode) Program.Logger("Cuidado " + archivos.TrimEnd('\0') + " mi filehandler es " + fileHandle[0] + fileHandle[1]);
                                }


                                // The first non-NUL character is the next pending entry. "#" means
                                // every name has been zeroed, so UPDTR.DAT is deleted and the loop
                                // ends.
                                if (archivos.Trim('\0')[0] == '#')
                                {
                                    Program.Logger("Éxito. Actualizando firmware.");
                                    // Terminan las escrituras
                                    command = GetCommand(new byte[] { 0x00, 0x03 }, "UPDTR.DAT", new byte[1]);
                                    wRead = TryToSend(command, soquete);

                                    worker.ReportProgress(99);
                                    break;
                                }
                                else
                                {
                                    archivos = archivos.TrimEnd('\0');
                                    // Start offset of the pending name, used later to zero it in
                                    // place. Five done characters before "B.GCI" give 5.
                                    int posicionMarca = archivos.LastIndexOf('\0') + 1;
                                    if (posicionMarca == -1) posicionMarca = 0;
                                    // Names run together, so the name is rebuilt from the dot
                                    // splits, keeping two extension characters for .af and three
                                    // otherwise. "B.GCIC.GCI#" splits into ["B", "GCIC", "GCI#"]
                                    // and gives "B.GCI".
                                    string[] parts = archivos.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries); // Separar en nombre y extensión(03)
                                    string nombre = parts[0] + "." + parts[1][0] + parts[1][1];
                                    if (!nombre.ToLower().Contains(".af")) nombre += parts[1][2].ToString();
                                    nombre = nombre.Trim('\0');

                                    string extractDir = Directory.GetDirectories(Path.GetTempPath() + "extract")[0];
                                    // parts.Length from the first pass is stored. Each later pass
                                    // has one part fewer, which drives the counts in the messages.
                                    if (archivosCuenta == 0) archivosCuenta = parts.Length;

                                    command = new byte[6] { 0xff, 0xf0, 0x00, 0x03, 0x00, 0x01 };
                                    wRead = TryToSend(command, soquete);
                                    // Shows archivosCuenta + 1 - parts.Length, which is 1 on the
                                    // first pass and 2 on the next. The device line below shows
                                    // one less.
                                    BioUpdateF.ShowInfoMessage("  Uploading files... " + (archivosCuenta + 1 - parts.Length) + " of " + archivosCuenta);

                                    command = GetCommand(new byte[] { 0x00, 0x18 }, ("  Uploading files... " + (archivosCuenta - parts.Length) + " of " + archivosCuenta + "  "), new byte[1]);
                                    wRead = TryToSend(command, soquete);
                                    
                                    // Uploading
                                    if (UploadFile(extractDir + "\\" + nombre, soquete))
                                    {
                                        // A verified upload moves progress on, then marks the name
                                        // as done in UPDTR.DAT.
                                        porcentaje = porcentaje + 3;
                                        if (porcentaje > 99) porcentaje = 98;
                                        worker.ReportProgress((int)porcentaje);
                                        // Actualizar updtr
                                        Program.Logger("SUBIDO BIEN: " + nombre);
                                        Program.Logger("Envios hechos: " + contadorEnvios);
                                        // Opens UPDTR.DAT for writing. The handle goes into the
                                        // first two bytes of the seek frame.
                                        command = GetCommand(new byte[] { 0x00, 0x0A }, updtr, new byte[] { 0x00, 0x61 });
                                        wRead = TryToSend(command, soquete);
                                        if (wRead[0] != 6) return (int)BioUpdateF.GlobalError.LCD_COMAND_ERROR;
                                        fileHandle = new byte[2] { wRead[1], wRead[2] };
                                        // Offset written as 4 bytes, high byte first, after two
                                        // placeholder bytes that the next line replaces with the
                                        // handle.
                                        byte[] buff = new byte[] { 0x00, 0x00, (byte)(posicionMarca >> 24), (byte)(posicionMarca >> 16), (byte)(posicionMarca >> 8), (byte)posicionMarca };
                                        System.Buffer.BlockCopy(fileHandle, 0, buff, 0, fileHandle.Length);
                                        command = GetCommand(new byte[] { 0xfe, 0x4f }, "", buff);
                                        wRead = TryToSend(command, soquete);
                                        int seekTries = 0;
                                        // Six failed seek answers return LCD_UPDTR_ERROR.
                                        while (wRead[2] != 1 || wRead[0] != 6)
                                        {
                                            Program.Logger("Respuesta de seek de Updtr: [0]=" + wRead[0] + " [1]=" + wRead[1] + " [2]=" + wRead[2]);
                                            if (++seekTries == 6) return (int)BioUpdateF.GlobalError.LCD_UPDTR_ERROR;
                                            wRead = TryToSend(command, soquete);
                                        }
                                        // Actualizar updtr
                                        byte[] temp = new byte[nombre.Length];
                                        // A zero buffer as long as the name. Writing it over the
                                        // name makes the next pass find its last NUL after this
                                        // entry.
                                        for (int i = 0; i < nombre.Length; i++) temp[i] = 0;
                                        buff = new byte[temp.Length + fileHandle.Length];
                                        System.Buffer.BlockCopy(temp, 0, buff, 0, temp.Length);
                                        System.Buffer.BlockCopy(fileHandle, 0, buff, temp.Length, fileHandle.Length);
                                        command = GetCommand(new byte[] { 0x00, 0x10, 0x00, (byte)temp.Length }, "", buff);
                                        wRead = TryToSend(command, soquete);
                                        // The echoed byte 2 must equal the name length, which is
                                        // under 256.
                                        if (wRead[0] != 6 || wRead[2] != nombre.Length)
                                        {
                                            Program.Logger("Respuesta de borrar bytes de Updtr: [0]=" + wRead[0] + " [1]=" + wRead[1] + " [2]=" + wRead[2]);
                                            return (int)BioUpdateF.GlobalError.LCD_UPDTR_ERROR;
                                        }
                                        // Closing releases the write handle before the next pass
                                        // reopens UPDTR.DAT for reading.
                                        command = GetCommand(new byte[] { 0xfe, 0x51 }, "", fileHandle);
                                        wRead = TryToSend(command, soquete);
                                    }
                                    else
                                    {
                                        Program.Logger("SUBIDO MAL: " + nombre);
                                        Program.Logger("Envios..." + contadorEnvios);
                                        // Deletes the partly uploaded device file. UPDTR.DAT is
                                        // not touched, so the next run retries the same name.
                                        command = GetCommand(new byte[] { 0x00, 0x03 }, nombre, new byte[1]);
                                        TryToSend(command, soquete);
                                        return (int)BioUpdateF.GlobalError.LCD_FILE_ERROR;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.Logger("Exception: " + ex.Message);
                            return (int)BioUpdateF.GlobalError.LCD_FILE_ERROR;
                        }
                    }

                    // Cerrar comunicacion
                    soquete.Close();
                    // Only the file socket is closed here. The control socket is closed after the
                    // method leaves this try block.
                    Console.WriteLine("Closing screen comunication\n");
                }

                catch (Exception ex)
                {
                    Program.Logger("Exception: " + ex.Message);
                    controlsoquete.Close();
                    soquete.Close();
                    // Errors on the file socket outside the upload loop, including a missing
                    // download, end here.
                    return (int)BioUpdateF.GlobalError.LCD_UPGRADE_ERROR; // no se inició bien
                }
                Program.Logger("FIN");
                controlsoquete.Close();
                BioUpdateF.ShowInfoMessage("Screen version updated");
                worker.ReportProgress(99);
                // 0 also covers the case where the versions already matched and nothing was
                // uploaded.
                return 0;
            }
            catch (Exception ex)
            {
                Program.Logger("Exception: " + ex.Message);
                // 70 is returned for exceptions that escape both inner handlers.
                return 70; // no se inició bien
            }
            finally
            {
                // Both sockets are closed again on every exit. Errors from closing are ignored.
                try
                {
                    controlsoquete.Close();
                }
                catch (Exception) { }
                try
                {
                    soquete.Close();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Sends a frame and waits up to five polls for one reply. It returns a 516-byte buffer,
        /// which stays all zeros when nothing arrived, so callers' byte-0 checks fail on silence.
        /// </summary>
        public byte[] TryToSend(byte[] bytesToSend, Socket soquete)
        {
            // The first poll waits waitTime ms, and each later poll 50 ms more. With waitTime 300
            // and contadorErrores 2, the waits are 320, 370, 420, 470 and 520 ms, about 2.1 s at
            // most.
            int orderDelay = waitTime;
            contadorEnvios++;
            int wait = 0;
            // A fresh buffer on every call, so bytes from an earlier reply never carry over.
            byte[] wRead = new byte[516];
            // Counts every frame, including resends, in contadorEnvios.
            soquete.Send(bytesToSend);
            while (wait < 5)
            {
                DateTime start = DateTime.Now;
                // Each recorded error adds 10 ms, so a device that keeps failing gets more time to
                // answer.
                do { } while (start.AddMilliseconds(orderDelay + contadorErrores * 10) > DateTime.Now);
                // One Receive takes whatever has arrived. A reply split across packets leaves the
                // rest in the socket for the next call, which UpdateScreen reads when names arrive
                // short.
                if (soquete.Available > 0)
                {
                    soquete.Receive(wRead);
                    break;
                }
                wait++;
                orderDelay = orderDelay + 50;
            }
            // Callers decode the full buffer, which is why their text checks trim NULs.
            return wRead;
        }
    }
}
