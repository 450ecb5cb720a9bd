/*
 * Stand-in Omron PLC for OmrlonSocketClient, since no PLC can be had here: listens on the loopback
 * port given on the command line, keeps its DM and HR words and answers Host Link frames
 * "@" unit command parameters FCS "*\r". WD stores the four-hex-digit words that follow the
 * address, RD and RH return the requested words; the answer is "@" unit command end code [words]
 * FCS "*\r", with end code 00, 13 for a wrong FCS, or 16 for another command.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OmronPlc
{
    public class Program
    {
        private static readonly Dictionary<string, int> memory = new Dictionary<string, int>();

        public static void Main(string[] args)
        {
            Console.WriteLine("Omron PLC stand-in listening on 127.0.0.1:" + Start(int.Parse(args[0])));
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
            string buffer = "";
            byte[] chunk = new byte[1024];
            int num;
            while ((num = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer += Encoding.ASCII.GetString(chunk, 0, num);
                int end;
                while ((end = buffer.IndexOf("*\r")) >= 0)
                {
                    byte[] reply = Encoding.ASCII.GetBytes(Answer(buffer.Substring(0, end)));
                    buffer = buffer.Substring(end + 2);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// The check code closes the frame as two hex digits, or as one when it is below 10 hex.
        /// </summary>
        private static string Answer(string frame)
        {
            string head = frame.Substring(0, 5);
            string body = null;
            for (int digits = 2; digits > 0 && body == null; digits--)
            {
                string prefix = frame.Substring(0, frame.Length - digits);
                if (Convert.ToInt32(frame.Substring(frame.Length - digits), 16) == Fcs(prefix))
                {
                    body = prefix.Substring(5);
                }
            }
            string end = "00";
            string words = "";
            string area = head.Substring(3) == "RH" ? "HR" : "DM";
            int address = body == null ? 0 : int.Parse(body.Substring(0, 4));
            if (body == null)
            {
                end = "13";
            }
            else if (head.Substring(3) == "WD")
            {
                for (int i = 4; i + 4 <= body.Length; i += 4)
                {
                    memory[area + (address++)] = Convert.ToInt32(body.Substring(i, 4), 16);
                }
            }
            else if (head.Substring(3) == "RD" || head.Substring(3) == "RH")
            {
                for (int i = 0; i < int.Parse(body.Substring(4, 4)); i++)
                {
                    memory.TryGetValue(area + (address + i), out int value);
                    words += value.ToString("X4");
                }
            }
            else
            {
                end = "16";
            }
            string reply = head + end + words;
            return reply + Fcs(reply).ToString("X2") + "*\r";
        }

        private static int Fcs(string text)
        {
            int fcs = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(text))
            {
                fcs ^= b;
            }
            return fcs;
        }
    }
}
