using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Parse the user's text box and match the result to a list of symbols.
    /// 
    /// Must be created in the Swing UI thread.  This will create Swing components.
    /// 
    /// This was moved into the services layer so  that we can reuse the the same code for multiple pieces of client 
    /// code.
    /// </summary>
    public class SymbolSelection
    {
        /// <summary>
        /// Every callback here is empty, so a listener only reacts where it has its own code.
        /// </summary>
        public class StateListener
        {
            public virtual void beforeChange(SymbolSelection symbolSelection) {}
            public virtual void onTextBoxValid(SymbolSelection symbolSelection) {}
            public virtual void onTextBoxInvalid(SymbolSelection symbolSelection) {}
            public virtual void onStateChange(SymbolSelection symbolSelection) {}
            public virtual void onListValid(SymbolSelection symbolSelection) {}
            public virtual void onListInvalid(SymbolSelection symbolSelection) {}
            public virtual void onSubmit(SymbolSelection symbolSelection) {}
            public virtual void onUserCancel(SymbolSelection symbolSelection) {}
        }

        /// <summary>
        /// Duplicates are allowed, and RemoveStateListener takes out only the first match.
        /// </summary>
        private readonly List<StateListener> theStateListeners = new List<StateListener>();
        public void AddStateListener(StateListener s)
        {
            theStateListeners.Add(s);
        }
        public void RemoveStateListener(StateListener s)
        {
            theStateListeners.Remove(s);
        }
    }
}
