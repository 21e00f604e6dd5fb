/*
 * Surfs a race window by its current standings. Leaders is static so AlertViewSurfSource can reuse
 * it for a race held in a field, passing itself as each pick's source. Show and Clear do nothing,
 * so surfing leaves the race window's display unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;

namespace CyleNia.TIProGUI.IdeaSurfV2 {
    internal sealed class RaceSurfSource : ISurfSource {
        readonly NextGenRaceWindow _form;
        public RaceSurfSource(NextGenRaceWindow form) { _form = form; }
        public string Key => _form.GetType().Name + "|" + Title;
        public string Title => SurfSources.TitleOf(_form.Text);
        public string Kind => "Race";
        public Form Window => _form;
        public object Identity => _form;
        public bool IsShowing => SurfSources.IsOpen(_form);
        public IReadOnlyList<SurfPick> Top(int count) => Leaders(_form, count, this);
        /// <summary>
        /// Takes rows in the race's sorted order, skips null rows and rows without a symbol, and
        /// stops after count picks. A throw or null from GetSortedRaceData yields an empty list,
        /// and a count of 0 also returns empty.
        /// </summary>
        public static IReadOnlyList<SurfPick> Leaders(NextGenRaceWindow race, int count, ISurfSource source) {
            var picks = new List<SurfPick>();
            List<RowData> rows;
            try { rows = race.GetSortedRaceData() ?? new List<RowData>(); } catch (Exception) { return picks; }
            foreach (RowData data in rows) {
                if (picks.Count >= count) break;
                string symbol = data == null ? null : CommonAlertFields.GetSymbol(data, "");
                if (string.IsNullOrEmpty(symbol)) continue;
                picks.Add(new SurfPick { Symbol = symbol, Exchange = CommonAlertFields.GetExchange(data, ""),
                    Row = data, Item = data, Source = source, Rank = picks.Count });
            }
            return picks;
        }
        public void Show(SurfPick pick) { }
        public void Clear() { }
    }
}
