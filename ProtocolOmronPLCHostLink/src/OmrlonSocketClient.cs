/*
 * Sends text commands to a controller over one TCP socket and waits for the replies. OpenLinkPLC
 * attaches the two event handlers and connects, and a successful connect arms one asynchronous
 * receive that re-arms itself after every chunk. Each public read or write builds a command with
 * an XOR check code, sets SendOrRecv to a request code, sends, then polls until the receive
 * handler has stored the reply in the matching buffer and cleared SendOrRecv, or about half a
 * second passes. Because one code and one set of buffers are shared, requests have to be issued
 * one after another, not from several threads at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Protocol.OmronPLC.HostLink
{
     public class OmrlonSocketClient
    {
        #region 私有变量
        /// <summary>
        /// OnConnect signals this when the connect attempt finishes, whether it succeeded or
        /// failed; Connect waits on it for up to one second.
        /// </summary>
        private AutoResetEvent autoConnectEvent = new AutoResetEvent(false);
        public string IPAdress;
        /// <summary>
        /// OnConnect sets it on a successful connect, and Disconnect or a close by the peer clears
        /// it; Send and Listen do nothing while it is false.
        /// </summary>
        public bool connected = false;
        /// <summary>
        /// Built in the constructor from the last address that DNS returned for the host name.
        /// </summary>
        private IPEndPoint hostEndPoint = null;
        /// <summary>
        /// The receive handler fills these: SendDataPro holds replies for WritePlcDMValue and
        /// RecvDataPro holds replies for ReadPlcDMValue.
        /// </summary>
        byte[] SendDataPro, RecvDataPro;
        /// <summary>
        /// RecvData holds replies for ReadPlcHRValue.
        /// </summary>
        byte[] SendData, RecvData;
        /// <summary>
        /// Zero means no request is waiting; the receive handler stores a chunk only while this is
        /// nonzero and then resets it to zero, which ends the caller's polling loop.
        /// </summary>
        byte SendOrRecv = 0;  //发送以及接收标示   1     发送  PROTEL
        //                  2     发送  SEND
        //                  3     接收  PROTEL
        //                  4     接收  RECV
        public Socket clientSocket = null;
        #endregion
        /// <summary>
        /// One receive operation object with a 100-byte buffer, reused for every receive, so a
        /// single receive delivers at most 100 bytes.
        /// </summary>
        SocketAsyncEventArgs listenerSocketAsyncEventArgs;
        /// <summary>
        /// Pool of send operation objects, guarded by locking the list itself; Send takes the last
        /// one and each object puts itself back when its send completes.
        /// </summary>
        List<SocketAsyncEventArgs> senderSocketAsyncEventArgsPool = new List<SocketAsyncEventArgs>();

        /// <summary>
        /// Resolves the host and creates the socket but does not connect; OpenLinkPLC does that. If
        /// the lookup returns no address, indexing hosts throws.
        /// </summary>
        public OmrlonSocketClient(string hostName, Int32 port)
        {
            IPAdress = hostName;
            IPAddress[] hosts = Dns.GetHostAddresses(hostName);
            this.hostEndPoint = new IPEndPoint(hosts[hosts.Length - 1], port);
            this.clientSocket = new Socket(this.hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        //连接  
        private bool Connect()
        {
            // The connect arguments are disposed when this block ends, after the wait.
            using (SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs())
            {
                connectArgs.UserToken = this.clientSocket;
                connectArgs.RemoteEndPoint = this.hostEndPoint;
                connectArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.OnConnect);
                // A connect that completes at once raises no Completed event.
                if (!this.clientSocket.ConnectAsync(connectArgs)) this.OnConnect(this.clientSocket, connectArgs);

                // True only when OnConnect has reported a successful connect within a second.
                bool flag = autoConnectEvent.WaitOne(1000) && this.connected;
                if (flag)
                {
                    ////开始监听
                    listenerSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    byte[] receiveBuffer = new byte[100];
                    listenerSocketAsyncEventArgs.UserToken = clientSocket;
                    listenerSocketAsyncEventArgs.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);
                    listenerSocketAsyncEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnReceive);
                    // StartListen is raised without a null check, so OpenLinkPLC subscribes to it
                    // before calling Connect; its handler issues the first receive.
                    StartListen();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs on a socket completion thread and records the outcome in connected before it
        /// releases the waiting Connect.
        /// </summary>
        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                this.connected = true;
            }
            else
            {
                this.connected = false;
            }
            autoConnectEvent.Set();
        }

        //发送  
        public void Send(string mes)
        {
            if (this.connected)
            {
                // Encoding.Default is the system ANSI code page; the read and write methods use
                // the same encoding to turn replies back into strings.
                byte[] sendbuffer = Encoding.Default.GetBytes(mes);
                SocketAsyncEventArgs senderSocketAsyncEventArgs = null;
                lock (senderSocketAsyncEventArgsPool)
                {
                    // Reuses the most recently returned object, if there is one, instead of
                    // allocating one per send.
                    if (senderSocketAsyncEventArgsPool.Count > 0)
                    {
                        senderSocketAsyncEventArgs = senderSocketAsyncEventArgsPool[senderSocketAsyncEventArgsPool.Count - 1];
                        senderSocketAsyncEventArgsPool.RemoveAt(senderSocketAsyncEventArgsPool.Count - 1);
                    }
                }
                if (senderSocketAsyncEventArgs == null)
                {
                    senderSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    senderSocketAsyncEventArgs.UserToken = this.clientSocket;
                    senderSocketAsyncEventArgs.RemoteEndPoint = this.clientSocket.RemoteEndPoint;
                    // The handler captures the variable, so each new object returns itself to the
                    // pool after its send; the pool grows only while sends overlap.
                    senderSocketAsyncEventArgs.Completed += delegate(object sender, SocketAsyncEventArgs _e)
                    {
                        lock (senderSocketAsyncEventArgsPool)
                        {
                            senderSocketAsyncEventArgsPool.Add(senderSocketAsyncEventArgs);
                        }
                    };
                }

                senderSocketAsyncEventArgs.SetBuffer(sendbuffer, 0, sendbuffer.Length);
                this.clientSocket.SendAsync(senderSocketAsyncEventArgs);
            }
            else
            {
                this.connected = false;
            }
        }

        public delegate void StartListeHandler();
        /// <summary>
        /// Connect raises it once after a successful wait, and OpenLinkPLC routes it to Listen.
        /// </summary>
        public event StartListeHandler StartListen;
        public delegate void ReceiveMsgHandler(byte[] info);
        /// <summary>
        /// OnReceive raises it with each received chunk, or with a one-byte zero array when the
        /// peer closes.
        /// </summary>
        public event ReceiveMsgHandler OnMsgReceived;
        /// <summary>
        /// Arms the shared receive; OnReceive calls it again after every chunk, and is called here
        /// when data already waiting completes the receive at once. Exceptions are swallowed, so a
        /// closed socket simply ends the receive loop.
        /// </summary>
        public void Listen()
        {
            if (this.connected && clientSocket != null)
            {
                try
                {
                    if (!(listenerSocketAsyncEventArgs.UserToken as Socket).ReceiveAsync(listenerSocketAsyncEventArgs)) this.OnReceive(clientSocket, listenerSocketAsyncEventArgs);
                }
                catch (System.Exception)
                {
                }
            }
        }
        //关闭  
        private int Disconnect()
        {
            try
            {
                // Each step swallows its own exception, so Close still runs when Shutdown fails on
                // a socket that is not connected.
                clientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            try
            {
                clientSocket.Close();
            }
            catch (Exception) { }
            this.connected = false;
            return 0;
        }

        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            // Zero bytes means the remote side closed the connection.
            if (e.BytesTransferred == 0)
            {
                this.Disconnect();
                // A single 0x00 byte tells the handler that the link closed, and the handler
                // stores that marker instead of data.
                byte[] pMessage = new byte[1];
                OnMsgReceived(pMessage);
            }
            else
            {
                // Copies only the bytes received, because the same buffer is handed to the next
                // receive.
                byte[] pMessage = new byte[e.BytesTransferred];
                for (int i = 0; i < e.BytesTransferred; i++)
                {
                    pMessage[i] = e.Buffer[i];
                }
                OnMsgReceived(pMessage);
                // Re-armed only after the copy, so the next receive cannot overwrite the buffer
                // while it is being copied.
                this.Listen();
            }
        }

        /// <summary>
        /// 接收数据处理
        /// </summary>
        private void OmrlonSocketClient_OnMsgReceived(byte[] info)
        {
            // A first byte of 0x00 is the close marker from OnReceive.
            if (info[0] != 0x00)
            {
                // The pending request code picks the buffer; with code zero nothing matches and
                // the chunk is dropped, as happens to a reply that arrives after its caller gave
                // up.
                if (SendOrRecv == 0x01)
                {
                    SendDataPro = info;
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x02)
                {
                    SendData = info;
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x03)
                {
                    RecvDataPro = info;
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x04)
                {
                    RecvData = info;
                    SendOrRecv = 0x00;
                }
            }
            else
            {
                if (SendOrRecv == 0x01)
                {
                    // Storing the marker makes the caller's length check fail, so it returns -1.
                    SendDataPro = new byte[1];
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x02)
                {
                    SendData = new byte[1];
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x03)
                {
                    RecvDataPro = new byte[1];
                    SendOrRecv = 0x00;
                }
                else if (SendOrRecv == 0x04)
                {
                    RecvData = new byte[1];
                    SendOrRecv = 0x00;
                }
            }
        }

        /// <summary>
        /// Handlers are attached before Connect because Connect raises StartListen and the receive
        /// path raises OnMsgReceived, both without null checks. Returns what Connect returned.
        /// </summary>
        public bool OpenLinkPLC()
        {
            this.StartListen += new StartListeHandler(OmrlonSocketClient_StartListen);
            this.OnMsgReceived += new ReceiveMsgHandler(OmrlonSocketClient_OnMsgReceived);
            return this.Connect();
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        public int CloseLinkPLC()
        {
            return this.Disconnect();
        }

        private void OmrlonSocketClient_StartListen()
        {
            this.Listen();
        }


        // 功能：计算FCS
        // 参数：
        //      Value:	需要计算的字符串
        // 返回：
        //		FCS结果（例如：34）
        private string FCS(string Value)
        {
            // XOR of the ASCII byte of every character.
            int N = 0;
            //由代码至符号检查位的数据

            for (int k = 0; k < Value.Length; k++)
            {
                byte[] RecByteT = ASCIIEncoding.ASCII.GetBytes(Value.Substring(k, 1));
                N = N ^ RecByteT[0];
            }
            // Example: "@00" gives 0x40 ^ 0x30 ^ 0x30 = 0x40, returned as "40". Format "X" adds no
            // leading zero, so a result below 0x10 is one digit.
            return N.ToString("X");
        }

        /// <summary>
        /// 写PLC中DM内的值
        /// </summary>
        /// <param name="stationNO">PLC站点编号</param>
        /// <param name="address">DM地址</param>
        /// <param name="value">写入的值，需要是两位字节整数</param>
        /// <returns>成功返回0，失败返回-1</returns>
        public int WritePlcDMValue(string stationNO, int address, string value)
        {
            int nReturn = -1;
            string strsendCMD = "";
            string addr = "";
            // PadLeft only widens, so 100 becomes "0100", while an address above 9999 keeps five
            // digits.
            addr = address.ToString().PadLeft(4, '0');
            stationNO = stationNO.PadLeft(2, '0');
            //发送
            strsendCMD = "@" + stationNO + "WD" + addr + value;
            strsendCMD = strsendCMD + FCS(strsendCMD) + '*' + '\r';
            int timer = 0;
            // The code is set before sending, so a fast reply is already routed to SendDataPro.
            SendOrRecv = 0x01;
            this.Send(strsendCMD); //发送命令
            //阻塞1/2s        
            // At most 500 one-millisecond sleeps, so a wait lasts at least half a second; it ends
            // early when the handler clears the code.
            while (SendOrRecv != 0 && timer < 500)
            {
                Thread.Sleep(1);
                timer++;
            }
            // A count under 500 means the handler cleared the code, so SendDataPro holds this
            // reply or the close marker.
            if (timer < 500)
            {
                //处理返回结果工作线程已经负责处理返回信息      
                string Recvstr = System.Text.Encoding.Default.GetString(SendDataPro, 0, SendDataPro.Length);

                if (Recvstr.Length > 0x07)
                {
                    // Checks the frame: '@' at 0, the command echo at 3-4, end code "00" at 5-6
                    // and a carriage return last; for example "@01WD00", the check code and "*\r"
                    // pass.
                    if (Recvstr.Substring(5, 2) == "00" && Recvstr.Substring(3, 2) == "WD" && Recvstr.Substring(0, 1) == "@" && Recvstr.Substring(Recvstr.Length - 1, 1) == "\r")
                    {
                        nReturn = 0;
                        SendOrRecv = 0;
                    }
                }
            }
            else
            {
                SendOrRecv = 0;
            }
            // Cleared on every path, so a late reply is dropped instead of being stored.
            SendOrRecv = 0;
            return nReturn;
        }

        /// <summary>
        /// Reads one DM word; both value and the result stay -1 unless a well-formed reply arrives
        /// in time.
        /// </summary>
        public int ReadPlcDMValue(string PlcNo, int Addr, out int value)
        {
            int ret = -1;
            value = -1;
            string strsendCMD = "";
            string addr = "";
            addr = Addr.ToString().PadLeft(4, '0');
            PlcNo = PlcNo.PadLeft(2, '0');

            // "0001" asks for one word.
            strsendCMD = "@" + PlcNo + "RD" + addr + "0001";
            strsendCMD = strsendCMD + FCS(strsendCMD) + '*' + '\r';
            this.SendOrRecv = 0x03;
            int timer = 0;
            this.Send(strsendCMD); //发送命令
            //阻塞1/2s        
            while (this.SendOrRecv != 0 && timer < 500)
            {
                Thread.Sleep(1);
                timer++;
            }
            if (timer < 500)
            {//处理返回结果工作线程已经负责处理返回信息      
                string Recvstr = System.Text.Encoding.Default.GetString(this.RecvDataPro, 0, this.RecvDataPro.Length);

                // More than 11 characters ensures that the four data characters at 7-10 exist.
                if (Recvstr.Length > 0x0B)
                {
                    if (Recvstr.Substring(5, 2) == "00" && Recvstr.Substring(3, 2) == "RD" && Recvstr.Substring(0, 1) == "@" && Recvstr.Substring(Recvstr.Length - 1, 1) == "\r")
                    {
                        // Trim removes only the trailing carriage return, and the leading '@'
                        // keeps the indices; "@01RD001234..." gives 0x1234 = 4660. Non-hex
                        // characters make int.Parse throw a FormatException, which reaches the
                        // caller.
                        value = int.Parse(Recvstr.Trim().Substring(7, 4), System.Globalization.NumberStyles.HexNumber);
                        ret = 0;
                        this.SendOrRecv = 0;
                    }
                }
            }
            else
            {
                this.SendOrRecv = 0;
            }
            this.SendOrRecv = 0;
            return ret;
        }

        /// <summary>
        /// Same sequence as ReadPlcDMValue, but with the RH command, request code 4 and the
        /// RecvData buffer.
        /// </summary>
        public int ReadPlcHRValue(string PlcNo, int Addr, out int Value)
        {
            int ret = -1;
            Value = -1;
            string strsendCMD = "";
            string addr = "";
            addr = Addr.ToString().PadLeft(4, '0');
            PlcNo = PlcNo.PadLeft(2, '0');
            strsendCMD = "@" + PlcNo + "RH" + addr + "0001";
            strsendCMD = strsendCMD + FCS(strsendCMD) + '*' + '\r';
            this.SendOrRecv = 0x04;
            int timer = 0;
            this.Send(strsendCMD); //发送命令
            //阻塞1/2s        
            while (this.SendOrRecv != 0 && timer < 500)
            {
                Thread.Sleep(1);
                timer++;
            }
            if (timer < 500)
            {//处理返回结果工作线程已经负责处理返回信息      
                string Recvstr = System.Text.Encoding.Default.GetString(this.RecvData, 0, this.RecvData.Length);

                if (Recvstr.Length > 0x0B)
                {
                    if (Recvstr.Substring(5, 2) == "00" && Recvstr.Substring(3, 2) == "RH" && Recvstr.Substring(0, 1) == "@" && Recvstr.Substring(Recvstr.Length - 1, 1) == "\r")
                    {
                        Value = int.Parse(Recvstr.Trim().Substring(7, 4), System.Globalization.NumberStyles.HexNumber);
                        ret = 0;
                        this.SendOrRecv = 0;
                    }
                }
            }
            else
            {
                this.SendOrRecv = 0;
            }
            this.SendOrRecv = 0;
            return ret;
        }

        /// <summary>
        /// Closes the socket, whether or not it still reports a connection.
        /// </summary>
        public void Dispose()
        {   
            this.clientSocket.Close();
        }
    }
}
