/*
 * Holds the add-in's sync settings as one shared instance, loaded on first use of Current from
 * settings.xml in a folder under the user's application-data directory. Load deserializes the XML
 * and decrypts ProtectedPassword with DPAPI for the current user into UserInfo.Password. Save
 * encrypts the password into ProtectedPassword and clears UserInfo.Password before writing. IsOk
 * and NeedAutoSync decide from credentials, chosen folders and the interval whether a sync may
 * run. Resolve binds the saved folder IDs to live Outlook folder COM objects and Release frees
 * them; Resolve calls Release first, so a repeated Resolve does not keep the earlier objects.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelriNor
{
    /// <summary>
    /// EntryID and StoreID are what Resolve hands to GetFolderFromID; Name is used only in the
    /// warning traced when that lookup fails.
    /// </summary>
    public class FolderInfo
    {
        public string EntryID;
        public string StoreID;
        public string Name;

        /// <summary>
        /// A live COM object cannot be serialized; it is set by Resolve and cleared by Release.
        /// </summary>
        [XmlIgnore]
        public Outlook.MAPIFolder FolderObj;
    }

    public class SyncSettings
    {
        /// <summary>
        /// Assigned only by the first read of Current, so every later read shares the same
        /// instance.
        /// </summary>
        private static SyncSettings current;

        public UserInfo UserInfo;
        public bool SyncContacts;
        public bool SyncCalendar;
        /// <summary>
        /// XmlSerializer builds the object with these initializers first, so a file that lacks an
        /// element keeps the default, such as 30 and 90 below.
        /// </summary>
        public FolderInfo ContactFolder = new FolderInfo();
        public FolderInfo CalendarFolder = new FolderInfo();
        public int SyncBack = 30;
        public int SyncForth = 90;
        public int AutoSyncMinutes;
        /// <summary>
        /// Defaults to DateTime.MinValue, so NeedAutoSync finds the interval long past on the first
        /// check.
        /// </summary>
        public DateTime LastSync;
        // The password is saved encrypted for the current user (DPAPI), not in UserInfo; an older file holds it there.
        public string ProtectedPassword;

        public static SyncSettings Current
        {
            get
            {
                if (current == null)
                    current = Load();
                return current;
            }
        }

        public static string GetFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeldeMex.com");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetFilePath()
        {
            return Path.Combine(GetFolder(), "settings.xml");
        }

        internal static SyncSettings Load()
        {
            string path = GetFilePath();
            // A missing file gives default settings with a null UserInfo.
            if (!File.Exists(path))
                return new SyncSettings();
            using (var sr = new StreamReader(path))
            {
                var settings = (SyncSettings)new XmlSerializer(typeof(SyncSettings)).Deserialize(sr);
                // Without ProtectedPassword, UserInfo.Password keeps what the XML held; Unprotect
                // throws if the data was protected by another Windows user.
                if (settings.ProtectedPassword != null)
                    settings.UserInfo.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(settings.ProtectedPassword), null, DataProtectionScope.CurrentUser));
                return settings;
            }
        }

        public void Save()
        {
            UserInfo userInfo = UserInfo;
            // A null password stays null instead of being encrypted.
            ProtectedPassword = userInfo.Password == null ? null : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(userInfo.Password), null, DataProtectionScope.CurrentUser));
            // UserInfo is serialized with the settings, so the plain password is cleared to keep
            // it out of the XML.
            UserInfo.Password = null;
            try
            {
                using (var sw = new StreamWriter(GetFilePath()))
                {
                    new XmlSerializer(typeof(SyncSettings)).Serialize(sw, this);
                }
            }
            finally
            {
                UserInfo = userInfo;
            }
        }

        [XmlIgnore]
        public SyncOption AllowedOption
        {
            get
            {
                // For example, SyncContacts true and SyncCalendar false give SyncOption.Contacts
                // only.
                return (SyncContacts ? SyncOption.Contacts : SyncOption.None)
                    | (SyncCalendar ? SyncOption.Events : SyncOption.None);
            }
        }

        /// <summary>
        /// Needs a non-null UserInfo. For Contacts|Events with a contact folder chosen but no
        /// calendar EntryID, this returns false.
        /// </summary>
        public bool IsOk(SyncOption option)
        {
            if (string.IsNullOrEmpty(UserInfo.UserName) || string.IsNullOrEmpty(UserInfo.Password) || option == SyncOption.None)
                return false;
            if ((option & SyncOption.Contacts) == SyncOption.Contacts && string.IsNullOrEmpty(ContactFolder.EntryID))
                return false;
            if ((option & SyncOption.Events) == SyncOption.Events && string.IsNullOrEmpty(CalendarFolder.EntryID))
                return false;
            return true;
        }

        private FolderInfo[] Folders
        {
            // The array is new on each read, but its elements are the two field objects, so
            // setting FolderObj through it changes the settings.
            get { return new[] { ContactFolder, CalendarFolder }; }
        }

        public SyncSettings Resolve(Outlook.NameSpace ns)
        {
            Release();
            foreach (var folder in Folders)
            {
                if (string.IsNullOrEmpty(folder.EntryID))
                    continue;
                try
                {
                    folder.FolderObj = ns.GetFolderFromID(folder.EntryID, folder.StoreID);
                }
                catch (Exception ex)
                {
                    // A folder that cannot be found only traces a warning and keeps FolderObj
                    // null, so users of FolderObj must check for null.
                    System.Diagnostics.Trace.TraceWarning("Folder {0} not found: {1}", folder.Name, ex.Message);
                }
            }
            return this;
        }

        public void Release()
        {
            foreach (var folder in Folders)
            {
                if (folder.FolderObj != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder.FolderObj);
                    // Nulling after the release makes a second Release skip this folder.
                    folder.FolderObj = null;
                }
            }
        }

        public void MarkSynced()
        {
            LastSync = DateTime.Now;
            Save();
        }

        public bool NeedAutoSync()
        {
            // With AutoSyncMinutes 15 and LastSync at 10:00, this is false at 10:14 and true at
            // 10:15; 0 turns auto-sync off.
            return AutoSyncMinutes > 0 && IsOk(AllowedOption)
                && DateTime.Now - LastSync >= TimeSpan.FromMinutes(AutoSyncMinutes);
        }
    }
}
