/*
 * Gets bearer tokens from one of two login endpoints, chosen by apitype, and uploads fund
 * allocation requests. It also parses comma-separated allocation files into batched request
 * objects. GetToken caches the token in AccessToken and LoginTime, calls GetLogin or GetloginGlobe
 * when the cached token is stale, and returns an empty string when no usable token results.
 * loadrecords and loadrecords_globe fill batch stores reached through variavles, with objects of
 * the types GetUpload and GetUpload_globe take. Progress and errors go out through the clMessage
 * event, LogWriter and log files in the working directory. HttpServer is a separate HttpListener
 * wrapper that replies to each request and raises an event carrying its "data" query value.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using Reports.Logs;
using Newtonsoft.Json;
using Reports.Settings;

namespace Reports.Data
{
    /// <summary>
    /// Holds the credentials, the endpoint base address and the cached token for one segment, and
    /// does every network call and file parse for it. Its members share state through fields: a
    /// login sets IsLogin, LoginTime and AccessToken, and GetToken and the upload methods read them
    /// back.
    /// </summary>
    public class FundAllocation
    {

        private bool _IsLogin;
        private string _apitype;
        private string _Segment;
        private string _MemberId;
        private string _UserId;
        private string _Password;
        private string _BaseAddress;
        private string _AccessToken;
        /// <summary>
        /// Set by a successful GetLogin and set to null by most of its failure paths. GetUploadhttp
        /// reads the bearer token from here instead of going through GetToken.
        /// </summary>
        private Login _nLogin;
        private Globeloingresponse _gLogin;
        private string _version;
        private string _Batch;
        /// <summary>
        /// Every status line, response body and error message from this class is raised through
        /// this event. Each raise first checks for a subscriber, so an instance with no handler
        /// runs silently apart from its log writes.
        /// </summary>
        public event ClassMessage clMessage;
        /// <summary>
        /// Only stores its arguments and does no network work. batch must later parse as a nonzero
        /// integer for loadrecords to work, and apitype picks the branch GetToken takes.
        /// </summary>
        public FundAllocation(string memberid, string userid, string password, string baseadd, string segment, string ver,string apitype,string batch)
        {

            _MemberId = memberid;
            _UserId = userid;
            _Password = password;
            _BaseAddress = baseadd;
            _Segment = segment;
            _version = ver;
            _apitype = apitype;
            _Batch = batch;
        }
        public string Status { get; set; }
        public string apitype { get { return _apitype; } set { _apitype = value; } }
        public DateTime LoginTime { get; set; }
        public string Batch { get { return _Batch; } set { _Batch = value; }}
        /// <summary>
        /// Returns a usable token or an empty string, and never throws, because any exception is
        /// sent to clMessage. An apitype matching neither literal also yields an empty string. Both
        /// branches reuse the cached token when it is still fresh, otherwise log in once and check
        /// freshness again. A failed login therefore ends in an empty result, not a retry.
        /// </summary>
        public string GetToken()
        {
            string accesstoken = string.Empty;
            try
            {
                if (apitype == "NSE")
                {
                    // LoginTime defaults to DateTime.MinValue until the first successful login, so
                    // the age is huge at first. A token assigned through the AccessToken property
                    // without a login is therefore never reused here.
                    TimeSpan tokenAge = DateTime.Now.Subtract(LoginTime);
                    if (AccessToken != null)
                    {
                        // 32000 seconds is about 8 hours 53 minutes. A token logged in 32001
                        // seconds ago is refreshed, and one logged in 31999 seconds ago is
                        // returned unchanged.
                        if (AccessToken != string.Empty && tokenAge.TotalSeconds< 32000)
                        {
                            accesstoken = AccessToken;
                        }
                        else
                        {
                            // GetLogin updates AccessToken and LoginTime only on success. If it
                            // fails, the old token stays and its age is still at or over the
                            // limit, so the recheck below leaves the result empty.
                            GetLogin();
                            tokenAge = DateTime.Now.Subtract(LoginTime);
                            if (AccessToken != null)
                            {
                                if (AccessToken != string.Empty && tokenAge.TotalSeconds < 32000)
                                {
                                    accesstoken = AccessToken;
                                }
                            }

                        }
                    }
                    else
                    {
                        GetLogin();
                        tokenAge= DateTime.Now.Subtract(LoginTime);
                        if (AccessToken != null)
                        {
                            if (AccessToken != string.Empty && tokenAge.TotalSeconds < 32000)
                            {
                                accesstoken = AccessToken;
                            }
                        }
                    }
                }
                else if(apitype=="GLOBE")
                {
                    if (AccessToken != null)
                    {
                        // For this branch a token stays valid until the local calendar date
                        // changes. A login just before midnight is refreshed on the first call
                        // after midnight.
                        if(LoginTime.Date == DateTime.Now.Date)
                        {
                            accesstoken = AccessToken;
                        }
                        else
                        {
                            // On failure GetloginGlobe leaves LoginTime from the earlier day, so
                            // the date check below fails and the method returns an empty string.
                            GetloginGlobe();
                            if (AccessToken != null)
                            {
                                if (LoginTime.Date == DateTime.Now.Date)
                                {
                                    accesstoken = AccessToken;
                                }
                            }
                        }
                    }
                    else
                    {
                        GetloginGlobe();
                        if (AccessToken != null)
                        {
                            if (LoginTime.Date == DateTime.Now.Date)
                            {
                                accesstoken = AccessToken;
                            }
                        }
                    }
                }
            }
            catch(Exception ee)
            {
                // Only the message text reaches the subscriber. Nothing is written to LogWriter
                // here, unlike the login methods.
                if (clMessage != null) { clMessage.Invoke(ee.Message); }
            }
            return accesstoken;
        }
        public string Version { get { return _version; } set { _version = value; } }
        public bool IsLogin { get { return _IsLogin; } set { _IsLogin = value; } }
        public string Segment { get { return _Segment; } set { _Segment = value; } }
        public Login nLogin { get { return _nLogin; } set { _nLogin = value; } }
        public Globeloingresponse gLogin { get { return _gLogin; } set { _gLogin = value; } }
        public string MemberId { get { return _MemberId; } set { _MemberId = value; } }
        public string UserId { get { return _UserId; } set { _UserId = value; } }
        public string Password { get { return _Password; } set { _Password = value; } }
        public string BaseAddress { get { return _BaseAddress; } set { _BaseAddress = value; } }
        public string AccessToken { get { return _AccessToken; } set { _AccessToken = value; } }
        /// <summary>
        /// Builds the value of an HTTP Basic authorization header: UTF-8 bytes of "UserId:Password"
        /// in Base64. A colon inside UserId would make the split on the server side ambiguous.
        /// </summary>
        public string Authorization()
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(UserId + ":" + Password));
        }
        /// <summary>
        /// Produces a fresh value on every call, from the current local time down to milliseconds
        /// plus a random number, encoded as Base64. Two calls therefore never have to match, so
        /// each request must send the nonce it generated itself.
        /// </summary>
        public string nonce()
        {
            int i;
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] buf = new byte[4];
                rng.GetBytes(buf);
                // The four random bytes are read as an unsigned integer and reduced modulo 999999,
                // which gives a value from 0 to 999998. For example, a raw value of 1000000
                // becomes 1. The cast to int cannot overflow after the modulo.
                i = (int)(BitConverter.ToUInt32(buf, 0) % 999999);
            }
            // The format gives a 17-digit timestamp, which is joined to the random number with a
            // colon before UTF-8 encoding and Base64.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ":" + i.ToString()));
        }
        public string grant_type()
        {
            return "client_credentials";
        }
        /// <summary>
        /// Performs the client-credentials login: it posts a form body with Basic authentication
        /// and a nonce header to "coll-token" under the base address. On success it stores the
        /// token and login time. Results are reported through clMessage and a per-segment daily log
        /// file, never returned, so callers check IsLogin or AccessToken afterwards.
        /// </summary>
        public void GetLogin()
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this line forces TLS 1.2
            // for every later connection in the process, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Clear();
                // With a relative request path such as "coll-token", Uri resolution keeps the base
                // path only up to its last slash. A base address without a trailing slash loses
                // its final path segment.
                httpClient.BaseAddress = new Uri(_BaseAddress);

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Authorization());
                // The nonce is generated here once and sent as a custom header beside the Basic
                // credentials.
                httpClient.DefaultRequestHeaders.Add("nonce", nonce());

                // This is the same grant type grant_type() returns, written inline as the form
                // field.
                HttpContent content = new FormUrlEncodedContent(new[]
                {
                      new KeyValuePair<string, string>("grant_type", "client_credentials")
                });

                // Wait blocks the calling thread, and an HTTP failure arrives wrapped in an
                // AggregateException, which the first catch below unpacks.
                var post = httpClient.PostAsync("coll-token", content);
                post.Wait();
                HttpResponseMessage response = post.Result;
                // The raw body is raised before the status check, so subscribers see error bodies
                // too. The response content is buffered by HttpClient, which lets the body be read
                // again below.
                if (clMessage != null) { clMessage.Invoke(response.Content.ReadAsStringAsync().Result); }
                if (response.IsSuccessStatusCode)
                {

                    Task<string> read = response.Content.ReadAsStringAsync();
                    nLogin = JsonConvert.DeserializeObject<Login>(read.Result);
                    // The file name uses the segment and the current day, so each segment appends
                    // to one log per day in the working directory. A body that deserializes to
                    // null would throw here and end up in the general catch.
                    File.AppendAllText("Log_" + Segment + "_" + DateTime.Now.ToString("ddMMyyyy") + ".log", "token_type " + nLogin.token_type + " expires_in " + nLogin.expires_in + "\r\n");
                    // A 2xx response without a token counts as a failed login. In that case
                    // IsLogin goes false and nLogin is cleared, but AccessToken keeps any earlier
                    // value.
                    if (nLogin.access_token != null && nLogin.access_token != "")
                    {
                        IsLogin = true;
                        LoginTime = DateTime.Now;
                        AccessToken = nLogin.access_token;
                        if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Sucessfully " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                    }
                    else
                    {
                        IsLogin = false;
                        if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                        nLogin = null;
                    }
                }
                else
                {
                    IsLogin = false;
                    if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                    nLogin = null;
                }
            }
            catch (AggregateException ar)
            {
                // Network and timeout errors from the blocked PostAsync land here. Each inner
                // exception is logged and reported separately.
                foreach (Exception ex in ar.InnerExceptions)
                {
                    LogWriter.WriteLog(ex);
                    if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + ex.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                }
            }
            catch (WebException wx)
            {
                // Reports the failure and clears nLogin, the same as a failed status code.
                LogWriter.WriteLog(wx);
                if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + wx.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                LogWriter.WriteLog(wx);
                nLogin = null;
            }
            catch (Exception ex)
            {
                if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + ex.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                LogWriter.WriteLog(ex);
                LogWriter.WriteLog(ex);
                nLogin = null;
            }

        }
        /// <summary>
        /// Works like GetLogin but for the other API type. It posts a JSON body with the
        /// Base64-encoded password to "GetToken" and reads back a Globeloingresponse. On success it
        /// sets the same IsLogin, LoginTime and AccessToken fields, so GetToken can treat both
        /// logins the same way.
        /// </summary>
        public void GetloginGlobe()
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.BaseAddress = new Uri(_BaseAddress);
                // Json.NET serializes only the public Authorization property of Globelogin, so the
                // body carries the Base64 of the password under that name.
                StringContent queryString = new StringContent(JsonConvert.SerializeObject(new Globelogin(_Password)), Encoding.UTF8, "application/json");

                var post = httpClient.PostAsync("GetToken", queryString);
                post.Wait();
                HttpResponseMessage response = post.Result;
                if (clMessage != null) { clMessage.Invoke(response.Content.ReadAsStringAsync().Result); }
                if (response.IsSuccessStatusCode)
                {

                    Task<string> read = response.Content.ReadAsStringAsync();
                    gLogin = JsonConvert.DeserializeObject<Globeloingresponse>(read.Result);
                    // Status, Expires and Message from the server are appended to the same
                    // per-segment daily log file GetLogin uses.
                    File.AppendAllText("Log_" + Segment + "_" + DateTime.Now.ToString("ddMMyyyy") + ".log", "Status " + gLogin.Status + " Expires " + gLogin.Expires + " Message " + gLogin.Message + "\r\n");
                    // As in GetLogin, a success status with an empty token leaves AccessToken
                    // unchanged and clears gLogin.
                    if (gLogin.AccessToken != null && gLogin.AccessToken != "")
                    {
                        IsLogin = true;
                        LoginTime = DateTime.Now;
                        AccessToken = gLogin.AccessToken;
                        if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Sucessfully " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                    }
                    else
                    {
                        IsLogin = false;
                        if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                        gLogin = null;
                    }
                }
                else
                {
                    IsLogin = false;
                    if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + response.StatusCode + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                    gLogin = null;
                }
            }
            catch (AggregateException ar)
            {
                foreach (Exception ex in ar.InnerExceptions)
                {
                    LogWriter.WriteLog(ex);
                    if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + ex.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                }
            }
            catch (WebException wx)
            {
                LogWriter.WriteLog(wx);
                if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + wx.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                LogWriter.WriteLog(wx);
                gLogin = null;
            }
            catch (Exception ex)
            {
                if (clMessage != null) { clMessage.Invoke("Login " + Segment + " Error " + ex.Message + " At " + DateTime.Now.ToString("HH:mm:ss")); }
                LogWriter.WriteLog(ex);
                gLogin = null;
            }

        }
        /// <summary>
        /// Writes the header and form values of a token request to the log, with the password and
        /// authorization replaced by asterisks, and a fixed token endpoint address. The nonce shown
        /// is newly generated, not one that was actually sent.
        /// </summary>
        public void PostmanText()
        {
            LogWriter.WriteLog("Authorization   " + "****" + "\r\n" + "Content-Type  application/x-www-form-urlencoded" + "\r\n" + "nonce  " + nonce() + "\r\n" + "https://www.connect2nse.com/token\r\ngrant_type client_credentials\r\nuserid " + _UserId + "\r\npass " + "****");
        }
        /// <summary>
        /// Holds the relative allocation path, and is set only when Segment is "N". Any other
        /// segment yields an empty string, so callers post to the base address itself (GetUpload
        /// sends to BaseAddress plus a trailing slash).
        /// </summary>
        public string fundalloc
        {
            get
            {
                string allocurl = string.Empty;

                if (Segment == "N") { allocurl = "coll-allocation/allocation"; }
                return allocurl;
            }
        }
        /// <summary>
        /// Sends the bytes from variavles.Zip(data) to the allocation path with the token from
        /// nLogin, then treats the reply as gzip data. It needs a prior successful GetLogin,
        /// because _nLogin is read without going through GetToken. The reply is shown in message
        /// boxes and saved to a timestamped file.
        /// </summary>
        public void GetUploadhttp(string data)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string reply = string.Empty;
            HttpClient httpClient = new HttpClient(new HttpClientHandler() { UseDefaultCredentials = true });
            
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/gzip"));
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The token comes straight from the last GetLogin result, so no freshness check is
            // made before this call.
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _nLogin.access_token);
            httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
            httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "deflate");
            httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
            var zipped = variavles.Zip(data);
            httpClient.BaseAddress = new Uri(BaseAddress);
            ByteArrayContent content = new ByteArrayContent(zipped);
            var post = httpClient.PostAsync(fundalloc, content);
            post.Wait();
            HttpResponseMessage response = post.Result;
            // This read happens before the status check and shows the body as text. It works
            // because the content is already buffered, which leaves the stream available for the
            // decompression below.
            MessageBox.Show(response.Content.ReadAsStringAsync().Result);
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // A body that is not gzip makes GZipStream throw. The catch shows and logs the
                    // message, and reply stays empty.
                    using (var decompressionStream = new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress))
                    {
                        using (var resultStream = new MemoryStream())
                        {
                            decompressionStream.CopyTo(resultStream);
                            var resultBytes = resultStream.ToArray();
                            reply = Encoding.UTF8.GetString(resultBytes);
                        }
                    }
                }
                catch (Exception ed)
                {
                    MessageBox.Show(ed.Message);
                    LogWriter.WriteLog(ed.Message);
                }
                // Runs for every success status, even after a failed decompression, so an empty
                // file can be written. File names include milliseconds, so two calls in the same
                // millisecond overwrite one file.
                File.WriteAllText("log_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".txt", reply);

            }

        }

        /// <summary>
        /// Serializes one RequestFund batch as JSON and posts it with HttpWebRequest, a fresh
        /// bearer token from GetToken and a new nonce. The reply body goes to clMessage and to a
        /// timestamped log file. Errors are reported and logged, not thrown.
        /// </summary>
        public void GetUpload(RequestFund data)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string result = string.Empty;
            // Builds the URL by plain string joining, so a BaseAddress ending in "/" produces a
            // double slash.
            var request = (HttpWebRequest)WebRequest.Create(BaseAddress + "/" + fundalloc);
            // GetToken returns an empty string when login fails, in which case the header goes out
            // as "Bearer " with no token.
            request.Headers.Add("Authorization", "Bearer " + GetToken());
            request.Headers.Add("nonce", nonce());
            request.Method = "POST";
            try
            {
                request.ContentType = "application/json";
                HttpWebResponse response;
                // GetRequestStream opens the connection and can throw. That exception, and any
                // from serialization, reach the outer catch.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(data);
                    streamWriter.Write(json);
                    request.KeepAlive = true;
                }
                // HttpWebRequest.GetResponse throws WebException for error status codes. Those
                // cases go to the outer catch, and the else branch below only sees success codes
                // other than 200.
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    try
                    {

                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            result = streamReader.ReadToEnd();
                            if (clMessage != null) { clMessage.Invoke(result); }
                        }
                        File.WriteAllText("log_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".txt", result);
                    }
                    catch (Exception ex)
                    {
                        if (clMessage != null) { clMessage.Invoke(ex.Message); }
                        LogWriter.WriteLog(ex.Message);
                    }
                }
                else
                {
                    // Reached for responses such as 201 or 202. Only the status and its
                    // description are reported, and the body is not read.
                    if (clMessage != null) { clMessage.Invoke(response.StatusCode.ToString() + " " + response.StatusDescription); }
                }
            }
            catch (Exception ex)
            {
                if (clMessage != null) { clMessage.Invoke(ex.Message); }
                LogWriter.WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Posts one RequestFund_Globe batch as JSON to "Allocation". The token travels inside the
        /// body (AccessToken, filled by loadrecords_globe), not in a header. Success and error
        /// bodies both go to clMessage, and the success body is also saved to a timestamped file.
        /// </summary>
        public void GetUpload_globe(RequestFund_Globe data)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.BaseAddress = new Uri(_BaseAddress);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Json.NET includes the computed properties of RequestFund_Globe, so companytype,
                // clrtype, dataFormat and dataTotalCount are read at this moment.
                StringContent queryString = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                // A relative path: as in GetLogin, the base address needs a trailing slash to keep
                // its last segment.
                var post = httpClient.PostAsync("Allocation", queryString);
                post.Wait();
                HttpResponseMessage response = post.Result;
                if (clMessage != null) { clMessage.Invoke(response.Content.ReadAsStringAsync().Result); }
                if (response.IsSuccessStatusCode)
                {

                    Task<string> read = response.Content.ReadAsStringAsync();
                    // A success body that doesn't parse as uploadresponse throws. The catch
                    // reports it, and in that case the log file below is not written.
                    uploadresponse upld = JsonConvert.DeserializeObject<uploadresponse>(read.Result);
                    if (clMessage != null) { clMessage.Invoke(read.Result); }
                    File.WriteAllText("log_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".txt", read.Result);
                }
                else
                {
                    if (clMessage != null) { clMessage.Invoke(response.Content.ReadAsStringAsync().Result); }
                }
            }

            catch (Exception ex)
            {
                if (clMessage != null) { clMessage.Invoke(ex.Message); }
                LogWriter.WriteLog(ex.Message);
            }

        }
        public bool GetValidateData(string Data)
        {
            return false;
        }
        /// <summary>
        /// Turns a comma-separated file into RequestFund batches of at most Batch records each,
        /// keyed by a running batch number starting at 0. Earlier batches are cleared first, so
        /// each call replaces what was loaded before. An empty file name does nothing, and a
        /// missing file throws.
        /// </summary>
        public void loadrecords(string Filename)
        {
            if (Filename != string.Empty)
            {
                string[] lines = File.ReadAllLines(Filename);
                // The store is created on first use and emptied on later calls, so old batch
                // numbers can't collide with the new ones.
                if (variavles.db == null)
                {
                    variavles.db = new Data_batch();
                }
                else
                {
                    variavles.db.HN.Clear();
                }
                // Batch must be numeric for Convert.ToInt32, and nonzero, because the modulo
                // checks below divide by it.
                int batch = Convert.ToInt32(Batch);
                int seri = 0;
                RequestFund nallocate = null;
                foreach (var line in lines)
                {
                    string[] filerd = line.Split(new char[] { ',' });
                    if (filerd.Length > 14 && (filerd[14] == "U" || filerd[14] == "D"))
                    {
                        // An existing entry for seri means the current batch is still open. Its
                        // last-created request is nallocate, which receives this record.
                        if (variavles.db.HN.ContainsKey(seri))
                        {
                            Allocationrequest Rd = new Allocationrequest();
                            Rd.curDate = filerd[0];
                            Rd.segment = filerd[1];
                            Rd.cmCode = filerd[2];
                            Rd.tmCode = filerd[3];
                            Rd.cpCode = filerd[4];
                            Rd.cliCode = filerd[5];
                            Rd.accType = filerd[6];
                            Rd.amt = Convert.ToDouble(filerd[7]);
                            Rd.filler1 = filerd[8];
                            Rd.filler2 = filerd[9];
                            Rd.filler3 = filerd[10];
                            Rd.filler4 = filerd[11];
                            Rd.filler5 = filerd[12];
                            Rd.filler6 = filerd[13];
                            Rd.action = filerd[14];
                            nallocate.data.allocationRequest.Add(Rd);
                            // seri moves on once the batch reaches a multiple of Batch, so the
                            // next qualifying line opens a new request. With Batch 2 and five
                            // lines, batches 0 and 1 get two records each and batch 2 gets one.
                            if (nallocate.data.allocationRequest.Count % batch == 0)
                            {
                                seri++;
                            }
                        }
                        else
                        {
                            // Opens a new batch: the request is registered under seri before its
                            // first record is added, and the next line then takes the branch
                            // above.
                            nallocate = new RequestFund();
                            nallocate.version = Version;
                            nallocate.data.requestType = "I";
                            // seri's digits are not DateTime format specifiers, so they are copied
                            // into the text as they are. For batch 3 the id is MemberId, the
                            // 14-digit timestamp, then "3", so batches built in the same second
                            // still differ.
                            nallocate.data.msgId = MemberId + DateTime.Now.ToString("yyyyMMddHHmmss" + seri.ToString());
                            variavles.db.HN.Add(seri, nallocate);
                            Allocationrequest Rd = new Allocationrequest();
                            Rd.curDate = filerd[0];
                            Rd.segment = filerd[1];
                            Rd.cmCode = filerd[2];
                            Rd.tmCode = filerd[3];
                            Rd.cpCode = filerd[4];
                            Rd.cliCode = filerd[5];
                            Rd.accType = filerd[6];
                            Rd.amt = Convert.ToDouble(filerd[7]);
                            Rd.filler1 = filerd[8];
                            Rd.filler2 = filerd[9];
                            Rd.filler3 = filerd[10];
                            Rd.filler4 = filerd[11];
                            Rd.filler5 = filerd[12];
                            Rd.filler6 = filerd[13];
                            Rd.action = filerd[14];
                            nallocate.data.allocationRequest.Add(Rd);
                            if (nallocate.data.allocationRequest.Count % batch == 0)
                            {
                                seri++;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same batching as loadrecords, but into the second store, with RequestFund_Globe objects
        /// that carry their own token instead of a version.
        /// </summary>
        public void loadrecords_globe(string Filename)
        {
            if (Filename != string.Empty)
            {
                string[] lines = File.ReadAllLines(Filename);
                if (variavles.db1 == null)
                {
                    variavles.db1 = new Data_batch_Globe();
                }
                else
                {
                    variavles.db1.HN.Clear();
                }
                int batch = Convert.ToInt32(Batch);
                int seri = 0;
                RequestFund_Globe nallocate = null;
                foreach (var line in lines)
                {
                    string[] filerd = line.Split(new char[] { ',' });
                    if (filerd.Length > 14 && (filerd[14] == "U" || filerd[14] == "D"))
                    {
                        if (variavles.db1.HN.ContainsKey(seri))
                        {
                            Allocationrequest Rd = new Allocationrequest();
                            Rd.curDate = filerd[0];
                            Rd.segment = filerd[1];
                            Rd.cmCode = filerd[2];
                            Rd.tmCode = filerd[3];
                            Rd.cpCode = filerd[4];
                            Rd.cliCode = filerd[5];
                            Rd.accType = filerd[6];
                            Rd.amt = Convert.ToDouble(filerd[7]);
                            Rd.filler1 = filerd[8];
                            Rd.filler2 = filerd[9];
                            Rd.filler3 = filerd[10];
                            Rd.filler4 = filerd[11];
                            Rd.filler5 = filerd[12];
                            Rd.filler6 = filerd[13];
                            Rd.action = filerd[14];
                            nallocate.data.allocationRequest.Add(Rd);
                            if (nallocate.data.allocationRequest.Count % batch == 0)
                            {
                                seri++;
                            }
                        }
                        else
                        {
                            nallocate = new RequestFund_Globe();
                            // Each new batch calls GetToken, which may log in. A batch built when
                            // no login succeeds carries an empty AccessToken.
                            nallocate.AccessToken = GetToken();
                            nallocate.data.requestType = "I";
                            // This timestamp is day-first, unlike loadrecords. The batch number is
                            // appended the same way.
                            nallocate.data.msgId = MemberId + DateTime.Now.ToString("ddMMyyyyHHmmss" + seri.ToString());
                            variavles.db1.HN.Add(seri, nallocate);
                            Allocationrequest Rd = new Allocationrequest();
                            Rd.curDate = filerd[0];
                            Rd.segment = filerd[1];
                            Rd.cmCode = filerd[2];
                            Rd.tmCode = filerd[3];
                            Rd.cpCode = filerd[4];
                            Rd.cliCode = filerd[5];
                            Rd.accType = filerd[6];
                            Rd.amt = Convert.ToDouble(filerd[7]);
                            Rd.filler1 = filerd[8];
                            Rd.filler2 = filerd[9];
                            Rd.filler3 = filerd[10];
                            Rd.filler4 = filerd[11];
                            Rd.filler5 = filerd[12];
                            Rd.filler6 = filerd[13];
                            Rd.action = filerd[14];
                            nallocate.data.allocationRequest.Add(Rd);
                            if (nallocate.data.allocationRequest.Count % batch == 0)
                            {
                                seri++;
                            }
                        }
                    }
                }
            }
        }
        public delegate void ClassMessage(string message);
    }
    /// <summary>
    /// Json.NET fills these from the token response by property name. GetLogin uses only
    /// access_token, token_type and expires_in.
    /// </summary>
    public class Login
    {
       public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
    }
   
    /// <summary>
    /// The constructor creates data, so loadrecords can set its fields and add records right after
    /// new without a null check.
    /// </summary>
    public class RequestFund
    {
        public RequestFund()
        {
            data = new AData();
        }
        public string version { get; set; }
        public AData data { get; set; }
    }
    public class AData
    {
        public AData()
        {
            allocationRequest = new List<Allocationrequest>();
        }
        public string msgId { get; set; }
        public string requestType { get; set; }
        public List<Allocationrequest> allocationRequest { get; set; }
    }
    /// <summary>
    /// One allocation record: the properties map in order to columns 0 through 14 of an input line,
    /// and amt is the only one converted from text.
    /// </summary>
    public class Allocationrequest
    {
        public string curDate { get; set; }
        public string segment { get; set; }
        public string cmCode { get; set; }
        public string tmCode { get; set; }
        public string cpCode { get; set; }
        public string cliCode { get; set; }
        public string accType { get; set; }
        public double amt { get; set; }
        public string filler1 { get; set; }
        public string filler2 { get; set; }
        public string filler3 { get; set; }
        public string filler4 { get; set; }
        public string filler5 { get; set; }
        public string filler6 { get; set; }
        public string action { get; set; }
    }
    /// <summary>
    /// The request body for GetloginGlobe: the password is stored raw, and the Base64 form is
    /// produced when Authorization is read.
    /// </summary>
    public class Globelogin
    {
        private string _Authorization;
        public Globelogin(string password)
        {
            _Authorization = password;
        }
        /// <summary>
        /// Each read encodes the stored value again. Setting this property stores the given text
        /// raw, so a later read returns its Base64, not the value that was assigned.
        /// </summary>
        public string Authorization { get { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_Authorization)); } set { _Authorization = value; } }
    }
    public class Globeloingresponse
    {
        public string Status { get; set; }
        public string AccessToken { get; set; }
        public string Expires { get; set; }
        public string Message { get; set; }
    }
    /// <summary>
    /// The upload body for the second API type. Its constructor creates data for the same reason as
    /// RequestFund's, and its extra properties are computed on every read.
    /// </summary>
    public class RequestFund_Globe
    {
        public RequestFund_Globe()
        {
            data = new AData();
        }
        public string AccessToken { get; set; }
        public string companytype
        {
            get
            {
                // Read from the application config file on each access.
                // ConfigurationManager.AppSettings returns null for a missing key, and Json.NET
                // then writes null.
                return ConfigurationManager.AppSettings["COMPANYTYPE"];
            }
        }
        public string clrtype
        {
            get
            {
                return ConfigurationManager.AppSettings["CLRTYPE"];
            }
        }
        public string dataFormat
        {
            get
            {
                return "JSON";
            }
        }
        /// <summary>
        /// Derived from the current record list, so the serialized count always matches the records
        /// sent.
        /// </summary>
        public string dataTotalCount
        {
            get
            {
                return data.allocationRequest.Count.ToString();
            }
        }
        public AData data { get; set; }
    }
    /// <summary>
    /// Shape of the allocation reply that GetUpload_globe parses. The constructor keeps data
    /// non-null even when the reply omits it.
    /// </summary>
    public class uploadresponse
    {
        public uploadresponse()
        {
            data = new rdata();
        }
        public string status { get; set; }
        public string messagesCode { get; set; }
        public string messages { get; set; }
        public rdata data { get; set; }
    }
    public class rdata
    {
        public string response { get; set; }
    }

    /// <summary>
    /// Wraps an HttpListener that listens on the given port at every short local address and at one
    /// extra host name. Each request is answered with a short text and then raised as an evRequest
    /// event. Accepting runs as a chain of asynchronous callbacks, each starting the next accept.
    /// </summary>
    public class HttpServer
    {
        protected HttpListener Listener;
        /// <summary>
        /// True between Start and Stop, and guards against a second Start adding prefixes to a
        /// running listener.
        /// </summary>
        public bool IsStarted;

        public event delReceiveWebRequest ReceiveWebRequest;
        public event RequestEventHandler Requestrecv;

        protected virtual void OnevRequest(evRequest e)
        {
            if (Requestrecv != null)
                Requestrecv(this, e);
        }
        public HttpServer()
        {

        }
        /// <summary>
        /// Registers a prefix for every local address whose text is under 16 characters, which
        /// admits dotted IPv4 forms of up to 15, then one for UrlBase. Starting the listener can
        /// throw if a prefix can't be registered, and IsStarted stays false in that case.
        /// </summary>
        public  void Start(string UrlBase,string port)
        {
            if (IsStarted)
                return;

            if (Listener == null)
                Listener = new HttpListener();

            // Addresses come from a DNS lookup of the machine's own name, so the set of prefixes
            // depends on how that name resolves.
            IPAddress[] localIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            for (int i = 0; i < localIP.Length; i++)
            {
                if (localIP[i].ToString().Length < 16 && IsValidUri("http://" + localIP[i].ToString() + ":" + port + "/"))
                    Listener.Prefixes.Add("http://" + localIP[i].ToString() + ":" + port + "/");
            }

            if (IsValidUri("http://" + UrlBase + ":" + port + "/"))
            {
                Listener.Prefixes.Add("http://" + UrlBase + ":" + port + "/");
            }
            Listener.Start();
            IsStarted = true;
            // Starts the first asynchronous accept. The listener is passed as state so each
            // callback can tell whether it still belongs to the current listener.
            Listener.BeginGetContext(new AsyncCallback(WebRequestCallback), Listener);

        }

        /// <summary>
        /// Uri's constructor throws on a malformed string, and any exception counts as invalid.
        /// This check does not catch host names the listener itself would reject.
        /// </summary>
        private bool IsValidUri(string uri)
        {
            try
            {
                Uri u = new Uri(uri);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the listener reference and IsStarted before closing, so a later Start creates a
        /// new HttpListener instead of reusing the closed one.
        /// </summary>
        public  void Stop()
        {
            if (Listener != null)
            {
                HttpListener listener = Listener;
                Listener = null;
                IsStarted = false;
                listener.Close();
            }
        }

        protected void WebRequestCallback(IAsyncResult result)
        {
            // Stop sets Listener to null before closing it, and Start may set a new one, which lets
            // a callback of a closed listener return without touching it.
            if (Listener != result.AsyncState)
                return;

            // The next accept is started before the request is handled, so new requests are taken
            // while this one is processed.
            HttpListenerContext Context = Listener.EndGetContext(result);
            Listener.BeginGetContext(new AsyncCallback(WebRequestCallback), Listener);

            // Subscribers get the raw context before ProcessRequest writes its reply, so a handler
            // that writes or closes the response conflicts with the reply written below.
            if (this.ReceiveWebRequest != null)
                this.ReceiveWebRequest(Context);

            ProcessRequest(Context);
        }

        /// <summary>
        /// Sends "OK" when the query string has a non-empty "data" value and "ERROR-10000"
        /// otherwise, with status 200 in both cases. Then it raises Requestrecv with the caller's
        /// address and the data, which is empty when missing. Exceptions are logged and not passed
        /// on.
        /// </summary>
        protected virtual void ProcessRequest(HttpListenerContext Context)
        {
            try
            {
                HttpListenerRequest request = Context.Request;
                HttpListenerResponse response = Context.Response;

                string responseString = "ERROR-10000";
                string MsgFrom = request.UserHostAddress;
                string data = string.Empty;
                // A request without the key, or with an empty value, still gets a response and
                // still raises the event below.
                if (request.QueryString.AllKeys.Contains("data"))
                {
                    data = request.QueryString["data"];
                    if (data != string.Empty)
                    {
                        responseString = "OK";
                    }
                }
                // The reply is written and closed before the event is raised, so slow event
                // handlers don't hold up the client.
                response.StatusCode = (int)HttpStatusCode.OK;
                response.StatusDescription = "OK";

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                response.ContentType = "text/html";
                response.ContentLength64 = buffer.Length;
                Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();

                // OnevRequest is virtual, so a subclass can intercept each request here.
                evRequest ev = new evRequest();
                ev.Host = MsgFrom;
                ev.data = data;
                OnevRequest(ev);

            }
            catch (Exception ex)
            {
                LogWriter.Log(ex);
            }
        }

    }
    /// <summary>
    /// Event data for Requestrecv: the query value of "data" and the sender's host address from
    /// UserHostAddress.
    /// </summary>
    public class evRequest : EventArgs
    {
        public string data { get; set; }
        public string Host { get; set; }
    }
    /// <summary>
    /// Handler type for ReceiveWebRequest, which receives the live HttpListenerContext before
    /// ProcessRequest writes the reply.
    /// </summary>
    public delegate void delReceiveWebRequest(HttpListenerContext Context);
    public delegate void RequestEventHandler(object sender, evRequest e);

    
}
