using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The server's catalogue of columns, read once per run so ColumnNames knows which names
    /// two columns share (and adds units to tell them apart).
    /// </summary>
    public static class ColumnCatalog
    {
        private static readonly object Gate = new object();
        private static ConfigurationWindowManager _reader;
        private static bool _warm;
        private static readonly List<Action> Waiting = new List<Action>();

        /// <summary>
        /// Reads the catalogue if nobody has yet, then calls done on the caller's thread (through
        /// its synchronization context, when it has one). A catalogue already read calls done at once.
        /// </summary>
        public static void Warm(IConnectionMaster connectionMaster, Action done)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            Action back = done == null ? null : (Action)(() =>
            {
                if (context != null) context.Post(delegate { done(); }, null);
                else done();
            });
            bool start;
            lock (Gate)
            {
                if (_warm)
                {
                    start = false;
                }
                else
                {
                    if (back != null) Waiting.Add(back);
                    start = _reader == null;
                    back = null;
                    if (start) _reader = new ConfigurationWindowManager();
                }
            }
            if (back != null)
            {
                back();
                return;
            }
            if (!start || connectionMaster == null) return;
            try
            {
                _reader.LoadFromServer(connectionMaster, ConfigurationType.Alerts, Loaded, null, null, true);
            }
            catch (Exception)
            {
                // A read that cannot even be sent leaves the names as they are; the next window tries again.
                lock (Gate) _reader = null;
            }
        }

        private static void Loaded(ConfigurationWindowManager reader)
        {
            IEnumerable<IDisplayColumn> catalog = (reader.FiltersInOrder ?? new List<Filter>()).Cast<IDisplayColumn>()
                .Concat((reader.DisplayOnlyFieldsInOrder ?? new List<DisplayOnlyField>()).Cast<IDisplayColumn>());
            ColumnNames.SetCatalog(catalog.ToList());
            List<Action> waiting;
            lock (Gate)
            {
                _warm = true;
                waiting = new List<Action>(Waiting);
                Waiting.Clear();
            }
            foreach (Action back in waiting)
                back();
        }
    }
}
