using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Reports.Data;
using Reports.Settings;
using Reports.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reports.Tests
{
    /// <summary>
    /// Starts the stand-in on a free localhost port for each test, with user1 / secret1.
    /// </summary>
    public abstract class StandInTests : IDisposable
    {
        protected StandIn Server;
        protected string BaseAddress;
        protected List<string> Messages = new List<string>();

        protected StandInTests()
        {
            // Port 0 lets the operating system pick an unused port; it is released again before
            // StandIn binds it.
            int port = FreePort();
            BaseAddress = "http://localhost:" + port;
            Server = new StandIn(port, "user1", "secret1");
            Server.Start();
        }
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        protected FundAllocation Fund(string apitype, string password, string batch)
        {
            FundAllocation fund = new FundAllocation("M1001", "user1", password, BaseAddress, "N", "1.0", apitype, batch);
            fund.clMessage += Messages.Add;
            return fund;
        }
        /// <summary>
        /// A header and nine rows, seven of them with action U or D (C001, C002, C004, C005, C006,
        /// C008, C009).
        /// </summary>
        protected static string AllocationFile()
        {
            List<string> rows = new List<string>();
            rows.Add("curDate,segment,cmCode,tmCode,cpCode,cliCode,accType,amt,filler1,filler2,filler3,filler4,filler5,filler6,action");
            // X and A rows (C003 and C007) are expected to be dropped, leaving seven rows; with a
            // batch size of 3 they split 3, 3, 1.
            string[] actions = { "U", "D", "X", "U", "U", "D", "A", "U", "D" };
            for (int i = 0; i < actions.Length; i++)
            {
                // For i = 0 this gives client C001 and amount "100.5", which the load test expects
                // parsed as 100.5; the single-digit suffix holds for the nine rows.
                rows.Add("13-Dec-2026,CM,M1001,T01,P01,C00" + (i + 1) + ",C," + (i + 1) + "00.5,f1,f2,f3,f4,f5,f6," + actions[i]);
            }
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, rows);
            return path;
        }
        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class NseLoginTests : StandInTests
    {
        [Fact]
        public void TokenIsReusedFor32000SecondsThenRenewed()
        {
            // The NSE login is expected to log to its own daily file; deleting it first means the
            // check sees only this login's entry.
            string log = "Log_N_" + DateTime.Now.ToString("ddMMyyyy") + ".log";
            File.Delete(log);
            FundAllocation fund = Fund("NSE", "secret1", "3");
            string token = fund.GetToken();
            Assert.NotEqual(string.Empty, token);
            Assert.True(fund.IsLogin);
            Assert.Contains("token_type Bearer expires_in 32000", File.ReadAllText(log));
            Assert.Equal(token, fund.GetToken());
            // Moving LoginTime back 32001 seconds puts it just past the expiry, so the next call
            // must log in again and get a different token.
            fund.LoginTime = DateTime.Now.AddSeconds(-32001);
            string renewed = fund.GetToken();
            Assert.NotEqual(string.Empty, renewed);
            Assert.NotEqual(token, renewed);
        }

        [Fact]
        public void WrongPasswordGivesNoToken()
        {
            FundAllocation fund = Fund("NSE", "wrong", "3");
            Assert.Equal(string.Empty, fund.GetToken());
            Assert.False(fund.IsLogin);
            Assert.Contains(Messages, m => m.StartsWith("Login N Error Unauthorized"));
        }

        [Fact]
        public void PostmanTextMasksThePassword()
        {
            // PostmanText writes to the general daily log named as in LogWriter, so that file is
            // cleared before the check.
            string path = "Log_" + DateTime.Now.ToString("ddMMyyyy") + ".log";
            File.Delete(path);
            Fund("NSE", "secret1", "3").PostmanText();
            string log = File.ReadAllText(path);
            Assert.Contains("userid user1\r\npass ****", log);
            Assert.DoesNotContain("secret1", log);
        }
    }

    public class GlobeLoginTests : StandInTests
    {
        [Fact]
        public void TokenIsKeptForTheDayThenRenewed()
        {
            FundAllocation fund = Fund("GLOBE", "secret1", "3");
            string token = fund.GetToken();
            Assert.NotEqual(string.Empty, token);
            Assert.Equal(token, fund.GetToken());
            // One day back is expected to count as expired for a GLOBE token.
            fund.LoginTime = DateTime.Now.AddDays(-1);
            string renewed = fund.GetToken();
            Assert.NotEqual(string.Empty, renewed);
            Assert.NotEqual(token, renewed);
        }
    }

    public class LoadTests : StandInTests
    {
        [Fact]
        public void KeptRowsAreSplitIntoBatches()
        {
            FundAllocation fund = Fund("NSE", "secret1", "3");
            fund.loadrecords(AllocationFile());
            // Batches are expected under keys 0, 1 and 2 in file order; the last holds only the
            // seventh kept row.
            Assert.Equal(new[] { 3, 3, 1 }, variavles.db.HN.Values.Select(r => r.data.allocationRequest.Count));
            Allocationrequest first = variavles.db.HN[0].data.allocationRequest[0];
            Assert.Equal(new object[] { "13-Dec-2026", "CM", "M1001", "T01", "P01", "C001", "C", 100.5, "f1", "f6", "U" }, new object[] { first.curDate, first.segment, first.cmCode, first.tmCode, first.cpCode, first.cliCode, first.accType, first.amt, first.filler1, first.filler6, first.action });
            // C009 is the seventh kept row, so it starts the third batch.
            Assert.Equal("C009", variavles.db.HN[2].data.allocationRequest[0].cliCode);
            Assert.Equal("1.0", variavles.db.HN[2].version);
            Assert.StartsWith("M1001", variavles.db.HN[2].data.msgId);
            // Each batch is expected to get its own msgId beginning with the member code.
            Assert.NotEqual(variavles.db.HN[1].data.msgId, variavles.db.HN[2].data.msgId);
        }

        [Fact]
        public void BatchOfOneGivesOneRowABatch()
        {
            Fund("NSE", "secret1", "1").loadrecords(AllocationFile());
            Fund("GLOBE", "secret1", "1").loadrecords_globe(AllocationFile());
            // Both loads run in one test because db and db1 are separate statics; seven kept rows
            // with batch size 1 give seven single-row batches in each.
            Assert.Equal(Enumerable.Repeat(1, 7), variavles.db.HN.Values.Select(r => r.data.allocationRequest.Count));
            Assert.Equal(Enumerable.Repeat(1, 7), variavles.db1.HN.Values.Select(r => r.data.allocationRequest.Count));
        }

        [Fact]
        public void EmptyFileNameKeepsTheBatches()
        {
            FundAllocation fund = Fund("NSE", "secret1", "3");
            fund.loadrecords(AllocationFile());
            RequestFund first = variavles.db.HN[0];
            // An empty file name is expected to leave both the dictionary and the batch objects
            // untouched, hence the Same check on the first batch.
            fund.loadrecords(string.Empty);
            Assert.Equal(3, variavles.db.HN.Count);
            Assert.Same(first, variavles.db.HN[0]);
        }

        [Fact]
        public void GlobeLoadPutsTheTokenOnEachBatch()
        {
            FundAllocation fund = Fund("GLOBE", "secret1", "3");
            fund.loadrecords_globe(AllocationFile());
            Assert.Equal(new[] { 3, 3, 1 }, variavles.db1.HN.Values.Select(r => r.data.allocationRequest.Count));
            Assert.False(string.IsNullOrEmpty(fund.AccessToken));
            Assert.All(variavles.db1.HN.Values, r => Assert.Equal(fund.AccessToken, r.AccessToken));
        }
    }

    public class UploadTests : StandInTests
    {
        [Fact]
        public void NseUploadReplyIsListedAndLogged()
        {
            FundAllocation fund = Fund("NSE", "secret1", "3");
            fund.loadrecords(AllocationFile());
            fund.GetUpload(variavles.db.HN[2]);
            string reply = Messages.Last();
            Assert.Contains("\"msgId\":\"" + variavles.db.HN[2].data.msgId + "\",\"rowsReceived\":1", reply);
            // The reply is expected to also be written alone to a log_*.txt file; any matching
            // file passes, since earlier tests leave such files behind.
            Assert.Contains(Directory.GetFiles(".", "log_*.txt"), f => File.ReadAllText(f) == reply);
        }

        [Fact]
        public void NseUploadWithoutLoginIsRefused()
        {
            FundAllocation fund = Fund("NSE", "wrong", "3");
            fund.loadrecords(AllocationFile());
            fund.GetUpload(variavles.db.HN[0]);
            Assert.Contains("401", Messages.Last());
        }

        [Fact]
        public void GlobeUploadReplyNamesTheRows()
        {
            FundAllocation fund = Fund("GLOBE", "secret1", "3");
            fund.loadrecords_globe(AllocationFile());
            fund.GetUpload_globe(variavles.db1.HN[0]);
            Assert.Contains("Received 3 rows for msgId " + variavles.db1.HN[0].data.msgId, Messages.Last());
        }
    }

    public class HttpServerTests
    {
        [Fact]
        public void AnswersOkWithDataAndErrorWithout()
        {
            string port = StandInTests.FreePort().ToString();
            HttpServer server = new HttpServer();
            System.Threading.ManualResetEvent received = new System.Threading.ManualResetEvent(false);
            string data = null;
            server.Requestrecv += (sender, e) => { data = e.data; received.Set(); };
            server.Start("localhost", port);
            try
            {
                Assert.Equal("OK", new WebClient().DownloadString("http://localhost:" + port + "/?data=abc"));
                // The event may be raised on another thread, so the test waits up to five seconds
                // for it before reading data.
                Assert.True(received.WaitOne(5000));
                Assert.Equal("abc", data);
                Assert.Equal("ERROR-10000", new WebClient().DownloadString("http://localhost:" + port + "/"));
                Assert.Equal("ERROR-10000", new WebClient().DownloadString("http://localhost:" + port + "/?data="));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StartsAgainAfterStop()
        {
            // Restarting on the same port after Stop is expected to work, so the window can be
            // closed and the server started again.
            string port = StandInTests.FreePort().ToString();
            HttpServer server = new HttpServer();
            server.Start("localhost", port);
            server.Stop();
            server.Start("localhost", port);
            try
            {
                Assert.Equal("OK", new WebClient().DownloadString("http://localhost:" + port + "/?data=x"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
