/*
 * One example for each library job, named on the command line: omron, s7200, rw1730, http, hxlog
 * or crossing. The PLC examples start their stand-in on a free loopback port.
 */
using HX_LinkMachine;
using HXLog;
using Protocol.OmronPLC.HostLink;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Examples
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Only the first argument is read; with none the switch gets "" and falls to the usage
            // line.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "omron": Omron(); break;
                case "s7200": S7200(); break;
                case "rw1730": Rw1730(); break;
                case "http": Http(); break;
                case "hxlog": Log(); break;
                case "crossing": Cross(); break;
                default: Console.WriteLine("usage: omron | s7200 | rw1730 | http | hxlog | crossing"); break;
            }
        }

        private static void Omron()
        {
            OmrlonSocketClient plc = new OmrlonSocketClient("127.0.0.1", OmronPlc.Program.Start(0));
            Console.WriteLine("OpenLinkPLC: " + plc.OpenLinkPLC());
            Console.WriteLine("WritePlcDMValue(\"00\", 100, \"1234\"): " + plc.WritePlcDMValue("00", 100, "1234"));
            int ret = plc.ReadPlcDMValue("00", 100, out int dm);
            Console.WriteLine("ReadPlcDMValue(\"00\", 100): " + ret + ", value 0x" + dm.ToString("X4"));
            ret = plc.ReadPlcHRValue("00", 5, out int hr);
            Console.WriteLine("ReadPlcHRValue(\"00\", 5): " + ret + ", value " + hr);
            Console.WriteLine("CloseLinkPLC: " + plc.CloseLinkPLC());
            // FreePort gives a port that nothing listens on, so this shows OpenLinkPLC's result
            // when the connection is refused.
            OmrlonSocketClient absent = new OmrlonSocketClient("127.0.0.1", FreePort());
            Console.WriteLine("OpenLinkPLC with no PLC listening: " + absent.OpenLinkPLC());
        }

        private static void S7200()
        {
            S7200Link link = new S7200Link();
            link.mClient = new TcpClient("127.0.0.1", S7200Plc.Program.Start(0));
            link.startWrite(2, 100, 1000);
            Console.WriteLine("startWrite(2, 100, 1000), then startRead(2, 1, 100): " + link.startRead(2, 1, 100));
            link.callPLC();
            Console.WriteLine("callPLC sent");
            link.closeTcpLink();
        }

        private static void Rw1730()
        {
            RW_1730 card = RW_1730.getInstance();
            card.testWrite(3);
            Console.WriteLine("testWrite(3), then testRead: " + card.testRead());
            card.setWriteData(0, true);
            card.setWriteData(5, true);
            // excute runs on a background thread that ends with the process; the 200 ms pause
            // gives it time to act before getReadData is read.
            new Thread(card.excute) { IsBackground = true }.Start();
            Thread.Sleep(200);
            Console.WriteLine("setWriteData(0) and (5), excute, then getReadData: " + card.getReadData());
        }

        private static void Http()
        {
            string url = StartEchoServer();
            Dictionary<string, object> form = new Dictionary<string, object> { { "carcode", "79" }, { "rfid", 12 } };
            // The echo server answers with the request's content type and body, so each printed
            // line shows exactly what that overload sent.
            HttpWebResponse reply = HttpService.CreatePostHttpResponse(url, form, 5000, "application/x-www-form-urlencoded;charset=UTF-8", Encoding.UTF8, null);
            Console.WriteLine("dictionary: " + HttpService.GetResponseString(reply));
            // This overload takes no content type; the anonymous object is passed as the form.
            reply = HttpService.CreatePostHttpResponse(url, new { carcode = "79", rfid = 12 }, 5000, Encoding.UTF8, null);
            Console.WriteLine("object as JSON: " + HttpService.GetResponseString(reply));
        }

        /// <summary>
        /// A loopback HTTP server that answers each request with its content type and body.
        /// </summary>
        public static string StartEchoServer()
        {
            // FreePort releases its port before HttpListener binds it, so another socket could
            // take it in between.
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(() =>
            {
                // Requests are served one at a time, forever; GetContext blocks until the next one
                // arrives, and the background thread ends with the process.
                while (true)
                {
                    HttpListenerContext context = server.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.ContentType + " " + body);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    // Closing the response sends it and frees the context for the next request.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        private static void Log()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hxlog-example");
            // Deleting earlier output means the listing at the end shows only this run's files.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            ICSG_Log log = LogFactory.Instance;
            log.Start(Path.Combine(dir, "log"), Path.Combine(dir, "backup"), 100);
            log.WriteLog("Net", "rx", "first line, past the 100-byte size with the next one");
            log.WriteLog("rx", "second line, in the log folder itself");
            log.WriteLog("Net", "rx", "third line, moved to the backup folder with the first");
            Thread.Sleep(500);
            log.WriteLog("Net", "rx", "fourth line, in a new file");
            log.Stop(0);
            // AllDirectories takes in the log and backup folders alike.
            foreach (string file in Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories))
            {
                // Each file's lines are indented under its path.
                Console.WriteLine(file + ":\n  " + File.ReadAllText(file).Trim().Replace("\n", "\n  "));
            }
        }

        private static void Cross()
        {
            DataSet crossInfo = CrossInfo();
            DataSet reset = ResetRelation();
            Console.WriteLine("car 7 at 1/10, BlockCross: " + Crossing.Crossing.BlockCross(1, 10, 7, crossInfo));
            Console.WriteLine("car 8 at 2/20, BlockCross: " + Crossing.Crossing.BlockCross(2, 20, 8, crossInfo));
            Console.WriteLine("car 7 releases all, BlockCross with landmark 0: " + Crossing.Crossing.BlockCross(1, 0, 7, crossInfo));
            Console.WriteLine("car 7 at 1/10 again, Path_Reset with no path: " + Crossing.Crossing.Path_Reset(1, 10, 7, crossInfo, reset, 0));
            // The label calls the last argument the path; 5 at landmark 30 matches the single row
            // of ResetRelation.
            Console.WriteLine("car 7 on path 5 at landmark 30, Path_Reset: " + Crossing.Crossing.Path_Reset(0, 30, 7, crossInfo, reset, 5));
            // Path 6 at landmark 30 matches no row of ResetRelation, which holds only 5/30, so
            // this is the no-match case.
            Console.WriteLine("car 7 on path 6 at landmark 30, Path_Reset: " + Crossing.Crossing.Path_Reset(0, 30, 7, crossInfo, reset, 6));
            // The DataSet is a reference type, so these rows show whatever the calls above changed
            // in it.
            foreach (DataRow row in crossInfo.Tables[0].Rows)
            {
                Console.WriteLine(string.Join(" ", row.ItemArray));
            }
            Crossing.LogFile.SaveLog("crossing example done");
            // GetFullPath resolves the fixed folder name against the current platform's rules
            // before it is printed.
            Console.WriteLine("LogFile.SaveLog wrote a line under " + Path.GetFullPath(@"c:\AGV_LOG"));
        }

        /// <summary>
        /// Two crossing spots, 1/10 and 2/20, each locked by a car at either of them.
        /// </summary>
        public static DataSet CrossInfo()
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "AGV编号", "当前产线编号", "当前地标编号", "参考产线编号", "参考地标编号", "复位模式" })
            {
                table.Columns.Add(column, typeof(int));
            }
            // The four rows pair each of the two spots with each as reference, AGV编号 starts at 0
            // in every row, and 复位模式 is 1 throughout.
            table.Rows.Add(0, 1, 10, 1, 10, 1);
            table.Rows.Add(0, 2, 20, 1, 10, 1);
            table.Rows.Add(0, 1, 10, 2, 20, 1);
            table.Rows.Add(0, 2, 20, 2, 20, 1);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// Path 5 at landmark 30 resets crossing spot 2/20.
        /// </summary>
        public static DataSet ResetRelation()
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Current_Line_ID", "Current_Landmark", "Reset_Line_ID", "Reset_Landmark" })
            {
                table.Columns.Add(column, typeof(int));
            }
            table.Rows.Add(5, 30, 2, 20);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            // AcceptChanges leaves the row in state Unchanged instead of Added.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 makes the system choose a free port, read back from LocalEndpoint once the
            // listener has started.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Stopping frees the port, so nothing listens on it afterwards, but any socket may
            // claim it before the caller binds.
            probe.Stop();
            return port;
        }
    }
}
