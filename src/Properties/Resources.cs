using System.Drawing;

namespace TelriNor.Properties
{
    // The tray icon (File1) and the frames of its animation, embedded from Properties\File1.ico ... File8.ico.
    // The original art is missing: these are blank placeholders of one colour each.
    internal static class Resources
    {
        internal static Icon File1 { get { return GetIcon("File1"); } }
        internal static Icon File2 { get { return GetIcon("File2"); } }
        internal static Icon File3 { get { return GetIcon("File3"); } }
        internal static Icon File4 { get { return GetIcon("File4"); } }
        internal static Icon File5 { get { return GetIcon("File5"); } }
        internal static Icon File6 { get { return GetIcon("File6"); } }
        internal static Icon File7 { get { return GetIcon("File7"); } }
        internal static Icon File8 { get { return GetIcon("File8"); } }

        private static Icon GetIcon(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("TelriNor.Properties." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
