// Stand-in for the NSE collateral API and the GLOBE API, which can't be had here. A small
// HttpListener server on localhost that serves the four endpoints FundAllocation calls, from
// what the client sends: coll-token, coll-allocation/allocation, GetToken and Allocation.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Reports.Stubs
{
    public class StandIn
    {
        private HttpListener _Listener;
        private string _UserId;
        private string _Password;
        private HashSet<string> _Tokens = new HashSet<string>();

        public StandIn(int port, string userid, string password)
        {
            _UserId = userid;
            _Password = password;
            _Listener = new HttpListener();
            _Listener.Prefixes.Add("http://localhost:" + port + "/");
        }
        public static void Main(string[] args)
        {
            StandIn server = new StandIn(Convert.ToInt32(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("Stand-in listening on http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
        public void Start()
        {
            _Listener.Start();
            _Listener.BeginGetContext(new AsyncCallback(RequestCallback), null);
        }
        public void Stop()
        {
            _Listener.Close();
        }
        private void RequestCallback(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _Listener.EndGetContext(result);
                _Listener.BeginGetContext(new AsyncCallback(RequestCallback), null);
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            bool gzip = false;
            string reply;
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                byte[] bytes = body.ToArray();
                if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                {
                    gzip = true;
                    bytes = Unzip(bytes);
                }
                string text = Encoding.UTF8.GetString(bytes);
                string authorization = context.Request.Headers["Authorization"];
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/coll-token":
                        reply = Token(authorization, context.Request.Headers["nonce"], text, out status);
                        break;
                    case "/coll-allocation/allocation":
                        reply = Allocation(authorization, text, out status);
                        break;
                    case "/GetToken":
                        reply = GlobeToken(text);
                        break;
                    case "/Allocation":
                        reply = GlobeAllocation(text, out status);
                        break;
                    default:
                        status = 404;
                        reply = "Not found";
                        break;
                }
            }
            catch (Exception ex)
            {
                status = 400;
                reply = ex.Message;
            }
            byte[] buffer = Encoding.UTF8.GetBytes(reply);
            if (gzip)
            {
                buffer = Zip(buffer);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }
        private string NewToken()
        {
            string token = Guid.NewGuid().ToString("N");
            lock (_Tokens)
            {
                _Tokens.Add(token);
            }
            return token;
        }
        private bool Issued(string token)
        {
            lock (_Tokens)
            {
                return token != null && _Tokens.Contains(token);
            }
        }
        private string Token(string authorization, string nonce, string form, out int status)
        {
            string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_UserId + ":" + _Password));
            if (authorization != basic || string.IsNullOrEmpty(nonce) || Array.IndexOf(form.Split('&'), "grant_type=client_credentials") < 0)
            {
                status = 401;
                return "{\"error\":\"invalid_client\"}";
            }
            status = 200;
            return JsonConvert.SerializeObject(new { access_token = NewToken(), token_type = "Bearer", expires_in = "32000", scope = "allocation" });
        }
        private string Allocation(string authorization, string json, out int status)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ") || !Issued(authorization.Substring(7)))
            {
                status = 401;
                return "{\"error\":\"invalid_token\"}";
            }
            JObject request = JObject.Parse(json);
            status = 200;
            return JsonConvert.SerializeObject(new { status = "success", msgId = (string)request["data"]["msgId"], rowsReceived = ((JArray)request["data"]["allocationRequest"]).Count });
        }
        private string GlobeToken(string json)
        {
            JObject request = JObject.Parse(json);
            if ((string)request["Authorization"] != Convert.ToBase64String(Encoding.UTF8.GetBytes(_Password)))
            {
                return JsonConvert.SerializeObject(new { Status = "Failed", AccessToken = "", Expires = "", Message = "Invalid password" });
            }
            return JsonConvert.SerializeObject(new { Status = "Success", AccessToken = NewToken(), Expires = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"), Message = "Login successful" });
        }
        private string GlobeAllocation(string json, out int status)
        {
            JObject request = JObject.Parse(json);
            string msgId = (string)request["data"]["msgId"];
            int rows = ((JArray)request["data"]["allocationRequest"]).Count;
            status = 200;
            string code = "0";
            string message = "Received " + rows + " rows for msgId " + msgId;
            if (!Issued((string)request["AccessToken"]))
            {
                status = 401;
                code = "401";
                message = "Invalid AccessToken";
            }
            else if ((string)request["dataTotalCount"] != rows.ToString())
            {
                code = "1";
                message = "dataTotalCount " + (string)request["dataTotalCount"] + " does not match " + rows + " rows for msgId " + msgId;
            }
            return JsonConvert.SerializeObject(new { status = code == "0" ? "success" : "failed", messagesCode = code, messages = message, data = new { response = message } });
        }
        private static byte[] Zip(byte[] bytes)
        {
            MemoryStream output = new MemoryStream();
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }
        private static byte[] Unzip(byte[] bytes)
        {
            MemoryStream output = new MemoryStream();
            using (GZipStream gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            {
                gzip.CopyTo(output);
            }
            return output.ToArray();
        }
    }
}
