/*
 * Hands the indicator panel a library built from the column manager's indicator columns. Get
 * subscribes a handler to the manager's received event, starts a 30 second dispatcher timer, then
 * asks the manager to load. The event handler, the timer and the load failure path share one done
 * flag, so only the first of them to reach it calls ready or failed, and the others return. Build
 * turns the columns into IndicatorDef trees, keeping as roots only columns with no parent in the
 * list, copying names, parameters and colours, and logging the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI.ChartV2
{
    //  Gives the indicator panel the column library held by
    //  TiqColumnLibraryManager, waiting for it to come down from the
    //  server. One subscription per request, removed again when the
    //  library arrives or the wait runs out.
    public sealed class TiqIndicatorLibraryProvider : IIndicatorLibraryProvider
    {
        /// <summary>
        /// How long the timer waits for the event before failed is called.
        /// </summary>
        private const int WaitSeconds = 30;

        /// <summary>
        /// Returns at once. The result comes later on the caller's dispatcher, but an exception
        /// thrown while setting up or by LoadIndicatorLibrary reaches failed before Get returns.
        /// </summary>
        public void Get(Action<IndicatorLibrary> ready, Action<string> failed)
        {
            //  Captured here so the result is handed back on the thread
            //  that asked for it, whichever thread the event fires on.
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            try
            {
                TiqColumnLibraryManager manager = TiqColumnLibraryManager.Instance();
                // Read and set only on the dispatcher thread (in the posted action, the timer tick
                // and the catch), so it needs no lock.
                bool done = false;
                // Declared as null first so the lambda can refer to itself when it unsubscribes.
                ColumnLibraryReceivedHandler handler = null;
                System.Windows.Threading.DispatcherTimer timeout = new System.Windows.Threading.DispatcherTimer();
                timeout.Interval = TimeSpan.FromSeconds(WaitSeconds);
                // Unsubscribes on whatever thread the event fires on, so a later event cannot post
                // again. The done check waits until the dispatcher runs the posted action.
                handler = () =>
                {
                    manager.ColumnLibraryReceived -= handler;
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (done)
                            return;
                        done = true;
                        timeout.Stop();
                        ready(Build());
                    }));
                };
                timeout.Tick += (s, e) =>
                {
                    // Stopped first, or the timer would tick again every 30 seconds.
                    timeout.Stop();
                    if (done)
                        return;
                    done = true;
                    manager.ColumnLibraryReceived -= handler;
                    failed("The indicator list did not arrive from the server.");
                };
                // Subscribed and timed before the load call, so an event raised during that call
                // is still caught.
                manager.ColumnLibraryReceived += handler;
                timeout.Start();
                try
                {
                    manager.LoadIndicatorLibrary();
                }
                catch
                {
                    // Removes both the handler and the timer, so neither can report later. The
                    // rethrow goes to the outer catch, which calls failed.
                    manager.ColumnLibraryReceived -= handler;
                    timeout.Stop();
                    if (done)
                        return;
                    done = true;
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from Instance or the timer setup, which happen before
                // anything is subscribed.
                failed("The indicator list could not be loaded: " + ex.Message);
            }
        }

        //  Builds the library from the manager's own list of chartable columns.
        public static IndicatorLibrary Build()
        {
            // The server column count is used only for ServerColumnCount and the log line.
            return Build(TiqColumnLibraryManager.Instance().GetIndicatorLibrary(true), GuiEnvironment.TiqColumns.Count);
        }

        public static IndicatorLibrary Build(List<CyleNia.TIProGUI.Charting.TiqColumn> chartable, int serverColumnCount)
        {
            IndicatorLibrary library = new IndicatorLibrary { ServerColumnCount = serverColumnCount };
            //  Only the columns whose parent is not in the list themselves; the
            //  rest are reached as children of those.
            foreach (CyleNia.TIProGUI.Charting.TiqColumn c in chartable.Where(c => c.Parent == null || ReferenceEquals(c.Parent, c) || !chartable.Contains(c.Parent)))
                library.All.Add(Convert(c, 0));
            // The log names at most 60 offered columns. With 75 offered, it lists the first 60
            // names followed by ", ...".
            SupportUploadLogger.Log("ChartV2 indicator library: " + library.ServerColumnCount + " columns from the server, " + chartable.Count + " chartable, " + chartable.Count(c => c.ParentId.HasValue) + " with a parent id, " + chartable.Count(c => c.Parent != null) + " linked to a parent, " + library.All.Count + " offered (" + string.Join(", ", library.All.Take(60).Select(d => d.ReferenceName)) + (library.All.Count > 60 ? ", ..." : "") + ")");
            return library;
        }

        /// <summary>
        /// Depth is 0 at a root. A cycle longer than a column listing itself stops at depth 4
        /// instead of recursing forever.
        /// </summary>
        private static IndicatorDef Convert(CyleNia.TIProGUI.Charting.TiqColumn c, int depth)
        {
            // Null strings become empty, and DisplayName falls back to ReferenceName. Any colour
            // type other than UpDown or Gradient maps to SingleColor.
            IndicatorDef d = new IndicatorDef
            {
                Id = c.Id,
                ReferenceName = c.ReferenceName ?? "",
                DisplayName = c.DisplayName ?? c.ReferenceName ?? "",
                AbbreviatedName = c.AbbreviatedName ?? "",
                Formula = c.Code ?? "",
                Category = c.Category ?? "",
                PrefersOwnPane = c.PrefersOwnPane,
                Kind = KindOf(c.IndicatorType),
                ColorMode = c.ColorType == IndicatorColorType.UpDown ? IndicatorColorMode.UpDown
                          : c.ColorType == IndicatorColorType.Gradient ? IndicatorColorMode.Gradient : IndicatorColorMode.SingleColor,
                Color = Hex(c.Color), UpColor = Hex(c.UpColor), DownColor = Hex(c.DownColor),
                TopColor = Hex(c.TopColor), BottomColor = Hex(c.BottomColor),
                TopValue = c.TopGradientValue, BottomValue = c.BottomGradientValue
            };
            foreach (IndicatorParameter p in c.Parameters)
                d.Params.Add(new IndicatorParam
                {
                    Name = p.Name, RefId = p.ReferenceId, Format = string.IsNullOrEmpty(p.Format) ? "0" : p.Format,
                    Description = p.Description, Min = p.Minimum, Max = p.Maximum, Default = p.DefaultValue
                });
            //  Children nest at most four levels deep, and a column listed as
            //  its own child is skipped.
            if (depth < 4)
                foreach (CyleNia.TIProGUI.Charting.TiqColumn child in c.ChildIndicators.Where(ch => ch != c))
                    d.Children.Add(Convert(child, depth + 1));
            return d;
        }

        private static IndicatorKind KindOf(IndicatorType type)
        {
            switch (type)
            {
                case IndicatorType.Bar: return IndicatorKind.Bar;
                case IndicatorType.Line: return IndicatorKind.Line;
                case IndicatorType.Arrow: return IndicatorKind.Arrow;
                case IndicatorType.Diamond: return IndicatorKind.Diamond;
                case IndicatorType.Bump: return IndicatorKind.Bump;
                case IndicatorType.Background: return IndicatorKind.Background;
                // Any indicator type not listed above, the default value included, is offered as
                // status only.
                default: return IndicatorKind.StatusOnly;
            }
        }

        //  #RRGGBB, without alpha.
        private static string Hex(System.Drawing.Color c)
        {
            // For example, R 255, G 128, B 0 gives "#FF8000", and any transparency is dropped.
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
    }
}
