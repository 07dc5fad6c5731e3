/*
 * Wraps the native lmdfu.dll firmware-upgrade library through P/Invoke. The struct mirrors the
 * native device-info record. The class exposes each native call through a public wrapper and keeps
 * a device index, handle, device info and parameter block for callers. Two helpers take an open
 * handle and a filled parameter block, such as those from __LMDFUDeviceOpen and __LMDFUParamsGet:
 * ClearFlash erases the application area, and DownloadImage writes a binary file there, with
 * native errors turned into Err values. A SerialPort is also configured but never opened here.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace BioUpdate
{
    /// <summary>
    /// Field order and types must match the native layout, since the struct is marshalled by
    /// reference into the open calls.
    /// </summary>
    public struct tLMDFUDeviceInfo
    {
        public ushort usVID, usPID, usDevice, usDetachTimeOut, usTransferSize;
        public byte ucDFUAttributes, ucManufacturerString, ucProductString, ucSerialString, ucDFUInterfaceString;
        public bool bSupportsStellarisExtensions, bDFUMode;
        public uint ulPartNumber;
        public byte cRevisionMajor, cRevisionMinor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public byte[] pcPartNumber;      

        /// <summary>
        /// A new struct has pcPartNumber set to null; this allocates the 10-byte array its
        /// marshalling layout declares.
        /// </summary>
        public void Initialize()
        {
            pcPartNumber = new byte[10];
        }      
    } ;

    public class TexasDFU
    {
        /// <summary>
        /// ExactSpelling stops the runtime from trying A- or W-suffixed entry names, so the native
        /// exports must carry exactly these names.
        /// </summary>
        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUInit();

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUDeviceOpen(Int32 iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle);
        
        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUDeviceOpenCustomized(Int32 iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, 
            ref IntPtr phHandle, UInt16 dfu_vid, UInt16 dfu_pid, ref Guid dfu_guid);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUDeviceClose(IntPtr hHandle, bool bReset);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUModeSwitch(IntPtr phHandle);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUErase(IntPtr phHandle, UInt32 ulStartAddr, UInt32 ulEraseLen, bool bVerify, Int32 hwndNotify);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUIsValidImage(IntPtr phHandle, byte[] pcDFUImage, UInt32 ulImageLen, [MarshalAs(UnmanagedType.I1)] ref bool pbTivaFormat);

        [DllImport("lmdfu.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 LMDFUDownloadBin(IntPtr phHandle, byte[] pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, Int32 hwndNotify);
        
        /// <summary>
        /// Public state for callers: the device index to open, the info filled on open, the native
        /// handle (zero until opened) and the parameter block.
        /// </summary>
        public int iDevIndex = 0;
        public tLMDFUDeviceInfo psDevInfo = new tLMDFUDeviceInfo();
        public IntPtr lmdfuHandle = new IntPtr(0);
        public tLMDFUParams pDFU = new tLMDFUParams();
        /// <summary>
        /// Address and length of the most recent erase or download.
        /// </summary>
        private UInt32 g_ulAddress = 0;
        private UInt32 g_ulLength = 0;
        public SerialPort _serialPort;
        
        //constructors
        public TexasDFU()
        {                                    
            _serialPort = new SerialPort();
            // 9600 baud, 8 data bits, no parity, one stop bit, CR as the line ending and a 100 ms
            // read timeout; the port is not opened here.
            _serialPort.BaudRate = 9600; //Initial testing baud rate
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.NewLine = "\r";
            _serialPort.ReadTimeout = 100;
        }

        public TexasDFU(int devIndex)
        {
            // Only this constructor sets a device index; the others keep 0.
            iDevIndex = devIndex;
            _serialPort = new SerialPort();
            _serialPort.BaudRate = 9600; //Initial testing baud rate
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.NewLine = "\r";
            _serialPort.ReadTimeout = 100;
        }

        public TexasDFU(string portname)
        {
            // Binds the serial port to the given port name; the settings match the other
            // constructors.
            _serialPort = new SerialPort(portname);
            _serialPort.BaudRate = 9600; //Initial testing baud rate
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.NewLine = "\r";
            _serialPort.ReadTimeout = 100;
        }

        public Err ClearFlash(IntPtr hHandle, ref tLMDFUParams psDFU)
        {
            // Erases from the application start up to ulFlashTop with verification, so start
            // 0x2000 and top 0x40000 give a length of 0x3E000; any non-zero native result maps to
            // the erase error.
            g_ulAddress = psDFU.ulAppStartAddr;
            g_ulLength = psDFU.ulFlashTop - psDFU.ulAppStartAddr;
            if (LMDFUErase(hHandle, g_ulAddress, g_ulLength, true, 0) != 0)
                return Err.FLASH_MEMORY_ERASE_ERROR;

            return Err.OK;
        }

        public Err DownloadImage(IntPtr hHandle, ref tLMDFUParams psDFU, ref string nombre)
        {
            g_ulAddress = psDFU.ulAppStartAddr;
            // Reads the whole file into memory and downloads it at the application start address
            // with verification off.
            FileStream file_memory = new FileStream(nombre, FileMode.Open, FileAccess.Read);
            BinaryReader Lector;
            tLMDFUErr usErr;
            UInt32 flength = (UInt32)(new System.IO.FileInfo(nombre)).Length;

            Lector = new BinaryReader(file_memory);
            byte[] data_memory = Lector.ReadBytes((int)flength);
            g_ulLength = flength;
            
            usErr = (tLMDFUErr)LMDFUDownloadBin(hHandle, data_memory, g_ulLength, g_ulAddress, false, 0);

            file_memory.Dispose();
            file_memory.Close();
            
            // The two verify results map to their own Err codes; any other non-zero result is
            // reported as a write error.
            if (usErr == tLMDFUErr.DFU_ERR_VERIFY_FAIL) { return Err.FLASH_MEMORY_VERIFICATION_FAIL; };
            if (usErr == tLMDFUErr.DFU_ERR_CANT_VERIFY) { return Err.FLASH_MEMORY_VERIFICATION_ERROR; };
            if (usErr != 0) { return Err.FLASH_MEMORY_WRITE_ERROR; };

            return Err.OK;
        }

        public int __LMDFUInit()
        {
            return LMDFUInit();
        }

        public int __LMDFUModeSwitch(IntPtr phHandle)
        {
            return LMDFUModeSwitch(phHandle);
        }

        public int __LMDFUErase(IntPtr phHandle, UInt32 ulStartAddr, UInt32 ulEraseLen, bool bVerify, int hwndNotify)
        {
            return LMDFUErase(phHandle, ulStartAddr, ulEraseLen, bVerify, hwndNotify);
        }

        public int __LMDFUDeviceOpen(Int32 iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle)
        {
            return LMDFUDeviceOpen(iDeviceIndex, ref psDevInfo, ref phHandle);
        }

        public int __LMDFUDeviceOpenCustomized(Int32 iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle, UInt16 dfu_vid, UInt16 dfu_pid, String dfu_guid)
        {
            // The GUID string is parsed here, so a malformed string throws FormatException before
            // the native call.
            Guid guidObj = new Guid(dfu_guid);
            return LMDFUDeviceOpenCustomized(iDeviceIndex, ref psDevInfo, ref phHandle, dfu_vid, dfu_pid, ref guidObj);
        }

        public int __LMDFUDeviceClose(IntPtr hHandle, bool bReset)
        {
            return LMDFUDeviceClose(hHandle, bReset);
        }

        public int __LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams)
        {
            return LMDFUParamsGet(phHandle, ref psParams);
        }

        public int __LMDFUDownloadBin(IntPtr phHandle, byte[] pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, int hwndNotify)
        {
            return LMDFUDownloadBin(phHandle, pcBinaryImage, ulImageLen, ulStartAddr, bVerify, hwndNotify);
        }

        public int __LMDFUIsValidImage(IntPtr phHandle, byte[] pcDFUImage, UInt32 ulImageLen, ref bool pbTivaFormat)
        {
            return LMDFUIsValidImage(phHandle, pcDFUImage, ulImageLen, ref pbTivaFormat);
        }       
    }
}
