/*
 * Start of the HXAGV service: logs warnings and errors to the console, creates each IRunningServers named on the
 * command line (ListenCarStatus when none is named), runs each one's excute on its own background
 * thread, and keeps running until it is stopped (Ctrl+C).
 */
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using System;
using System.Reflection;
using System.Threading;

namespace HX_LinkMachine
{
    public class Program
    {
        public static void Main(string[] args)
        {
            ILoggerRepository repository = LogManager.GetRepository(Assembly.GetEntryAssembly());
            BasicConfigurator.Configure(repository);
            repository.Threshold = Level.Warn;
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string[] serverNames)
        {
            foreach (string name in serverNames.Length > 0 ? serverNames : new[] { "ListenCarStatus" })
            {
                IRunningServers server = (IRunningServers)Activator.CreateInstance(Type.GetType("HX_LinkMachine." + name, true));
                new Thread(server.excute) { IsBackground = true }.Start();
            }
        }
    }
}
