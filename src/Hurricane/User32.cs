namespace uneX.Hurricane.InterOp.WinApi
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Calls into user32.dll, the Windows window manager.
    /// </summary>
    public static class User32
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
    }
}
