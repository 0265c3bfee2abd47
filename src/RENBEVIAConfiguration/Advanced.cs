/*
 * Builds a dialog that shows the current interception method and offers two yes/no choices,
 * labelled with strings from the language object it is given. On load it asks the owning Main form
 * whether WFP is installed, and it enables the tamper-protection box only when the watchdog driver
 * files exist. The caller then reads IsDirty and the two check box properties.
 */
using System;
using System.Windows.Forms;
using RENBEVIA.Shared;

namespace RENBEVIAConfiguration
{
    /// <summary>
    /// Shows how traffic is intercepted (WFP or LSP) and offers to switch it and to disable tamper
    /// protection. The choices count only when the dialog closes with OK; Main applies them after
    /// the next save.
    /// </summary>
    internal class Advanced : System.Windows.Forms.Form
    {
        private Settings settings;
        private ZalbeVio.Language language;
        private bool isWFPInstalled;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelInterception;
        private System.Windows.Forms.CheckBox checkBoxSwapLSPWFP;
        private System.Windows.Forms.CheckBox checkBoxDisableWatchdog;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        public Advanced(Settings currentSettings, ZalbeVio.Language currentLanguage)
        {
            InitializeComponent();
            settings = currentSettings;
            language = currentLanguage;
            checkBoxSwapLSPWFP.Text = language.GetString("FORM_SWAP_LSP_WFP");
            checkBoxDisableWatchdog.Text = language.GetString("FORM_DISABLE_WATCHDOG");
            buttonOK.Text = language.GetString("MENU_OK");
            buttonCancel.Text = language.GetString("MENU_CANCEL");
        }

        public bool IsDirty
        {
            // Both boxes start unchecked, so this is false after Cancel, Escape or the close
            // button, and also after OK with neither box ticked.
            get { return DialogResult == DialogResult.OK && (SwapLSPWFP || IsDisableWatchdog); }
        }

        public bool SwapLSPWFP
        {
            get { return checkBoxSwapLSPWFP.Checked; }
        }

        /// <summary>
        /// Set only in Advanced_Load, so it stays false until the dialog has been shown.
        /// </summary>
        public bool IsWFPInstalled
        {
            get { return isWFPInstalled; }
        }

        public bool IsDisableWatchdog
        {
            get { return checkBoxDisableWatchdog.Checked; }
        }

        /// <summary>
        /// Main opens this dialog as its owner and tells whether WFP is installed. Tamper
        /// protection can be disabled only where the watchdog is installed.
        /// </summary>
        private void Advanced_Load(object sender, EventArgs e)
        {
            bool isWDRunning;
            // The owner must be a Main form: with no owner the call on null throws, and with
            // another kind of form the cast throws.
            isWFPInstalled = ((Main)Owner).IsWFPInstalled();
            // For example, when FORM_INTERCEPTION is "Traffic interception:" and WFP is installed,
            // the label reads "Traffic interception: WFP".
            labelInterception.Text = string.Format("{0} {1}", language.GetString("FORM_INTERCEPTION"), isWFPInstalled ? "WFP" : "LSP");
            // A 64-bit system needs both wsawd driver files for this to be true, and a 32-bit
            // system needs the single one. A disabled box keeps its unchecked start, so
            // IsDisableWatchdog reads false.
            checkBoxDisableWatchdog.Enabled = RENBEVIAUtils.IsWatchdogInstalled(out isWDRunning);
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
            this.labelInterception = new System.Windows.Forms.Label();
            this.checkBoxSwapLSPWFP = new System.Windows.Forms.CheckBox();
            this.checkBoxDisableWatchdog = new System.Windows.Forms.CheckBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInterception
            // 
            this.labelInterception.AutoSize = true;
            this.labelInterception.Location = new System.Drawing.Point(12, 12);
            this.labelInterception.Name = "labelInterception";
            this.labelInterception.Size = new System.Drawing.Size(110, 13);
            this.labelInterception.TabIndex = 4;
            this.labelInterception.Text = "Traffic interception:";
            // 
            // checkBoxSwapLSPWFP
            // 
            this.checkBoxSwapLSPWFP.AutoSize = true;
            this.checkBoxSwapLSPWFP.Location = new System.Drawing.Point(15, 35);
            this.checkBoxSwapLSPWFP.Name = "checkBoxSwapLSPWFP";
            this.checkBoxSwapLSPWFP.Size = new System.Drawing.Size(160, 17);
            this.checkBoxSwapLSPWFP.TabIndex = 0;
            this.checkBoxSwapLSPWFP.Text = "Switch between WFP and LSP";
            this.checkBoxSwapLSPWFP.UseVisualStyleBackColor = true;
            // 
            // checkBoxDisableWatchdog
            // 
            this.checkBoxDisableWatchdog.AutoSize = true;
            this.checkBoxDisableWatchdog.Location = new System.Drawing.Point(15, 58);
            this.checkBoxDisableWatchdog.Name = "checkBoxDisableWatchdog";
            this.checkBoxDisableWatchdog.Size = new System.Drawing.Size(150, 17);
            this.checkBoxDisableWatchdog.TabIndex = 1;
            this.checkBoxDisableWatchdog.Text = "Disable Tamper Protection";
            this.checkBoxDisableWatchdog.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(124, 88);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(205, 88);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // Advanced
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(292, 123);
            this.Controls.Add(this.labelInterception);
            this.Controls.Add(this.checkBoxSwapLSPWFP);
            this.Controls.Add(this.checkBoxDisableWatchdog);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Advanced";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Advanced";
            this.Load += new System.EventHandler(this.Advanced_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
