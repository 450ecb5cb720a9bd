/*
 * The device and library jobs: the PLC clients against their stand-ins on loopback, the card
 * through the Automation.BDaq stand-in, HTTP against a loopback echo server, the queued file log
 * and the crossing tables.
 */
using HX_LinkMachine;
using HXLog;
using Protocol.OmronPLC.HostLink;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace HXAGV.Tests
{
    public class DeviceTests
    {
        static DeviceTests()
        {
            // The Omron client waits on the test's pool thread while its reply is handled on
            // another one, which a pool at its minimum may start only half a second later.
            ThreadPool.SetMinThreads(8, 8);
        }

        [Fact]
        public void OmrlonSocketClient_WritesAndReadsBackDmAndReadsHr()
        {
            OmrlonSocketClient plc = new OmrlonSocketClient("127.0.0.1", OmronPlc.Program.Start(0));
            Assert.True(plc.OpenLinkPLC());

            // The value goes in as a hex string: "00AB" reads back as 0xAB, which is 171. The HR
            // word at the same address stays 0, and 0 is the success code.
            Assert.Equal(0, plc.WritePlcDMValue("0", 120, "00AB"));
            Assert.Equal(0, plc.ReadPlcDMValue("0", 120, out int dm));
            Assert.Equal(0xAB, dm);
            Assert.Equal(0, plc.ReadPlcHRValue("0", 120, out int hr));
            Assert.Equal(0, hr);
            Assert.Equal(0, plc.CloseLinkPLC());
        }

        [Fact]
        public void OmrlonSocketClient_KeepsReceivingWhenAReplyWaitsForASlowHandler()
        {
            OmrlonSocketClient plc = new OmrlonSocketClient("127.0.0.1", OmronPlc.Program.Start(0));
            Assert.True(plc.OpenLinkPLC());
            int slow = 1;
            // Only the first message's handler sleeps for 200 ms, guarded by Interlocked.Exchange;
            // the later calls must still succeed while it blocks.
            plc.OnMsgReceived += info => { if (Interlocked.Exchange(ref slow, 0) == 1) Thread.Sleep(200); };

            Assert.Equal(0, plc.WritePlcDMValue("0", 121, "0012"));
            Assert.Equal(0, plc.ReadPlcDMValue("0", 121, out int dm));
            Assert.Equal(0x12, dm);
            Assert.Equal(0, plc.ReadPlcHRValue("0", 121, out int hr));
        }

        [Fact]
        public void OmrlonSocketClient_ReportsMissingPlc()
        {
            // FreePort gives a port with no listener, so opening fails and a read returns -1 with
            // the out value also -1.
            OmrlonSocketClient plc = new OmrlonSocketClient("127.0.0.1", Examples.Program.FreePort());

            Assert.False(plc.OpenLinkPLC());
            Assert.Equal(-1, plc.ReadPlcDMValue("0", 120, out int value));
            Assert.Equal(-1, value);
        }

        [Fact]
        public void S7200Link_WritesReadsBackAndCallsPlc()
        {
            S7200Link link = new S7200Link();
            link.mClient = new TcpClient("127.0.0.1", S7200Plc.Program.Start(0));

            // 4660 is 0x1234, so the write at address 300 reads back as the text "1234"; the read
            // after callPLC shows that the value stays in place.
            link.startWrite(2, 300, 4660);
            Assert.Equal("1234", link.startRead(2, 1, 300));
            link.callPLC();
            Assert.Equal("1234", link.startRead(2, 1, 300));
            link.closeTcpLink();
        }

        [Fact]
        public void RW_1730_WritesPortBitsAndReadsThemBack()
        {
            // getInstance returns a shared card object; testWrite(3) is expected to read back as
            // 8.
            RW_1730 card = RW_1730.getInstance();
            card.testWrite(3);
            Assert.Equal(8, card.testRead());

            card.setWriteData(0, true);
            card.setWriteData(6, true);
            // excute runs on a background thread so it ends with the process; after 300 ms, string
            // index i holds bit i, so bits 0 and 6 give "10000010".
            new Thread(card.excute) { IsBackground = true }.Start();
            Thread.Sleep(300);
            Assert.Equal("10000010", card.getReadData());
        }

        [Fact]
        public void HttpService_PostsFormAndJson()
        {
            // The echo server replies with the request's content type, a space and the body.
            string url = Examples.Program.StartEchoServer();
            Dictionary<string, object> form = new Dictionary<string, object> { { "a", 1 }, { "b", "x" } };

            string reply = HttpService.GetResponseString(HttpService.CreatePostHttpResponse(url, form, 5000, "application/x-www-form-urlencoded", Encoding.UTF8, null));
            Assert.Equal("application/x-www-form-urlencoded a=1&b=x", reply);
            // Form values are URL-encoded in UTF-8: & becomes %26, = becomes %3d, + becomes %2b,
            // the space becomes +, and the last character becomes its three bytes.
            form["b"] = "x&c=1+2 东";
            reply = HttpService.GetResponseString(HttpService.CreatePostHttpResponse(url, form, 5000, "application/x-www-form-urlencoded", Encoding.UTF8, null));
            Assert.Equal("application/x-www-form-urlencoded a=1&b=x%26c%3d1%2b2+%e4%b8%9c", reply);
            reply = HttpService.GetResponseString(HttpService.CreatePostHttpResponse(url, new { id = 3 }, 5000, Encoding.UTF8, null));
            Assert.Equal("application/json; charset=utf-8 {\"id\":3}", reply);

            // With an empty url the form overload returns null, while the JSON overload throws.
            Assert.Null(HttpService.CreatePostHttpResponse("", form, null, "", Encoding.UTF8, null));
            Assert.Throws<ArgumentNullException>(() => HttpService.CreatePostHttpResponse("", new { id = 3 }, null, Encoding.UTF8, null));
        }

        [Fact]
        public void HXLog_WritesQueuedLinesAndMovesFullFileToBackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hxlog-test-" + Guid.NewGuid().ToString("N"));
            ICSG_Log log = LogFactory.Instance;
            log.Start(Path.Combine(dir, "log"), Path.Combine(dir, "backup"), 60);

            // The three-argument WriteLog writes into a Net subfolder and the two-argument one
            // into the log root; the pause lets the queued lines reach disk before the third
            // write.
            log.WriteLog("Net", "rx", "a line of forty characters, to the file");
            log.WriteLog("rx", "short");
            Thread.Sleep(600);
            log.WriteLog("Net", "rx", "after the backup");
            log.Stop(0);

            Assert.EndsWith("short", File.ReadAllText(Path.Combine(dir, "log", "rx.txt")).Trim());
            Assert.EndsWith("after the backup", File.ReadAllText(Path.Combine(dir, "log", "Net", "rx.txt")).Trim());
            // The first Net line is expected in the single file under backup/Net, while the new
            // Net/rx.txt ends with the later line.
            string backup = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "backup", "Net")).Single());
            Assert.Contains("a line of forty characters, to the file", backup);
        }

        [Fact]
        public void Crossing_GrantsBlocksReleasesAndResetsCrossings()
        {
            DataSet crossInfo = Examples.Program.CrossInfo();
            DataSet reset = Examples.Program.ResetRelation();
            // Reads the AGV number column of each row in the first table, showing which car holds
            // each row.
            Func<int[]> holders = () => crossInfo.Tables[0].Rows.Cast<DataRow>().Select(r => (int)r["AGV编号"]).ToArray();

            // Car 7 at crossing 1, point 10, takes the first two rows and gets 1; car 8 is then
            // refused with -7, minus the holder's number; car 7 at point 0 gets 2 and frees both
            // rows.
            Assert.Equal(1, Crossing.Crossing.BlockCross(1, 10, 7, crossInfo));
            Assert.Equal(new[] { 7, 7, 0, 0 }, holders());
            Assert.Equal(-7, Crossing.Crossing.BlockCross(2, 20, 8, crossInfo));
            Assert.Equal(new[] { 7, 7, 0, 0 }, holders());
            Assert.Equal(2, Crossing.Crossing.BlockCross(1, 0, 7, crossInfo));
            Assert.Equal(new[] { 0, 0, 0, 0 }, holders());

            Assert.Equal(1, Crossing.Crossing.Path_Reset(1, 10, 7, crossInfo, reset, 0));
            // Only the last argument differs between these two calls: with 6 the result is 0, with
            // 5 it is 1.
            Assert.Equal(0, Crossing.Crossing.Path_Reset(0, 30, 7, crossInfo, reset, 6));
            Assert.Equal(1, Crossing.Crossing.Path_Reset(0, 30, 7, crossInfo, reset, 5));
            Assert.Equal(new[] { 7, 0, 0, 0 }, holders());
        }

        [Fact]
        public void Crossing_LogFileSavesLine()
        {
            // The Guid makes the line unique, so finding it shows that this call wrote it.
            string line = "crossing test " + Guid.NewGuid();

            Crossing.LogFile.SaveLog(line);

            string file = Path.Combine(@"c:\AGV_LOG", DateTime.Now.ToString("yyyy-MM-dd") + "_.log");
            Assert.Contains(line, File.ReadAllText(file));
        }
    }
}
