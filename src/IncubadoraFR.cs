/*
 * Updates, clock-syncs and configures an IC1020FR incubator over an FTDI USB serial link.
 * UpdateFirm either takes a local hex file in develop mode or calls DownloadFirm. DownloadFirm
 * fetches an index file and then the encrypted image it names, decrypts that image with Twofish
 * into decry.dat in the temp folder and checks its MD5. The shared filename field then points
 * doIC1020FRUpdate at that file. UpdateFirm switches the device's text terminal into bootloader
 * mode at 9600 baud, reopens at 115200 and hands over to doIC1020FRUpdate, which parses Intel HEX
 * into a 128 KiB image and erases, writes and CRC-verifies it block by block. ClockSync,
 * ConfigMode and SendCommand share a prompt-then-echo terminal protocol, and each public entry
 * that talks to the device first creates a new FTDI_Port and sets port, because Connect,
 * TerminalSend and TerminalRead use both.
 */
namespace BioUpdate
{
    using Ionic.Zip;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Device-facing methods return 0 for success and otherwise mostly BioUpdateF.GlobalError
    /// values cast to int, with a few bare numeric codes.
    /// </summary>
    internal class IncubadoraFR : IncubadoraBase
    {
        /// <summary>
        /// Serial link to the device, replaced by a new instance at the start of UpdateFirm,
        /// ClockSync and ConfigMode and closed before most of their returns.
        /// </summary>
        private FTDI_USBConverter FTDI_Port;
        /// <summary>
        /// Static, so all instances share it; doIC1020FRUpdate replaces it with one built on the
        /// current FTDI_Port each time it runs.
        /// </summary>
        private static MicrochipBootloader MicrochipBootloader;
        /// <summary>
        /// Device name that Connect passes to OpenUSBConverter; each public entry sets it before
        /// calling Connect.
        /// </summary>
        private string port;

        /// <summary>
        /// Kept so doIC1020FRUpdate can report progress (25, 50, 75, 99) to the worker UpdateFirm
        /// received.
        /// </summary>
        public BackgroundWorker myWorker;
        /// <summary>
        /// Local firmware path stored by setFirmFile; UpdateFirm uses it only when
        /// BioUpdateF.developMode is true and this is neither null nor empty.
        /// </summary>
        public string filenameTemp;

        /// <summary>
        /// True when a firmware file is ready: taken from DownloadFirm's result, or forced true in
        /// develop mode.
        /// </summary>
        private bool downloadFlag;
        /// <summary>
        /// Path of the Intel HEX text that doIC1020FRUpdate parses: the temp decry.dat written by
        /// DownloadFirm, or filenameTemp in develop mode.
        /// </summary>
        public string filename;
        /// <summary>
        /// Milliseconds the line is held in break before the bootloader session; UpdateFirm raises
        /// it to 5000 when the device does not acknowledge the firmware command, and nothing here
        /// sets it back.
        /// </summary>
        public int WaitToUpdate = 3000;
        /// <summary>
        /// First line of the downloaded index file, or the local path in develop mode;
        /// GetNewFirmVer returns it.
        /// </summary>
        private string verString;

        public void setFirmFile(string FirmFile)
        {
            filenameTemp = FirmFile;
        }

        /// <summary>
        /// Returns false only when all three open attempts at 9600 baud fail. On success it sets
        /// 10/10 timeouts and sends EXITMODBUS before callers begin their terminal exchanges. An
        /// already-open link is closed first, so every attempt starts from a closed port.
        /// </summary>
        public bool Connect()
        {
            if (FTDI_Port.IsConected)
            {
                FTDI_Port.CloseUSBConverter();
            }
            int numTry = 0;
            while (numTry<3)
            {
                FTDI_Port.OpenUSBConverter(port, 9600);
                numTry++;
                if (FTDI_Port.IsConected)
                {
                    FTDI_Port.SetUSBTimeOuts(10, 10);
                    break;
                }
            }
            
            // numTry is 3 after the third attempt whether or not it succeeded, so IsConected is
            // checked as well to keep a success on the last try from counting as failure.
            if (numTry >= 3 && FTDI_Port.IsConected == false)
            {
                FTDI_Port.CloseUSBConverter();
                return false;
            }
            byte[] send = Encoding.ASCII.GetBytes("EXITMODBUS");
            // 10u matches the ten bytes of EXITMODBUS; no carriage return follows it.
            FTDI_Port.WriteUSBConverter(ref send, 10u);
            return true;
        }

        /// <summary>
        /// Returns true only when both downloads succeed and the MD5 of the decrypted file equals
        /// the one stored in the image. The first phase fetches fileName from Program.ftpPath into
        /// the temp folder, reads its first line as the name of the encrypted image, deletes the
        /// index file and then fetches the image. The second phase decrypts and checks the image.
        /// Any exception returns false, and exceptions in the second phase are also logged.
        /// </summary>
        public bool DownloadFirm(string fileName)
        {
            string masterFile;
            FileStream fileStreamM = null;
            FileStream fileStreamDecFw = null;
            try
            {

                if (File.Exists(Path.GetTempPath() + fileName))
                {
                    File.Delete(Path.GetTempPath() + fileName);
                }
                WebClient webClient = new WebClient();
                webClient.DownloadFile(Program.ftpPath + fileName, Path.GetTempPath() + fileName);

                fileStreamM = File.Open(Path.GetTempPath() + fileName, FileMode.Open);

                if (File.Exists(Path.GetTempPath() + "decry.dat"))
                {
                    File.Delete(Path.GetTempPath() + "decry.dat");
                }
                // decry.dat is created before the image is fetched, so the catch below must
                // dispose it if a later step throws.
                fileStreamDecFw = File.Create(Path.GetTempPath() + "decry.dat");


                StreamReader reader = new StreamReader(fileStreamM);
                // Only the first line is read; it names the encrypted image on the server and is
                // kept in verString for GetNewFirmVer.
                masterFile = reader.ReadLine();
                verString = masterFile;
                reader.Dispose();
                fileStreamM.Close();
                File.Delete(Path.GetTempPath() + fileName);

                // A name that resolves outside the temp folder is refused before the download and
                // the deletes below build paths from it; decry.dat is closed but left on disk.
                if (!StaysInTempPath(masterFile))
                {
                    fileStreamDecFw.Dispose();
                    return false;
                }

                if (File.Exists(Path.GetTempPath() + masterFile))
                {
                    File.Delete(Path.GetTempPath() + masterFile);
                }

                webClient = new WebClient();
                webClient.DownloadFile(Program.ftpPath + masterFile, Path.GetTempPath() + masterFile);
            }
            catch (Exception)
            {
                if (fileStreamM != null)
                {
                    fileStreamM.Dispose();
                }
                if (fileStreamDecFw != null)
                {
                    fileStreamDecFw.Dispose();
                }
                return false;
            }
          

          
            try
            {
                // Image layout: 8 bytes of salt, then an IV of one cipher block, then a 16-byte
                // MD5 of the plaintext, then ciphertext to the end of the file.
                fileStreamM = File.Open(Path.GetTempPath() + masterFile, FileMode.Open);

    
                byte[] pwBuff = new byte[8];
                fileStreamM.Read(pwBuff, 0, pwBuff.Length);
                // The key is SHA-256 over the 8 salt bytes followed by the UTF-8 bytes of the
                // string Utilities.HashPascal returns, giving 32 bytes, a 256-bit Twofish key.
                string pKey = Utilities.HashPascal("FIRMWARE_KEY_PLACEHOLDER");

                byte[] keyBytes = Encoding.UTF8.GetBytes(pKey);

                SHA256 sha2 = System.Security.Cryptography.SHA256.Create();
                sha2.Initialize();
                // TransformBlock and then TransformFinalBlock hash salt and key bytes as one
                // message; Hash is only available after the final block.
                sha2.TransformBlock(pwBuff, 0, pwBuff.Length, null, 0);
                sha2.TransformFinalBlock(keyBytes, 0, keyBytes.Length);
                byte[] calcKey = sha2.Hash;

                var twoFish = new TwofishManaged();

                // BlockSize is in bits, so dividing by 8 gives the IV length in bytes (16 for
                // Twofish's 128-bit block).
                byte[] IVBuff = new byte[twoFish.BlockSize / 8];
                fileStreamM.Read(IVBuff, 0, IVBuff.Length);

                byte[] hashBuff = new byte[16];
                fileStreamM.Read(hashBuff, 0, hashBuff.Length);

                twoFish.Key = calcKey;
                twoFish.Mode = CipherMode.CBC;
                twoFish.IV = IVBuff;
                ICryptoTransform decryptor = twoFish.CreateDecryptor(calcKey, IVBuff);
                // Ciphertext written into this CryptoStream is CBC-decrypted into decry.dat.
                var cryptostream = new CryptoStream(fileStreamDecFw, decryptor, CryptoStreamMode.Write);

                byte[] encBuff = new byte[fileStreamM.Length];
                // Taken after the header has been consumed, so encLength is the ciphertext length
                // alone: a 1064-byte image with a 16-byte IV gives 1064 − 8 − 16 − 16 = 1024.
                long encLength = fileStreamM.Length - fileStreamM.Position;
                fileStreamM.Read(encBuff, 0, encBuff.Length);
                cryptostream.Write(encBuff, 0, encBuff.Length);

                fileStreamDecFw.SetLength(encLength);

                // The last plaintext byte holds the pad length, as in PKCS#7: a final byte of 5
                // means 5 bytes are cut from the end.
                fileStreamDecFw.Position = fileStreamDecFw.Length - 1;
                int padLength = fileStreamDecFw.ReadByte();
                fileStreamDecFw.SetLength(fileStreamDecFw.Length - padLength);

                fileStreamM.Dispose();
                fileStreamDecFw.Dispose();


                // The trimmed decry.dat is reopened and read whole, so the MD5 covers exactly the
                // plaintext that remains.
                fileStreamM = File.Open(Path.GetTempPath() + "decry.dat", FileMode.Open);

               
                MD5 md5 = System.Security.Cryptography.MD5.Create();
                byte[] FirmBuff = new byte[fileStreamM.Length];
                fileStreamM.Read(FirmBuff, 0, FirmBuff.Length);

                md5.Initialize();
                md5.TransformFinalBlock(FirmBuff, 0, FirmBuff.Length);
                byte[] calcHash = md5.Hash;


                fileStreamM.Dispose();
                fileStreamM.Close();
                fileStreamDecFw.Close();
                fileStreamDecFw.Dispose();
                // Only the encrypted image is deleted; decry.dat stays for doIC1020FRUpdate, which
                // reaches it through filename.
                File.Delete(Path.GetTempPath() + masterFile);



                // Compares the 16 computed bytes with the stored hashBuff; any difference returns
                // false, and UpdateFirm then reports DOWNLOAD_ERROR.
                if (calcHash.SequenceEqual(hashBuff))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                fileStreamM.Dispose();
                fileStreamDecFw.Dispose();
                Program.Logger("Exception downloading firm: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves the temp folder and temp+name to full paths and accepts the name only when the
        /// result is strictly longer than the folder and starts with it, compared
        /// case-insensitively. An empty name resolves to the folder itself and fails the length
        /// test; "..\x" resolves into the parent folder and fails the prefix test.
        /// </summary>
        private static bool StaysInTempPath(string name)
        {
            string tempDir = Path.GetFullPath(Path.GetTempPath());
            string fullPath = Path.GetFullPath(Path.GetTempPath() + name);
            return fullPath.Length > tempDir.Length && fullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase);
        }

        public void setParent(BioUpdateF parent)
        {
        }

        /// <summary>
        /// Runs on the BackgroundWorker and returns 0 or an error code. The steps run in a fixed
        /// order: the firmware is obtained before the port is touched, Connect must succeed, the
        /// terminal command switches the device toward its bootloader, and only then does
        /// doIC1020FRUpdate run at 115200 baud.
        /// </summary>
        public int UpdateFirm(String targetPort, BackgroundWorker worker, DoWorkEventArgs e)
        {
            myWorker = worker;
            worker.ReportProgress(10);
            int result = 5;
            FTDI_Port = new FTDI_USBConverter();
            port = targetPort;
            this.filename = Path.GetTempPath() + "decry.dat";

            // Develop mode skips download and decryption and sends the local file straight to the
            // hex parser.
            if (BioUpdateF.developMode == true && this.filenameTemp != "" && this.filenameTemp != null)
            {
                this.filename = filenameTemp;
                verString = filename;
                this.downloadFlag = true;
            }
            else
            {
                this.downloadFlag = this.DownloadFirm("firmware.dat");
            }

            // If the download fails, && skips Connect, and the else branch uses downloadFlag to
            // tell the two failures apart.
            if (downloadFlag && Connect())
            {
                try
                {
                    BioUpdateF.ShowInfoMessage("Download OK. Updating...");
                    worker.ReportProgress(15);
                    Program.Logger("Firmware download OK");
                    Program.Logger("Starting firmware upgrade");

                    string comando = "FIRMWARE DOWNLOAD";
                    string respuesta = "FIRMWARE UPDATE STARTED";
                    string bufferS = "";
                    DateTime Inicio;

                    char[] readB = comando.ToCharArray();
                    byte[] output = new byte[comando.Length];
                    byte[] input = new byte[1];

                    FTDI_Port.CloseUSBConverter();
                    // The link is reopened at 9600 so the terminal exchange starts from a fresh
                    // open.
                    FTDI_Port.OpenUSBConverter(targetPort, 9600);

                    // A lone carriage return goes first, then the command in two parts with pauses
                    // between them, then a closing carriage return.
                    output[0] = 13;
                    FTDI_Port.WriteUSBConverter(ref output, 1u);
                    Thread.Sleep(100);

                    for (int i = 0; i < comando.Length; i++)
                    {
                        output[i] = (byte)readB[i];
                    }

                    output = Encoding.UTF8.GetBytes("FIRMWARE ");
                    FTDI_Port.WriteUSBConverter(ref output, (uint)output.Length);
                    Thread.Sleep(200);
                    output = Encoding.UTF8.GetBytes("DOWNLOAD");
                    FTDI_Port.WriteUSBConverter(ref output, (uint)output.Length);
                    Thread.Sleep(100);
                    output[0] = 13;
                    FTDI_Port.WriteUSBConverter(ref output, 1u);


                    // Reply bytes are collected until 300 ms pass with nothing new; each received
                    // byte restarts the window.
                    Inicio = DateTime.Now;
                    while (Inicio.AddMilliseconds(300) > DateTime.Now)
                    {
                        if (FTDI_Port.ReadUSBConverter(input, 1) == 1)
                        {
                            bufferS = bufferS + ((char)input[0]).ToString();
                            Inicio = DateTime.Now;
                        }
                    }

                    // Busy states reported by the device end the update with their own codes
                    // before anything is flashed.
                    if (bufferS.Contains("IB IN PROGRESS"))
                    {
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.LCD_IB_PROGRESS;
                    }
                    if (bufferS.Contains("PRO IN PROGRESS"))
                    {
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS;
                    }
                    // A missing acknowledgement is only logged; the update continues with the
                    // break period raised to 5000 ms.
                    if (!bufferS.Contains(respuesta))
                    {
                        FTDI_Port.CloseUSBConverter();
                        Program.Logger("Can't start bootloader..Trying to update anyway...");
                        WaitToUpdate = 5000;
                    }

                    FTDI_Port.CloseUSBConverter();
                    // At 115200 baud the line is held in break for WaitToUpdate milliseconds and
                    // then released before doIC1020FRUpdate starts the bootloader session.
                    FTDI_Port.OpenUSBConverter(targetPort, 115200);
                    FTDI_Port.SetBreakOn();

                    Inicio = DateTime.Now;
                    do
                    {

                    } while (Inicio.AddMilliseconds(WaitToUpdate) > DateTime.Now);


                    FTDI_Port.SetBreakOff();
                    result = doIC1020FRUpdate();

                    do
                    {
                    } while (result == 5);

                    // Nonzero codes from doIC1020FRUpdate pass straight through; that method has
                    // already closed the port on those paths.
                    if (result != 0)
                    {
                        return result;
                    }
                    worker.ReportProgress(99);

                }
                catch (Exception ex)
                {
                    Program.Logger("Exception: " + ex.Message);
                    FTDI_Port.CloseUSBConverter();
                    return (int)BioUpdateF.GlobalError.UNEXPECTED_EXIT;
                }
            }
            else
            {
                if (!downloadFlag)
                {
                    return (int)BioUpdateF.GlobalError.DOWNLOAD_ERROR;
                }
                else
                {
                    return (int)BioUpdateF.GlobalError.INCUBATOR_NOT_RESPONSE;
                }
            }
            return 0;
        }


        /// <summary>
        /// Loads the hex file and builds a 128 KiB memory image from its records. It then erases,
        /// writes and verifies flash through MicrochipBootloader in 128-byte blocks, always
        /// skipping blocks 0 to 7 (addresses below 1024). Returns 0 after RunApplication, or an
        /// error code with the port closed. A file without an end record (ReadLine gives null) or a
        /// line too short for its Substring calls throws into the outer catch and yields
        /// UNEXPECTED_EXIT.
        /// </summary>
        private int doIC1020FRUpdate()
        {
            try
            {
                string msjReport = "";
                Byte[] memoryImage;
                bool[] validAdd;
                string fileStr = "";

                MicrochipBootloader = new MicrochipBootloader(FTDI_Port);


                // The bootloader session starts before the file is read, so a format error found
                // later leaves the device in the bootloader with the port closed.
                MicrochipBootloader.StartBootLoaderFirmware();

                // The file is read whole into one string with "\n" line ends, so parsing works
                // from memory.
                StreamReader file = new StreamReader(filename);

                while (!file.EndOfStream)
                {
                    fileStr += file.ReadLine();
                    fileStr += "\n";
                }

                file.Dispose();
                file.Close();

                StringReader stringReader = new StringReader(fileStr);

                // Bytes the file never sets stay 0xFF, and validAdd marks which addresses it did
                // set; both arrays hold 131072 entries, which is 1024 blocks of 128 bytes.
                memoryImage = new Byte[1024 * 128];
                validAdd = new bool[1024 * 128];
                // Receives data records at 0x300000 to 0x30000D (14 bytes).
                byte[] first_config_memory = new byte[14];
                for (int i = 0; i < memoryImage.Length; i++)
                {
                    memoryImage[i] = 0xFF;
                }
                for (int i = 0; i < validAdd.Length; i++)
                {
                    validAdd[i] = false;
                }
                for (int i = 0; i < first_config_memory.Length; i++)
                {
                    first_config_memory[i] = 0xFF;
                }
                string rdLine;
                int count, _add = 0, _seg = 0, _as = 0;

                int dataType;
                uint add_aux;
                int _crc, data;
                bool hex_finish;

                rdLine = "";
                count = 0;
                _crc = 0;
                data = 0;
                add_aux = 0;

                hex_finish = false;
                // Each record is Intel HEX: ':' followed by hex pairs for byte count, 16-bit
                // address, record type, data and checksum. _as sums every record byte except the
                // checksum.
                while (!hex_finish)
                {
                    rdLine = stringReader.ReadLine();
                    _as = 0;
                    if (rdLine[0] != ':')
                    {
                        FTDI_Port.CloseUSBConverter();
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("FIRMWARE_FILE_FORMAT_ERROR");
                        }
                        return (int)BioUpdateF.GlobalError.FIRMWARE_FILE_FORMAT_ERROR;
                    }
                    // Characters 1–2 hold the byte count; a count of 0x10 means 16 data pairs at
                    // characters 9 to 40.
                    string str = rdLine.Substring(1, 2);
                    try
                    {
                        count = Convert.ToInt32(str, 16);
                    }
                    catch (Exception)
                    {
                        FTDI_Port.CloseUSBConverter();
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("BAD FIRMWARE LINE HEADER");
                        }
                        return (int)BioUpdateF.GlobalError.FIRMWARE_LINE_HEADER_ERROR;
                    }
                    _as += count;

                    // Characters 3–6 hold the address and characters 7–8 the type.
                    str = rdLine.Substring(3, 4);
                    try
                    {
                        _add = Convert.ToInt32(str, 16);
                    }
                    catch (Exception)
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("BAD FLASH ADDRESS FORMAT");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.FIRMWARE_FLASH_ADDRESS_ERROR;
                    }
                    // Both address bytes enter the sum: 0x1234 adds 0x12 + 0x34.
                    _as += (_add / 256) + (_add & 0xFF);

                    str = rdLine.Substring(7, 2);
                    try
                    {
                        dataType = Convert.ToInt32(str, 16);
                    }
                    catch (Exception)
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("BAD DATA TYPE FORMAT");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return 34;
                    }
                    _as += dataType;
                    // Type 0 is data, type 4 sets the upper 16 address bits, type 1 ends parsing,
                    // and any other type is rejected.
                    if (dataType == 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            str = rdLine.Substring(9 + (i * 2), 2);
                            try
                            {
                                data = Convert.ToInt32(str, 16);
                            }
                            catch (Exception)
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger("BAD DATA BYTE FORMAT");
                                }
                                FTDI_Port.CloseUSBConverter();
                                return (int)BioUpdateF.GlobalError.FIRMWARE_FLASH_DATA_ERROR;
                            }
                            // Absolute address is the record address plus the byte's offset plus
                            // the current extended segment.
                            add_aux = (uint)(_add + i + _seg);
                            _as += data;

                            // Bytes at or above 131072 are left out of the image, except those in
                            // the 14-byte window at 0x300000 (2048 × 1024 + 1024 × 1024), which go
                            // to first_config_memory.
                            if (add_aux < (1024 * 128))
                            {
                                memoryImage[_add + i + _seg] = (byte)data;
                                validAdd[_add + i + _seg] = true;
                            }
                            if ((add_aux >= (2048 * 1024 + 1024 * 1024)) && ((add_aux <= 2048 * 1024 + 1024 * 1024 + 13)))
                            {
                                first_config_memory[add_aux - 0x00300000] = (byte)data;
                            }
                        }
                    }
                    else if (dataType == 4)
                    {


                        str = rdLine.Substring(9, 4);
                        try
                        {
                            // Type 4 carries a 16-bit value that becomes bits 16–31 of later
                            // addresses: for ":020000040030CA", _seg becomes 0x30 × 65536 =
                            // 0x300000.
                            _seg = Convert.ToInt32(str, 16);
                        }
                        catch (Exception)
                        {
                            if (BioUpdateF.TestingFR)
                            {
                                Program.Logger("BAD ADDRESS SEGMENT FORMAT");
                            }
                            FTDI_Port.CloseUSBConverter();
                            return (int)BioUpdateF.GlobalError.FIRMWARE_SEGMENT_ERROR;
                        }
                        _as += (_seg / 256) + (_seg & 0xFF);
                        _seg = _seg * 65536;
                    }
                    else if (dataType == 1)
                    {

                        hex_finish = true;

                    }
                    else
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("DATA TYPE NOT RECOGNIZED");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.FIRMWARE_FLASH_DATA_TYPE_ERROR;
                    }
                    // The checksum pair sits right after the count data pairs; for a type 4 record
                    // (count 2) it starts at character 13.
                    str = rdLine.Substring(9 + (count * 2), 2);
                    try
                    {
                        _crc = Convert.ToInt32(str, 16);
                    }
                    catch (Exception)
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("BAD CRC FORMAT");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.FIRMWARE_CRC_ERROR;
                    }
                    // The two's complement of the low byte of the sum must equal the checksum. For
                    // ":0100000041BE" the sum is 0x01 + 0x41 = 0x42, and (~0x42 + 1) & 0xFF =
                    // 0xBE, which matches.
                    _as &= 0xFF;
                    _as = ~_as;
                    _as++;
                    _as &= 0xFF;
                    if (_as != _crc)
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("CRC ERROR ON FIRMWARE FILE");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.FIRMWARE_CRC_MISMATCH;
                    }
                }
                int lineWriteCount = 0;
                for (int j = 8 * 128; j < validAdd.Length; j += 128)
                {
                    for (int i = 0; i < 128; i++)
                    {
                        if (validAdd[j + i] == true)
                        {
                            lineWriteCount++;
                            break;
                        }
                    }
                }

                bool _valid;

                // In each block from 8 up that holds at least one file byte, every even address
                // the file left unset gets 0xFF XORed with the low byte of (address byte 1 +
                // address byte 0) and is marked valid. For i = 0x0402 that gives 0xFF ^ 0x06 =
                // 0xF9. Odd addresses and fully empty blocks stay 0xFF.
                for (int j = 8; j < (memoryImage.Length / 128); j++)
                {
                    _valid = false;
                    for (int i = (j * 128); i < ((j * 128) + 128); i++)
                    {
                        if (validAdd[i] == true)
                        {
                            _valid = true;
                            break;
                        }
                    }
                    if (_valid == true)
                    {
                        for (int i = (j * 128); i < ((j * 128) + 128); i++)
                        {
                            if ((validAdd[i] == false) && i % 2 == 0)
                            {
                                memoryImage[i] = (byte)((((i >> 8) & 0xFF) + (i & 0xFF)) & 0xFF ^ memoryImage[i]);
                                validAdd[i] = true;
                            }
                        }
                    }
                }


                /* Erase the Flash Memory */


                int _try = 0;

                Program.Logger("---- Erasing Flash Memory...");
                myWorker.ReportProgress(25);

                // Blocks 8 to 1023 are erased one block per call, at byte address i × 128, so
                // block 8 starts at 1024.
                for (int i = 8; i < (memoryImage.Length / 128); i++)
                {
                    _try = 0;
                    // Up to six attempts per block. A failure purges the port and sends two STX
                    // before the next attempt, and the sixth failure closes the port and returns
                    // FLASH_MEMORY_ERASE_ERROR. Setting _try to 10 leaves the loop after success.
                    while (_try < 6)
                    {
                        if (BioUpdateF.TestingFR)
                        {
                            Console.WriteLine("Erasing blocks from " + i.ToString() + " to " + (i + 8 - 1).ToString() + " of " + ((memoryImage.Length / 128) - 1).ToString() + "...");
                        }

                       msjReport = "Erasing block " + i.ToString() + " of " + ((memoryImage.Length / 128) - 1).ToString() + "...";
                        if ((MicrochipBootloader.EraseFlashMemoryBlocks((uint)(i * 128), 1)) == 0)//Command Ok
                        {
                            if (BioUpdateF.TestingFR)
                            {
                                Console.WriteLine(msjReport + "Done.");
                            }
                            _try = 10; // exit loop
                        }
                        else
                        {
                            if (_try == (6 - 1))
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger(msjReport + "Fail.");
                                }
                                Console.WriteLine("An error occurred during erase operation");
                                FTDI_Port.CloseUSBConverter();
                                return (int)BioUpdateF.GlobalError.FLASH_MEMORY_ERASE_ERROR;
                            }
                            else
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger(msjReport + "Fail.");
                                }
                                FTDI_Port.Purge();
                                MicrochipBootloader.SendSTX();
                                MicrochipBootloader.SendSTX();
                            }
                        }
                        _try++;
                    }
                }

                /* Write the flash memory */

                Program.Logger( "---- Writing Flash Memory...");
                myWorker.ReportProgress(50);

                bool isFF;
                byte[] tmp = new byte[128];
                // Blocks are written from the top (1023) down to 8, with the same six-attempt
                // retry as the erase; a block that is all 0xFF counts as done without a write.
                for (int i = ((memoryImage.Length / 128) - 1); i >= 8; i--)
                {
                    // tmp is filled once per block, before the retry loop, and the same buffer is
                    // passed on each attempt.
                    Array.Copy(memoryImage, i * 128, tmp, 0, 128);
                    _try = 0;
                    while (_try < 6)
                    {
                        msjReport = "Writing block " + i.ToString() + "...";
                        isFF = true;
                        for (int j = 0; j < 128; j++)
                        {
                            if (tmp[j] != 0xFF)
                            {
                                isFF = false;
                                break;
                            }
                        }
                        if (isFF == false)
                        {
                            if ((MicrochipBootloader.WriteFlashMemoryBlocks((uint)(i * 128), 1, ref tmp)) == 0)//Command Ok
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Console.WriteLine(msjReport + "Done.");
                                }
                                _try = 10; // exit loop
                            }
                            else
                            {
                                if (_try == (6 - 1))
                                {
                                    if (BioUpdateF.TestingFR)
                                    {
                                        Program.Logger(msjReport + "Fail.");
                                    }
                                    Console.WriteLine("An error occurred during write operation");
                                    FTDI_Port.CloseUSBConverter();
                                    return (int)BioUpdateF.GlobalError.FLASH_MEMORY_WRITE_ERROR;
                                }
                                else
                                {
                                    if (BioUpdateF.TestingFR)
                                    {
                                        Program.Logger(msjReport + "Fail.");
                                    }
                                    FTDI_Port.Purge();
                                    MicrochipBootloader.SendSTX();
                                    MicrochipBootloader.SendSTX();
                                }
                            }
                            _try++;
                        }
                        else
                        {
                            Console.WriteLine(msjReport + "Done.");
                            _try = 10; // exit loop

                        }
                    }
                }

                // The same XOR is applied again to every even address marked valid, file data and
                // fill alike. Since XOR twice with one value restores the original, fill bytes
                // return to 0xFF, while file bytes now hold data XOR that value; the verify CRCs
                // are computed over this image.
                for (int i = 8 * 128; i < memoryImage.Length; i++)
                {
                    if ((validAdd[i] == true) && ((i % 2) == 0))
                    {
                        memoryImage[i] = (byte)((((i >> 8) & 0xFF) + (i & 0xFF)) & 0xFF ^ memoryImage[i]);
                    }
                }

                /* Verifying the flash memory */
                int[] crc_recv = new int[8];
                int[] crc_calc = new int[8];
                Byte[] TEMP = new Byte[1024];
                bool isError = false;
                Console.WriteLine("");
                Program.Logger("---- Verifying Flash Memory...");
                myWorker.ReportProgress(75);

                // Verification runs in groups of eight blocks (1024 bytes), asking the device for
                // eight CRCs starting at i × 128.
                for (int i = 8; i < (memoryImage.Length / 128); i += 8)
                {
                    _try = 0;
                    while (_try < 6)
                    {
                        msjReport = "Verifying blocks from " + i.ToString() + " to " + (i + 8 - 1).ToString() + " of " + ((memoryImage.Length / 128) - 1).ToString() + "...";
                        if ((MicrochipBootloader.ReadCRCFlashMemory((uint)(i * 128), 8, ref crc_recv)) == 0)//Command Ok
                        {
                            Array.Copy(memoryImage, i * 128, TEMP, 0, (1024));

                            for (int j = 0; j < 8; j++)
                            {
                                // Each local CRC16 covers a growing prefix of the group: j = 0
                                // covers the first 128 bytes, j = 2 the first 384 and j = 7 all
                                // 1024. crc_recv[j] is compared with it.
                                crc_calc[j] = (int)MicrochipBootloader.CRC16(TEMP, ((j + 1) * 128));
                            }
                            isError = false;
                            for (int j = 0; j < 8; j++)
                            {
                                if (crc_calc[j] != crc_recv[j])
                                {
                                    isError = true;
                                }
                            }
                            // A CRC mismatch fails at once without retry; only a missing reply is
                            // retried, with the same six-attempt scheme as erase and write.
                            if (isError == false)
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Console.WriteLine(msjReport + "OK");
                                }
                                _try = 10; // exit loop

                            }
                            else
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger(msjReport + "CRC Fail.");
                                }
                                Console.WriteLine("CRC Verifycation failed.");
                                FTDI_Port.CloseUSBConverter();
                                return (int)BioUpdateF.GlobalError.FLASH_MEMORY_VERIFICATION_ERROR;
                            }
                        }
                        else
                        {
                            if (_try == (6 - 1))
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger(msjReport + "No response");
                                }
                                FTDI_Port.CloseUSBConverter();
                                return (int)BioUpdateF.GlobalError.FLASH_MEMORY_VERIFICATION_FAIL;
                            }
                            else
                            {
                                if (BioUpdateF.TestingFR)
                                {
                                    Program.Logger(msjReport + "No response");
                                }
                                FTDI_Port.Purge();
                                MicrochipBootloader.SendSTX();
                                MicrochipBootloader.SendSTX();
                            }
                        }
                        _try++;
                    }
                }
                    if (BioUpdateF.TestingFR)
                    {
                        Program.Logger("firmware successfully updated.");
                    }
                  
                    myWorker.ReportProgress(99);

                    // The bootloader is told to start the application before the port is closed.
                    MicrochipBootloader.RunApplication();

                

                FTDI_Port.CloseUSBConverter();
                return 0;
            }
            catch (Exception e)
            {
                Program.Logger("Excepcion " + e.Message);
                FTDI_Port.CloseUSBConverter();
                return (int)BioUpdateF.GlobalError.UNEXPECTED_EXIT;
            }
        }


        /// <summary>
        /// Sets the device clock from the PC clock. It wakes the terminal with carriage returns
        /// until the "IC1020FR &gt;" prompt appears, types a TIME command one byte at a time while
        /// checking each echo, then looks for the device's confirmation line. Returns 0,
        /// CLOCK_SYNCHRONIZATION_FAIL, CLOCK_SETTING_FAIL or INCUBATOR_NOT_RESPONSE, and closes the
        /// port in every case.
        /// </summary>
        public int ClockSync(string targetPort)
        {
            FTDI_Port = new FTDI_USBConverter();
            port = targetPort;
            Connect();

            bool exit = false;
            bool prompt;
            int count;
            string result;

            DateTime dt;

            // Local time normally and UTC in debug mode; the time is read once, before the prompt
            // wait.
            if (BioUpdateF.debugMode == false)
            {
                dt = DateTime.Now;
            }
            else
            {
                dt = DateTime.UtcNow;
            }


            DateTime timeout;
            int hour, minute, day, month, year;
            byte[] data = new byte[100];
            byte[] bDataRd = new byte[1];
            data[0] = 13;
            TerminalSend(ref data, 1);
            result = "";
            count = 0;
            prompt = false;
            timeout = DateTime.Now;
            // After 300 ms without a byte the buffer is checked for the prompt; if it is missing,
            // another carriage return is sent and the buffer cleared. After five such retries the
            // loop ends with prompt false.
            do
            {
                if (TerminalRead(bDataRd, 1) == 1)
                {
                    timeout = DateTime.Now;
                    result = result + ((char)bDataRd[0]).ToString();
                }
                if (timeout.AddMilliseconds(300) < DateTime.Now)
                {
                    if (result.Contains("IC1020FR >"))
                    {
                        exit = true;
                        prompt = true;
                    }
                    else
                    {
                        data[0] = 13;
                        TerminalSend(ref data, 1);
                        result = "";
                        count++;
                        timeout = DateTime.Now;
                    }
                }
                if (count == 5)
                {
                    exit = true;
                }
            } while (exit == false);


            if (prompt == true)
            {


                hour = dt.Hour;
                minute = dt.Minute;
                day = dt.Day;
                month = dt.Month;
                year = dt.Year;
                // Subtracts 100 until the year is at most 100, so a four-digit year keeps only its
                // last two digits.
                for (; year > 100; year -= 100) ;

                // Builds TIME:HH.MM.DD.MM.YY with two-digit fields, so hour 9 and minute 5 are
                // sent as 09.05; the command is 19 characters.
                string Updater = "TIME:" + hour.ToString("D2") + ".";
                Updater += minute.ToString("D2") + ".";
                Updater += day.ToString("D2") + ".";
                Updater += month.ToString("D2") + ".";
                Updater += year.ToString("D2");

                char[] buffer = Updater.ToCharArray();
                for (int i = 0; i < Updater.Length; i++)
                {
                    data[i] = (byte)buffer[i];
                }
                // The 19 characters and the carriage return fit easily in the 100-byte data
                // buffer.
                data[Updater.Length] = 13; //ENTER
                byte[] bDataWr = new byte[1];
                bDataRd = new byte[1];
                // Each byte, including the final carriage return, must come back as its own echo
                // within 100 ms; a wrong byte or a timeout aborts with CLOCK_SYNCHRONIZATION_FAIL.
                for (int i = 0; i < Updater.Length + 1; i++)
                {
                    bDataWr[0] = data[i];
                    TerminalSend(ref bDataWr, 1);
                    timeout = DateTime.Now;
                    while ((TerminalRead(bDataRd, 1) != 1) && (timeout.AddMilliseconds(100) > DateTime.Now))
                    {

                    }
                    if ((bDataRd[0] != data[i]) || (timeout.AddMilliseconds(100) < DateTime.Now))
                    {
                        Console.WriteLine("");
                        Console.WriteLine("Synchronization failed");
                        FTDI_Port.CloseUSBConverter();
                        return (int)BioUpdateF.GlobalError.CLOCK_SYNCHRONIZATION_FAIL;
                    }
                    if (bDataRd[0] == 13)
                    {
                        Console.WriteLine("");
                    }
                }
                timeout = DateTime.Now;
                string bufferS = "";
                string finalTest = "";
                // The rest of the reply is gathered until 100 ms of silence.
                while (timeout.AddMilliseconds(100) > DateTime.Now)
                {
                    if (TerminalRead(bDataRd, 1) == 1)
                    {
                        bufferS = bufferS + ((char)bDataRd[0]).ToString();
                        timeout = DateTime.Now;
                    }
                }

                // The expected confirmation uses the same values in the form "Clock setting:
                // DD/MM/YY - HH:MM"; if it is absent, the setting is reported as failed.
                finalTest = "Clock setting: ";
                finalTest = finalTest + day.ToString("D2") + "/" + month.ToString("D2") + "/" + year.ToString("D2") + " - ";
                finalTest = finalTest + hour.ToString("D2") + ":" + minute.ToString("D2");
                if (!(bufferS.Contains(finalTest)))
                {
                    Console.WriteLine("");
                    Console.WriteLine("Time setting failed. Press any key to exit and try again");
                    FTDI_Port.CloseUSBConverter();
                    return (int)BioUpdateF.GlobalError.CLOCK_SETTING_FAIL;
                }

                Console.WriteLine("");
                Console.WriteLine(finalTest);

                Console.WriteLine("");

                Program.Logger(finalTest);
                Console.WriteLine("Time setting successfully.");
                FTDI_Port.CloseUSBConverter();
                return 0;
                
            }
            else
            {
                FTDI_Port.CloseUSBConverter();
                return (int)BioUpdateF.GlobalError.INCUBATOR_NOT_RESPONSE;
            }
        }

        /// <summary>
        /// Writes N bytes from buffer to the open port and always returns true, since the write's
        /// outcome is not passed back.
        /// </summary>
        public bool TerminalSend(ref byte[] buffer, uint N)
        {
            FTDI_Port.WriteUSBConverter(ref buffer, N);
            return true;
        }

        /// <summary>
        /// Passes on what ReadUSBConverter returns; callers here treat 1 as one byte received into
        /// buffer[0].
        /// </summary>
        public int TerminalRead(byte[] buffer, uint N)
        {
            return FTDI_Port.ReadUSBConverter(buffer, N);
        }

        /// <summary>
        /// Waits for the "IC1020FR &gt;" prompt as ClockSync does, then types command and a
        /// carriage return one byte at a time, allowing 300 ms for each echo. Returns 0 when every
        /// byte echoes, 60 after closing the port when an echo is wrong or late, and -1 with the
        /// port left open when five carriage returns bring no prompt. The command must be at most
        /// 99 characters, because it and its carriage return share the 100-byte buffer.
        /// </summary>
        public int SendCommand(string command)
        {

            byte[] data = new byte[100];
            byte[] bDataRd = new byte[1];
            bool exit = false;
            DateTime timeout;
            data[0] = 13;
            TerminalSend(ref data, 1);
            bool prompt;
            int count;
            string result = "";
            count = 0;
            prompt = false;
            timeout = DateTime.Now;
            do
            {
                if (TerminalRead(bDataRd, 1) == 1)
                {
                    timeout = DateTime.Now;
                    result = result + ((char)bDataRd[0]).ToString();
                }
                if (timeout.AddMilliseconds(300) < DateTime.Now)
                {
                    if (result.Contains("IC1020FR >"))
                    {
                        exit = true;
                        prompt = true;
                    }
                    else
                    {
                        data[0] = 13;
                        TerminalSend(ref data, 1);
                        result = "";
                        count++;
                        timeout = DateTime.Now;
                    }
                }
                if (count == 5)
                {
                    exit = true;
                }
            } while (exit == false);
            if (prompt == true)
            {
                char[] buffer = command.ToCharArray();
                for (int i = 0; i < command.Length; i++)
                {
                    data[i] = (byte)buffer[i];
                }
                data[command.Length] = 13; //ENTER
                byte[] bDataWr = new byte[1];
                bDataRd = new byte[1];
                for (int i = 0; i < command.Length + 1; i++)
                {
                    bDataWr[0] = data[i];
                    TerminalSend(ref bDataWr, 1);
                    timeout = DateTime.Now;
                    while ((TerminalRead(bDataRd, 1) != 1) && (timeout.AddMilliseconds(300) > DateTime.Now))
                    {

                    }
                    if ((bDataRd[0] != data[i]) || (timeout.AddMilliseconds(300) < DateTime.Now))
                    {
                        Console.WriteLine("");
                        if (BioUpdateF.TestingFR)
                        {
                            Program.Logger("Synchronization failed");
                        }
                        FTDI_Port.CloseUSBConverter();
                        return 60;
                    }
                    if (bDataRd[0] == 13)
                    {
                        Console.WriteLine("");
                    }
                }
                return 0;
            }
            else
            {
                return -1;
            }

        }

        /// <summary>
        /// Collects bytes until 100 ms of silence, collapses whitespace, removes the prompt text
        /// and returns 0 if expected_response appears (printing the text). Otherwise it returns 61
        /// after closing the port. received_byte serves as the one-byte read buffer.
        /// </summary>
        public int CheckComand(byte[] received_byte, string expected_response, string msj)
        {
            DateTime timeout;
            string rcv_byte_str = "";
            timeout = DateTime.Now;
            while (timeout.AddMilliseconds(100) > DateTime.Now)
            {
                if (TerminalRead(received_byte, 1) == 1)
                {
                    rcv_byte_str = rcv_byte_str + ((char)received_byte[0]).ToString();
                    timeout = DateTime.Now;
                }
            }
            // Split with an empty separator array splits on whitespace, so "A\r\n  B" becomes "A
            // B" and matches do not depend on line breaks.
            rcv_byte_str = string.Join(" ", rcv_byte_str.Split(new string[] { }, StringSplitOptions.RemoveEmptyEntries));
            rcv_byte_str = rcv_byte_str.Replace("IC1020FR >", "");

            if (!rcv_byte_str.Contains(expected_response))
            {
                if (BioUpdateF.TestingFR)
                {
                    Program.Logger("Error");
                }
                if (BioUpdateF.TestingFR)
                {
                    Program.Logger(msj);
                }
                FTDI_Port.CloseUSBConverter();
                return 61;
            }
            else
            {
                Console.WriteLine(rcv_byte_str);
                return 0;
            }

        }

        /// <summary>
        /// Opens the port and sends three commands in fixed order: password, serial number, then
        /// lot. The first failure closes the port and returns CONFIG_ERROR; on success the port is
        /// closed and 0 returned.
        /// </summary>
        public int ConfigMode(string targetPort, string lote, string serie)
        {
            FTDI_Port = new FTDI_USBConverter();
            port = targetPort;
            Connect();

            if (SendCommand("pass:development") != 0)
            {
                FTDI_Port.CloseUSBConverter();
                return (int)BioUpdateF.GlobalError.CONFIG_ERROR;
            }

            if (SendCommand("serial:"+serie) != 0)
            {
                FTDI_Port.CloseUSBConverter();
                return (int)BioUpdateF.GlobalError.CONFIG_ERROR;
            }

            if (SendCommand("lot:"+lote) != 0)
            {
                FTDI_Port.CloseUSBConverter();
                return (int)BioUpdateF.GlobalError.CONFIG_ERROR;
            }

            FTDI_Port.CloseUSBConverter();
            return 0;
        }

        /// <summary>
        /// Returns a fixed message without opening targetPort; temp is ignored.
        /// </summary>
        public string Calib(string targetPort, string temp)
        {
            return "Incubadora no admitida";           
        }

        /// <summary>
        /// Gives the index file's first line after DownloadFirm, the local path in develop mode, or
        /// null before either has run.
        /// </summary>
        public String GetNewFirmVer()
        {
            return verString;
        }

        /// <summary>
        /// Returns the same fixed message as Calib without opening targetPort.
        /// </summary>
        public string LedCalib(string targetPort)
        {
            return "Incubadora no admitida";
        }
    }

}
