/*
 * Stand-in S7-200 PLC for S7200Link, since no PLC can be had here: listens on the loopback port
 * given on the command line and keeps its V memory. A request frame (68 LE LE 68 ... FCS 16) is
 * acknowledged with E5 and its answer is held until the poll frame 10 02 00 5C 5E 16 fetches it: a
 * write stores the word and is answered with the write acknowledgement that S7200Link.Check
 * accepts, a read is answered with the words at the address. Any other short frame, or a poll with
 * nothing held, gets E5.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace S7200Plc
{
    public class Program
    {
        private static readonly byte[] memory = new byte[65536];

        public static void Main(string[] args)
        {
            Console.WriteLine("S7-200 stand-in listening on 127.0.0.1:" + Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves on the loopback port, or on a free one for port 0, and returns the port.
        /// </summary>
        public static int Start(int port)
        {
            return Stubs.PlcListener.Start(port, Handle);
        }

        private static void Handle(NetworkStream stream)
        {
            List<byte> buffer = new List<byte>();
            byte[] held = null;
            byte[] chunk = new byte[1024];
            int num;
            while ((num = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AddRange(new ArraySegment<byte>(chunk, 0, num));
                while (buffer.Count > 0)
                {
                    int length = buffer[0] == 0x68 ? (buffer.Count > 1 ? buffer[1] + 6 : int.MaxValue) : 6;
                    if (buffer.Count < length)
                    {
                        break;
                    }
                    byte[] frame = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    byte[] reply = new byte[] { 0xE5 };
                    if (frame[0] == 0x68)
                    {
                        held = Answer(frame);
                    }
                    else if (frame[3] == 0x5C && held != null)
                    {
                        reply = held;
                        held = null;
                    }
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// The answer to a read (function 04) or write (function 05) of V memory; the bit address
        /// is in bytes 28 to 30 and the word count in bytes 23 and 24.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            int address = ((request[28] << 16) | (request[29] << 8) | request[30]) / 8;
            List<byte> unit = new List<byte> { request[5], request[4], 0x08, 0x32, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 };
            if (request[17] == 0x05)
            {
                memory[address] = request[35];
                memory[address + 1] = request[36];
                unit.AddRange(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x05, 0x01, 0xFF });
            }
            else
            {
                int bytes = ((request[23] << 8) | request[24]) * 2;
                unit.AddRange(new byte[] { 0x00, (byte)(bytes + 4), 0x00, 0x00, 0x04, 0x01, 0xFF, 0x04, (byte)(bytes * 8 >> 8), (byte)(bytes * 8) });
                unit.AddRange(new ArraySegment<byte>(memory, address, bytes));
            }
            int sum = 0;
            foreach (byte b in unit)
            {
                sum += b;
            }
            List<byte> frame = new List<byte> { 0x68, (byte)unit.Count, (byte)unit.Count, 0x68 };
            frame.AddRange(unit);
            frame.Add((byte)(sum % 256));
            frame.Add(0x16);
            return frame.ToArray();
        }
    }
}
