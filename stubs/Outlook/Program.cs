// Stand-in for Outlook itself: `mono Outlook.exe path/to/TelriNor.dll` loads the add-in, creates each public
// ADXAddinModule subclass in it, connects it with the Application object, runs the WinForms message loop with
// a plain main window and raises begin-shutdown when that window is closed.
// The mailbox lives in Outlook/mailbox.xml under the application-data folder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace OutlookStandIn
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Outlook", "mailbox.xml");
            var modules = Connect(Assembly.LoadFrom(args[0]), new OutlookApplication(Mailbox.Open(path)));
            var main = new Form { Text = "Outlook (stand-in)", ClientSize = new Size(480, 120) };
            main.Controls.Add(new Label { Text = "Mailbox: " + path, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            main.FormClosed += (s, e) => modules.ForEach(m => { m.OnBeginShutdown(); m.Dispose(); });
            Application.Run(main);
            // Mono's NotifyIcon does not join its container, so the add-in's tray icon is left to a finalizer that
            // would hang or crash the exit once the X connection is gone: end the process here, as Outlook does.
            _exit(0);
        }

        [DllImport("libc")]
        private static extern void _exit(int status);

        public static List<ADXAddinModule> Connect(Assembly addin, OutlookApplication application)
        {
            var modules = addin.GetExportedTypes()
                .Where(t => typeof(ADXAddinModule).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (ADXAddinModule)Activator.CreateInstance(t)).ToList();
            foreach (var module in modules)
                module.OnConnection(Rcw.Wrap<object>(application));
            foreach (var module in modules)
                module.OnStartupComplete();
            return modules;
        }
    }

    // The dialog behind NameSpace.PickFolder: lists the mailbox's folders, returns the chosen one, or null on Cancel.
    public static class FolderPicker
    {
        public static FolderData Pick(List<FolderData> folders)
        {
            using (var form = new Form { Text = "Select Folder", ClientSize = new Size(260, 200), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListBox { Location = new Point(10, 10), Size = new Size(240, 145) };
                list.Items.AddRange(folders.Select(f => f.Name).ToArray<object>());
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(94, 165) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(175, 165) };
                list.DoubleClick += (s, e) => form.DialogResult = DialogResult.OK;
                form.Controls.AddRange(new Control[] { list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK || list.SelectedIndex < 0)
                    return null;
                return folders[list.SelectedIndex];
            }
        }
    }
}
