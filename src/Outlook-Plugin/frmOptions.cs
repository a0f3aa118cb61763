/*
 * Shows one options dialog at a time for the sync settings. The constructor copies
 * SyncSettings.Current into the controls, the two Browse buttons replace the held contact and
 * calendar folders through Outlook's folder picker, and OK writes every control back into that
 * same settings object and saves it. Test checks the typed credentials with apiWorker without
 * storing them. Nothing reaches the settings before OK, so Cancel leaves them as they were. The
 * static openInstance slot is taken by CreateInstance and freed in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelriNor
{
    public class frmOptions : Form
    {
        /// <summary>
        /// Set by CreateInstance and cleared only in Dispose, so a dialog that is closed but not
        /// yet disposed still makes CreateInstance return null.
        /// </summary>
        private static frmOptions openInstance;

        // returns null while an options dialog is already open
        public static frmOptions CreateInstance()
        {
            if (openInstance != null) return null;
            openInstance = new frmOptions();
            return openInstance;
        }

        /// <summary>
        /// The folders chosen so far, kept as IDs and name rather than Outlook objects; they reach
        /// the settings only in btnOK_Click.
        /// </summary>
        private FolderInfo contactFolder;
        private FolderInfo calendarFolder;

        private frmOptions()
        {
            InitializeComponent();
            SyncSettings settings = SyncSettings.Current;
            this.txtUserName.Text = settings.UserInfo.UserName;
            this.txtPassword.Text = settings.UserInfo.Password;
            this.chkContacts.Checked = settings.SyncContacts;
            this.chkCalendar.Checked = settings.SyncCalendar;
            this.contactFolder = settings.ContactFolder;
            this.calendarFolder = settings.CalendarFolder;
            this.txtContactFolder.Text = contactFolder.Name;
            this.txtCalendarFolder.Text = calendarFolder.Name;
            // NumericUpDown throws ArgumentOutOfRangeException outside its range, so a stored
            // negative value, a SyncBack or SyncForth above 3650, or an AutoSyncMinutes above
            // 10080 makes the constructor throw.
            this.numSyncBack.Value = settings.SyncBack;
            this.numSyncForth.Value = settings.SyncForth;
            this.numAutoSync.Value = settings.AutoSyncMinutes;
        }

        private Label lblUserName;
        private TextBox txtUserName;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnTest;
        private CheckBox chkContacts;
        private TextBox txtContactFolder;
        private Button btnBrowseContacts;
        private CheckBox chkCalendar;
        private TextBox txtCalendarFolder;
        private Button btnBrowseCalendar;
        private Label lblSyncBack;
        private NumericUpDown numSyncBack;
        private Label lblSyncForth;
        private NumericUpDown numSyncForth;
        private Label lblAutoSync;
        private NumericUpDown numAutoSync;
        private Button btnOK;
        private Button btnCancel;

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.lblUserName = new Label();
            this.txtUserName = new TextBox();
            this.lblPassword = new Label();
            this.txtPassword = new TextBox();
            this.btnTest = new Button();
            this.chkContacts = new CheckBox();
            this.txtContactFolder = new TextBox();
            this.btnBrowseContacts = new Button();
            this.chkCalendar = new CheckBox();
            this.txtCalendarFolder = new TextBox();
            this.btnBrowseCalendar = new Button();
            this.lblSyncBack = new Label();
            this.numSyncBack = new NumericUpDown();
            this.lblSyncForth = new Label();
            this.numSyncForth = new NumericUpDown();
            this.lblAutoSync = new Label();
            this.numAutoSync = new NumericUpDown();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.numSyncBack)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSyncForth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAutoSync)).BeginInit();
            this.SuspendLayout();
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new Point(12, 15);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Text = "User name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new Point(130, 12);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new Size(180, 20);
            this.txtUserName.TabIndex = 0;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new Point(12, 41);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new Point(130, 38);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new Size(180, 20);
            this.txtPassword.TabIndex = 1;
            // 
            // btnTest
            // 
            this.btnTest.Location = new Point(316, 36);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new Size(75, 23);
            this.btnTest.TabIndex = 2;
            this.btnTest.Text = "Test";
            this.btnTest.Click += new EventHandler(this.btnTest_Click);
            // 
            // chkContacts
            // 
            this.chkContacts.AutoSize = true;
            this.chkContacts.Location = new Point(12, 76);
            this.chkContacts.Name = "chkContacts";
            this.chkContacts.TabIndex = 3;
            this.chkContacts.Text = "Sync contacts";
            // 
            // txtContactFolder
            // 
            this.txtContactFolder.Location = new Point(130, 74);
            this.txtContactFolder.Name = "txtContactFolder";
            this.txtContactFolder.ReadOnly = true;
            this.txtContactFolder.Size = new Size(180, 20);
            // 
            // btnBrowseContacts
            // 
            this.btnBrowseContacts.Location = new Point(316, 72);
            this.btnBrowseContacts.Name = "btnBrowseContacts";
            this.btnBrowseContacts.Size = new Size(75, 23);
            this.btnBrowseContacts.TabIndex = 4;
            this.btnBrowseContacts.Text = "Browse...";
            this.btnBrowseContacts.Click += new EventHandler(this.btnBrowseContacts_Click);
            // 
            // chkCalendar
            // 
            this.chkCalendar.AutoSize = true;
            this.chkCalendar.Location = new Point(12, 105);
            this.chkCalendar.Name = "chkCalendar";
            this.chkCalendar.TabIndex = 5;
            this.chkCalendar.Text = "Sync calendar";
            // 
            // txtCalendarFolder
            // 
            this.txtCalendarFolder.Location = new Point(130, 103);
            this.txtCalendarFolder.Name = "txtCalendarFolder";
            this.txtCalendarFolder.ReadOnly = true;
            this.txtCalendarFolder.Size = new Size(180, 20);
            // 
            // btnBrowseCalendar
            // 
            this.btnBrowseCalendar.Location = new Point(316, 101);
            this.btnBrowseCalendar.Name = "btnBrowseCalendar";
            this.btnBrowseCalendar.Size = new Size(75, 23);
            this.btnBrowseCalendar.TabIndex = 6;
            this.btnBrowseCalendar.Text = "Browse...";
            this.btnBrowseCalendar.Click += new EventHandler(this.btnBrowseCalendar_Click);
            // 
            // lblSyncBack
            // 
            this.lblSyncBack.AutoSize = true;
            this.lblSyncBack.Location = new Point(12, 140);
            this.lblSyncBack.Name = "lblSyncBack";
            this.lblSyncBack.Text = "Events, days back:";
            // 
            // numSyncBack
            // 
            this.numSyncBack.Location = new Point(130, 138);
            this.numSyncBack.Maximum = new decimal(3650);
            this.numSyncBack.Name = "numSyncBack";
            this.numSyncBack.Size = new Size(60, 20);
            this.numSyncBack.TabIndex = 7;
            // 
            // lblSyncForth
            // 
            this.lblSyncForth.AutoSize = true;
            this.lblSyncForth.Location = new Point(200, 140);
            this.lblSyncForth.Name = "lblSyncForth";
            this.lblSyncForth.Text = "days forward:";
            // 
            // numSyncForth
            // 
            this.numSyncForth.Location = new Point(316, 138);
            this.numSyncForth.Maximum = new decimal(3650);
            this.numSyncForth.Name = "numSyncForth";
            this.numSyncForth.Size = new Size(60, 20);
            this.numSyncForth.TabIndex = 8;
            // 
            // lblAutoSync
            // 
            this.lblAutoSync.AutoSize = true;
            this.lblAutoSync.Location = new Point(12, 170);
            this.lblAutoSync.Name = "lblAutoSync";
            this.lblAutoSync.Text = "Sync automatically every (minutes, 0 = never):";
            // 
            // numAutoSync
            // 
            this.numAutoSync.Location = new Point(316, 168);
            this.numAutoSync.Maximum = new decimal(10080);
            this.numAutoSync.Name = "numAutoSync";
            this.numAutoSync.Size = new Size(60, 20);
            this.numAutoSync.TabIndex = 9;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(235, 205);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 10;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(316, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Cancel";
            // 
            // frmOptions
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(403, 240);
            this.Controls.AddRange(new Control[] {
                this.lblUserName, this.txtUserName, this.lblPassword, this.txtPassword, this.btnTest,
                this.chkContacts, this.txtContactFolder, this.btnBrowseContacts,
                this.chkCalendar, this.txtCalendarFolder, this.btnBrowseCalendar,
                this.lblSyncBack, this.numSyncBack, this.lblSyncForth, this.numSyncForth,
                this.lblAutoSync, this.numAutoSync, this.btnOK, this.btnCancel});
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmOptions";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TeldeMex Options";
            ((System.ComponentModel.ISupportInitialize)(this.numSyncBack)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSyncForth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAutoSync)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Only the registered dialog frees the slot, after which CreateInstance can build a
            // new one.
            if (openInstance == this)
                openInstance = null;
            base.Dispose(disposing);
        }

        private UserInfo GetUserInfo()
        {
            return new UserInfo { UserName = this.txtUserName.Text, Password = this.txtPassword.Text };
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the credentials as typed, not the saved ones; an exception during the check
                // is caught below and shown as an error.
                var wrk = new apiWorker();
                wrk.UserInfo = GetUserInfo();
                if (wrk.TestLogin())
                    MessageBox.Show(this, "Your credentials were accepted.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, "Your credentials were not accepted.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private FolderInfo PickFolder(FolderInfo current)
        {
            Outlook.NameSpace ns = AddinModule.CurrentInstance.OutlookApp.GetNamespace("MAPI");
            try
            {
                Outlook.MAPIFolder folder = ns.PickFolder();
                // A null result means the picker was cancelled, so the caller's folder is kept.
                if (folder == null)
                    return current;
                var picked = new FolderInfo { EntryID = folder.EntryID, StoreID = folder.StoreID, Name = folder.Name };
                // Only the IDs and name are kept, so the COM folder can be released at once; the
                // finally block releases the namespace even when the picker throws.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                return picked;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
            }
        }

        private void btnBrowseContacts_Click(object sender, EventArgs e)
        {
            this.contactFolder = PickFolder(this.contactFolder);
            this.txtContactFolder.Text = this.contactFolder.Name;
        }

        private void btnBrowseCalendar_Click(object sender, EventArgs e)
        {
            this.calendarFolder = PickFolder(this.calendarFolder);
            this.txtCalendarFolder.Text = this.calendarFolder.Name;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Runs before the form closes, since btnOK also carries DialogResult.OK; the shared
            // settings object is changed in place and then saved.
            SyncSettings settings = SyncSettings.Current;
            settings.UserInfo = GetUserInfo();
            settings.SyncContacts = this.chkContacts.Checked;
            settings.SyncCalendar = this.chkCalendar.Checked;
            settings.ContactFolder = this.contactFolder;
            settings.CalendarFolder = this.calendarFolder;
            settings.SyncBack = (int)this.numSyncBack.Value;
            settings.SyncForth = (int)this.numSyncForth.Value;
            settings.AutoSyncMinutes = (int)this.numAutoSync.Value;
            settings.Save();
        }
    }
}
