/*
 * Pushes a firmware image to a device over the network. StartBootL asks the device, over a TCP
 * connection to port 23, to enter firmware download. StartBOOTPUpdate then acts as a small BOOTP
 * and TFTP server on the local address. It answers the device's BOOTP request with the server
 * address and a file name, and serves the file, read fully into memory, as TFTP DATA packets built
 * by BuildTFTPDataPacket, sending each block only after the previous one is acknowledged. The
 * public flag g_bRunBOOTP is shared: StartBOOTPUpdate sets it and loops while it is true, and
 * AbortBOOTPUpdate clears it.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace BioUpdate
{
    class BootpCSharp
    {
        /// <summary>
        /// Set to true when StartBOOTPUpdate starts and checked at the top of each loop pass, so
        /// clearing it ends the loop at the next pass.
        /// </summary>
        public bool g_bRunBOOTP = false;



        /// <summary>
        /// Opens an IPv4 UDP socket with SO_BROADCAST taken from bBroadcast and binds it to
        /// pcAddress:ui32Port. Any failure, such as an unparsable address or a port already in use,
        /// is logged and returned as null, which callers test for.
        /// </summary>
        private static Socket CreateSocket(String pcAddress, int ui32Port, bool bBroadcast, bool bBind)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);


                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, bBroadcast);



                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(pcAddress), ui32Port);
                socket.Bind(endPoint);

            }
            catch (Exception e)
            {
                Program.Logger("Exception creando socket en " + pcAddress + ":" + ui32Port + ". Msg: " + e.Message);
                socket = null;
            }
            return socket;
        }



        /// <summary>
        /// Sends the text command that starts firmware download and reads two replies. The first
        /// reply is discarded. The second, up to 255 bytes, is searched for three status messages,
        /// each mapped to its own error code. If none matches, it returns 0.
        /// </summary>
        public int StartBootL(String pcRemoteAddr)
        {
            Socket sok = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            Console.WriteLine("Conecting with the incubator\n");

            try
            {
                sok.Connect(new IPEndPoint(IPAddress.Parse(pcRemoteAddr), 23));

                sok.Send(new ASCIIEncoding().GetBytes("firmware download \r"));
                Console.WriteLine("Sending Command\n");
                byte[] endBuffer = new byte[255];

                // Receive blocks until data arrives and may return only part of a message, so the
                // check below sees whatever the second read got.
                sok.Receive(endBuffer);
                endBuffer = new byte[255];

                sok.Receive(endBuffer);
                String response = System.Text.Encoding.UTF8.GetString(endBuffer);

                if (response.Contains("IB IN PROGRESS")) { sok.Close(); return (int)BioUpdateF.GlobalError.LCD_IB_PROGRESS; }
                if (response.Contains("PRO IN PROGRESS")) { sok.Close(); return (int)BioUpdateF.GlobalError.LCD_PRO_PROGRESS; }
                if (response.Contains("NOT IN INFORMATION SCREEN")) { sok.Close(); return (int)BioUpdateF.GlobalError.LCD_NOT_INFORMATION; }


            }
            catch (Exception e)
            {
                Program.Logger("Exception : " + e.Message);

                Console.WriteLine("LA INCUBADORA NO RESPONDIO");
                // Clears g_bRunBOOTP, which stops a StartBOOTPUpdate loop already running on this
                // instance.
                AbortBOOTPUpdate();
                return (int)BioUpdateF.GlobalError.BOOTLOADER_STARTING_ERROR;
            }
            finally
            {

                // Runs on every exit path, including the early returns above.
                sok.Close();
            }
            


            return 0;
        }

        /// <summary>
        /// Fills pui8PacketData with a TFTP DATA packet for 1-based block ui32BlockNum and returns
        /// its length. The packet is opcode 3 and the block number, big-endian, in four header
        /// bytes, followed by that block's slice of the file. For a 1300-byte file, blocks 1 and 2
        /// carry 512 bytes each. Block 3 has 1300 &lt; 1536, so it carries 1300 &amp; 511 = 276
        /// bytes, a 280-byte packet. For a 1024-byte file, block 3 carries 0 bytes: the 4-byte
        /// empty packet that ends a TFTP transfer.
        /// </summary>
        private static uint BuildTFTPDataPacket(Byte[] pcFileData,uint ui32FileLen,Byte[] pui8PacketData,uint ui32BlockNum)
        {
            uint ui32DataLen;
            if (ui32FileLen < ui32BlockNum * 512U)
            {
                ui32DataLen = (ui32FileLen & 511U);
            }
            else
            {
                ui32DataLen = 512U;
            }
            pui8PacketData[0] = 0;
            pui8PacketData[1] = 3;
            // Only the low 16 bits of the block number fit in the header; the ACK check in
            // StartBOOTPUpdate masks the same way.
            pui8PacketData[2] = (byte)(ui32BlockNum >> 8 & 255U);
            pui8PacketData[3] = (byte)(ui32BlockNum & 255U);
            Array.Copy(pcFileData, (ui32BlockNum - 1U) * 512U, pui8PacketData, 4, ui32DataLen);
            return ui32DataLen + 4U;
        }
        /// <summary>
        /// Blocks until the last block is acknowledged, g_bRunBOOTP is cleared, or the one-minute
        /// deadline passes. File and socket errors return their codes before the loop starts.
        /// </summary>
        public uint StartBOOTPUpdate(Byte[] pui8MACAddr, String pcLocalAddr, String pcRemoteAddr, String pcFilename)
        {
            Program.Logger("Started bootpUpdate with LocalIP: " + pcLocalAddr + " and remoteIP : " + pcRemoteAddr);

            uint ui32FileLen;
            uint ui32BlockNum = 1U;
            uint ui32RxWaitCount = 0U;
            g_bRunBOOTP = true;



            Console.Write(String.Format("Reading file ({0}) to be downloaded\n", pcFilename));

            byte[] pcFileData;
            try
            {
                // Any open or read failure is reported as FIRMWARE_FILE_FORMAT_ERROR.
                FileStream fileStream = File.Open(pcFilename, FileMode.Open);
                ui32FileLen = (uint)(fileStream.Length);

                Console.WriteLine(String.Format("... Allocating buffer for file length {0}\n", ui32FileLen));
                pcFileData = new byte[fileStream.Length];
                Console.WriteLine("... Reading the file\n");
                fileStream.Read(pcFileData, 0, pcFileData.Length);
                fileStream.Close();

            }
            catch (Exception e)
            {
                Program.Logger("Exception : " + e.Message);
                return (uint)BioUpdateF.GlobalError.FIRMWARE_FILE_FORMAT_ERROR;
            }




            // Room for a full DATA packet: 4 header bytes plus 512 data bytes.
            byte[] pui8PacketData = new byte[516];

            Socket bootpSocket;
            Socket tftpSocket;
            Socket tftpDataSocket = null;

            try
            {
                Program.Logger("Creating BOOTP socket");
                bootpSocket = BootpCSharp.CreateSocket(pcLocalAddr, 67, true, true);
                if (bootpSocket == null)
                {
                    return (uint)BioUpdateF.GlobalError.LCD_BOOTP_ERROR;
                }

                Program.Logger("Creating TFTP socket");
                // If the TFTP port cannot be bound, the BOOTP socket that is already open is
                // closed before returning.
                tftpSocket = BootpCSharp.CreateSocket(pcLocalAddr, 69, false, true);
                if (tftpSocket == null) { bootpSocket.Close(); return (uint)BioUpdateF.GlobalError.LCD_BOOTP_ERROR; }
                Program.Logger("Socket creados");
                tftpDataSocket = null;

            }
            catch(Exception e)
            {
                Program.Logger("Exception creating bootp socket: "+e.Message);
                return (uint)BioUpdateF.GlobalError.LCD_BOOTP_ERROR;
            }

            Console.WriteLine("Starting BOOTP/TFTP Server\n");

            // 0 while waiting for the device's BOOTP request; 1 after the BOOTP reply, while TFTP
            // requests and ACKs are handled.
            int tftpTransferState = 0;
            // Only a matching BOOTP request pushes the deadline back. TFTP traffic does not extend
            // it, so the transfer must finish within a minute of the last BOOTP reply.
            DateTime endTime = DateTime.Now.AddMinutes(1);

            while (g_bRunBOOTP)
            {
                if (endTime < DateTime.Now)
                {
                    Program.Logger("Timeout");
                    if (tftpDataSocket != null) tftpDataSocket.Close();
                    tftpSocket.Close();
                    bootpSocket.Close();
                    return (uint)BioUpdateF.GlobalError.LCD_FIRM_TIMEOUT;
                }


                bool deviceEqual = false;

                Byte[] bootpPacket = new byte[512];
                Byte[] tftpPacket;
                if ((bootpSocket.Available != 0) && (tftpTransferState == 0))
                {
                    try
                    {
                        EndPoint remoteEp = new IPEndPoint(IPAddress.Broadcast, 67);
                        bootpSocket.ReceiveFrom(bootpPacket, bootpPacket.Length, SocketFlags.None, ref remoteEp);

                        // An all-zero buffer is treated as no packet.
                        if (!bootpPacket.SequenceEqual(new byte[512]))
                        {
                            Console.WriteLine("... Verifying BOOTP packet");

                            // The BOOTP client hardware address starts at offset 28. Bytes 29 to
                            // 33 are compared with MAC bytes 1 to 5, so the first MAC byte is not
                            // checked.
                            if (bootpPacket[29] == pui8MACAddr[1] && bootpPacket[30] == pui8MACAddr[2] && bootpPacket[31] == pui8MACAddr[3] && bootpPacket[32] == pui8MACAddr[4] && bootpPacket[33] == pui8MACAddr[5])
                            {
                                Program.Logger("MAC iguales...");

                                deviceEqual = true;
                            }


                            // Accepts a BOOTREQUEST (op 1) for Ethernet (htype 1, hlen 6) from the
                            // expected device, but only if the buffer decoded as UTF-8 contains
                            // the text 1020.
                            if ((bootpPacket[0].ToString() == "1" && bootpPacket[1].ToString() == "1" && bootpPacket[2].ToString() == "6" && System.Text.Encoding.UTF8.GetString(bootpPacket).Contains("1020")) && deviceEqual)
                            {
                                Program.Logger("BOOTP de la incubadora recibido, enviando respuesta");
                                endTime = DateTime.Now.AddMinutes(1);
                                Console.WriteLine("... Generating BOOTP response\n");

                                // The reply is built in the request buffer, so the transaction ID
                                // and client hardware address go back unchanged. op becomes
                                // BOOTREPLY (2), siaddr at offset 20 gets the local address, and
                                // yiaddr at offset 16 gets the remote address.
                                bootpPacket[0] = 0x02;
                                Byte[] addrBytes = IPAddress.Parse(pcLocalAddr).GetAddressBytes();
                                bootpPacket[20] = addrBytes[0];
                                bootpPacket[21] = addrBytes[1];
                                bootpPacket[22] = addrBytes[2];
                                bootpPacket[23] = addrBytes[3];
                                addrBytes = IPAddress.Parse(pcRemoteAddr).GetAddressBytes();
                                bootpPacket[16] = addrBytes[0];
                                bootpPacket[17] = addrBytes[1];
                                bootpPacket[18] = addrBytes[2];
                                bootpPacket[19] = addrBytes[3];

                                // Writes the boot file name into the file field at offset 108; the
                                // bytes after it stay as they came in the request.
                                Byte[] buff = new ASCIIEncoding().GetBytes("firmware.bin");
                                for (int i = 0; i < buff.Length; i++)
                                {
                                    bootpPacket[108 + i] = buff[i];
                                }

                                Console.WriteLine("... Sending BOOTP response\n");

                                // Sent to the BOOTP client port 68 as a broadcast, all 512 bytes
                                // of the buffer.
                                bootpSocket.SendTo(bootpPacket, new IPEndPoint(IPAddress.Broadcast, 68));

                                tftpTransferState = 1;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Program.Logger("Crasheo during bootp receive. Exception : " + e.Message);

                    }
                }
                tftpPacket = new byte[512];
                if ((tftpSocket.Available != 0) && (tftpTransferState == 1))
                {
                    try
                    {

                        EndPoint remoteEp1 = new IPEndPoint(IPAddress.Parse(pcRemoteAddr), 69);
                        tftpSocket.ReceiveFrom(tftpPacket, tftpPacket.Length, SocketFlags.None, ref remoteEp1);
                        if (!tftpPacket.SequenceEqual(new byte[512]))
                        {
                            Program.Logger("... Verificando si es un paquete TFTP RRQ");
                            // The opcode's low byte must be 1 (RRQ). Anything else drops back to
                            // state 0, so TFTP is not accepted again until a new BOOTP request is
                            // answered. The requested file name is not read.
                            if (tftpPacket[1].ToString() != 1.ToString())
                            {
                                Console.WriteLine("... Generate ERROR packet since RRQ packet not received\n");
                                Program.Logger("RRQ packet not received");
                                tftpPacket[0] = 5;
                                tftpTransferState = 0;
                            }
                            else
                            {
                                // A repeated RRQ restarts the transfer from block 1 on a new data
                                // socket.
                                if (tftpDataSocket != null)
                                {
                                    Program.Logger("... Restarting TFTP session");

                                    tftpDataSocket.Close();
                                    tftpDataSocket = null;
                                }


                                Program.Logger("... Create TFTP data socket");
                                while (tftpDataSocket == null)
                                {
                                    Random random = new Random();
                                    // Tries ports 32768 to 32967 (Next excludes its upper bound),
                                    // picking a new random port on each failed bind.
                                    tftpDataSocket = BootpCSharp.CreateSocket(pcLocalAddr, 32768 + random.Next(0, 200), false, true);
                                }

                                ui32BlockNum = 1U;
                                Console.WriteLine("... Building TFTP packet (Block {0})\n", ui32BlockNum);
                                uint ui32PacketLen = BootpCSharp.BuildTFTPDataPacket(pcFileData, ui32FileLen, pui8PacketData, ui32BlockNum);
                                // SendTo sends the whole array, so the buffer is shrunk to the
                                // packet length. The resend path below sends this same buffer.
                                Array.Resize(ref pui8PacketData, (int)ui32PacketLen);
                                Console.WriteLine("... Sending TFTP data packet (Block {0})\n", ui32BlockNum);
                                // Data goes to fixed port 13633 on the device, not to the port the
                                // RRQ came from.
                                tftpDataSocket.SendTo(pui8PacketData, new IPEndPoint(IPAddress.Parse(pcRemoteAddr), 13633));
                                Program.Logger("... Sending TFTP data packet 1");

                                ui32RxWaitCount = 0U;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Program.Logger("Exception : "+e.Message);
                        Program.Logger("Crasheo during TFTP receive");
                    }
                }
                // Waits up to 500 ms (Poll takes microseconds) for a reply on the data socket.
                // Without a data socket, or in state 0, there is no wait and the else branch runs
                // at once.
                if (tftpDataSocket != null && tftpTransferState == 1 && tftpDataSocket.Poll(500000, SelectMode.SelectRead))
                {
                    Byte[] tftpDataPacket = new byte[512];
                    if (tftpDataSocket.Available != 0)
                    {
                        try
                        {
                            tftpDataSocket.Receive(tftpDataPacket, tftpDataPacket.Length, SocketFlags.None);

                            // Accepts only an ACK (opcode 4) whose 16-bit block number matches the
                            // block last sent. Other packets, such as an ACK for an earlier block,
                            // are dropped without a resend.
                            if (!tftpDataPacket.SequenceEqual(new byte[512]) && tftpDataPacket[0] == 0 && tftpDataPacket[1] == 4 && tftpDataPacket[2] == (ui32BlockNum >> 8 & 255U) && tftpDataPacket[3] == (ui32BlockNum & 255U))
                            {
                                // The same test as in BuildTFTPDataPacket: the acknowledged block
                                // was the short or empty last one. With 1300 bytes, the ACK of
                                // block 2 gives 1300 < 1024, false, so block 3 is sent. The ACK of
                                // block 3 gives 1300 < 1536, which ends the transfer.
                                if (ui32FileLen < ui32BlockNum * 512U)
                                {


                                    Program.Logger("Update complete");
                                    // Leaves the loop to close all three sockets and return 0.
                                    break;
                                }
                                else
                                {
                                    ui32BlockNum += 1;
                                    Console.WriteLine(String.Format("... Building TFTP packet (Block {0})\n", ui32BlockNum));
                                    uint ui32PacketLen = BootpCSharp.BuildTFTPDataPacket(pcFileData, ui32FileLen, pui8PacketData, ui32BlockNum);
                                    Array.Resize(ref pui8PacketData, (int)ui32PacketLen);
                                    Console.WriteLine(String.Format("... Sending TFTP data packet (Block {0})\n", ui32BlockNum));
                                    tftpDataSocket.SendTo(pui8PacketData, new IPEndPoint(IPAddress.Parse(pcRemoteAddr), 13633));
                                    ui32RxWaitCount = 0U;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Program.Logger("Exception : " + e.Message);
                            Program.Logger("Crasheo during STFTP receive");
                        }
                    }
                    
                }
                else
                {
                    // In the data phase each pass here follows a half-second wait without a packet
                    // from the device, and every second one resends the last data packet.
                    ui32RxWaitCount += 1;
                    if (tftpDataSocket != null && ui32RxWaitCount > 1U)
                    {
                        Console.WriteLine("... Rebuilding TFTP data packet (Block {0})\n", ui32BlockNum);
                        Console.WriteLine("Resending TFTP data packet (Block {0})\n", ui32BlockNum);
                        // Resends the buffer unchanged, so the last block is repeated exactly,
                        // including a short final one.
                        tftpDataSocket.SendTo(pui8PacketData, new IPEndPoint(IPAddress.Parse(pcRemoteAddr), 13633));
                        ui32RxWaitCount = 0U;
                    }
                }
            }

            // Reached on completion or when g_bRunBOOTP was cleared; both cases return 0.
            Console.WriteLine("Closing network connections\n");
            if (tftpDataSocket != null)
            {
                tftpDataSocket.Close();
            }
            tftpSocket.Close();
            bootpSocket.Close();
            return 0U;
        }

        /// <summary>
        /// StartBOOTPUpdate sets the flag back to true when it starts, so this only stops a run
        /// already in progress.
        /// </summary>
        private void AbortBOOTPUpdate()
        {
            this.g_bRunBOOTP = false;
        }



    }
}
