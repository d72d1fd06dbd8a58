/*
 * A window that writes a chosen firmware file to the adapter reported by Program.usbWatcher. The
 * chosen path is kept in the shared Program.sketchPath, which Browse sets and updateAdapter reads.
 * updateAdapter locks both buttons and runs the Executors steps in order: boot mode, DSLite flash,
 * then reboot. It stops at the first non-zero result, and only then asks the device over serial
 * for its version. setStatus ties the Update button, the images and the status colour to whether a
 * device is connected, and updateAdapter calls it afterwards to unlock Update. Closing the window
 * disposes the executors and exits the application.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using LanleTro.Utilities;

namespace LanleTro
{
    public partial class UpdateSketch : Form
    {
        // log4net
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One Executors instance serves the whole life of the window and is disposed only when the
        /// form closes.
        /// </summary>
        private readonly Executors executors = new Executors();

        private PictureBox imgStatus;
        private Label lblHubGlobalStatus;
        private BorderedPanel pnlSketch;
        private Label lblSketchName;
        private Button btnBrowse;
        private PictureBox imgComputerConnect;
        private Label lblWarning;
        private Panel pnlFooter;
        private Button btnUpdate;

        public UpdateSketch(Rectangle bounds)
        {
            InitializeComponent();
            // Manual is needed so that the given bounds are used instead of the default placement.
            StartPosition = FormStartPosition.Manual;
            this.Bounds = bounds;
            // Shows only the file name of the path Program.sketchPath already holds; an empty path
            // gives an empty label.
            lblSketchName.Text = Path.GetFileName(LanleTro.Program.sketchPath);
        }

        /// <summary>
        /// Update is enabled exactly when connected is true; Browse is left as it is.
        /// </summary>
        public void setStatus(bool connected)
        {
            btnUpdate.Enabled = connected;
            if (!connected)
            {
                lblHubGlobalStatus.Text = LanleTro.Program.strings["LblStatus_notConnected"].ToString();
                imgStatus.Image = LanleTro.Program.imgDeviceDisconnected;
                imgComputerConnect.Image = LanleTro.Program.imgComputerDisconnected;
                lblHubGlobalStatus.ForeColor = LanleTro.Program.redColor;
            }
            else
            {
                lblHubGlobalStatus.Text = LanleTro.Program.strings["LblGlobalStatus_ready"].ToString();
                imgStatus.Image = LanleTro.Program.imgDeviceConnected;
                imgComputerConnect.Image = LanleTro.Program.imgComputerConnected;
                lblHubGlobalStatus.ForeColor = LanleTro.Program.greenColor;
            }
        }

        private void InitializeComponent()
        {
            this.imgStatus = new PictureBox();
            this.lblHubGlobalStatus = new Label();
            this.pnlSketch = new BorderedPanel();
            this.lblSketchName = new Label();
            this.btnBrowse = new Button();
            this.imgComputerConnect = new PictureBox();
            this.lblWarning = new Label();
            this.pnlFooter = new Panel();
            this.btnUpdate = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.imgStatus)).BeginInit();
            this.pnlSketch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgComputerConnect)).BeginInit();
            this.pnlFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // imgStatus
            // 
            this.imgStatus.Location = new Point(20, 20);
            this.imgStatus.Name = "imgStatus";
            this.imgStatus.Size = new Size(48, 48);
            this.imgStatus.TabStop = false;
            // 
            // lblHubGlobalStatus
            // 
            this.lblHubGlobalStatus.Location = new Point(80, 20);
            this.lblHubGlobalStatus.Name = "lblHubGlobalStatus";
            this.lblHubGlobalStatus.Size = new Size(500, 48);
            this.lblHubGlobalStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblSketchName
            // 
            this.lblSketchName.Dock = DockStyle.Fill;
            this.lblSketchName.Name = "lblSketchName";
            this.lblSketchName.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlSketch
            // 
            this.pnlSketch.Controls.Add(this.lblSketchName);
            this.pnlSketch.Location = new Point(20, 90);
            this.pnlSketch.Name = "pnlSketch";
            this.pnlSketch.Padding = new Padding(4);
            this.pnlSketch.Size = new Size(440, 30);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new Point(470, 91);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(110, 28);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(btnBrowse_Click);
            // 
            // imgComputerConnect
            // 
            this.imgComputerConnect.Location = new Point(236, 135);
            this.imgComputerConnect.Name = "imgComputerConnect";
            this.imgComputerConnect.Size = new Size(128, 96);
            this.imgComputerConnect.TabStop = false;
            // 
            // lblWarning
            // 
            this.lblWarning.ForeColor = LanleTro.Program.redColor;
            this.lblWarning.Location = new Point(20, 245);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new Size(560, 110);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new Point(490, 11);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new Size(90, 28);
            this.btnUpdate.TabIndex = 0;
            this.btnUpdate.Text = "Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new EventHandler(btnUpdate_Click);
            // 
            // pnlFooter
            // 
            this.pnlFooter.BackColor = SystemColors.Control;
            this.pnlFooter.Controls.Add(this.btnUpdate);
            this.pnlFooter.Dock = DockStyle.Bottom;
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new Size(600, 50);
            // 
            // UpdateSketch
            // 
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.ClientSize = new Size(600, 420);
            this.Controls.Add(this.imgStatus);
            this.Controls.Add(this.lblHubGlobalStatus);
            this.Controls.Add(this.pnlSketch);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.imgComputerConnect);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.pnlFooter);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateSketch";
            this.Text = LanleTro.Program.strings["ProgramName"].ToString();
            this.FormClosed += new FormClosedEventHandler(UpdateSketch_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.imgStatus)).EndInit();
            this.pnlSketch.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgComputerConnect)).EndInit();
            this.pnlFooter.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = LanleTro.Program.strings["TxtChooseTitle"].ToString();
                dialog.Filter = LanleTro.Program.strings["TxtFilter"].ToString();
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    log.Debug(dialog.FileName + " chosen.");
                    LanleTro.Program.sketchPath = dialog.FileName;
                    lblSketchName.Text = Path.GetFileName(dialog.FileName);
                    // Sets the border back to black, undoing the red that updateAdapter sets when
                    // no file was chosen.
                    pnlSketch.changeColor(Pens.Black);
                }
            }
        }

        private async void btnUpdate_Click(object sender, EventArgs e)
        {
            // Awaiting keeps the UI thread free while the external steps run.
            await updateAdapter();
        }

        /// <summary>
        /// Boot mode, flash and reboot, each of which must succeed, then reads the new version back.
        /// </summary>
        internal async Task updateAdapter()
        {
            // With an empty path the method stops here: the border turns red, and the buttons and
            // labels stay as they were.
            if (LanleTro.Program.sketchPath == "")
            {
                log.Debug("No file chosen.");
                pnlSketch.changeColor(new Pen(LanleTro.Program.redColor));
                return;
            }

            btnUpdate.Enabled = false;
            btnBrowse.Enabled = false;
            lblHubGlobalStatus.Text = LanleTro.Program.strings["LblStatus_updating"].ToString();
            lblWarning.Text = LanleTro.Program.strings["LblWarning_noDisconnect"] + Environment.NewLine + Environment.NewLine
                + LanleTro.Program.strings["LblWarning_furtherInstruct"];

            // A null device skips every step and leaves version null, so the window only shows not
            // connected, with no error dialog.
            USBDeviceInfo device = LanleTro.Program.usbWatcher.getDeviceInfo();
            string version = null;
            if (device != null)
            {
                log.Info("Updating the adapter at " + device.COMport + " with " + LanleTro.Program.sketchPath);
                // Each step returns an exit code, and 0 means success. Because of the else-if
                // chain, a failure skips all later steps; for example, a failed boot mode never
                // starts DSLite.
                if (await executors.runWINUsbBootLoad() != 0)
                {
                    log.Error("Boot mode failed.");
                }
                else if (await executors.runDSLITEScript(LanleTro.Program.sketchPath, device.COMport) != 0)
                {
                    log.Error("DSLite failed.");
                }
                else if (await executors.runWINUsbReboot() != 0)
                {
                    log.Error("Reboot failed.");
                }
                else
                {
                    // Reached only when all three steps returned 0. A null or empty reply still
                    // counts as a failure below.
                    version = await new SerialComm(device).getSketchVersion();
                }
            }

            lblWarning.Text = "";
            // Unlocks Update when a device was found and resets the status text, which the success
            // branch then replaces.
            setStatus(device != null);
            btnBrowse.Enabled = true;
            if (!String.IsNullOrEmpty(version))
            {
                log.Info("Adapter updated, version " + version);
                // Trim drops surrounding whitespace from the serial reply, so "1.2\r\n" shows as
                // v.1.2.
                lblHubGlobalStatus.Text = LanleTro.Program.strings["LblStatus_lblHubUpdated"] + " v." + version.Trim();
            }
            else if (device != null)
            {
                log.Error("Update failed.");
                ModalErrorDialog errorModal = new ModalErrorDialog();
                // ShowDialog blocks this handler until the user presses OK.
                errorModal.ShowDialog(this);
            }
        }

        private void UpdateSketch_FormClosed(object sender, FormClosedEventArgs e)
        {
            executors.Dispose();
            // Exit ends the whole application, not just this window.
            Application.Exit();
        }
    }
}
