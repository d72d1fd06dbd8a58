/*
 * Shows a licence prompt. Accept stores the value 1 under the current user's registry key, and
 * Decline stores nothing. isEulaAccepted reads that value back, so an acceptance lasts across
 * runs. Both buttons set DialogResult to OK, so callers must read eulaAccepted, not the result, to
 * tell them apart.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;

namespace LanleTro
{
    public partial class EULADialog : Form
    {
        // log4net
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // The acceptance is kept for this user only.
        private const string eulaKey = @"Software\LanleTro";
        private const string eulaValue = "EulaAccepted";

        /// <summary>
        /// Holds 1 after Accept, and 0 after Decline or when no button was pressed.
        /// </summary>
        public int eulaAccepted = 0;

        private Label lblEula;
        private Button btnAccept;
        private Button btnDecline;

        public EULADialog()
        {
            InitializeComponent();
        }

        public static bool isEulaAccepted()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(eulaKey))
            {
                // A missing key, a missing value or a value of another type all read as not
                // accepted. For example, the string "1" makes the as int? cast give null, not 1.
                return key != null && (key.GetValue(eulaValue) as int?) == 1;
            }
        }

        private void InitializeComponent()
        {
            this.lblEula = new Label();
            this.btnAccept = new Button();
            this.btnDecline = new Button();
            this.SuspendLayout();
            // 
            // lblEula
            // 
            this.lblEula.Location = new Point(20, 20);
            this.lblEula.Name = "lblEula";
            this.lblEula.Size = new Size(420, 80);
            this.lblEula.Text = "By using this software you accept the terms of the EVTARIX end-user licence agreement. " +
                "If you do not accept them, press Decline and do not use the software.";
            // 
            // btnAccept
            // 
            this.btnAccept.Location = new Point(250, 115);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new Size(90, 28);
            this.btnAccept.TabIndex = 0;
            this.btnAccept.Text = "Accept";
            this.btnAccept.UseVisualStyleBackColor = true;
            this.btnAccept.Click += new EventHandler(btnAccept_Click);
            // 
            // btnDecline
            // 
            this.btnDecline.Location = new Point(350, 115);
            this.btnDecline.Name = "btnDecline";
            this.btnDecline.Size = new Size(90, 28);
            this.btnDecline.TabIndex = 1;
            this.btnDecline.Text = "Decline";
            this.btnDecline.UseVisualStyleBackColor = true;
            this.btnDecline.Click += new EventHandler(btnDecline_Click);
            // 
            // EULADialog
            // 
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(460, 160);
            this.Controls.Add(this.lblEula);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.btnDecline);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EULADialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "End-User Licence Agreement";
            this.ResumeLayout(false);

        }

        private void btnAccept_Click(object sender, EventArgs e)
        {
            eulaAccepted = 1;
            // CreateSubKey opens the key when it already exists, so accepting twice rewrites the
            // same value.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(eulaKey))
            {
                key.SetValue(eulaValue, 1);
            }
            log.Info("EULA accepted.");
            this.DialogResult = DialogResult.OK;
        }

        private void btnDecline_Click(object sender, EventArgs e)
        {
            eulaAccepted = 0;
            log.Info("EULA declined.");
            this.DialogResult = DialogResult.OK;
        }
    }
}
