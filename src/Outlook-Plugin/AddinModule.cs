using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelriNor
{
    [System.Runtime.InteropServices.ProgId("TelriNor.AddinModule")]
    [System.Runtime.InteropServices.Guid("EB09A93A-E2F5-4C3D-AEB4-85F35D5C1D54")]
    public class AddinModule : ADXAddinModule
    {
        public AddinModule()
        {
            InitializeComponent();
        }

        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem tsRunSync;
        private ToolStripMenuItem tsOptions;
        private System.Windows.Forms.Timer tmrRollSync;
        private System.ComponentModel.BackgroundWorker bgSync;
        private System.Windows.Forms.Timer tmrAutoSync;
        private ToolStripMenuItem tsRunContactsOnly;
        private ToolStripMenuItem tsRunEventsOnly;
        private ToolStripSeparator toolStripSeparator1;
        private System.ComponentModel.IContainer components;

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.tsRunSync = new ToolStripMenuItem();
            this.tsRunContactsOnly = new ToolStripMenuItem();
            this.tsRunEventsOnly = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.tsOptions = new ToolStripMenuItem();
            this.tmrRollSync = new System.Windows.Forms.Timer(this.components);
            this.bgSync = new System.ComponentModel.BackgroundWorker();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.tmrAutoSync = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                this.tsRunSync,
                this.tsRunContactsOnly,
                this.tsRunEventsOnly,
                this.toolStripSeparator1,
                this.tsOptions});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(204, 98);
            this.contextMenuStrip1.Text = "TeldeMex Outlook Sync";
            this.contextMenuStrip1.ItemClicked += new ToolStripItemClickedEventHandler(this.contextMenuStrip1_ItemClicked);
            // 
            // tsRunSync
            // 
            this.tsRunSync.Name = "tsRunSync";
            this.tsRunSync.Size = new Size(203, 22);
            this.tsRunSync.Text = "Sync All Contacts && Events";
            // 
            // tsRunContactsOnly
            // 
            this.tsRunContactsOnly.Name = "tsRunContactsOnly";
            this.tsRunContactsOnly.Size = new Size(203, 22);
            this.tsRunContactsOnly.Text = "Sync All Contacts";
            // 
            // tsRunEventsOnly
            // 
            this.tsRunEventsOnly.Name = "tsRunEventsOnly";
            this.tsRunEventsOnly.Size = new Size(203, 22);
            this.tsRunEventsOnly.Text = "Sync Calendar Events";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(200, 6);
            // 
            // tsOptions
            // 
            this.tsOptions.Name = "tsOptions";
            this.tsOptions.Size = new Size(203, 22);
            this.tsOptions.Text = "TeldeMex Options";
            // 
            // tmrRollSync
            // 
            this.tmrRollSync.Interval = 333;
            this.tmrRollSync.Tick += new EventHandler(this.tmrRollSync_Tick);
            // 
            // bgSync
            // 
            this.bgSync.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgSync_DoWork);
            this.bgSync.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgSync_RunWorkerCompleted);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "TeldeMex Sync Options";
            this.notifyIcon1.MouseDoubleClick += new MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // tmrAutoSync
            // 
            this.tmrAutoSync.Interval = 60000;
            this.tmrAutoSync.Tick += new EventHandler(this.tmrAutoSync_Tick);
            // 
            // AddinModule
            // 
            this.AddinName = "TeldeMex Sync";
            this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.AddinStartupComplete += new ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
            this.contextMenuStrip1.ResumeLayout(false);
        }
        #endregion

        #region Add-in Express automatic code

        public override System.ComponentModel.IContainer GetContainer()
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void AddinRegister(Type t)
        {
            ADXAddinModule.ADXRegister(t);
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        #endregion

        public static new AddinModule CurrentInstance
        {
            get
            {
                return ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        public Outlook._Application OutlookApp
        {
            get
            {
                return (HostApplication as Outlook._Application);
            }
        }

        // occurs when the Add-in is initializing
        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            notifyIcon1.Icon = Properties.Resources.TrayIcon1;
#if DEBUG
            System.Diagnostics.Trace.Listeners.Add(new MsgBoxListener());
#else
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Path.Combine(SyncSettings.GetFolder(), "trace.txt")));
#endif
            System.Diagnostics.Trace.TraceInformation("Add-in started");
        }
        private class MsgBoxListener : System.Diagnostics.TraceListener
        {
            public override void Write(string message)
            {
                MessageBox.Show(message);
            }
            public override void WriteLine(string message)
            {
                MessageBox.Show(message);
            }
        }
        // occurs when the Add-in is starting up
        private Icon[] animatedIcons;
        private SynchronizationContext synCtx;
        private bool showConfigInsteadOfRunning;
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            this.animatedIcons = new[] {
                Properties.Resources.TrayIcon1,
                Properties.Resources.TrayIcon2,
                Properties.Resources.TrayIcon3,
                Properties.Resources.TrayIcon4,
                Properties.Resources.TrayIcon5,
                Properties.Resources.TrayIcon6,
                Properties.Resources.TrayIcon7,
                Properties.Resources.TrayIcon8,
            };
            OnSyncModeChanged(SyncMode.Initialize);
            this.notifyIcon1.Visible = true;
            this.tmrAutoSync.Enabled = true;
        }

        private void contextMenuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == this.tsOptions)
                ShowOptions();
            else if (e.ClickedItem == this.tsRunSync)
                RunSync(SyncOption.Contacts | SyncOption.Events);
            else if (e.ClickedItem == this.tsRunContactsOnly)
                RunSync(SyncOption.Contacts);
            else if (e.ClickedItem == this.tsRunEventsOnly)
                RunSync(SyncOption.Events);
        }
        private void ShowOptions()
        {
            using (frmOptions f = frmOptions.CreateInstance())
            {
                if (f == null) return;
                if (f.ShowDialog() == DialogResult.OK)
                {
                    this.showConfigInsteadOfRunning = false;
                }
            }
        }
        private void RunSync(SyncOption run)
        {
            if (run == (SyncOption.Contacts | SyncOption.Events))
            {
                if (!SyncSettings.Current.SyncCalendar) run -= SyncOption.Events;
                if (!SyncSettings.Current.SyncContacts) run -= SyncOption.Contacts;
            }

            if (run == SyncOption.Contacts && !SyncSettings.Current.SyncContacts)
            {
                ShowOptions();
                return;
            }
            if (run == SyncOption.Events && !SyncSettings.Current.SyncCalendar)
            {
                ShowOptions();
                return;
            }

            if (showConfigInsteadOfRunning || run == SyncOption.None || !SyncSettings.Current.SyncCalendar && !SyncSettings.Current.SyncContacts
                || !SyncSettings.Current.IsOk(run))
            {
                ShowOptions();
                return;
            }

            RunSyncInner(run);
        }
        [Serializable]
        private struct DateRange
        {
            public DateTime First;
            public DateTime Last;
        }
        private void RunSyncInner(SyncOption syncOption)
        {
            SyncSettings settings = null;
            Outlook.NameSpace ns = null;
            try
            {
                ns = this.OutlookApp.GetNamespace("MAPI");
                settings = SyncSettings.Current.Resolve(ns);
                if (!settings.IsOk(syncOption))
                {
                    OnSyncResult(SyncResult.FolderNotSet);
                    return;
                }

                var syncContacts = ((syncOption & SyncOption.Contacts) == SyncOption.Contacts && SyncSettings.Current.SyncContacts);
                var syncCalendar = ((syncOption & SyncOption.Events) == SyncOption.Events && SyncSettings.Current.SyncCalendar);

                if ((syncCalendar && settings.CalendarFolder.FolderObj == null)
                    || (syncContacts && settings.ContactFolder.FolderObj == null))
                {
                    OnSyncResult(SyncResult.FolderNotSet);
                    return;
                }

                SyncOption options = SyncOption.None;
                if (syncContacts)
                {
                    options |= SyncOption.Contacts;
                }
                if (syncCalendar)
                {
                    options |= SyncOption.Events;
                }
                if (bgSync.IsBusy || options == SyncOption.None) return;

                OnSyncModeChanged(SyncMode.Start);
                var arg = new SyncArgsRun
                {
                    Options = options,
                    EventDates = new DateRange
                    {
                        First = DateTime.Today.AddDays(-settings.SyncBack),
                        Last = DateTime.Today.AddDays(settings.SyncForth)
                    }
                };
                if (synCtx == null)
                    synCtx = SynchronizationContext.Current;
                bgSync.RunWorkerAsync(arg);
            }
            finally
            {
                if (ns != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                }
                if (settings != null)
                    settings.Release();
            }
        }
        [Serializable]
        private struct SyncArgsRun
        {
            public DateRange EventDates;
            public SyncOption Options;
        }
        [Serializable]
        private struct SyncArgsCommit
        {
            public DateRange EventDates;
            public XmlContacts Contacts;
            public XmlEvents Events;
            public SyncResult SyncResult;
        }

        private void bgSync_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                var wrk = new apiWorker();
                SyncArgsRun arg = (SyncArgsRun)e.Argument;
                SyncArgsCommit rslt = new SyncArgsCommit
                {
                    EventDates = arg.EventDates,
                };

                if ((arg.Options & SyncOption.Contacts) == SyncOption.Contacts)
                {
                    rslt.Contacts = wrk.GetContacts();
                }
                if ((arg.Options & SyncOption.Events) == SyncOption.Events && !wrk.BadAuthentication)
                {
                    rslt.Events = wrk.GetEvents(arg.EventDates.First, arg.EventDates.Last);
                }

                if (wrk.BadAuthentication)
                    rslt.SyncResult = SyncResult.CredentialsNotAccepted;
                else
                    rslt.SyncResult = SyncResult.OK;

                e.Result = rslt;
            }
            catch (Exception ex)
            {
                e.Result = ex;
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }
        private void CommitSync(XmlContacts contacts, XmlEvents events, DateTime eventsFirst, DateTime eventsLast)
        {
            SyncSettings settings = null;
            try
            {
                try
                {
                    Outlook.NameSpace ns = this.OutlookApp.GetNamespace("MAPI");
                    settings = SyncSettings.Current.Resolve(ns);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);

                    if (contacts != null)
                        this.SyncFolder<Outlook._ContactItem, ContactItemWrapper, XmlContact>(settings.ContactFolder,
                            ContactItemWrapper.GetItem, contacts.Legislators, Outlook.OlItemType.olContactItem);

                    if (events != null)
                    {
                        Outlook.Items items = settings.CalendarFolder.FolderObj.Items;

                        eventsLast = eventsLast.Date.AddDays(1);
                        foreach (XmlEvent evt in events.Events)
                        {
                            if (evt.Start < eventsFirst)
                            {
                                eventsFirst = evt.Start.Date;
                            }
                            else if (evt.Start >= eventsLast)
                            {
                                eventsLast = evt.Start.Date.AddDays(1);
                            }
                        }
                        var itemsRanged = items.Restrict(string.Format(
                            "([Start]>='{0:d}' And [Start]<'{1:d}')"
                            , eventsFirst, eventsLast));
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                        this.SyncFolder<Outlook._AppointmentItem, CalendarItemWrapper, XmlEvent>(itemsRanged,
                            CalendarItemWrapper.GetItem, events.Events, Outlook.OlItemType.olAppointmentItem);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(itemsRanged);
                    }
                    settings.MarkSynced();
                }
                finally
                {
                    if (settings != null)
                        settings.Release();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
                throw;
            }
            finally
            {
                if (settings != null)
                    settings.Release();
            }
        }

        private class LocalFilePropDb : IPropDb
        {
            string _rootFolder;
            public LocalFilePropDb(string rootFolder)
            {
                _rootFolder = rootFolder;
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }
            }
            private string getFilePath(string id)
            {
                return Path.Combine(_rootFolder, id + ".ini");
            }

            #region IPropDb Members

            public string GetPropertyValue(string id, string propName)
            {
                string fullPath = getFilePath(id);
                try
                {
                    if (File.Exists(fullPath))
                    {
                        string prefix = propName + "=";
                        using (FileStream fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs))
                        {

                            while (!sr.EndOfStream)
                            {
                                var l = sr.ReadLine();
                                if (l.StartsWith(prefix))
                                {
                                    return l.Substring(prefix.Length);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
                return null;
            }

            public void SetPropertyValue(string id, string propName, string value)
            {
                string fullPath = getFilePath(id);

                List<string> allLines = new List<string>();
                if (File.Exists(fullPath))
                {
                    using (FileStream fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {

                        while (!sr.EndOfStream)
                        {
                            allLines.Add(sr.ReadLine());
                        }
                    }
                }

                string prefix = propName + "=";
                string newLine = prefix + value;
                bool replaced = false;
                for (int i = 0; i < allLines.Count; i++)
                {
                    if (allLines[i].StartsWith(prefix))
                    {
                        allLines[i] = newLine;
                        replaced = true;
                        break;
                    }
                }
                if (!replaced)
                {
                    allLines.Add(newLine);
                }
                File.WriteAllLines(fullPath, allLines.ToArray());
            }

            #endregion
        }
        interface IPropDb
        {
            string GetPropertyValue(string id, string propName);
            void SetPropertyValue(string id, string propName, string value);
        }
        private abstract class BaseItemWrapper<T, X> : IHasID, IDisposable where T : class where X : class, IHasID
        {
            const string prop_prefix = "teldemex.com-p-";

            const string PropID = "legID";

            Outlook.UserProperties allProps;
            struct PropWithValue
            {
                public Outlook.UserProperty Obj;
                public object Value;
            }
            Dictionary<string, PropWithValue> propValues;
            bool? hasChanged;
            X xmlObject;

            static Dictionary<System.Reflection.PropertyInfo, System.Reflection.PropertyInfo> bizPropsByXml = new Dictionary<System.Reflection.PropertyInfo, System.Reflection.PropertyInfo>();

            static BaseItemWrapper()
            {
                var xprops = typeof(X).GetProperties();
                foreach (var p in xprops)
                {
                    if (p.IsDefined(typeof(NoMatchXmlAttribute), false))
                        continue;

                    var bizProp = typeof(T).GetProperty(p.Name);
                    bizPropsByXml.Add(p, bizProp);
                }
            }

            private void deserializeXml()
            {
                if (xmlObject == null)
                {
                    string b64 = GetPropValueObj("source") as string;
                    if (!string.IsNullOrEmpty(b64))
                    {
                        using (var sr = new System.IO.StringReader(b64))
                        {
                            xmlObject = (X)new System.Xml.Serialization.XmlSerializer(typeof(X)).Deserialize(sr);
                        }
                    }
                }
            }
            public X XmlObject
            {
                get
                {
                    deserializeXml();
                    return xmlObject;
                }
                set
                {
                    deserializeXml();
                    bool firstTime = xmlObject == null;
                    List<System.Reflection.PropertyInfo> changedBiz = new List<System.Reflection.PropertyInfo>();
                    foreach (var pair in bizPropsByXml)
                    {
                        object bizValue = pair.Value.GetValue(this.rootObject, null) ?? "";
                        if (firstTime || object.Equals(pair.Key.GetValue(xmlObject, null) ?? "", bizValue))
                        {
                            var newXmlValue = pair.Key.GetValue(value, null) ?? "";
                            if (!object.Equals(newXmlValue, bizValue))
                            {
                                pair.Value.SetValue(rootObject, newXmlValue, null);
                                needSave = true;
                            }
                        }
                        else
                        {
                            changedBiz.Add(pair.Key);
                        }
                    }
                    foreach (var pair in bizPropsByXml)
                    {
                        if (!changedBiz.Contains(pair.Key) && pair.Key.CanWrite)
                        {
                            pair.Key.SetValue(value, pair.Value.GetValue(this.rootObject, null) ?? "", null);
                        }
                    }

                    this.xmlObject = value;
                    if (value == null)
                    {
                        SetPropValue("source", "");
                        this.ID = "";
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        using (var sw = new StringWriter(sb))
                        {
                            new System.Xml.Serialization.XmlSerializer(typeof(X)).Serialize(sw, this.xmlObject);
                        }

                        SetPropValue("source", sb.ToString());
                        this.ID = value.ID;
                    }
                }
            }

            public bool HasChanged
            {
                get
                {
                    if (!hasChanged.HasValue)
                    {
                        deserializeXml();
                        if (xmlObject == null)
                            hasChanged = true;
                        else
                        {
                            hasChanged = false;
                            foreach (var pair in bizPropsByXml)
                            {
                                var vx = getCompareValue(pair.Key.GetValue(this.xmlObject, null));
                                var vb = getCompareValue(pair.Value.GetValue(this.rootObject, null));
                                if (!object.Equals(vx, vb))
                                {
                                    hasChanged = true;
                                    break;
                                }
                            }
                        }
                    }
                    return hasChanged.Value;
                }
            }
            private object getCompareValue(object o)
            {
                if (o == null || o == DBNull.Value)
                    return "";
                if (o is string)
                    return System.Text.RegularExpressions.Regex.Replace((string)o, @"\s+", " ", System.Text.RegularExpressions.RegexOptions.Singleline);
                return o;
            }

            private static string ConvertPropName(string propName)
            {
                if (propName.StartsWith(prop_prefix))
                    return propName;
                return prop_prefix + propName;
            }
            static IPropDb propDb = new LocalFilePropDb(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine("TeldeMex.com", "DbProp0")));
            string id;
            public string ID
            {
                get
                {
                    if (id == null)
                    {
                        var val = GetPropValueObj(PropID);
                        try
                        {
                            id = val == null ? "" : val.ToString();
                        }
                        catch
                        {
                            id = "";
                        }
                        if (string.IsNullOrEmpty(id))
                        {
                            var entryID = this.EntryID;
                            if (!string.IsNullOrEmpty(entryID))
                            {
                                id = propDb.GetPropertyValue(entryID, PropID);
                            }
                        }
                    }
                    return id;
                }
                set
                {
                    bool resave = false;
                    try
                    {
                        SetPropValue(PropID, value, Outlook.OlUserPropertyType.olText);
                    }
                    catch
                    {
                        resave = true;
                    }
                    if (resave)
                    {
                        var entryID = this.EntryID;
                        if (!string.IsNullOrEmpty(entryID))
                        {
                            propDb.SetPropertyValue(entryID, PropID, value);
                        }
                    }
                    this.id = value;
                }
            }
            protected abstract string EntryID { get; }

            private object GetPropValueObj(string propName)
            {
                if (propValues.ContainsKey(propName))
                    return propValues[propName].Value;
                return null;
            }
            public void SetPropValue(string propName, string value)
            {
                SetPropValue(propName, value, Outlook.OlUserPropertyType.olText);
            }
            protected virtual void SaveRootObject()
            {
                rootObject.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, Type.DefaultBinder, rootObject, null);
            }
            public virtual void Delete()
            {
                rootObject.GetType().InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, Type.DefaultBinder, rootObject, null);
            }
            bool needSave;
            public bool Save()
            {
                if (needSave)
                {
                    SaveRootObject();
                    needSave = false;
                    return true;
                }
                return false;
            }
            private void SetPropValue(string prop, object value, Outlook.OlUserPropertyType type)
            {
                PropWithValue p;
                if (propValues.ContainsKey(prop))
                {
                    p = propValues[prop];
                    if (!object.Equals(p.Value, value))
                        needSave = true;
                    else
                        return;
                }
                else
                {
                    p = new PropWithValue();
                    try
                    {
                        p.Obj = allProps.Add(ConvertPropName(prop), type, true, System.Reflection.Missing.Value);
                    }
                    catch
                    {
                        p.Obj = allProps.Add(ConvertPropName(prop), type, false, System.Reflection.Missing.Value);
                    }
                    propValues.Add(prop, p);
                    needSave = true;
                }
                p.Obj.Value = value;
                p.Value = value;
            }
            T rootObject;
            public T RootObject { get { return rootObject; } }
            public BaseItemWrapper(T comObj, Outlook.UserProperties props)
            {
                this.rootObject = comObj;
                this.allProps = props;
                this.propValues = new Dictionary<string, PropWithValue>();
                int cnt = props.Count;
                for (int i = 1; i <= cnt; i++)
                {
                    PropWithValue pv = new PropWithValue();
                    pv.Obj = props[i];
                    var nm = pv.Obj.Name;
                    if (!nm.StartsWith(prop_prefix))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pv.Obj);
                        continue;
                    }
                    pv.Value = pv.Obj.Value;
                    this.propValues.Add(pv.Obj.Name.Substring(prop_prefix.Length), pv);
                }
            }

            public bool IsDisposed
            {
                get
                {
                    return rootObject == null;
                }
            }
            public void Dispose()
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(rootObject);
                rootObject = default(T);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(allProps);
                foreach (var pv in propValues.Values)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pv.Obj);
                }
            }
        }
        private class CalendarItemWrapper : BaseItemWrapper<Outlook._AppointmentItem, XmlEvent>
        {
            public override void Delete()
            {
                this.RootObject.Delete();
            }
            protected override string EntryID
            {
                get { return RootObject.EntryID; }
            }
            protected override void SaveRootObject()
            {
                RootObject.Save();
            }

            public CalendarItemWrapper(Outlook._AppointmentItem item) : base(item, item.UserProperties) { }
            public static CalendarItemWrapper GetItem(Outlook._AppointmentItem item)
            {
                return new CalendarItemWrapper(item);
            }
        }
        private class ContactItemWrapper : BaseItemWrapper<Outlook._ContactItem, XmlContact>
        {
            public override void Delete()
            {
                this.RootObject.Delete();
            }
            protected override string EntryID
            {
                get { return RootObject.EntryID; }
            }
            protected override void SaveRootObject()
            {
                RootObject.Save();
            }

            public ContactItemWrapper(Outlook._ContactItem item)
                : base(item, item.UserProperties)
            {
            }

            public static ContactItemWrapper GetItem(Outlook._ContactItem item)
            {
                return new ContactItemWrapper(item);
            }
        }
        void SyncFolder<T, W, X>(FolderInfo folder, Converter<T, W> factory, IEnumerable<X> source, Outlook.OlItemType itemType)
            where T : class
            where W : BaseItemWrapper<T, X>
            where X : class, IHasID
        {
            var items = folder.FolderObj.Items;
            SyncFolder(items, factory, source, itemType);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
        }

        private void SyncFolder<T, W, X>(Outlook.Items items, Converter<T, W> factory, IEnumerable<X> source, Outlook.OlItemType itemType)
            where T : class
            where W : BaseItemWrapper<T, X>
            where X : class, IHasID
        {

            Dictionary<string, W> itemsByID = new Dictionary<string, W>();
            var it = items.GetFirst();
            while (it != null)
            {
                T cast = it as T;
                if (cast != null)
                {
                    var itemW = factory(cast);
                    if (string.IsNullOrEmpty(itemW.ID))
                    {
                        itemW.Dispose();
                    }
                    else if (itemsByID.ContainsKey(itemW.ID))
                    {
                        var oldItemW = itemsByID[itemW.ID];
                        if (oldItemW.HasChanged)
                        {
                            if (!itemW.HasChanged)
                                itemW.Delete();
                            itemW.Dispose();
                        }
                        else
                        {
                            oldItemW.Delete();
                            oldItemW.Dispose();
                            itemsByID[itemW.ID] = itemW;
                        }
                    }
                    else
                    {
                        itemsByID.Add(itemW.ID, itemW);
                    }
                }
                else
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(it);
                }
                it = items.GetNext();
            }

            Dictionary<string, X> incomingXList = new Dictionary<string, X>();
            if (source != null)
            {
                foreach (var i in source)
                {
                    incomingXList[i.ID] = i;
                }
            }
            int cntUpdated = 0;
            foreach (var pair in incomingXList)
            {
                W item;
                if (!itemsByID.ContainsKey(pair.Key))
                {
                    item = factory((T)items.Add(itemType));
                }
                else
                {
                    item = itemsByID[pair.Key];
                }
                item.XmlObject = pair.Value;
                if (item.Save()) cntUpdated++;
                item.Dispose();
                itemsByID.Remove(pair.Key);
            }

            foreach (var delItem in itemsByID.Values)
            {
                if (!delItem.HasChanged)
                {
                    delItem.Delete();
                }
                delItem.Dispose();
            }

            itemsByID.Clear();
            incomingXList.Clear();
        }

        enum SyncResult
        {
            OK,
            FolderNotSet,
            CredentialsNotAccepted,
        }
        private void bgSync_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (synCtx != null)
            {
                synCtx.Post(o => OnRunWorkerCompleted((System.ComponentModel.RunWorkerCompletedEventArgs)o), e);
            }
            else
            {
                OnRunWorkerCompleted(e);
            }
        }
        private void OnRunWorkerCompleted(System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                bool syncEnded = false;
                if (e.Cancelled)
                {
                    syncEnded = true;
                    ShowError("Action has been cancelled");
                }
                else if (e.Error != null || e.Result is Exception)
                {
                    syncEnded = true;
                    ShowError(e.Error ?? (Exception)e.Result);
                }
                else
                {
                    ProcessSync((SyncArgsCommit)e.Result);
                }
                if (syncEnded) OnSyncEnded();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
        private void ProcessSync(SyncArgsCommit data)
        {
            OnSyncEnded();
            if (data.SyncResult == SyncResult.OK)
            {
                CommitSync(data.Contacts, data.Events, data.EventDates.First, data.EventDates.Last);
            }
            OnSyncResult(data.SyncResult);
        }
        private void OnSyncEnded()
        {
            OnSyncModeChanged(SyncMode.Initialize);
            this.notifyIcon1.Icon = Properties.Resources.TrayIcon1;
        }
        void OnSyncResult(SyncResult result)
        {
            switch (result)
            {
                case SyncResult.CredentialsNotAccepted:
                    ShowError("Invalid credentials");
                    showConfigInsteadOfRunning = true;
                    break;
                case SyncResult.FolderNotSet:
                    ShowError("Invalid folder configuration");
                    showConfigInsteadOfRunning = true;
                    break;
                default:
                    OnSyncModeChanged(SyncMode.End);
                    break;
            }
        }

        private void ShowError(Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            ShowError(ex.Message);
        }

        private void ShowError(string s)
        {
            this.notifyIcon1.BalloonTipIcon = ToolTipIcon.Error;
            this.notifyIcon1.BalloonTipTitle = "Error";
            this.notifyIcon1.BalloonTipText = s;
            this.notifyIcon1.ShowBalloonTip(60000);
        }
        enum SyncMode { Initialize, Start, End }
        private void OnSyncModeChanged(SyncMode mode)
        {
            this.iconShownIdx = 0;
            bool inProgress = mode == SyncMode.Start;
            this.tmrRollSync.Enabled = inProgress;

            this.tsRunSync.Enabled = !inProgress;
            this.tsRunContactsOnly.Enabled = !inProgress;
            this.tsRunEventsOnly.Enabled = !inProgress;

            if (inProgress)
            {
                this.notifyIcon1.ShowBalloonTip(3000, "Sync in progress...", "Running TeldeMex Outlook sync", ToolTipIcon.Info);
            }
            else if (mode == SyncMode.End)
            {
                this.notifyIcon1.ShowBalloonTip(3000, "Sync completed!", "TeldeMex Outlook sync completed successfully", ToolTipIcon.Info);
            }
            else if (!SyncSettings.Current.IsOk(SyncSettings.Current.AllowedOption))
            {
                this.notifyIcon1.ShowBalloonTip(60 * 1000, "Set up your TeldeMex connection", "You need to set up connection information to run Outlook Sync", ToolTipIcon.Warning);
            }
        }
        private int iconShownIdx;
        private void tmrRollSync_Tick(object sender, EventArgs e)
        {
            this.iconShownIdx = (this.iconShownIdx + 1) % this.animatedIcons.Length;
            this.notifyIcon1.Icon = this.animatedIcons[this.iconShownIdx];
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            RunSync(SyncOption.Contacts | SyncOption.Events); // double click
        }

        private void tmrAutoSync_Tick(object sender, EventArgs e)
        {
            if (!this.bgSync.IsBusy)
            {
                if (SyncSettings.Current.NeedAutoSync())
                {
                    RunSync(SyncOption.Contacts | SyncOption.Events);
                }
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            this.tmrAutoSync.Enabled = false;
        }
    }
}
