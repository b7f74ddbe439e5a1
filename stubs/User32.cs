// Stand-in for user32.dll's FindWindow, which Mono does not have: compiled into the library in
// place of src/Hurricane/User32.cs where the build is not on Windows. It finds the window among
// this process's open forms.
namespace uneX.Hurricane.InterOp.WinApi
{
    using System.Windows.Forms;

    public static class User32
    {
        /// <summary>
        /// The handle of this process's open form whose Text is the window name, or 0.
        /// </summary>
        public static int FindWindow(string lpClassName, string lpWindowName)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.Text == lpWindowName)
                {
                    return form.Handle.ToInt32();
                }
            }
            return 0;
        }
    }
}
