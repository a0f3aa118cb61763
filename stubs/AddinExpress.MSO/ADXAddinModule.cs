// Stand-in for Add-in Express (AddinExpress.MSO, a commercial library that is not served here).
// It holds what TeldeMex Sync's AddinModule uses, and the calls a host makes on an add-in:
// OnConnection, then OnStartupComplete, then OnBeginShutdown and Dispose (stubs/Outlook makes them).
using System;
using System.ComponentModel;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public enum ADXOfficeHostApp { ohaOutlook }

    public class ADXAddinModule : Component
    {
        public string AddinName { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public object HostApplication { get; private set; }
        public static ADXAddinModule CurrentInstance { get; private set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;

        public virtual IContainer GetContainer()
        {
            return null;
        }

        // Office add-ins are registered for COM; the Outlook stand-in loads the add-in named on its command line instead.
        public static void ADXRegister(Type t) { }
        public static void ADXUnregister(Type t) { }

        public virtual void UninstallControls() { }

        public void OnConnection(object application)
        {
            HostApplication = application;
            CurrentInstance = this;
            Raise(AddinInitialize);
        }

        public void OnStartupComplete()
        {
            Raise(AddinStartupComplete);
        }

        public void OnBeginShutdown()
        {
            Raise(AddinBeginShutdown);
        }

        // On disconnection the host disposes the module, and with it the components in its container.
        protected override void Dispose(bool disposing)
        {
            IContainer container = disposing ? GetContainer() : null;
            if (container != null) container.Dispose();
            base.Dispose(disposing);
        }

        private void Raise(ADXEvents_EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
