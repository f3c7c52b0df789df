/*
 * Runs the launcher's startup on a background worker: it reads the query-string parameters, builds
 * a Controller with its dialog views, hooks its events, and then starts initialize, upload or
 * open-in-viewer. Before the action starts it rejects a host that differs from the configured
 * server, stops if the browser already reported a timeout, and forces an update when the running
 * version is not in the server's compatible list. Controller events reach the controls through
 * SetControlPropertyThreadSafe or Invoke, because they arrive off the UI thread. The isProcessing
 * flag, set around the startup work, decides whether a close-if-completed message ends the process
 * and whether a failure status is sent when the process exits.
 */
using Dradelor.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace Dradelor.UI
{
    public class MainForm : BaseForm
    {
        /// <summary>
        /// True while InitializeController runs. WndProc reads it to ignore close requests, and
        /// OnProcessExit reads it to report a failure if the process ends mid-work.
        /// </summary>
        private bool isProcessing = false;

        #region Data

        // Processing settings
        private Options _options;

        #endregion

        #region Construction

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Startup runs on the BackgroundWorker so the form can show and stay responsive while
            // network calls and controller actions run; from there every control change must go
            // through SetControlPropertyThreadSafe or Invoke.
            InitControllerWorker.DoWork += InitializeController;
            InitControllerWorker.RunWorkerAsync();
        }

        #endregion

        #region Operations
        /// <summary>
        /// The file sits under the per-user application data folder. SaveCommandLineArgs writes it,
        /// and ParametersHelper.GetQueryStringParameters is given its path.
        /// </summary>
        private string prevArgsFile
        {
            get
            {
                return Application.UserAppDataPath + "\\prevArgs.txt";

            }
        }

        private void StartProcessing()
        {
            isProcessing = true;
        }

        private void FinishProcessing()
        {
            isProcessing = false;
        }
        
        protected override void WndProc(ref Message m)
        {
            // The custom message ends the process only when no startup work is in progress; while
            // processing it falls through to the base handler like any other message.
            if (m.Msg == NativeMethods.CloseIfCompleted)
            {
                if (!isProcessing)
                {
                    Environment.Exit(0);
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Order matters: the controller and its event handlers are set up first so errors raised
        /// in any later step reach the form. Then come parameter parsing, the host check, the
        /// timeout check, the version check, the 'app opened' report and finally the chosen action.
        /// Every path that ends the process or returns calls FinishProcessing first.
        /// </summary>
        private void InitializeController(object sender, DoWorkEventArgs e)
        {
            StartProcessing();

            try
            {
                var queryStr = ParametersHelper.QueryString;
                
                var mngr = new UIManager();
                // The manager holds the dialog views and is passed to the Controller constructor
                // below.
                mngr.InformResponseView = new InformResponseForm();
                mngr.LocateDirectoryView = new LocateDirectoryForm();

                // Controller.
                var mc = new Controller(mngr, queryStr);
                mc.Error += controller_Error;                                            
                mc.Exit += controller_Exit;                                              
                mc.Success += controller_Success;                                        
                mc.Notify += controller_Notify;                                         
                mc.Hide += controller_Hide;
                mc.Show += controller_Show;
                mc.TokenExpire += controller_OnTokenExpire;

                // On any process exit, including Environment.Exit, OnProcessExit clears the in/out
                // directories and reports a failure if work was still running.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // Handling parameters.
                var para = ParametersHelper.GetQueryStringParameters(prevArgsFile);
                // The action is read through _options, while host, token and the viewer ids are
                // read from para.
                _options = new Options(para);

                var token = para["token"];

                // The comparison ignores case. On a mismatch, 'failed' is reported to that host
                // only for Initialize or Upload with a token, and then the process exits.
                if (Constants.ServerUrl.ToLower() != para["host"].ToLower())
                {
                    MessageBox.Show("This client was installed from another environment. Please completely uninstall and then try again.");

                    if (!string.IsNullOrEmpty(token))
                    {
                        switch (_options["action"])
                        {
                            case "Initialize":
                                IntegrationManager.UpdateIntermittentStatusForHost(token, "failed", "initmidstatus", para["host"]);
                                break;
                            case "Upload":
                                IntegrationManager.UpdateIntermittentStatusForHost(token, "failed", "uplmidstatus", para["host"]);
                                break;
                        }
                    }
                    // The flag is cleared before exiting so OnProcessExit does not send a second
                    // failure on top of the 'failed' just reported.
                    FinishProcessing();
                    Environment.Exit(0);
                }

                if (_options["action"] == "OpenInViewer")
                {
                    // Only the window title differs for the viewer; the rest of the flow is
                    // shared.
                    SetControlPropertyThreadSafe(this, "Text", "Dradelor Medical: zzzPAT Viewer Launcher");
                }

                try
                {
                    if (!string.IsNullOrEmpty(token))
                    {
                        // The action is passed lowercased. A "timed out" answer in any case means
                        // the browser stopped waiting, so retry instructions are shown and no
                        // action starts. A failure of this check shows a message box but does not
                        // stop startup.
                        var studyStat = IntegrationManager.GetStudyStatus(token, _options["action"].ToLower());
                        if (studyStat?.ToLower() == "timed out")
                        {
                            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please go back to previous page");
                            SetControlPropertyThreadSafe(lblTechInfo, "Text", string.Empty);
                            switch (_options["action"])
                            {
                                case "Initialize":
                                    SetControlPropertyThreadSafe(InfoLbl, "Text", "The browser timed out waiting for the client to launch. Please close this window and retry the initialization.\n\nPlease note that you can avoid future timeouts by checking the \"Remember my choice\" checkbox to allow the client to launch immediately.");
                                    break;
                                case "Upload":
                                    SetControlPropertyThreadSafe(InfoLbl, "Text", "The browser timed out waiting for the client to launch. Please close this window and retry the upload.\n\nPlease note that you can avoid future timeouts by checking the \"Remember my choice\" checkbox to allow the client to launch immediately.");
                                    break;
                            }
                            FinishProcessing();
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Unable to check \"timed out\" status");
                }

                try
                {
                    // When the running version is missing from the list, the process always exits
                    // at the end of this block, whether or not a download succeeded. The installer
                    // starts only if DownloadLatestInstaller returned a non-empty path. Any
                    // exception here, including one from the download, shows a message and lets
                    // startup continue on the current version.
                    var compatibleUiVersions = IntegrationManager.GetCompatibleUiVersions();
                    var productVersion = Constants.ProductVersion;
                    if (!compatibleUiVersions.Contains(productVersion))
                    {
                        var installerPath = "";
                        if (MessageBox.Show("New version available. Please update the application.", "Software update", MessageBoxButtons.OK) == DialogResult.OK)
                        {
                            // Switches the form to its download state, with the wait animation,
                            // before the blocking download.
                            controller_VersionUpdate("Product update", "Downloading files...");
                            installerPath = mc.DownloadLatestInstaller();
                            if (!string.IsNullOrEmpty(installerPath))
                            {
                                if (!string.IsNullOrEmpty(token))
                                {
                                    switch (_options["action"])
                                    {
                                        case "Initialize":
                                            // 'app updating' is reported only once an installer
                                            // path exists, and only for Initialize or Upload.
                                            IntegrationManager.UpdateIntermittentStatus(token, "app updating", "initmidstatus");
                                            break;
                                        case "Upload":
                                            IntegrationManager.UpdateIntermittentStatus(token, "app updating", "uplmidstatus");
                                            break;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(installerPath))
                        {
                            // The installer is started without waiting for it, and this process
                            // exits right after.
                            Process process = new Process();
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.FileName = installerPath;
                            process.Start();
                        }

                        FinishProcessing();
                        Environment.Exit(0);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Unable to check for updates");
                }
                if (!string.IsNullOrEmpty(token))
                {
                    // 'app opened' is reported for all three known actions, each under its own
                    // status key; an unknown action reports nothing here.
                    switch (_options["action"])
                    {
                        case "Initialize":
                            IntegrationManager.UpdateIntermittentStatus(token, "app opened", "initmidstatus");
                            break;
                        case "Upload":
                            IntegrationManager.UpdateIntermittentStatus(token, "app opened", "uplmidstatus");
                            break;
                        case "OpenInViewer":
                            IntegrationManager.UpdateIntermittentStatus(token, "app opened", "viewmidstatus");
                            break;
                    }
                }
                // Starting chosen action.                
                switch (_options["action"])
                {
                    case "Initialize":
                        // Handlers for phase-specific events are attached only on the branch whose
                        // action raises them.
                        mc.BrowseFolders += controller_BrowseFolders;
                        mc.InitializingDevice += controller_InitializingDevice;
                        mc.InitializeDevice(para["token"]);
                        break;
                    case "Upload":
                        mc.UploadStarted += controller_UploadStarted;
                        mc.UploadStudy(para["token"]);
                        break;
                    case "OpenInViewer":
                        // Start open in viewer.
                        mc.OpenStudyInViewer(para["resultId"], para["chartID"], para["addParam"], para["loginID"], para["token"]);
                        break;
                    // A missing or unrecognized action falls back to the same upload path as
                    // "Upload".
                    default:
                        mc.UploadStarted += controller_UploadStarted;
                        mc.UploadStudy(para["token"]);
                        break;
                }
                // Enable the exit button control to let the user manually exit the application
                SetControlPropertyThreadSafe(ExitBtn, "Enabled", true);
            }
            catch (Exception ex)
            {
                // Exceptions from any startup step, including the action itself, end here;
                // InformAboutException also tries to send a failure status.
                InformAboutException(ex);
            }
            // Also reached after an exception, so the flag is cleared on every path that does not
            // exit.
            FinishProcessing();
        }

        /// <summary>
        /// Overwrites prevArgsFile with the current time on the first line and the raw query string
        /// on the second; nothing is written when the query string is null or empty.
        /// </summary>
        private void SaveCommandLineArgs()
        {
            if (!string.IsNullOrEmpty(ParametersHelper.QueryString))
            {
                using (StreamWriter writer = new StreamWriter(prevArgsFile))
                {
                    writer.WriteLine(DateTime.Now);
                    writer.WriteLine(ParametersHelper.QueryString);
                }
            }
        }

        /// <summary>
        /// Token and action come straight from the raw query string, so this does not depend on
        /// _options having been set. Viewer actions send nothing, upload and initialize each send
        /// their own error key with the fixed return codes shown, and no token means no call.
        /// </summary>
        private void SendFailureStatus()
        {
            var token = GetArgumentValue("token");
            if (!string.IsNullOrEmpty(token))
            {
                var action = GetCurrentAction();

                switch (action)
                {
                    case Actions.ViewStudy:
                        break;
                    case Actions.UploadStudy:
                        IntegrationManager.SendFailureStatus(token, "uperr", new OutputParameters { ReturnCode = 11111 });
                        break;
                    case Actions.InitializeStudy:
                        IntegrationManager.SendFailureStatus(token, "initerr", new OutputParameters { ReturnCode = 22222 });
                        break;
                }
            }
        }

        private string GetArgumentValue(string key)
        {
            // ParseQueryString throws on a null string; Get returns null for an absent key.
            var nameVal = HttpUtility.ParseQueryString(ParametersHelper.QueryString);
            return nameVal?.Get(key);
        }

        private Actions GetCurrentAction()
        {
            // The match ignores case: "Upload" gives UploadStudy and "INITIALIZE" gives
            // InitializeStudy. Anything else, including "OpenInViewer" or a missing action, gives
            // ViewStudy, for which SendFailureStatus sends nothing.
            var actionStr = GetArgumentValue("action")?.ToLower();
            switch (actionStr)
            {
                case "initialize":
                    return Actions.InitializeStudy;
                case "upload":
                    return Actions.UploadStudy;
                default:
                    return Actions.ViewStudy;
            }
        }

        #endregion

        #region Event Handlers

        private void controller_GettingDeviceData(object sender, System.EventArgs e)
        {
            // Like the other progress handlers, this clears the info and technical text so
            // messages from an earlier phase do not linger.
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please wait while retrieving files list from device");
            SetControlPropertyThreadSafe(InfoLbl, "Text", string.Empty);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
        }

        private void controller_GettingStudyFiles(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please wait while getting files list of study");
            SetControlPropertyThreadSafe(InfoLbl, "Text", string.Empty);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
        }

        private void controller_UploadStarted(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please wait while study data is uploaded from device");
            SetControlPropertyThreadSafe(InfoLbl, "Text", string.Empty);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
            // The wait animation stays visible until Success, Exit or an error hides it.
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", true);
        }

        private void controller_VersionUpdate(string caption, string text)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", caption);
            SetControlPropertyThreadSafe(InfoLbl, "Text", text);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", true);
        }


        private void controller_Success(object sender, SuccessEventArgs e)
        {
            // Success and Exit update the same controls the same way: they show the controller's
            // messages, stop the animation and enable Exit.
            SetControlPropertyThreadSafe(HeaderLbl, "Text", e.HeaderMessage);
            SetControlPropertyThreadSafe(InfoLbl, "Text", e.InfoMessage);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
            SetControlPropertyThreadSafe(ExitBtn, "Enabled", true);
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", false);
        }

        private void controller_Exit(object sender, ReturnEventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", e.HeaderMessage);
            SetControlPropertyThreadSafe(InfoLbl, "Text", e.InfoMessage);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
            SetControlPropertyThreadSafe(ExitBtn, "Enabled", true);
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", false);
        }

        private void controller_Error(object sender, System.EventArgs e)
        {
            // Get the exception stored.
            var ex = ((ControllerEventArgs)e).ControllerException;
            // The cast assumes the controller always passes ControllerEventArgs; any other
            // argument type throws InvalidCastException here.
            InformAboutException(ex);
        }

        private void InformAboutException(Exception ex)
        {
            try
            {
                // The failure report comes first, and any exception from it is swallowed, so a
                // reporting error never keeps the message and stack trace from being shown.
                SendFailureStatus();
            }
            catch { }
           
            //Handle.
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Unexpected error");
            SetControlPropertyThreadSafe(InfoLbl, "Text", ex.Message);
            SetControlPropertyThreadSafe(edTechInfo, "Text", ex.StackTrace);
            SetControlPropertyThreadSafe(ExitBtn, "Enabled", true);
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", false);
        }

        private void controller_InitializationCompleted(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Initialization Copleted");
        }

        private void controller_BrowseFolders(object sender, BrowseFoldersEventArgs e)
        {
            // The raising thread blocks until the dialog closes; an empty string means the user
            // cancelled.
            e.SelectedFolder = ChooseFolderHelper();
        }

        private void controller_InitializingDevice(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please wait while device is prepared for study.");
            SetControlPropertyThreadSafe(InfoLbl, "Text", string.Empty);
            SetControlPropertyThreadSafe(edTechInfo, "Text", string.Empty);
            SetControlPropertyThreadSafe(WaitPictureBox, "Visible", true);
        }

        private void controller_Notify(object sender, UINotifyEventArgs e)
        {
            SetControlPropertyThreadSafe(InfoLbl, "Text", e.NotifyMsg);
            SetControlPropertyThreadSafe(edTechInfo, "Text", e.AdditionalInfo);
            // Highlighted notices turn red, and others reset to the system text colour, so an
            // earlier highlight does not carry over.
            SetControlPropertyThreadSafe(InfoLbl, "ForeColor", e.IsHighlighted ? Color.Red : SystemColors.ControlText);
        }

        private void controller_FinishingInitialization(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Finishing Device Initialization");
        }

        private void controller_CheckingLocalDrives(object sender, System.EventArgs e)
        {
            SetControlPropertyThreadSafe(HeaderLbl, "Text", "Please wait while device is prepared for study.");
        }

        // The controller raises these on the worker thread; the window is changed on its own thread.
        private void controller_Hide(object sender, EventArgs e)
        {
            Invoke((MethodInvoker)Hide);
        }

        private void controller_Show(object sender, EventArgs e)
        {
            Invoke((MethodInvoker)(() =>
            {
                Show();
                // Activate brings the shown window to the front.
                Activate();
            }));
        }

        private void controller_OnTokenExpire(object sender, EventArgs e)
        {
            ShowTokenExpiredDialog();
        }

        private void ShowTokenExpiredDialog()
        {
            // Runs on the thread that raised TokenExpire; the window is shown on the UI thread and
            // then owns the dialog. An Exit choice ends the process, and any other choice returns
            // to the event's raiser.
            Invoke((MethodInvoker)Show);
            var frm = new InformResponseForm();
            frm.Owner = this;
            frm.InformAndClose("Token has expired", "You are logged out of CloudPAT. Log back in to CloudPAT and click Retry to save your changes OR close the viewer to discard your changes.");
            if (frm.CurrenUserChoise == UserChoises.Exit)
            {
                Environment.Exit(0);
            }
        }
        private delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);

        [STAThread]
        public static void SetControlPropertyThreadSafe(Control control, string propertyName, object propertyValue)
        {
            // From another thread, the method calls itself again through control.Invoke on the
            // control's thread, which blocks until it finishes. On that thread the property is set
            // by name through reflection, so a wrong name or value type fails only at run time.
            // Example: (ExitBtn, "Enabled", true) sets ExitBtn.Enabled to true.
            if (control.InvokeRequired)
            {
                control.Invoke(new SetControlPropertyThreadSafeDelegate
                (SetControlPropertyThreadSafe),
                new object[] { control, propertyName, propertyValue });
            }
            else
            {
                control.GetType().InvokeMember(propertyName, System.Reflection.BindingFlags.SetProperty, null, control, new object[] { propertyValue });
            }
        }

        private void ExitBtn_Click(object sender, EventArgs e)
        {
            // Ends the process at once; ProcessExit still runs OnProcessExit, which reports a
            // failure only if startup is still running.
            Environment.Exit(0);
        }

        private void OnProcessExit(object sender, EventArgs e)
        {
            // The directories are cleared on every exit, before the optional failure report.
            Utils.Utils.ClearInOutDirectories();
            if (isProcessing)
            {
                SendFailureStatus();
            }
        }

        private string ChooseFolderHelper()
        {
            // The StringBuilder is the only way the result comes back from the dialog thread; it
            // stays empty on cancel.
            var res = new StringBuilder();

            // Start a new thread of type STA, because the browse folder dialog requires it.
            var browseFolderThread = new Thread(new ParameterizedThreadStart(
                (state) =>
                {
                    var chosenFolder = state as StringBuilder;
                    using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = "Please locate local directory";
                        dlg.RootFolder = Environment.SpecialFolder.Desktop;
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            chosenFolder.Append(dlg.SelectedPath);
                        }
                    }
                }));
            // Must be set before Start, because the apartment state cannot be changed once the
            // thread is running.
            browseFolderThread.SetApartmentState(ApartmentState.STA);

            browseFolderThread.Start(res);
            // The calling thread polls every 100 ms until the dialog thread ends, then reads the
            // result.
            while (browseFolderThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            return res.ToString();
        }
               

        private void InfoLbl_Click(object sender, EventArgs e)
        {

        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Designer components are disposed only on an explicit dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Private Data

        private System.ComponentModel.IContainer components = null;

        // Initialize controller worker.
        private BackgroundWorker InitControllerWorker;
        private TextBox edTechInfo;

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// edTechInfo, a multiline scrolling box that shows stack traces, lies almost over the
        /// hidden lblTechInfo. Each SetChildIndex call moves a control to the front in turn, so
        /// edTechInfo, moved last, ends on top.
        /// </summary>
        private void InitializeComponent()
        {
            this.InitControllerWorker = new System.ComponentModel.BackgroundWorker();
            this.edTechInfo = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.WaitPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // ExitBtn
            // 
            this.ExitBtn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(168)))), ((int)(((byte)(158)))));
            this.ExitBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ExitBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExitBtn.ForeColor = System.Drawing.Color.White;
            this.ExitBtn.Location = new System.Drawing.Point(461, 373);
            this.ExitBtn.Size = new System.Drawing.Size(127, 44);
            this.ExitBtn.UseVisualStyleBackColor = false;
            this.ExitBtn.Click += new System.EventHandler(this.ExitBtn_Click);
            // 
            // InfoLbl
            // 
            this.InfoLbl.Size = new System.Drawing.Size(332, 117);
            this.InfoLbl.Click += new System.EventHandler(this.InfoLbl_Click);
            // 
            // lblTechInfo
            // 
            this.lblTechInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblTechInfo.Location = new System.Drawing.Point(250, 232);
            this.lblTechInfo.Size = new System.Drawing.Size(332, 140);
            this.lblTechInfo.Visible = false;
            // 
            // WaitPictureBox
            // 
            this.WaitPictureBox.Location = new System.Drawing.Point(270, 72);
            this.WaitPictureBox.Size = new System.Drawing.Size(296, 32);
            // 
            // edTechInfo
            // 
            this.edTechInfo.Location = new System.Drawing.Point(253, 235);
            this.edTechInfo.Multiline = true;
            this.edTechInfo.Name = "edTechInfo";
            this.edTechInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.edTechInfo.Size = new System.Drawing.Size(335, 137);
            this.edTechInfo.TabIndex = 8;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(594, 422);
            this.Controls.Add(this.edTechInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Controls.SetChildIndex(this.ExitBtn, 0);
            this.Controls.SetChildIndex(this.HeaderLbl, 0);
            this.Controls.SetChildIndex(this.lblTechInfo, 0);
            this.Controls.SetChildIndex(this.InfoLbl, 0);
            this.Controls.SetChildIndex(this.WaitPictureBox, 0);
            this.Controls.SetChildIndex(this.edTechInfo, 0);
            ((System.ComponentModel.ISupportInitialize)(this.WaitPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
