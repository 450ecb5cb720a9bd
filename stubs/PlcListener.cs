/*
 * Loopback listener of the PLC stand-ins: serves one client after another on a background thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    internal static class PlcListener
    {
        /// <summary>
        /// Listens on the loopback port, or on a free one for port 0, and returns the port.
        /// </summary>
        public static int Start(int port, Action<NetworkStream> handle)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        try
                        {
                            handle(client.GetStream());
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("PLC stand-in: " + ex.Message);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
