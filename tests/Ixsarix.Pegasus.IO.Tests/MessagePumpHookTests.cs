/*
 * Checks that a MessagePumpHook form has a hidden window titled with a GUID, and that it hands the
 * messages of that window to MessageReceived before the form's own handling.
 */
namespace Ixsarix.Pegasus.IO.Tests
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    using Ixsarix.Pegasus.IO.Ncon;
    using Xunit;

    public class MessagePumpHookTests
    {
        private const int WmClose = 0x0010;
        private const int WmWindowPosChanged = 0x0047;
        /// <summary>
        /// A negative marker cannot clash with the non-negative message numbers recorded in the
        /// same list.
        /// </summary>
        private const int FormClosingRaised = -1;

        [Fact]
        public void MessagePumpHookPassesOnTheMessagesOfItsHiddenWindow()
        {
            using (var hook = new MessagePumpHook())
            {
                // The title is HookWindow_ followed by a GUID in its 36-character hyphenated form.
                Assert.Matches("^HookWindow_[0-9a-f-]{36}$", hook.WindowTitle);
                Assert.NotEqual(0, hook.WindowHandle);
                Assert.Equal(hook.Handle.ToInt32(), hook.WindowHandle);
                Assert.False(hook.Visible);

                var seen = new List<int>();
                hook.MessageReceived += message => seen.Add(message.Msg);
                hook.FormClosing += (sender, e) => seen.Add(FormClosingRaised);

                // Resizing makes Windows send WM_WINDOWPOSCHANGED, and DoEvents pumps pending
                // messages through to the handler.
                hook.Width = 120;
                Application.DoEvents();
                Assert.Contains(WmWindowPosChanged, seen);

                // The handler gets WM_CLOSE before the form's own processing raises FormClosing.
                hook.Close();
                // The upper bound is one less than FormClosing's index, so WM_CLOSE must be
                // present and come first; were FormClosing missing, the bound would be -2 and the
                // assert would fail.
                Assert.InRange(seen.IndexOf(WmClose), 0, seen.IndexOf(FormClosingRaised) - 1);
            }
        }
    }
}
