/*
 * Subclasses the window whose handle is Utils.MaxCoreInterface.MAXHWnd so that file drops reach
 * this code first. On WM_DROPFILES it reads every dropped path through DragQueryFile, lowercases
 * each one and raises MessageReceived with a MessageEventArgs. A handler that sets Handled
 * consumes the drop.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;
using System.Windows.Forms;

namespace NortaRio
{
    internal class DropFileHook : NativeWindow
    {
        public class MessageEventArgs : EventArgs
        {
            public readonly Message Message;
            public readonly string[] Files;
            /// <summary>
            /// Set by a handler to claim the drop; subscribers must cast the EventArgs to this type
            /// to read Files or set it.
            /// </summary>
            public bool Handled;

            public MessageEventArgs(Message message, string[] files)
            {
                Message = message;
                Files = files;
                Handled = false;
            }
        }

        private const int WM_DROPFILES = 0x0233;
        private const int MAX_PATH = 260;

        [DllImport("shell32.dll")]
        static extern uint DragQueryFile(IntPtr hDrop, int iFile, [Out] StringBuilder lpszFile, uint cch);

        [DllImport("shell32.dll")]
        static extern uint DragFinish(IntPtr hDrop);

        public event EventHandler MessageReceived;

        public DropFileHook()
        {
            // Attaching to an existing handle routes that window's messages through WndProc below.
            AssignHandle(Utils.MaxCoreInterface.MAXHWnd);
        }

        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                case WM_DROPFILES:
                    IntPtr hDrop = message.WParam;
                    // Index -1 asks for the number of dropped files rather than a name.
                    uint count = DragQueryFile(hDrop, -1, null, 0);
                    string[] files = new string[count];
                    if (count > 0)
                    {
                        // One buffer is reused; each call overwrites it with the next path, of at
                        // most MAX_PATH characters including the terminator.
                        StringBuilder sb = new StringBuilder(MAX_PATH);
                        for (int i = 0; i < count; i++)
                        {
                            DragQueryFile(hDrop, i, sb, MAX_PATH);
                            files[i] = sb.ToString().ToLower();
                        }
                    }
                    var e = new MessageEventArgs(message, files);
                    MessageReceived(this, e);
                    // DragFinish releases the drop handle only when a handler claims the drop, and the
                    // message ends here; otherwise it still goes on to the base window procedure.
                    if (e.Handled)
                    {
                        DragFinish(hDrop);
                        return;
                    }
                    break;
            }
            base.WndProc(ref message);
        }
    }
}
