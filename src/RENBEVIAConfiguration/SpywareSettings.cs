/*
 * Shows only a Close button, captioned from the given Language strings. The button's DialogResult
 * is Cancel and it is also the CancelButton, so a click or Escape closes the form with
 * DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;
using RENBEVIA.Shared;

namespace RENBEVIAConfiguration
{
    /// <summary>
    /// The spyware removal settings dialog of Tools; it holds no setting of its own and only
    /// closes.
    /// </summary>
    internal class SpywareSettings : System.Windows.Forms.Form
    {
        private Settings settings;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button buttonClose;

        public SpywareSettings(Settings currentSettings, ZalbeVio.Language language)
        {
            InitializeComponent();
            settings = currentSettings;
            buttonClose.Text = language.GetString("MENU_CLOSE");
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
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Location = new System.Drawing.Point(205, 44);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 0;
            this.buttonClose.Text = "&Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            // 
            // SpywareSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(292, 79);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SpywareSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Spyware Removal Settings";
            this.ResumeLayout(false);
        }
    }
}
