/*
 * Builds a fixed-size About box that shows the program name from Program.strings and
 * Program.CurrentVersion, and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanleTro
{
    public partial class About : Form
    {
        private Label lblProgram;
        private Button btnOk;

        public About()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblProgram = new Label();
            this.btnOk = new Button();
            this.SuspendLayout();
            // 
            // lblProgram
            // 
            this.lblProgram.Location = new Point(20, 20);
            this.lblProgram.Name = "lblProgram";
            this.lblProgram.Size = new Size(360, 40);
            this.lblProgram.Text = LanleTro.Program.strings["ProgramName"] + Environment.NewLine + "Version " + LanleTro.Program.CurrentVersion;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(290, 70);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(90, 28);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // About
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 115);
            this.Controls.Add(this.lblProgram);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About";
            this.ResumeLayout(false);

        }
    }
}
