using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Particularly for controlling windows not in the main control
    /// </summary>
    public delegate void FormLayoutRestoredHandler(Form form, IntPtr? frameHandle);
}
