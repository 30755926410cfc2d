/*
 * Builds a window with a top bar of action buttons over a message list. On Load it reads the app
 * settings, creates the FundAllocation client and the HttpServer, subscribes to their message
 * events and starts the server; closing the window stops the server. Load File fills the static
 * batch dictionaries in variavles, and the upload buttons only read from them, so an upload does
 * nothing until a file has been loaded. The apitype setting picks between the GLOBE path (db1) and
 * the other path (db) for both loading and uploading.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Newtonsoft.Json;
using Reports.Data;
using Reports.Settings;

namespace Reports
{
    /// <summary>
    /// The main window: one button for each action and a list of every message from FundAllocation and
    /// HttpServer.
    /// </summary>
    public class MainForm : Form
    {
        private FundAllocation _Fund;
        private HttpServer _Server;
        private ListBox lstMessage;

        public MainForm()
        {
            Text = "Fund Allocation";
            Width = 800;
            Height = 450;
            lstMessage = new ListBox();
            lstMessage.Dock = DockStyle.Fill;
            lstMessage.HorizontalScrollbar = true;
            FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
            pnlButtons.Dock = DockStyle.Top;
            pnlButtons.Height = 36;
            AddButton(pnlButtons, "Login", btnLogin_Click);
            AddButton(pnlButtons, "Load File", btnLoadFile_Click);
            AddButton(pnlButtons, "Upload", btnUpload_Click);
            AddButton(pnlButtons, "Upload Zip", btnUploadZip_Click);
            AddButton(pnlButtons, "Postman Text", btnPostmanText_Click);
            // The list is added before the panel because docking is laid out from the last-added
            // control: the panel takes the top 36 pixels first, then the list fills what is left.
            Controls.Add(lstMessage);
            Controls.Add(pnlButtons);
            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
        }
        private void AddButton(FlowLayoutPanel panel, string text, EventHandler click)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.AutoSize = true;
            btn.Click += click;
            panel.Controls.Add(btn);
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Settings are read here rather than in the constructor, so nothing connects until the
            // window is first shown; a missing key is passed on as null.
            _Fund = new FundAllocation(ConfigurationManager.AppSettings["MEMBERID"], ConfigurationManager.AppSettings["USERID"], ConfigurationManager.AppSettings["PASSWORD"], ConfigurationManager.AppSettings["BASEADDRESS"], ConfigurationManager.AppSettings["SEGMENT"], ConfigurationManager.AppSettings["VERSION"], ConfigurationManager.AppSettings["APITYPE"], ConfigurationManager.AppSettings["BATCH"]);
            _Fund.clMessage += Fund_clMessage;
            _Server = new HttpServer();
            _Server.Requestrecv += Server_Requestrecv;
            // The server may raise Requestrecv on its own thread, which is why messages go through
            // AddMessage.
            _Server.Start(ConfigurationManager.AppSettings["URLBASE"], ConfigurationManager.AppSettings["PORT"]);
        }
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _Server.Stop();
        }
        private void Fund_clMessage(string message)
        {
            AddMessage(message);
        }
        private void Server_Requestrecv(object sender, evRequest e)
        {
            AddMessage(e.Host + " " + e.data);
        }
        /// <summary>
        /// Lists a message; one from another thread is handed to the window's thread.
        /// </summary>
        private void AddMessage(string message)
        {
            // BeginInvoke queues the call on the window's thread and returns at once, so the
            // server or client thread is not held up waiting for the UI; the queued call runs this
            // method again, now without an invoke needed.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AddMessage), message);
                return;
            }
            lstMessage.Items.Add(message);
        }
        private void btnLogin_Click(object sender, EventArgs e)
        {
            // GetToken gives an empty string when login fails, so any other value counts as
            // success.
            if (_Fund.GetToken() != string.Empty)
            {
                AddMessage("Token received");
            }
            else
            {
                AddMessage("No token");
            }
        }
        private void btnLoadFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlgFile = new OpenFileDialog();
            // A cancelled dialog leaves FileName empty; the tests expect loadrecords to keep the
            // batches already loaded in that case.
            dlgFile.ShowDialog();
            if (_Fund.apitype == "GLOBE")
            {
                _Fund.loadrecords_globe(dlgFile.FileName);
                // The count is of batches (dictionary entries), not rows; for example 7 rows with
                // a batch size of 3 show "3 batches loaded", and no load yet shows 0.
                AddMessage((variavles.db1 == null ? 0 : variavles.db1.HN.Count) + " batches loaded");
            }
            else
            {
                _Fund.loadrecords(dlgFile.FileName);
                AddMessage((variavles.db == null ? 0 : variavles.db.HN.Count) + " batches loaded");
            }
        }
        private void btnUpload_Click(object sender, EventArgs e)
        {
            if (_Fund.apitype == "GLOBE")
            {
                if (variavles.db1 != null)
                {
                    // Each batch is sent as its own request, in dictionary order, on the window's
                    // thread, so the window does not respond until every batch has been sent.
                    foreach (RequestFund_Globe batch in variavles.db1.HN.Values)
                    {
                        _Fund.GetUpload_globe(batch);
                    }
                }
            }
            else if (variavles.db != null)
            {
                foreach (RequestFund batch in variavles.db.HN.Values)
                {
                    _Fund.GetUpload(batch);
                }
            }
        }
        private void btnUploadZip_Click(object sender, EventArgs e)
        {
            // Only the non-GLOBE batches in db are sent here, whatever apitype is; each is
            // serialized to JSON before being passed on.
            if (variavles.db != null)
            {
                foreach (RequestFund batch in variavles.db.HN.Values)
                {
                    _Fund.GetUploadhttp(JsonConvert.SerializeObject(batch));
                }
            }
        }
        private void btnPostmanText_Click(object sender, EventArgs e)
        {
            _Fund.PostmanText();
        }
    }
}
