// Part of the Outlook stand-in: hands out its objects as runtime callable wrappers (RCWs).
// The add-in calls Marshal.ReleaseComObject on every object it gets from Outlook, which Mono allows on an RCW only.
// Each object is given a small IUnknown of our own whose QueryInterface passes on to the object's
// COM callable wrapper (CCW) through a copy of the CCW interface's vtable, so Mono does not see its own CCW
// and unwrap it into the plain managed object.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OutlookStandIn
{
    public static class Rcw
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RefCountFn(IntPtr self);

        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        private static readonly QueryInterfaceFn queryInterface = QueryInterface;
        private static readonly RefCountFn addRef = self => 1;
        private static readonly RefCountFn release = self => 1;
        private static readonly IntPtr[] ownSlots =
        {
            Marshal.GetFunctionPointerForDelegate(queryInterface),
            Marshal.GetFunctionPointerForDelegate(addRef),
            Marshal.GetFunctionPointerForDelegate(release),
        };
        private static readonly IntPtr unknownVtable = NewVtable(ownSlots.Length, IntPtr.Zero);
        private static readonly Dictionary<IntPtr, IntPtr> ccwOfBlock = new Dictionary<IntPtr, IntPtr>();
        private static readonly Dictionary<Guid, int> slotsOfInterface = new Dictionary<Guid, int>();

        static Rcw()
        {
            foreach (var t in typeof(Microsoft.Office.Interop.Outlook._Application).Assembly.GetTypes())
            {
                if (!t.IsInterface) continue;
                int slots = ownSlots.Length + t.GetMethods().Length;
                foreach (var b in t.GetInterfaces()) slots += b.GetMethods().Length;
                slotsOfInterface[t.GUID] = slots;
            }
        }

        public static T Wrap<T>(T obj) where T : class
        {
            if (obj == null) return null;
            IntPtr block = NewBlock(unknownVtable, IntPtr.Zero, Marshal.GetIUnknownForObject(obj));
            return (T)Marshal.GetObjectForIUnknown(block);
        }

        private static IntPtr NewVtable(int slots, IntPtr copyFrom)
        {
            IntPtr vtable = Marshal.AllocHGlobal(slots * IntPtr.Size);
            for (int i = 0; i < slots; i++)
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, i < ownSlots.Length ? ownSlots[i] : Marshal.ReadIntPtr(copyFrom, i * IntPtr.Size));
            return vtable;
        }

        private static IntPtr NewBlock(IntPtr vtable, IntPtr second, IntPtr ccw)
        {
            IntPtr block = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(block, vtable);
            Marshal.WriteIntPtr(block, IntPtr.Size, second);
            lock (ccwOfBlock) ccwOfBlock[block] = ccw;
            return block;
        }

        private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            if (iid == IID_IUnknown)
            {
                ppv = self;
                return 0;
            }
            int slots;
            if (!slotsOfInterface.TryGetValue(iid, out slots))
                return E_NOINTERFACE;
            IntPtr ccw, ip;
            lock (ccwOfBlock) ccw = ccwOfBlock[self];
            int hr = Marshal.QueryInterface(ccw, ref iid, out ip);
            if (hr != 0) return hr;
            ppv = NewBlock(NewVtable(slots, Marshal.ReadIntPtr(ip)), Marshal.ReadIntPtr(ip, IntPtr.Size), ccw);
            return 0;
        }
    }
}
