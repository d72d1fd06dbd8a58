/*
 * A fixed modal message that sends the user to the log file, titled with the program name and
 * closed with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanleTro
{
    public partial class ModalErrorDialog : Form
    {
        private Label lblError;
        private Button btnOk;

        public ModalErrorDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblError = new Label();
            this.btnOk = new Button();
            this.SuspendLayout();
            // 
            // lblError
            // 
            this.lblError.Location = new Point(20, 20);
            this.lblError.Name = "lblError";
            this.lblError.Size = new Size(360, 40);
            this.lblError.Text = "The operation could not be completed. The log file has the details.";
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
            // ModalErrorDialog
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 115);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModalErrorDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LanleTro.Program.strings["ProgramName"].ToString();
            this.ResumeLayout(false);

        }
    }
}
