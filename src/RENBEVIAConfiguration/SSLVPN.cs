/*
 * Copies four SSL VPN strings from the Settings object it was given into text boxes, lets the user
 * edit them, and on OK writes all four back into that object. IsDirty records whether any of them
 * differed. Cancel has no handler, so nothing is written back.
 */
using System;
using System.Windows.Forms;
using RENBEVIA.Shared;

namespace RENBEVIAConfiguration
{
    /// <summary>
    /// Edits the SSL VPN address, user, password and hosts of the settings. OK writes the fields
    /// back and sets IsDirty when any of them changed; Cancel leaves the settings as they were.
    /// </summary>
    internal class SSLVPN : System.Windows.Forms.Form
    {
        private Settings settings;
        /// <summary>
        /// Stays false until OK is handled, so IsDirty after Cancel reads false.
        /// </summary>
        private bool dirty;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label labelAddress;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.Label labelHosts;
        private System.Windows.Forms.TextBox textBoxAddress;
        private System.Windows.Forms.TextBox textBoxUser;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.TextBox textBoxHosts;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        public SSLVPN(Settings currentSettings, ZalbeVio.Language language)
        {
            InitializeComponent();
            settings = currentSettings;
            labelAddress.Text = language.GetString("FORM_SSLVPN_ADDRESS");
            labelUser.Text = language.GetString("FORM_SSLVPN_USER");
            labelPassword.Text = language.GetString("FORM_SSLVPN_PASSWORD");
            labelHosts.Text = language.GetString("FORM_SSLVPN_HOSTS");
            buttonOK.Text = language.GetString("MENU_OK");
            buttonCancel.Text = language.GetString("MENU_CANCEL");
            // Loaded after the captions; the OK handler compares against these same settings
            // values, so boxes left untouched compare equal.
            textBoxAddress.Text = settings.SSLVPNAddress;
            textBoxUser.Text = settings.SSLVPNUser;
            textBoxPassword.Text = settings.SSLVPNPassword;
            textBoxHosts.Text = settings.SSLVPNHosts;
        }

        public bool IsDirty
        {
            get { return dirty; }
        }

        /// <summary>
        /// Enter also reaches this handler through AcceptButton. The form then closes with
        /// DialogResult.OK, because buttonOK carries that DialogResult.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Must be computed before the assignments below, which would otherwise make every
            // field equal its box and leave dirty false. Example: only the hosts box changed from
            // "a" to "b", so the last comparison is true and dirty is true.
            dirty = textBoxAddress.Text != settings.SSLVPNAddress || textBoxUser.Text != settings.SSLVPNUser
                || textBoxPassword.Text != settings.SSLVPNPassword || textBoxHosts.Text != settings.SSLVPNHosts;
            // All four are written even when unchanged; an unchanged value is simply stored again.
            settings.SSLVPNAddress = textBoxAddress.Text;
            settings.SSLVPNUser = textBoxUser.Text;
            settings.SSLVPNPassword = textBoxPassword.Text;
            settings.SSLVPNHosts = textBoxHosts.Text;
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
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.labelAddress = new System.Windows.Forms.Label();
            this.labelUser = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.labelHosts = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.textBoxUser = new System.Windows.Forms.TextBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.textBoxHosts = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelAddress
            // 
            this.labelAddress.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelAddress.AutoSize = true;
            this.labelAddress.Name = "labelAddress";
            this.labelAddress.Text = "Address:";
            // 
            // labelUser
            // 
            this.labelUser.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelUser.AutoSize = true;
            this.labelUser.Name = "labelUser";
            this.labelUser.Text = "User:";
            // 
            // labelPassword
            // 
            this.labelPassword.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelPassword.AutoSize = true;
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Text = "Password:";
            // 
            // labelHosts
            // 
            this.labelHosts.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelHosts.AutoSize = true;
            this.labelHosts.Name = "labelHosts";
            this.labelHosts.Text = "Hosts:";
            // 
            // textBoxAddress
            // 
            this.textBoxAddress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.TabIndex = 0;
            // 
            // textBoxUser
            // 
            this.textBoxUser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.TabIndex = 1;
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.TabIndex = 2;
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // textBoxHosts
            // 
            this.textBoxHosts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxHosts.Name = "textBoxHosts";
            this.textBoxHosts.TabIndex = 3;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.labelAddress, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBoxAddress, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.labelUser, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.textBoxUser, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.labelPassword, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.textBoxPassword, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.labelHosts, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.textBoxHosts, 1, 3);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.Size = new System.Drawing.Size(360, 108);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(216, 128);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(297, 128);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // SSLVPN
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 163);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SSLVPN";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "SSL VPN Settings";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
