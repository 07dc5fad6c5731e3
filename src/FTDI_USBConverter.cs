namespace BioUpdate
{
    using System;
    using System.IO.Ports;

    /// <summary>
    /// The USB-serial converter cable of the serial incubators, over the port named in the grid.
    /// </summary>
    public class FTDI_USBConverter
    {
        private SerialPort serialPort;

        public bool IsConected
        {
            get { return serialPort != null && serialPort.IsOpen; }
        }

        public void OpenUSBConverter(string portName, int baudRate)
        {
            try
            {
                serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = 10;
                serialPort.WriteTimeout = 10;
                serialPort.Open();
            }
            catch (Exception ex)
            {
                Program.Logger("Exception opening " + portName + ": " + ex.Message);
            }
        }

        public void CloseUSBConverter()
        {
            if (IsConected)
            {
                serialPort.Close();
            }
        }

        public void SetUSBTimeOuts(int readTimeout, int writeTimeout)
        {
            serialPort.ReadTimeout = readTimeout;
            serialPort.WriteTimeout = writeTimeout;
        }

        /// <summary>
        /// Writes nothing to a port that is not open, as the driver does with a closed handle.
        /// </summary>
        public void WriteUSBConverter(ref byte[] buffer, uint count)
        {
            if (IsConected)
                serialPort.Write(buffer, 0, (int)count);
        }

        /// <summary>
        /// Returns the number of bytes read, 0 when nothing came within the read timeout or the port
        /// is not open.
        /// </summary>
        public int ReadUSBConverter(byte[] buffer, uint count)
        {
            if (!IsConected)
                return 0;
            try
            {
                return serialPort.Read(buffer, 0, (int)count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void SetBreakOn()
        {
            serialPort.BreakState = true;
        }

        public void SetBreakOff()
        {
            serialPort.BreakState = false;
        }

        public void Purge()
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
        }
    }
}
