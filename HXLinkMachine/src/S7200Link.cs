/*
 * Speaks a fixed-frame byte protocol to a PLC over a TcpClient that callers must place in mClient
 * and connect first. startRead and startWrite build a request with getSendByte or getWriteByte,
 * write it to the stream, then pass the stream to readFromServer. readFromServer sends the
 * six-byte mOverBytes frame, drains whatever reply has arrived and parses it as an uppercase hex
 * string. Parsed read results come back through the shared _value field rather than through
 * readFromServer's return value, so calls on one instance must not overlap. The static helpers
 * convert between bytes, hex strings and bit strings.
 */
using System;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HX_LinkMachine
{
    /// <summary>
    /// 外部网线连接，PLC的throuth服务器
    /// </summary>
    public class S7200Link
    {
        /// <summary>
        /// Six fixed bytes that writeOver sends after every request, and again after an E5 reply;
        /// every one of those writes shares this one array.
        /// </summary>
        private byte[] mOverBytes;
        public S7200Link()
        {
            //需要在上位机上加一个byte发过去，刷新服务器缓存数据
            mOverBytes = new byte[6];
            mOverBytes[0] = 0x10;
            mOverBytes[1] = 0x02;
            mOverBytes[2] = 0x00;
            mOverBytes[3] = 0x5c;
            mOverBytes[4] = 0x5e;
            mOverBytes[5] = 0x16;
        }
        /// <summary>
        /// Finalizer closes the connection, open or dropped, through closeTcpLink, which swallows
        /// any exception, because an exception escaping a finalizer would end the process.
        /// </summary>
        ~S7200Link()
        {
            closeTcpLink();
        }
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(S7200Link));
        /// <summary>
        /// Must be set and connected before startRead, startWrite or callPLC; TcpClient.GetStream
        /// throws InvalidOperationException on a client that is not connected.
        /// </summary>
        public TcpClient mClient { get; set; }
        /// <summary>
        /// Holds the last parsed reply as four hex digits. "0" means nothing was parsed, which is
        /// distinct from a real zero reply, "0000".
        /// </summary>
        private string _value = "0";

        /// <summary>
        /// Writes one value, then runs the reply cycle but ignores its return value; a reply that
        /// parses can still overwrite _value.
        /// </summary>
        public void startWrite(int mStation, int mWAddress, int pValue)
        {
            //Send Data
            NetworkStream serverStream = mClient.GetStream();
            byte[] outStream = getWriteByte(mStation, mWAddress, pValue);
            if (serverStream.CanWrite)
            {
                serverStream.Write(outStream, 0, outStream.Length);
                serverStream.Flush();
            }
            // Reading here consumes any reply to this write that has already arrived, so it cannot
            // show up in the buffer of the next startRead.
            readFromServer(serverStream);
        }
        public void closeTcpLink()
        {
            try
            {
                if (mClient != null)
                {
                    mClient.Close();
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Sends a fixed six-byte frame and drains the reply; the parsed result is discarded.
        /// </summary>
        public void callPLC() //呼叫重新上电
        {
            byte[] bytes = new byte[6];
            bytes[0] = 0x10;
            bytes[1] = 0x02;
            bytes[2] = 0x00;
            bytes[3] = 0x49;
            bytes[4] = 0x4b;
            bytes[5] = 0x16;
            NetworkStream serverStream = mClient.GetStream();
            if (serverStream.CanWrite)
            {
                serverStream.Write(bytes, 0, bytes.Length);
                serverStream.Flush();
            }
            readFromServer(serverStream);
        }
        /// <summary>
        /// Limits readFromServer's E5 retry to one nested read.
        /// </summary>
        private bool isOver = false;
        /// <summary>
        /// Polls until a reply parses or 21 attempts have failed, and returns the four hex digits
        /// or "0". Trace: num becomes 1, 2 and so on, and after the 21st failed attempt it is 21,
        /// which is greater than 20, so the loop ends. Each attempt sleeps at least 50+50+50+10 ms,
        /// so a silent PLC costs over 3.3 s.
        /// </summary>
        public string startRead(int mStation, int mRLenght, int address)
        {
            int num = 0;
            while (true)
            {
                // Cleared on every attempt, so only a reply parsed during this attempt can end the
                // loop.
                _value = "0";
                System.Threading.Thread.Sleep(50);
                //Send Data
                NetworkStream serverStream = mClient.GetStream();
                byte[] outStream = getSendByte(mStation, mRLenght, address);
                if (serverStream.CanWrite)
                {
                    serverStream.Write(outStream, 0, outStream.Length);
                    serverStream.Flush();
                }

                //Byte转16进制
                readFromServer(serverStream);
                System.Threading.Thread.Sleep(10);
                // The check is a text comparison with "0" rather than a numeric one, so a PLC
                // value of "0000" still counts as success.
                if (_value != "0")
                {
                    break;
                }
                num++;
                if (num > 20)
                {
                    break;
                }
            }
            return _value;

        }
        /// <summary>
        /// Sends the trailing frame, waits, then reads in 1024-byte chunks for as long as data is
        /// available and appends each chunk as hex. DataAvailable only reflects bytes already
        /// received, so a reply that arrives after the 50 ms wait is not read and the method
        /// returns "0".
        /// </summary>
        private string readFromServer(NetworkStream _ns)
        {
            System.Threading.Thread.Sleep(50);
            writeOver(_ns, false);
            //收数据
            System.Threading.Thread.Sleep(50);
            string outStr = "";
            byte[] buff = new byte[1024];
            while (_ns.DataAvailable)
            {
                System.Threading.Thread.Sleep(5);
                int num = _ns.Read(buff, 0, buff.Length);
                outStr = outStr + byteToHexStr(buff, num);
            }
            // Two hex characters per byte, so this branch needs at least four received bytes.
            if (outStr.Length > 7)
            {
                //读了之后，将server的数据解析出来。
                if (outStr.IndexOf("681717") > -1)
                {
                    // "681717" is searched for as text, and the reply is cut so that it starts
                    // there.
                    outStr = outStr.Substring(outStr.IndexOf("681717"));
                    if (outStr.Length == 58)
                    {
                        // Needs exactly 58 hex characters (29 bytes). Characters 50 to 53 are
                        // bytes 25 and 26 of the cut reply; if those bytes are 0x01 and 0x2C,
                        // _value becomes "012C".
                        _value = outStr.Substring(50, 4);
                        return _value;
                    }
                }
            }
            else
            {
                // A reply of at most three bytes that starts with E5 gets one more trailing frame
                // and one nested read. The nested result is stored in _value, which is how
                // startRead sees it, while this call still returns "0".
                if (outStr.StartsWith("E5") && !isOver)
                {
                    writeOver(_ns, false);
                    isOver = true;
                    _value = readFromServer(_ns);
                }
            }
            // Cleared before returning "0", which also clears it at the outer level after a nested
            // read has run.
            isOver = false;
            return "0";

        }
        /// <summary>
        /// Writes the shared mOverBytes frame when the stream is writable; otherwise nothing is
        /// sent and no error is raised.
        /// </summary>
        private void writeOver(NetworkStream _ns, bool isOver)
        {
            if (_ns.CanWrite)
            {
                _ns.Write(mOverBytes, 0, mOverBytes.Length);
                _ns.Flush();
            }
        }
        /// <summary>
        /// Renders the first length bytes as uppercase two-digit hex; {0x68, 0x0A} with length 2
        /// gives "680A". A null array gives an empty string, and a length past the end of the array
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static string byteToHexStr(byte[] bytes, int length)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }
        /// <summary>
        /// Removes spaces and parses each pair of hex characters into one byte; "68 0A" gives
        /// {0x68, 0x0A}.
        /// </summary>
        public static byte[] strToToHexByte(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        /// <summary>
        /// 创建一个S7包数组,判断是不是S7连接正确的数据包
        /// </summary>
        /// <param name="buff">读取报文</param>
        /// <returns></returns>
        public static bool Check(byte[] buff)
        {
            // True only when the first 24 bytes equal the fixed sequence. Because &&
            // short-circuits, an array shorter than 24 throws IndexOutOfRangeException only if
            // every earlier byte matched.
            if (buff[0] == 0x68 &&
                buff[1] == 0x12 &&
                buff[2] == 0x12 &&
                buff[3] == 0x68 &&

                buff[4] == 0x00 &&
                buff[5] == 0x02 &&
                buff[6] == 0x08 &&
                buff[7] == 0x32 &&
                buff[8] == 0x03 &&
                buff[9] == 0x00 &&
                buff[10] == 0x00 &&
                buff[11] == 0x00 &&
                buff[12] == 0x00 &&
                buff[13] == 0x00 &&
                buff[14] == 0x02 &&
                buff[15] == 0x00 &&
                buff[16] == 0x01 &&
                buff[17] == 0x00 &&
                buff[18] == 0x00 &&
                buff[19] == 0x05 &&
                buff[20] == 0x01 &&
                buff[21] == 0xff &&
                buff[22] == 0x47 &&
                buff[23] == 0x16)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 写数据字节
        /// </summary>
        /// <param name="mStation"></param>
        /// <param name="mWAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] getWriteByte(int mStation, int mWAddress, int value)
        {
            // Lays out a 39-byte write frame: fixed bytes, the station at index 4, the address
            // times 8 as high and low bytes, the value as high and low bytes, a checksum, and the
            // closing 0x16.
            byte[] sendBytes = new byte[39];
            sendBytes[0] = 0x68;
            sendBytes[1] = 0x21;
            sendBytes[2] = 0x21;
            sendBytes[3] = 0x68;
            // 下面两位为 PLC主机号 + 02
            sendBytes[4] = (byte)mStation;
            sendBytes[5] = 0x00;
            sendBytes[6] = 0x6c;
            sendBytes[7] = 0x32;
            sendBytes[8] = 0x01;
            sendBytes[9] = 0x00;
            sendBytes[10] = 0x00;
            sendBytes[11] = 0x00;
            sendBytes[12] = 0x00;
            sendBytes[13] = 0x00;
            sendBytes[14] = 0x0e;
            sendBytes[15] = 0x00;
            sendBytes[16] = 0x06;
            sendBytes[17] = 0x05;
            sendBytes[18] = 0x01;
            sendBytes[19] = 0x12;
            sendBytes[20] = 0x0a;
            sendBytes[21] = 0x10;
            sendBytes[22] = 0x04;
            sendBytes[23] = 0x00;
            sendBytes[24] = 0x01;
            sendBytes[25] = 0x00;
            sendBytes[26] = 0x01;
            sendBytes[27] = 0x84;
            sendBytes[28] = 0x00;
            // With mWAddress 100, the product is 800, so byte 29 is 3 and byte 30 is 32.
            // Convert.ToByte throws OverflowException once mWAddress*8 reaches 65536, so addresses
            // must stay within 0 to 8191.
            sendBytes[29] = Convert.ToByte((mWAddress * 8) / 256);
            sendBytes[30] = Convert.ToByte((mWAddress * 8) % 256);
            sendBytes[31] = 0x00;
            sendBytes[32] = 0x04;
            sendBytes[33] = 0x00;
            sendBytes[34] = 0x10;
            // A value of 1000 gives bytes 3 and 232. A value outside 0 to 65535, including a
            // negative one, makes Convert.ToByte throw OverflowException.
            sendBytes[35] = Convert.ToByte(value / 256);
            sendBytes[36] = Convert.ToByte(value % 256);
            // The checksum is the sum of bytes 4 through 36 modulo 256; a sum of 700 stores 188.
            int num = 0;
            for (int i = 4; i <= 36; i++)
            {
                num = num + sendBytes[i];
            }
            sendBytes[37] = Convert.ToByte(num % 256);
            sendBytes[38] = 0x16;

            return sendBytes;
        }
        /// <summary>
        /// 读数据字节
        /// </summary>
        /// <param name="mStation"></param>
        /// <param name="mRLenght"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public static byte[] getSendByte(int mStation, int mRLenght, int address)
        {
            // Uses the same layout for a 33-byte read frame: the read length at index 24, the
            // address at 29 and 30, and the checksum over bytes 4 through 30 at index 31.
            byte[] sendBytes = new byte[33];
            sendBytes[0] = 0x68;
            //数据长度  PLC主机地址之后交换机地址 之前到校验位
            sendBytes[1] = 0x1b;
            sendBytes[2] = 0x1b;
            sendBytes[3] = 0x68;
            // 下面两位为 PLC主机号 + 02
            sendBytes[4] = (byte)mStation;
            sendBytes[5] = 0x00;
            sendBytes[6] = 0x6c;
            sendBytes[7] = 0x32;
            //一段数据结构，固定的值
            sendBytes[8] = 0x01;
            sendBytes[9] = 0x00;
            sendBytes[10] = 0x00;
            sendBytes[11] = 0x00;
            sendBytes[12] = 0x00;
            sendBytes[13] = 0x00;
            sendBytes[14] = 0x0e;
            sendBytes[15] = 0x00;
            sendBytes[16] = 0x00;
            sendBytes[17] = 0x04;
            sendBytes[18] = 0x01;
            sendBytes[19] = 0x12;
            sendBytes[20] = 0x0a;
            sendBytes[21] = 0x10;
            sendBytes[22] = 0x04;
            sendBytes[23] = 0x00;
            // mRLenght must be within 0 to 255, or Convert.ToByte throws OverflowException.
            sendBytes[24] = Convert.ToByte(mRLenght);
            sendBytes[25] = 0x00;
            sendBytes[26] = 0x01;
            sendBytes[27] = 0x84;
            sendBytes[28] = 0x00;
            sendBytes[29] = Convert.ToByte((address * 8) / 256);
            sendBytes[30] = Convert.ToByte((address * 8) % 256);
            int num = 0;
            for (int i = 4; i <= 30; i++)
            {
                num = num + sendBytes[i];
            }
            sendBytes[31] = Convert.ToByte(num % 256);
            sendBytes[32] = 0x16;
            return sendBytes;

        }
        /// <summary>
        /// Turns each hex pair into eight binary digits, most significant bit first; "A5" gives
        /// "10100101".
        /// </summary>
        public static string strToToBinary(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            string binary = "";
            for (int i = 0; i < returnBytes.Length; i++)
            {
                int n = Convert.ToInt32(hexString.Substring(i * 2, 2), 16);
                binary += Convert.ToString(n, 2).PadLeft(8, '0');
            }
            return binary;
        }


    }
}
