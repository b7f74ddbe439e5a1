/*
 * Creates a hidden, zero-size window whose title carries a fresh GUID so it is unique, then reads
 * the window's native handle back with FindWindow on that title. Every message the window
 * procedure receives goes to the MessageReceived subscribers before the default form handling
 * runs.
 */
namespace Ixsarix.Pegasus.IO.Ncon
{
    using System;
    using System.Windows.Forms;

    using uneX.Hurricane.InterOp.WinApi;

    public class MessagePumpHook : Form
    {
        public delegate void MessageReceiveEventHandler(Message msg);

        private readonly string _windowTitle;

        public string WindowTitle { get { return _windowTitle; } }

        public int WindowHandle { get; internal set; }

        public MessagePumpHook()
        {
            _windowTitle = $"HookWindow_{Guid.NewGuid()}";

            Width = 0;
            Height = 0;

            Text = _windowTitle;
            // Show creates the native window, which has to exist before FindWindow can find it by
            // title.
            Show();

            WindowHandle = User32.FindWindow(null, _windowTitle);

            Visible = false;
        }

        public event MessageReceiveEventHandler MessageReceived;

        protected override void WndProc(ref Message message)
        {
            if (MessageReceived != null)
            {
                MessageReceived(message);
            }

            base.WndProc(ref message);
        }
    }
}
