using System.Drawing;

namespace TelriNor.Properties
{
    // The tray icon (TrayIcon1) and the frames of its animation while a sync runs, embedded from Properties\TrayIcon1.ico ... TrayIcon8.ico.
    // The original art is missing: these are blank placeholders of one colour each.
    internal static class Resources
    {
        /// <summary>
        /// Each getter loads a new Icon from the embedded resource on every call, so the caller
        /// owns it. The name must match a resource embedded as
        /// TelriNor.Properties.&lt;name&gt;.ico.
        /// </summary>
        internal static Icon TrayIcon1 { get { return GetIcon("TrayIcon1"); } }
        internal static Icon TrayIcon2 { get { return GetIcon("TrayIcon2"); } }
        internal static Icon TrayIcon3 { get { return GetIcon("TrayIcon3"); } }
        internal static Icon TrayIcon4 { get { return GetIcon("TrayIcon4"); } }
        internal static Icon TrayIcon5 { get { return GetIcon("TrayIcon5"); } }
        internal static Icon TrayIcon6 { get { return GetIcon("TrayIcon6"); } }
        internal static Icon TrayIcon7 { get { return GetIcon("TrayIcon7"); } }
        internal static Icon TrayIcon8 { get { return GetIcon("TrayIcon8"); } }

        private static Icon GetIcon(string name)
        {
            // GetManifestResourceStream gives null for a resource that is not embedded.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("TelriNor.Properties." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
