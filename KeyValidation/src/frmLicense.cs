/*
 * Builds a fixed, centred dialog in code with a key box and OK and Cancel buttons, and passes its
 * outcome to the rest of the program only through the shared static Validator.LKey. Both buttons
 * carry DialogResult values, so a click closes the dialog, and FormClosing then decides what to
 * store from the form's DialogResult.
 */
using System;
using System.Windows.Forms;

namespace KeyValidation
{
    /// <summary>
    /// Asks for the License key. OK puts the typed key into Validator.LKey, Cancel or closing the window leaves it empty.
    /// </summary>
    public class frmLicense : Form
    {
        private Label lblKey;
        private TextBox txtKey;
        private Button btnOK;
        private Button btnCancel;

        public frmLicense()
        {
            this.lblKey = new Label();
            this.txtKey = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();

            this.lblKey.AutoSize = true;
            this.lblKey.Location = new System.Drawing.Point(12, 15);
            this.lblKey.Name = "lblKey";
            this.lblKey.Text = "License key:";

            this.txtKey.Location = new System.Drawing.Point(12, 35);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(360, 22);

            // When the form is shown with ShowDialog, a button with a DialogResult closes the form
            // and copies its value to the form's DialogResult.
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(216, 70);
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";

            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 70);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";

            // Enter acts as OK and Esc as Cancel, so the keyboard paths reach FormClosing with the
            // same result as the clicks.
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 105);
            this.Controls.Add(this.lblKey);
            this.Controls.Add(this.txtKey);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLicense";
            this.StartPosition = FormStartPosition.CenterScreen;
            // The title comes from the shared Validator message text.
            this.Text = Validator.msgWindowTitle;
            this.FormClosing += new FormClosingEventHandler(this.frmLicense_FormClosing);
        }

        /// <summary>
        /// Runs for every way the dialog closes, so LKey is written on each close.
        /// </summary>
        private void frmLicense_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The text is stored as typed, with no trimming, and it overwrites any earlier value
            // of the shared field.
            Validator.LKey = this.DialogResult == DialogResult.OK ? this.txtKey.Text : "";
        }
    }
}
