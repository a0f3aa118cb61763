using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OutlookStandIn;
using TeldeMexApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelriNor.Tests
{
    // The add-in connected to the Outlook stand-in as Outlook.exe does it, the API stand-in serving files the test
    // writes (account demo / secret), and the settings pointing at the mailbox's Contacts and Calendar folders.
    // Everything runs on one UI thread, as in Outlook.
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// All sessions share this queue and its single consumer thread, so tests run one after
        /// another on the same UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> uiQueue = new BlockingCollection<Action>();

        static Session()
        {
            // On Mono the ApplicationData folder follows XDG_CONFIG_HOME, so settings.xml goes to
            // a fresh temp directory instead of the user's own settings; this must happen before
            // anything reads that folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "telrinor-tests-" + Guid.NewGuid().ToString("N")));
            // The API stand-in answers over HTTPS only: trust its certificate as its user does.
            Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user data/teldemex.crt") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }).WaitForExit();
            var ui = new Thread(() =>
            {
                // BackgroundWorker posts its completion events through this context, so they come
                // back to the UI thread while Run pumps messages.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var action in uiQueue.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public static void Run(Action<Session> test)
        {
            // Exceptions are caught on the UI thread and handed back here, because an uncaught one
            // would end that thread and every later test.
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                uiQueue.Add(() =>
                {
                    try
                    {
                        using (var s = new Session()) test(s);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    // Set after the catch, so the waiting test thread is released even when the
                    // session constructor or the test throws.
                    done.Set();
                });
                done.Wait();
            }
            // The original exception is kept as InnerException, so its UI-thread stack trace stays
            // visible.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telrinor-session-" + Guid.NewGuid().ToString("N"));
        public readonly ApiServer Api;
        public readonly Mailbox Mailbox;
        public readonly AddinModule Addin;
        /// <summary>
        /// This is the process-wide instance that Current returns, so each session overwrites and
        /// saves the same object.
        /// </summary>
        public readonly SyncSettings Settings = SyncSettings.Current;

        private Session()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "accounts.txt"), "demo secret\n");
            // Port 0 lets the system pick a free port; Api.Port reports it, and http_proxy is set
            // per session because each server has its own port.
            Api = new ApiServer(0, Dir);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Api.Port);
            Mailbox = Mailbox.Open(Path.Combine(Dir, "mailbox.xml"));
            Settings.UserInfo = new UserInfo { UserName = "demo", Password = "secret" };
            Settings.SyncContacts = Settings.SyncCalendar = true;
            // Folders[0] and Folders[1] are taken as Contacts and Calendar here and in the
            // properties below.
            Settings.ContactFolder = new FolderInfo { EntryID = Mailbox.Folders[0].EntryID, StoreID = Mailbox.StoreID, Name = "Contacts" };
            Settings.CalendarFolder = new FolderInfo { EntryID = Mailbox.Folders[1].EntryID, StoreID = Mailbox.StoreID, Name = "Calendar" };
            Settings.SyncBack = 30;
            Settings.SyncForth = 90;
            // With AutoSyncMinutes at 0, NeedAutoSync is always false, so only the test starts
            // syncs.
            Settings.AutoSyncMinutes = 0;
            Settings.LastSync = DateTime.MinValue;
            Settings.Save();
            // Single throws unless the assembly exports exactly one add-in module.
            Addin = (AddinModule)Program.Connect(typeof(AddinModule).Assembly, new OutlookApplication(Mailbox)).Single();
        }

        public T Private<T>(string name)
        {
            // GetField gives null for a renamed field, and the read then throws
            // NullReferenceException.
            return (T)typeof(AddinModule).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Addin);
        }

        public NotifyIcon Tray { get { return Private<NotifyIcon>("notifyIcon1"); } }

        public void Serve(string file, string xml)
        {
            File.WriteAllText(Path.Combine(Dir, file), xml);
        }

        // Clicks the tray menu item (raising ItemClicked as a mouse click does) and waits until the sync it starts has been committed; returns the error balloon's
        // text ("" if none) and whether the options dialog was opened (it is closed with Cancel).
        public string Click(string menuText)
        {
            var menu = Private<ContextMenuStrip>("contextMenuStrip1");
            var item = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == menuText);
            // OnItemClicked is protected, so reflection is used to raise ItemClicked the way a
            // real click does.
            var onItemClicked = typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            return Run(() => onItemClicked.Invoke(menu, new object[] { new ToolStripItemClickedEventArgs(item) }));
        }

        public bool OptionsShown;

        public string Run(Action start)
        {
            var menu = Private<ToolStripMenuItem>("tsRunSync");
            // Hooked only while start runs: a modal options dialog runs its own loop, which raises
            // Idle, so the dialog is closed there and recorded.
            EventHandler closeOptions = (s, e) =>
            {
                foreach (var form in Application.OpenForms.OfType<frmOptions>().ToList())
                {
                    OptionsShown = true;
                    form.Close();
                }
            };
            // Cleared first, so a balloon from an earlier sync is not returned.
            Tray.BalloonTipText = "";
            OptionsShown = false;
            Application.Idle += closeOptions;
            start();
            Application.Idle -= closeOptions;
            var clock = Stopwatch.StartNew();
            // The sync counts as ended only when tsRunSync is enabled again and bgSync is idle;
            // DoEvents lets the completion run on this thread, and after 30 seconds the wait
            // fails.
            while (!menu.Enabled || Private<System.ComponentModel.BackgroundWorker>("bgSync").IsBusy)
            {
                if (clock.Elapsed.TotalSeconds > 30) throw new TimeoutException("the sync did not end");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Tray.BalloonTipText;
        }

        public FolderData Contacts { get { return Mailbox.Folders[0]; } }
        public FolderData Calendar { get { return Mailbox.Folders[1]; } }

        public static string Field(ItemData item, string name)
        {
            // Built-in fields are searched before user properties, and the first match by name
            // wins.
            var field = item.Fields.Concat(item.UserProperties).FirstOrDefault(f => f.Name == name);
            return field == null ? null : field.Value;
        }

        public ItemData Find(FolderData folder, string legID)
        {
            // SingleOrDefault throws if two items carry the same legID, so lookups also catch
            // duplicates.
            return folder.Items.SingleOrDefault(i => Field(i, "teldemex.com-p-legID") == legID);
        }

        public static string Roster(params string[] legislators)
        {
            return "<Legislators>" + string.Concat(legislators) + "</Legislators>";
        }

        public static string Legislator(int id, string lastName, string phone)
        {
            // For example, Legislator(7, "Ray", "100") gives LegID 7, FirstName Leg7, LastName Ray
            // and BusinessPhone 100.
            return string.Format("<Legislator><LegID>{0}</LegID><FirstName>Leg{0}</FirstName><LastName>{1}</LastName><BusinessPhone>{2}</BusinessPhone></Legislator>", id, lastName, phone);
        }

        public static string Events(params string[] events)
        {
            return "<Events>" + string.Concat(events) + "</Events>";
        }

        public static string Event(string id, string subject, DateTime at)
        {
            return string.Format("<Event><eventID>{0}</eventID><Subject>{1}</Subject><DateTime>{2:s}</DateTime><Duration>01:00:00</Duration></Event>", id, subject, at);
        }

        public void Dispose()
        {
            Addin.OnBeginShutdown();
            Tray.Visible = false;
            Addin.Dispose();
            Api.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
