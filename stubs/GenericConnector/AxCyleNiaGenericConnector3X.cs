// Stand-in for AxCyleNiaGenericConnector3Proj1.AxCyleNiaGenericConnector3X, the WinForms wrapper of
// the CyleNiaGenericConnector3X ActiveX control that passes symbols to other programs' windows. No
// window is reached: the control records every symbol it is sent.
using System.Collections.Generic;
using System.Windows.Forms;

namespace AxCyleNiaGenericConnector3Proj1
{
    public class AxCyleNiaGenericConnector3X : Control
    {
        private readonly List<string> _sent = new List<string>();

        /// <summary>The symbol the next Send passes on.</summary>
        public string Symbol { get; set; } = "";

        /// <summary>Whether the start of a symbol is cut off before it is sent.</summary>
        public bool BeginningCutOff { get; set; }

        /// <summary>Whether the other way of passing a symbol to a window is used.</summary>
        public bool AlternateMethod { get; set; }

        /// <summary>The number of target windows linked; the stand-in links none.</summary>
        public int WindowCount
        {
            get { return 0; }
        }

        public string VersionString
        {
            get { return "stand-in"; }
        }

        /// <summary>Every symbol passed to Send, in order.</summary>
        public IReadOnlyList<string> Sent
        {
            get { return _sent; }
        }

        public void Send()
        {
            _sent.Add(Symbol);
        }
    }
}
