/*
 * Shows a fixed-size About dialog that lists the running product version and a snapshot of a
 * Settings object as name/value rows in a read-only, headerless grid. The Load handler reads the
 * Settings given to the object constructor and adds each row through AddLineItem. Close, Enter and
 * Escape all shut the form, and the link label starts an external browser process.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace RENBEVIA.Shared
{
    public class About : System.Windows.Forms.Form
    {
        Settings settings;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.DataGridView dGView;
        private System.Windows.Forms.DataGridViewTextBoxColumn renbeviaSetting;
        private System.Windows.Forms.DataGridViewTextBoxColumn renbeviaValue;

        public About()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The argument is cast directly, so anything that is not a Settings throws
        /// InvalidCastException. About_Load reads settings, so a form built with the parameterless
        /// constructor has no Settings for its Load handler to read.
        /// </summary>
        public About(object currentSettings)
        {
            InitializeComponent();
            settings = (Settings) currentSettings;
        }

        private void buttonClose_Click( object sender, EventArgs e )
        {
            this.Close();
        }

        private void About_Load( object sender, EventArgs e )
        {
            AddLineItem( "Version", Application.ProductVersion );
            String modeString = String.Empty;
            switch ( settings.ServiceMode )
            {
                case ServiceModeType.BWFS: modeString = "BWFS"; break;
                case ServiceModeType.BYF: modeString = "BYF"; break;
                default: modeString = "Unknown"; break;
            }
            AddLineItem( "Service Mode", modeString );

            // Service mode decides this row: BWFS shows the auth key, and any other mode shows the
            // PLO flag instead.
            if ( settings.ServiceMode == ServiceModeType.BWFS )
                AddLineItem( "Auth Key", settings.AuthKey );
            else
                AddLineItem( "Policy Lookup Only", settings.PLO.ToString() );

            AddLineItem( "Host", String.Format( "{0}:{1}", settings.ServiceURL, settings.ServicePort ) );
            // The row shows the opposite of DisableUpdates, so DisableUpdates set to true appears
            // as False.
            AddLineItem( "Auto Update", Convert.ToString( !settings.DisableUpdates ) );
            AddLineItem( "Fail Open", settings.FailOpen.ToString() );
            AddLineItem( "Filter Settings", settings.OtherAppBehavior.ToString() );
            AddLineItem( "User Mode", settings.UserMode.ToString() );
			AddLineItem("Language", settings.Language);
        }

        /// <summary>
        /// Appends one name/value row. The first call adds a blank row and fills it in place
        /// because there is no row to copy yet. Later calls clone row 0, so every row shares its
        /// cell setup.
        /// </summary>
        void AddLineItem( String name, String value )
        {
            if ( dGView.Rows.Count == 0 )
            {
                dGView.Rows.Add();
                DataGridViewRow row = dGView.Rows[0];
                row.Cells[0].Value = name;
                row.Cells[1].Value = value;
            }
            else
            {
                // this row will automatically pick the formatting from the underlying table
                DataGridViewRow row = ( DataGridViewRow ) dGView.Rows[0].Clone();
                row.Cells[0].Value = name;
                row.Cells[1].Value = value;
                dGView.Rows.Add( row );
            }
        }

        /// <summary>
        /// Any failure to start the browser process is swallowed, so the click then does nothing.
        /// </summary>
        private void linkLabel1_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            try
            {
                Process.Start( "iexplore.exe", "http://www.vendor.example" );
            }
            catch { }
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle alternatingRowStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle defaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( About ) );
            this.label1 = new System.Windows.Forms.Label();
            this.buttonClose = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.dGView = new System.Windows.Forms.DataGridView();
            this.renbeviaSetting = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.renbeviaValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ( ( System.ComponentModel.ISupportInitialize ) ( this.dGView ) ).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 0 ) ) );
            this.label1.Location = new System.Drawing.Point( 12, 9 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 335, 25 );
            this.label1.TabIndex = 0;
            this.label1.Text = "Web Security Agent";
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Location = new System.Drawing.Point( 293, 245 );
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size( 75, 23 );
            this.buttonClose.TabIndex = 3;
            this.buttonClose.Text = "&Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler( this.buttonClose_Click );
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point( 14, 250 );
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size( 179, 13 );
            this.linkLabel1.TabIndex = 4;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "http://www.vendor.example";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.linkLabel1_LinkClicked );
            // 
            // dGView
            // 
            this.dGView.AllowUserToAddRows = false;
            this.dGView.AllowUserToDeleteRows = false;
            this.dGView.AllowUserToResizeColumns = false;
            this.dGView.AllowUserToResizeRows = false;
            alternatingRowStyle.BackColor = System.Drawing.Color.FromArgb( ( ( int ) ( ( ( byte ) ( 224 ) ) ) ), ( ( int ) ( ( ( byte ) ( 224 ) ) ) ), ( ( int ) ( ( ( byte ) ( 224 ) ) ) ) );
            this.dGView.AlternatingRowsDefaultCellStyle = alternatingRowStyle;
            this.dGView.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
            this.dGView.CausesValidation = false;
            this.dGView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dGView.ColumnHeadersVisible = false;
            this.dGView.Columns.AddRange( new System.Windows.Forms.DataGridViewColumn[] {
            this.renbeviaSetting,
            this.renbeviaValue} );
            defaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            defaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            defaultCellStyle.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 0 ) ) );
            defaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            defaultCellStyle.Padding = new System.Windows.Forms.Padding( 2, 0, 0, 0 );
            defaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            defaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            defaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dGView.DefaultCellStyle = defaultCellStyle;
            this.dGView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dGView.Location = new System.Drawing.Point( 17, 58 );
            this.dGView.Name = "dGView";
            this.dGView.ReadOnly = true;
            this.dGView.RowHeadersVisible = false;
            this.dGView.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dGView.RowTemplate.DefaultCellStyle.Padding = new System.Windows.Forms.Padding( 2, 0, 0, 0 );
            this.dGView.RowTemplate.Height = 18;
            this.dGView.RowTemplate.ReadOnly = true;
            this.dGView.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.dGView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dGView.ShowCellToolTips = false;
            this.dGView.ShowEditingIcon = false;
            this.dGView.Size = new System.Drawing.Size( 351, 165 );
            this.dGView.TabIndex = 6;
            // 
            // renbeviaSetting
            // 
            this.renbeviaSetting.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.renbeviaSetting.HeaderText = "Property";
            this.renbeviaSetting.Name = "renbeviaSetting";
            this.renbeviaSetting.ReadOnly = true;
            this.renbeviaSetting.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.renbeviaSetting.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.renbeviaSetting.Width = 5;
            // 
            // renbeviaValue
            // 
            this.renbeviaValue.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.renbeviaValue.HeaderText = "Value";
            this.renbeviaValue.Name = "renbeviaValue";
            this.renbeviaValue.ReadOnly = true;
            this.renbeviaValue.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.renbeviaValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // About
            // 
            this.AcceptButton = this.buttonClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size( 407, 285 );
            this.Controls.Add( this.dGView );
            this.Controls.Add( this.linkLabel1 );
            this.Controls.Add( this.buttonClose );
            this.Controls.Add( this.label1 );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ( ( System.Drawing.Icon ) ( resources.GetObject( "$this.Icon" ) ) );
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About";
            this.Load += new System.EventHandler( this.About_Load );
            ( ( System.ComponentModel.ISupportInitialize ) ( this.dGView ) ).EndInit();
            this.ResumeLayout( false );
            this.PerformLayout();
        }
    }
}
