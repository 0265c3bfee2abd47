/*
 * Shows a modal box with an optional system icon, a text and an OK button, and closes it from a
 * WinForms timer after a set delay. The static Show builds the form, shows it and disposes it. The
 * private constructor fills the controls and starts the timer before ShowDialog runs, so the delay
 * counts from creation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RENBEVIAConfiguration
{
    /// <summary>
    /// A message box that closes itself when the given milliseconds have passed, or on OK.
    /// </summary>
    public class AutoClosingMessageBox : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pictureBoxIcon;
        private System.Windows.Forms.Label labelText;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Timer timerClose;

        private AutoClosingMessageBox(string text, string caption, MessageBoxIcon icon, int milliseconds)
        {
            InitializeComponent();
            labelText.Text = text;
            this.Text = caption;
            // Only these four values draw an image; any other, such as None, leaves the picture
            // box empty.
            switch (icon)
            {
                case MessageBoxIcon.Information: pictureBoxIcon.Image = SystemIcons.Information.ToBitmap(); break;
                case MessageBoxIcon.Warning: pictureBoxIcon.Image = SystemIcons.Warning.ToBitmap(); break;
                case MessageBoxIcon.Error: pictureBoxIcon.Image = SystemIcons.Error.ToBitmap(); break;
                case MessageBoxIcon.Question: pictureBoxIcon.Image = SystemIcons.Question.ToBitmap(); break;
            }
            // Timer.Interval throws when the value is below 1, so milliseconds must be at least 1.
            timerClose.Interval = milliseconds;
            timerClose.Start();
        }

        public static void Show(string text, string caption, MessageBoxIcon icon, int milliseconds)
        {
            using (AutoClosingMessageBox box = new AutoClosingMessageBox(text, caption, icon, milliseconds))
            {
                // This blocks until OK, Enter, the close button or the timer closes the form. No
                // CancelButton is set, so Escape does not close it.
                box.ShowDialog();
            }
        }

        private void timerClose_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from ticking again while the form closes.
            timerClose.Stop();
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
            this.labelText = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.timerClose = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // pictureBoxIcon
            // 
            this.pictureBoxIcon.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new System.Drawing.Size(32, 32);
            this.pictureBoxIcon.TabStop = false;
            // 
            // labelText
            // 
            this.labelText.Location = new System.Drawing.Point(56, 12);
            this.labelText.Name = "labelText";
            this.labelText.Size = new System.Drawing.Size(224, 32);
            this.labelText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(205, 56);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // timerClose
            // 
            this.timerClose.Tick += new System.EventHandler(this.timerClose_Tick);
            // 
            // AutoClosingMessageBox
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 91);
            this.Controls.Add(this.pictureBoxIcon);
            this.Controls.Add(this.labelText);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoClosingMessageBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
