/*
 * Hooks a control's native window so Windows Explorer can drop files onto it. The hook is attached
 * and released along with the control's handle. Drops are allowed through the message filter, and
 * the window is registered to accept files. Each drop is read into an array of paths, freed, and
 * passed to the callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BatchPrinter {
    // Window subclass that accepts shell WM_DROPFILES drops and lets the drop messages through
    // UIPI message filtering, so files can still be dropped when the app runs elevated.
    class DropTarget : NativeWindow {
        const int WM_DROPFILES = 0x0233;
        const int WM_COPYDATA = 0x004A;
        const int WM_COPYGLOBALDATA = 0x0049;
        const uint MSGFLT_ALLOW = 1;

        readonly Action<string[]> onDrop;

        [DllImport("shell32.dll")]
        static extern void DragAcceptFiles(IntPtr hwnd, bool accept);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern uint DragQueryFile(IntPtr hDrop, uint iFile, System.Text.StringBuilder buf, uint cch);
        [DllImport("shell32.dll")]
        static extern void DragFinish(IntPtr hDrop);
        [DllImport("user32.dll")]
        static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint msg, uint action, IntPtr info);

        public DropTarget(Control c, Action<string[]> onDrop) {
            this.onDrop = onDrop;
            // Attach now if the handle already exists, and again on every HandleCreated, because a
            // recreated control gets a new HWND that must be hooked and registered again.
            if (c.IsHandleCreated) Attach(c.Handle);
            c.HandleCreated += (s, e) => Attach(c.Handle);
            c.HandleDestroyed += (s, e) => ReleaseHandle();
        }

        void Attach(IntPtr h) {
            // Release any earlier handle first so the hook moves to the new HWND.
            if (Handle != IntPtr.Zero) ReleaseHandle();
            AssignHandle(h);
            try {
                ChangeWindowMessageFilterEx(h, WM_DROPFILES, MSGFLT_ALLOW, IntPtr.Zero);
                ChangeWindowMessageFilterEx(h, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
                ChangeWindowMessageFilterEx(h, WM_COPYGLOBALDATA, MSGFLT_ALLOW, IntPtr.Zero);
            } catch { }
            DragAcceptFiles(h, true);
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_DROPFILES) {
                IntPtr hDrop = m.WParam;
                // Index 0xFFFFFFFF with a null buffer returns the number of dropped files instead
                // of a name.
                uint n = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
                var list = new List<string>();
                for (uint i = 0; i < n; i++) {
                    var buf = new System.Text.StringBuilder(32768);
                    // Passing the buffer capacity as cch bounds the copy, so a longer name is cut
                    // short instead of overrunning the buffer.
                    DragQueryFile(hDrop, i, buf, (uint)buf.Capacity);
                    list.Add(buf.ToString());
                }
                // The HDROP is freed before the callback runs, so an exception in onDrop can't
                // leak it.
                DragFinish(hDrop);
                onDrop(list.ToArray());
                return;                       // consumed - don't hand the original HDROP to base
            }
            base.WndProc(ref m);
        }
    }
}
