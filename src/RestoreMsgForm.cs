using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelveTra
{
    /// <summary>
    /// Progress dialog of a restore: shows the latest message and, after errors, a link to the
    /// restore log.
    /// </summary>
    public class RestoreMsgForm : Form
    {
        private Label msgLabel;
        private LinkLabel logLinkLabel;

        public RestoreMsgForm()
        {
            this.msgLabel = new Label();
            this.logLinkLabel = new LinkLabel();

            this.msgLabel.Location = new Point(20, 20);
            this.msgLabel.Size = new Size(400, 40);
            this.logLinkLabel.Location = new Point(20, 70);
            this.logLinkLabel.Size = new Size(400, 40);
            this.logLinkLabel.Visible = false;
            this.logLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(logLinkLabel_LinkClicked);

            this.Controls.Add(this.msgLabel);
            this.Controls.Add(this.logLinkLabel);
            this.ClientSize = new Size(440, 120);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Restore";
        }

        public void UpdateMsg(string msg)
        {
            this.msgLabel.Text = msg;
        }

        /// <summary>Shows the text as a link that opens the restore log.</summary>
        public void SetLogLink(string text)
        {
            this.logLinkLabel.Text = text;
            this.logLinkLabel.Visible = true;
        }

        /// <summary>
        /// The restore pages dispose the dialog while ShowDialog still runs: it is closed first,
        /// since Mono's modal loop does not end cleanly on Dispose alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.Modal)
            {
                this.Close();
            }
            base.Dispose(disposing);
        }

        private void logLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(Path.Combine(Program.LogFolder, "restore.log"));
        }
    }
}
