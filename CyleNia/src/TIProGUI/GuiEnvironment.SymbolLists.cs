using System.Collections.Generic;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The user's symbol lists, one cache per connection.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static readonly Dictionary<IConnectionMaster, SymbolListsCacheManager> _symbolListsCacheManagers = new Dictionary<IConnectionMaster, SymbolListsCacheManager>();

        /// <summary>
        /// The symbol lists of this connection, one cache per connection, filled from the
        /// server when first asked for.
        /// </summary>
        public static SymbolListsCacheManager GetSymbolListsCacheManager(IConnectionMaster connectionMaster)
        {
            if (null == connectionMaster)
                return null;
            SymbolListsCacheManager result;
            lock (_symbolListsCacheManagers)
            {
                if (_symbolListsCacheManagers.TryGetValue(connectionMaster, out result))
                    return result;
                result = new SymbolListsCacheManager(connectionMaster);
                _symbolListsCacheManagers[connectionMaster] = result;
            }
            return result;
        }

        private static SymbolListForm _symbolListForm;

        /// <summary>
        /// The "Manage Symbol Lists" window of the default connection, made on first use and
        /// kept (closing it only hides it).
        /// </summary>
        public static SymbolListForm symbolListForm
        {
            get
            {
                if (null == _symbolListForm || _symbolListForm.IsDisposed)
                    _symbolListForm = new SymbolListForm(GetSymbolListsCacheManager(FindConnectionMaster("")));
                return _symbolListForm;
            }
        }
    }
}
