/*
 * Drives a bootloader on a target device over a USB serial converter, using framed, byte-stuffed
 * messages that carry a 16-bit CRC. Each public request builds a command payload and passes it to
 * FrameTX, which adds STX, DLE escapes, the CRC and ETX. It then polls Receive until a whole frame
 * is assembled or the deadline in tout passes, and copies the frame out with FrameRX. Receive and
 * FrameRX share inbuffer, inbufferindex, DATA_ARRIVE and ESCAPE_CHAR, so only one request may be
 * in flight per instance. A frame that has not been read blocks all further reception until
 * FrameRX consumes it.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace BioUpdate
{
    public class MicrochipBootloader
    {

        /// <summary>
        /// Any payload or CRC byte equal to one of these three values is sent after a DLE, so it is
        /// never taken for framing.
        /// </summary>
        private const byte STX = 0x0f; //start of frame flag
        private const byte ETX = 0x04; //end of frame flag
        private const byte DLE = 0x05; //Data link escape

        /// <summary>
        /// Holds the unescaped body of the frame being assembled, with its CRC until Receive trims
        /// it; inbufferindex is the next free slot and, once a frame is finished, its length.
        /// </summary>
        private byte[] inbuffer;
        private int inbufferindex;
        private byte[] outbuffer;

        /// <summary>
        /// DATA_ARRIVE is set by Receive when a complete frame sits in inbuffer and is cleared only
        /// by FrameRX. ESCAPE_CHAR records that the last byte read was DLE, even across separate
        /// Receive calls.
        /// </summary>
        private bool DATA_ARRIVE;
        private bool ESCAPE_CHAR;
        
        /// <summary>
        /// These are static, so every instance shares the CRC working registers; CRC16 resets them
        /// at its start, so two CRC16 calls must never run at the same time.
        /// </summary>
        private static byte CRClow, CRChigh, WREG;

        private FTDI_USBConverter port;

        /// <summary>
        /// Reply deadline, set by each request just before its polling loop.
        /// </summary>
        private DateTime tout;

        public MicrochipBootloader(FTDI_USBConverter _port)
        {
            inbuffer = new byte[2048]; //largest reply: the CRCs of 1024 blocks, 2 bytes each
            outbuffer = new byte[1024];

            port = _port;
            tout = new DateTime();           
        }
      
        //we can know if the firmware updated is in bootloader mode ?
        public void StartBootLoaderFirmware()
        {
            // Sends two STX bytes with no payload, CRC or ETX, then pauses 100 ms before the
            // caller's next step.
            byte[] dummybuffer = { STX, STX };                
            port.WriteUSBConverter(ref dummybuffer, 2);                                   
            Thread.Sleep(100);
        }//end start

        public string ReadBootLoaderInfo()
        {
            //Indice
            //0     bootblock size   LSB
            //1     bootblock size  MSB
            //2     bootloader version Major
            //3     bootloader versión Minor
            //4     application start address LSB
            //5     application start aplication MSB
            //6     application pack bank
            //7     check sum

            string data = "";
            int bootblock;
            int version_minor;
            int version_major;
            bool timeout = false;

            byte[] data_buffer = new byte[100];
            // Command byte 0x00 on its own requests the info block listed above; the same 100-byte
            // buffer then receives the reply.
            data_buffer[0] = 0x00;            

            FrameTX(ref data_buffer,1);
            tout = DateTime.Now.AddMilliseconds(500); //wait 500 ms
            // Receive returns as soon as the port has no more bytes, so this loop keeps polling
            // until a whole frame is in or 500 ms pass; with CRC checking on, a corrupted reply is
            // dropped and the wait goes on.
            while (!DATA_ARRIVE && !timeout)
            {
                Receive(true);
                if (DateTime.Now > tout) { timeout = true; }                
            } //wait for response
            // Called even after a timeout; with no frame pending, FrameRX copies nothing and
            // returns 0.
            FrameRX(ref data_buffer);

            if (!timeout)
            {
                // The size is little-endian: bytes 0x00 and 0x08 give 0x0800 = 2048, shown as
                // "Bootblock: 2048 Bytes".
                bootblock = data_buffer[1] << 8 | data_buffer[0];
                version_minor = data_buffer[3];
                version_major = data_buffer[2];
                data = "Bootblock: " + bootblock.ToString() + " Bytes" + "\n";
                // The minor number is zero-padded to two digits, so major 1 and minor 5 print as
                // v1.05.
                data += "Bootloader Firmware Version: v" + version_major.ToString() + "." + version_minor.ToString("D2");
            }
            else { data = "Bootloader info not available"; };
            return data;
        }//end

        public string ReadProccessorID()
        {
            //index:
            //byte 0: 3 msb = DEVID1 9:5 (b2<5), 5 lsb = device revision
            //byte 1: 8 msb = DEVID1 18:10
            //Old Devices: the 2 msb = device ID, 5 lsb = Error reading.
            //Possible response: 10
            //Example: xx18F87J10, device = 18F87, error = 10, xx = (3 MSB of ID >> 5)
            //New Devices (K90):
            string data = "";
            int revision;
            bool timeout = false;

            byte[] data_buffer = new byte[100];
            // Reuses command 0x01 in the same layout ReadFlashMemory sends: three address bytes,
            // an unused byte, then a 16-bit count of 2, so the reply holds two bytes.
            data_buffer[0] = 0x01;
            data_buffer[1] = 0xfe;
            data_buffer[2] = 0xff;
            data_buffer[3] = 0x3f;
            data_buffer[4] = 0x00;
            data_buffer[5] = 0x02;
            data_buffer[6] = 0x00;

            FrameTX(ref data_buffer, 7);
            tout = DateTime.Now.AddMilliseconds(500); //wait 500 ms
            while (!DATA_ARRIVE && !timeout) 
            {
                Receive(true);
                if (DateTime.Now > tout) { timeout = true; }                                
            }
            FrameRX(ref data_buffer);

            if (!timeout)
            {
                //byte 0: 3 msb = DEVID1_B5...B3, 5 lsb = device revision
                //byte 1: 8 msb = DEVID1_B12...B5. The 8 msb of DevID1 must be discarded!!!!!
                //The 3 msb of DevID1 are the three lsb of DevID1_B5...B3
                //b7 = 0 ID18Fx5K90
                //b6 = 0 ID18Fx6K90
                //b5 = 0, b9 = 0 ID18Fx7K90
                //bits [2:0] => or |
                //bits [4:3] => or 11b
                int deviceid = (data_buffer[1] << 3) | (data_buffer[0] & 0xE0) >> 5;
                // deviceid above takes byte 1 as its upper bits and the top 3 bits of byte 0 as
                // its lowest bits; the low 5 bits of byte 0 are the revision. Example: bytes 0x23,
                // 0x10 give (0x10 << 3) | 1 = 129 and revision 3.
                revision = data_buffer[0] & 0x1F;
                data = "Device: ";
                // An id matching none of these values leaves just "Device: " before the revision;
                // the values differ, so at most one name is appended.
                if (deviceid == 658) { data = data + "18F65K90"; };
                if (deviceid == 656) { data = data + "18F66K90"; };
                if (deviceid == 661) { data = data + "18F85K90"; };
                if (deviceid == 659) { data = data + "18F86K90"; };
                if (deviceid == 648) { data = data + "18F67K90"; };
                if (deviceid == 650) { data = data + "18F87K90"; };
                data = data + " Revision: " + revision.ToString();
            }
            else { data = "Processor model not available"; };

            return data;
        }//end device id reading

        public int ReadFlashMemory(uint Address, int bytes, ref byte[] read_data)
        {                        
            // Rejects more than 1024 bytes before anything is sent. read_data must also be large
            // enough for the reply, or FrameRX drops the frame and this returns -1.
            if (bytes > 1024) { return -1; }; //we can't store this amount of data!            

            byte[] data_buffer = new byte[1024];
            bool timeout = false;

            data_buffer[0] = 0x01;
            // The address goes out little-endian in three bytes and bits above 23 are dropped, so
            // 0x012345 is sent as 0x45, 0x23, 0x01.
            data_buffer[1] = (byte)((Address >> 0) & 0xFF);
            data_buffer[2] = (byte)((Address >> 8) & 0xFF);
            data_buffer[3] = (byte)((Address >> 16) & 0xFF);
            data_buffer[4] = 0; //UNUSED            
            // The count is a 16-bit little-endian field: 1024 goes out as 0x00, 0x04.
            data_buffer[5] = (byte)((bytes >> 0) & 0xFF); //bytes to read: 32 to 1024
            data_buffer[6] = (byte)((bytes >> 8) & 0xFF);

            FrameTX(ref data_buffer, 7);
            tout = DateTime.Now.AddMilliseconds(500); //wait 500 ms
            while (!DATA_ARRIVE && !timeout)
            {
                Receive(true);
                if (DateTime.Now > tout) { timeout = true; }                
            }
            // Success needs a frame that fits read_data; the number of bytes copied is not
            // returned, so the caller relies on the count it requested.
            if (!timeout) { if (FrameRX(ref read_data) < 0) { return -1; }; }
            else { return -1; }; 
            return 0;
        }

        public int ReadCRCFlashMemory(uint Address, int blocks, ref int[] crc_data)
        {
            if (blocks > 1024) { return -1; }; //we can't store this amount of data!                        
            bool timeout = false;
            // Clearing the low 7 bits snaps to a 128-byte block, and the mask also drops bits
            // above 23: 0x12B4 becomes 0x1280.
            Address = Address & 0xFFFF80u; //align address to flash block size

            byte[] data_buffer = new byte[2048]; //2 bytes of CRC per block
            data_buffer[0] = 0x02;
            data_buffer[1] = (byte)((Address >> 0) & 0xFF);
            data_buffer[2] = (byte)((Address >> 8) & 0xFF);
            data_buffer[3] = (byte)((Address >> 16) & 0xFF);
            data_buffer[4] = 0; //UNUSED            
            // Here the 16-bit field counts 128-byte blocks, not bytes.
            data_buffer[5] = (byte)((blocks >> 0) & 0xFF);
            data_buffer[6] = (byte)((blocks >> 8) & 0xFF);

            FrameTX(ref data_buffer, 7);

            tout = DateTime.Now.AddMilliseconds(500); //wait 500 ms
            while (!DATA_ARRIVE && !timeout)
            {
                // CRC checking is off for this reply, so the frame's trailing CRC bytes are
                // neither verified nor trimmed, and replies shorter than three bytes are accepted.
                Receive(false);
                if (DateTime.Now > tout) { timeout = true; }                
            }
            if (!timeout) 
            { 
                FrameRX(ref data_buffer);
                // Each block's CRC arrives as two little-endian bytes, so 0x34, 0x12 give 0x1234;
                // crc_data must hold at least blocks entries.
                for (int i = 0; i < (blocks * 2); i = i + 2)
                {
                    crc_data[i / 2] = (data_buffer[i + 1] << 8) | (data_buffer[i]);
                }
                return 0; 
            }
            return -1;
        }

        public int EraseFlashMemoryBlocks(uint Address, byte blocks)
        {
            Address = Address & 0xFFFF80u; //align address to flash block size
            bool timeout = false;
            byte[] data_buffer = new byte[100];
            data_buffer[0] = 0x03;
            data_buffer[1] = (byte)((Address >> 0) & 0xFF);
            data_buffer[2] = (byte)((Address >> 8) & 0xFF);
            data_buffer[3] = (byte)((Address >> 16) & 0xFF);
            data_buffer[4] = 0x00; //UNUSED            
            // The block count is a single byte, so one call erases at most 255 blocks of 128
            // bytes.
            data_buffer[5] = blocks;
            /*WARNING: 2048 block / byte = > ¡¡¡NO DESBORDAR!!!*/

            FrameTX(ref data_buffer, 6);

            // Erasing gets a 2000 ms deadline, four times the 500 ms the other requests use.
            tout = DateTime.Now.AddMilliseconds(2000);
            // Overwrites the command byte so the 0x03 check below can pass only when the reply
            // itself starts with 0x03, and not because the request is still in the buffer.
            data_buffer[0] = 0xFF;
            while (!DATA_ARRIVE && !timeout)
            { 
                Receive(true);
                if (DateTime.Now > tout) { timeout = true; };
            }
            if (!timeout)
            {
                FrameRX(ref data_buffer);
                if (data_buffer[0] == 0x03) { return 0; }
            }
            return -1;
        }

        public int WriteFlashMemoryBlocks(uint Address, byte blocks, ref byte[] write_data)
        {
            Address = Address & 0xFFFF80u; //align address to flash block size
            bool timeout = false;
            // The largest frame is 255 blocks × 128 bytes + 6 header bytes = 32646, which fits in
            // 0x8000 (32768).
            byte[] data_buffer = new byte[0x8000];
            data_buffer[0] = 0x04;
            data_buffer[1] = (byte)((Address >> 0) & 0xFF);
            data_buffer[2] = (byte)((Address >> 8) & 0xFF);
            data_buffer[3] = (byte)((Address >> 16) & 0xFF);
            data_buffer[4] = 0; //UNUSED
            data_buffer[5] = blocks;
            // write_data must hold at least blocks × 128 bytes; they are copied after the 6-byte
            // header.
            for (int i = 0; i < blocks * 128; i++) { data_buffer[6 + i] = write_data[i];  }

            FrameTX(ref data_buffer, 6 + (128 * blocks));
            tout = DateTime.Now.AddMilliseconds(500);
            while (!DATA_ARRIVE && !timeout) 
            {
                Receive(true);
                if (DateTime.Now > tout) { timeout = true; };
            };//wait for response
            if (!timeout)
            {
                FrameRX(ref data_buffer);
                // Success means the reply echoes the write command byte 0x04.
                if (data_buffer[0] == 0x04) { return 0; }
            }
            return -1;
        }

        public void RunApplication()
        {
            byte[] data_buffer = new byte[1];
            int length;

            data_buffer[0] = 0x08;
            length = 1;
            // Only sends the command; no reply is awaited.
            FrameTX(ref data_buffer, length);
        }

        public void FrameTX(ref byte[] data, int length)
        {
            int i;
            uint CRC;
            byte[] buffer = new byte[4 + (length * 3)]; //in the worste case
            UInt32 index = 0;

            // The CRC covers the unescaped payload and escaping is applied afterwards, matching
            // Receive, which unescapes before it checks.
            CRC = CRC16(data, length);

            //add start delimiter
            buffer[index] = STX;
            index++;
            //add payload data and add DLE fields            
            for (i = 0; i < length; i++)
            {
                // Example: a payload byte 0x04 equals ETX and goes out as DLE, 0x04.
                if ((data[i] == STX) || (data[i] == DLE) || (data[i] == ETX))
                {
                    buffer[index] = DLE;
                    index++;
                }
                buffer[index] = data[i];
                index++;
            }
            //add crc
            //LSB
            if ((CRC & 0xFF) == STX || (CRC & 0xFF) == DLE || (CRC & 0xFF) == ETX)
            {                
                buffer[index] = DLE;
                index++;
            }
            buffer[index] = (byte)((CRC >> 0) & 0xFF);
            index++;
            //MSB
            if ((CRC >> 8 & 0xFF) == STX || ((CRC >> 8) & 0xFF) == DLE || ((CRC >> 8) & 0xFF) == ETX)
            {
                buffer[index] = DLE;
                index++;
            }
            buffer[index] = (byte)((CRC >> 8) & 0xFF);
            index++;

            //add etx
            buffer[index] = ETX;
            index++;            
            //SEND SERIAL DATA BLOCKING CALL!!!!!!
            port.WriteUSBConverter(ref buffer, index);
        }//end frame tx

        private void Receive(bool check_crc)
        {
            byte[] inchar = new byte[1];

            // A finished frame not yet taken by FrameRX stops all reading, so further bytes stay
            // in the port until then.
            if (DATA_ARRIVE) { return; }; //shound have been empty!!!!! for now... don't store frames.
            int readBytes;
            do
            {
                // Reads one byte at a time. The loop ends when a read returns 0 bytes or a
                // complete frame is stored, leaving any later bytes for the next call.
                readBytes = this.port.ReadUSBConverter(inchar, 1);
                if (readBytes == 1)
                {
                    // A byte is stored when it is not a framing value, or when the previous byte
                    // was DLE, which makes it literal.
                    if (!(inchar[0] == STX || inchar[0] == DLE || inchar[0] == ETX) || ESCAPE_CHAR)
                    {
                        // A frame growing past 2048 bytes is thrown away and assembly restarts
                        // empty.
                        if (this.inbufferindex >= this.inbuffer.Length)
                        {
                            //frame longer than the receive buffer: discard it
                            this.inbufferindex = 0;
                            this.ESCAPE_CHAR = false;
                            continue;
                        }
                        this.inbuffer[this.inbufferindex] = inchar[0];
                        this.inbufferindex++;
                        this.ESCAPE_CHAR = false;
                    }
                    else
                    {
                        if (inchar[0] == DLE) { ESCAPE_CHAR = true; }
                        else
                        {
                            // STX always starts a fresh frame and discards any partial one.
                            if (inchar[0] == STX) { inbufferindex = 0; ESCAPE_CHAR = false; };
                            if (inchar[0] == ETX)
                            {
                                // With CRC checking on, a body under 3 bytes cannot hold a payload
                                // plus the 2-byte CRC, so it is dropped.
                                if (inbufferindex < 3 && check_crc == true) { inbufferindex = 0; }//escape, not frame longer than 2 bytes
                                else
                                {                                    
                                    if (check_crc == true)
                                    {
                                        // The last two stored bytes are the CRC, low byte first,
                                        // compared with CRC16 over everything before them.
                                        if ((inbuffer[inbufferindex - 1] << 8 | inbuffer[inbufferindex - 2]) != CRC16(inbuffer, inbufferindex - 2))
                                        {
                                            //CRC error
                                            inbufferindex = 0;
                                            continue; //discard read -> corrupted frame. hope to get a new response
                                        }
                                        // After trimming, inbufferindex is the payload length that
                                        // FrameRX copies.
                                        inbufferindex -= 2; //trim the FCS field
                                    }
                                    DATA_ARRIVE = true;
                                    break;
                                }//good EOF
                            }//EOF
                        }//special character
                    }//read cycle                        
                }//read serial                    
            } while (readBytes != 0);
            
        }//end receive serial

        public int FrameRX(ref byte[] Data)
        {
            if (DATA_ARRIVE == false) { return 0; }; //no data arrived    

            if (Data.Length < inbufferindex) { inbufferindex = 0; DATA_ARRIVE = false; return -1; }; // the array provided is not long enough: the frame is dropped

            // Copies the frame into Data, then resets the shared state so Receive can accept the
            // next frame.
            for (int i = 0; i < inbufferindex; i++) { Data[i] = inbuffer[i]; };
            int read_bytes = inbufferindex;
            inbufferindex = 0;
            DATA_ARRIVE = false;            
            return read_bytes;
        }//end frame recieved               

        public void SendSTX()
        {
            byte[] buffer = new byte[1];
            buffer[0] = STX;
            port.WriteUSBConverter(ref buffer, 1);
        }

        public uint CRC16(byte[] data, int length)
        {            
            // Restarts the shared registers at zero and feeds each byte through addToCRC; the
            // result is CRChigh × 256 + CRClow, so high 0x12 and low 0x34 give 0x1234.
            CRClow = 0x00;
            CRChigh = 0x00;
            //add each byte to the CRC
            for (int i = 0; i < length; i++) { addToCRC(data[i]); }
            return (uint)(CRChigh * 256 + CRClow);
        }

        private void addToCRC(byte localVal)
        {            
            // Works on byte-sized registers with WREG as the working register. Convert.ToByte
            // throws on values above 255, but every value here stays within a byte: the shifts act
            // only on values whose top bit is already clear.
            WREG = localVal;

            WREG = System.Convert.ToByte(WREG ^ CRChigh);
            CRChigh = CRClow;
            CRClow = WREG;
            WREG = swapf(WREG);
            WREG = System.Convert.ToByte(WREG & 0x0F);
            CRClow = System.Convert.ToByte(CRClow ^ WREG);
            WREG = swapf(CRClow);
            WREG = System.Convert.ToByte(WREG & 0xF0);
            CRChigh = System.Convert.ToByte(CRChigh ^ WREG);
            // WREG now holds CRClow with its nibbles swapped.
            WREG = swapf(CRClow);
            
            // Rotates WREG left by one bit, moving the top bit to the bottom: 0x81 becomes 0x03,
            // and 0x40 becomes 0x80.
            if (System.Convert.ToByte(WREG & 0x80) != 0x00)
            {
                WREG = System.Convert.ToByte(WREG & 0x7F);
                WREG = System.Convert.ToByte(WREG << 1);
                WREG = System.Convert.ToByte(WREG + 1);
            }
            else { WREG = System.Convert.ToByte(WREG << 1); }
            
            CRChigh = System.Convert.ToByte(CRChigh ^ WREG);
            WREG = System.Convert.ToByte(WREG & 0xE0);
            CRChigh = System.Convert.ToByte(CRChigh ^ WREG);
            CRClow = System.Convert.ToByte(CRClow ^ WREG);
        }//end crc16

        /// <summary>
        /// Swaps the two nibbles of a byte: 0x3C becomes 0xC3.
        /// </summary>
        private byte swapf(byte thisbyte)
        {
            byte lsb,msb;
            lsb = System.Convert.ToByte(thisbyte & 0x0f);
            msb = System.Convert.ToByte(thisbyte & 0xf0);
            msb = System.Convert.ToByte(msb / 16);
            thisbyte = System.Convert.ToByte(System.Convert.ToByte(lsb * 16) + msb);
            
            return (thisbyte);
        }
    }
}
