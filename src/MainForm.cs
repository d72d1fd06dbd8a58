/*
 * Shows the start window of the updater and keeps it in step with whether the adapter is plugged
 * in. Windows device-change messages reach WndProc, which starts a worker thread to query the
 * shared usbWatcher under a lock and then redraw through USBDeviceWatcher. USBDeviceWatcher moves
 * the update onto the UI thread with Invoke. Load reads the first state and Shown draws it. Next
 * hands that state to the update form and hides this window, and closing the window unregisters
 * the notifications and ends the application.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;
using log4net;
using LanleTro.languages;
using LanleTro.Utilities;
using LanleTro.Utilities.WinUsb;

namespace LanleTro
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Set in the static constructor and named after this type, so every instance logs under
        /// one logger.
        /// </summary>
        private static readonly ILog log;

        private MenuStrip msTIH;
        private ToolStripMenuItem mainMenuFile;
        private ToolStripMenuItem mainMenuHelp;
        private ToolStripMenuItem menuItemHelpChild;
        private ToolStripMenuItem menuItemAbout;
        private Label lblExecStatus;
        private Label lblStatus;
        private Label lblHubGlobalStatus;
        private PictureBox imgStatus;
        private Panel pnlHubStatus;
        private Label lblConnect;
        private Button btnNext;
        private Panel pnlFooter;
        private PictureBox imgComputerConnect;

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort GetUserDefaultUILanguage();

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        private static extern ushort SetThreadUILanguage(ushort LangId);

        static MainForm()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Written by the WndProc worker threads and read on the UI thread; volatile makes each
        /// read see the latest write.
        /// </summary>
        private volatile bool deviceConnected = false;

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so every message keeps its normal handling;
            // device-change messages only get extra work on top.
            base.WndProc(ref m);
            const int WM_DEVICECHANGE = 0x0219;
            const int DBT_DEVICEARRIVAL = 0x8000;
            const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
            if (m.Msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, wParam carries the event kind; kinds other than arrival and
                // removal fall through the switch with no action.
                int wParam = m.WParam.ToInt32();

                switch (wParam)
                {
                    case DBT_DEVICEARRIVAL:
                        // The query runs off the UI thread so the message loop keeps pumping. The
                        // lock serialises overlapping arrival and removal events, so each state
                        // read is paired with its own redraw.
                        Thread thd = new Thread(() =>
                        {
                            lock (LanleTro.Program.usbWatcher)
                            {
                                // The state is read back rather than assumed, because the message
                                // fires for any USB device, not only the adapter.
                                deviceConnected = LanleTro.Program.usbWatcher.isDeviceConnected();
                                USBDeviceWatcher();
                            }
                        });
                        thd.Start();
                        break;

                    // Removal is also queried, so unplugging an unrelated device leaves the
                    // adapter shown as connected.
                    case DBT_DEVICEREMOVECOMPLETE:
                        Thread thdrc = new Thread(() =>
                        {
                            lock (LanleTro.Program.usbWatcher)
                            {
                                deviceConnected = LanleTro.Program.usbWatcher.isDeviceConnected();
                                USBDeviceWatcher();
                            }
                        });
                        thdrc.Start();
                        break;
                }
            }
        }

        public MainForm(Rectangle bounds)
        {
            InitializeComponent();
            // Reading Handle creates the window handle at this point, so notifications can be
            // registered before the form is first shown.
            USBWatcher.RegisterUsbDeviceNotification(this.Handle);
            // Manual start position keeps the default placement from overriding the Bounds set
            // next, so the form opens exactly where the caller's window was.
            StartPosition = FormStartPosition.Manual;
            this.Bounds = bounds;
            log.Info("TI Bluetooth Adapter Update Software launched.");
        }

        public MainForm()
        {
            InitializeComponent();
            USBWatcher.RegisterUsbDeviceNotification(this.Handle);
            log.Info("TI Bluetooth Adapter Update Software launched.");
        }

        /// <summary>
        /// Redraws the label, images and button from deviceConnected. Invoke blocks a worker thread
        /// until the UI thread has run the delegate, so the lock in WndProc is held until the
        /// redraw is done; called from the UI thread, as in Shown, the delegate runs directly.
        /// </summary>
        private void USBDeviceWatcher()
        {
            if (!deviceConnected)
            {
                this.Invoke(new MethodInvoker(delegate
                {
                    btnNext.Enabled = false;
                    lblHubGlobalStatus.Text = LanleTro.Program.strings["LblStatus_notConnected"].ToString();
                    imgStatus.Image = LanleTro.Program.imgDeviceDisconnected;
                    imgComputerConnect.Image = LanleTro.Program.imgComputerDisconnected;
                    lblHubGlobalStatus.ForeColor = LanleTro.Program.redColor;
                    this.Invalidate();
                }
                ));
            }
            else
            {
                this.Invoke(new MethodInvoker(delegate
                {
                    btnNext.Enabled = true;
                    lblHubGlobalStatus.Text = LanleTro.Program.strings["LblGlobalStatus_ready"].ToString();
                    imgStatus.Image = LanleTro.Program.imgDeviceConnected;
                    imgComputerConnect.Image = LanleTro.Program.imgComputerConnected;
                    lblHubGlobalStatus.ForeColor = LanleTro.Program.greenColor;
                    // Clearing the active control and then focusing Next puts the keyboard on the
                    // newly enabled button.
                    this.ActiveControl = null;
                    btnNext.Focus();
                    this.Invalidate();
                }
                ));
            }
        }

        /// <summary>
        /// Builds the controls and nests them; text, positions and images come from the form's
        /// resources through ApplyResources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.msTIH = new MenuStrip();
            this.mainMenuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mainMenuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemHelpChild = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.lblExecStatus = new Label();
            this.lblStatus = new Label();
            this.lblHubGlobalStatus = new Label();
            this.imgStatus = new PictureBox();
            this.pnlHubStatus = new Panel();
            this.lblConnect = new Label();
            this.btnNext = new Button();
            this.pnlFooter = new Panel();
            this.imgComputerConnect = new PictureBox();
            this.msTIH.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgStatus)).BeginInit();
            this.pnlHubStatus.SuspendLayout();
            this.pnlFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgComputerConnect)).BeginInit();
            this.SuspendLayout();
            // 
            // msTIH
            // 
            this.msTIH.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.msTIH.Items.AddRange(new ToolStripItem[] {
            this.mainMenuFile,
            this.mainMenuHelp});
            resources.ApplyResources(this.msTIH, "msTIH");
            this.msTIH.Name = "msTIH";
            // 
            // mainMenuFile
            // 
            resources.ApplyResources(this.mainMenuFile, "mainMenuFile");
            this.mainMenuFile.Name = "mainMenuFile";
            this.mainMenuFile.Click += new EventHandler(mainMenuFile_Click);
            // 
            // mainMenuHelp
            // 
            this.mainMenuHelp.DropDownItems.AddRange(new ToolStripItem[] {
            this.menuItemHelpChild,
            this.menuItemAbout});
            resources.ApplyResources(this.mainMenuHelp, "mainMenuHelp");
            this.mainMenuHelp.Name = "mainMenuHelp";
            // 
            // menuItemHelpChild
            // 
            this.menuItemHelpChild.Name = "menuItemHelpChild";
            resources.ApplyResources(this.menuItemHelpChild, "menuItemHelpChild");
            this.menuItemHelpChild.Click += new EventHandler(menuItemHelpChild_Click);
            // 
            // menuItemAbout
            // 
            this.menuItemAbout.Name = "menuItemAbout";
            resources.ApplyResources(this.menuItemAbout, "menuItemAbout");
            this.menuItemAbout.Click += new EventHandler(aboutItem_Click);
            //
            // lblExecStatus
            // 
            resources.ApplyResources(this.lblExecStatus, "lblExecStatus");
            this.lblExecStatus.Name = "lblExecStatus";
            // 
            // lblStatus
            // 
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.Name = "lblStatus";
            // 
            // lblHubGlobalStatus
            // 
            resources.ApplyResources(this.lblHubGlobalStatus, "lblHubGlobalStatus");
            this.lblHubGlobalStatus.ForeColor = Color.Red;
            this.lblHubGlobalStatus.Name = "lblHubGlobalStatus";
            // 
            // imgStatus
            // 
            resources.ApplyResources(this.imgStatus, "imgStatus");
            this.imgStatus.Name = "imgStatus";
            this.imgStatus.TabStop = false;
            // 
            // pnlHubStatus
            // 
            resources.ApplyResources(this.pnlHubStatus, "pnlHubStatus");
            this.pnlHubStatus.Controls.Add(this.imgStatus);
            this.pnlHubStatus.Controls.Add(this.lblHubGlobalStatus);
            this.pnlHubStatus.Controls.Add(this.lblStatus);
            this.pnlHubStatus.Name = "pnlHubStatus";
            // 
            // lblConnect
            // 
            resources.ApplyResources(this.lblConnect, "lblConnect");
            this.lblConnect.Name = "lblConnect";
            //
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(btnNext_Click);
            // 
            // pnlFooter
            // 
            resources.ApplyResources(this.pnlFooter, "pnlFooter");
            this.pnlFooter.BackColor = SystemColors.Control;
            this.pnlFooter.Controls.Add(this.btnNext);
            this.pnlFooter.Name = "pnlFooter";
            // 
            // imgComputerConnect
            // 
            resources.ApplyResources(this.imgComputerConnect, "imgComputerConnect");
            this.imgComputerConnect.Name = "imgComputerConnect";
            this.imgComputerConnect.TabStop = false;
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.Controls.Add(this.imgComputerConnect);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.lblConnect);
            this.Controls.Add(this.pnlHubStatus);
            this.Controls.Add(this.lblExecStatus);
            this.Controls.Add(this.msTIH);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.MainMenuStrip = this.msTIH;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
            this.Load += new EventHandler(MainForm_Load);
            this.Shown += new EventHandler(MainForm_Shown);
            this.msTIH.ResumeLayout(false);
            this.msTIH.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgStatus)).EndInit();
            this.pnlHubStatus.ResumeLayout(false);
            this.pnlHubStatus.PerformLayout();
            this.pnlFooter.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgComputerConnect)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Reads the state before the first paint so that Shown can draw it without waiting for a
        /// device message.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            initStyle();
            deviceConnected = LanleTro.Program.usbWatcher.isDeviceConnected();
        }

        //UI Element definition
        private void initStyle()
        {
            btnNext.ForeColor = ColorTranslator.FromHtml("#59595C");
        }

        //Displays detailed information about this utility
        private void aboutItem_Click(object sender, EventArgs e)
        {
            // Any exception while building or showing the About box is logged and replaced by a
            // modal error dialog.
            try
            {
                log.Debug("About dialog called.");
                About dialogAbout = new About();
                dialogAbout.ShowDialog(this);
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here.
                dialogAbout.Dispose();
            }
            catch (Exception)
            {
                log.Error("Error loading About dialog.");
                ModalErrorDialog errorModal = new ModalErrorDialog();
                errorModal.ShowDialog(this);
            }
        }

        /// <summary>
        /// Passes the last known state and this window's rectangle to the update form so the switch
        /// appears in place. The form is hidden rather than closed because closing runs
        /// MainForm_FormClosed, which exits the application.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            LanleTro.Program.updateForm.setStatus(deviceConnected);
            LanleTro.Program.updateForm.Bounds = this.Bounds;
            LanleTro.Program.updateForm.Show();
            this.Hide();
        }

        private void menuItemHelpChild_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the help page through the system's default handler; if that throws, the
                // user gets the error dialog instead.
                System.Diagnostics.Process.Start("https://help.example/bluetooth-adapter-help");
            }
            catch (Exception)
            {
                log.Error("Error opening link.");
                ModalErrorDialog errorModal = new ModalErrorDialog();
                errorModal.ShowDialog(this);
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            USBDeviceWatcher();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unregistering first stops device messages to a window that is closing;
            // Application.Exit then ends the message loop even while the update form is hidden.
            USBWatcher.UnregisterUsbDeviceNotification();
            Application.Exit();
        }

        private void mainMenuFile_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
