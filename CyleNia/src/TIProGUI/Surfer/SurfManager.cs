/*
 * Cycles through the open surfable windows on a WinForms timer, highlighting and selecting one row
 * at a time and sending that row's symbol to the external connector. Start snapshots every open
 * form that is itself a Surfable, along with the rows each returns from Surf, through
 * CollectSurfItems. Each tick then calls SurfNextItem, which steps an item index within the
 * current window and a window index across the list, skipping windows that have no rows or are not
 * Available. Each window's original selection colour is remembered so it can be restored when
 * surfing moves on or stops. Grid work is marshalled onto each window's owner with
 * BeginInvokeIfRequired, and DataRefreshed and Remove keep the cached lists in step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

// We will now get the required number of rows from the surfable window, update there backgroun colour to indicate they are being surfed and select the row.

namespace CyleNia.TIProGUI.Surfer
{
    public class SurfManager
    {
        /// <summary>
        /// Shared instance, created on the first call to Instance and reused afterwards.
        /// </summary>
        private static SurfManager _instance;

        /// <summary>
        /// Both settings are copied from GuiEnvironment once, when the instance is built, so later
        /// changes there are not picked up; the interval is in milliseconds, as used by
        /// Timer.Interval and GetTimeElapsed.
        /// </summary>
        private int _surfingItemsPerWindow = GuiEnvironment.surfingItemsPerWindow;
        private int _timeBetweenSurfs = GuiEnvironment.timeBetweenSurfs;
        private Timer _surfTimer;
        /// <summary>
        /// Time of the last tick or start, used for the progress percentage; null while stopped.
        /// </summary>
        private DateTime? _lastSurfTimerStartTime;
        private bool _enabled = true;
        /// <summary>
        /// True only after a temporary Stop, so callers can tell an automatic pause from a user
        /// stop.
        /// </summary>
        private bool _paused = false;
        private int _currentItemIndex = 0;
        private int _currentWindowIndex = 0;
        /// <summary>
        /// Window surfed on the previous step, so its PostSurfingLogic can run once surfing moves
        /// to a different window.
        /// </summary>
        private int _lastWindowIndex = 0;

        public event SurfManagerStartedHandler Started;
        public event SurfManagerStoppedHandler Stopped;

        List<Surfable> _surfableWindows = new List<Surfable>();
        Dictionary<Surfable, List<RowData>> _surfItems = new Dictionary<Surfable, List<RowData>>();
        /// <summary>
        /// Selection back colour each grid had before it was highlighted; its keys are also the set
        /// of windows that UnsetSurfingStatus restores.
        /// </summary>
        Dictionary<Surfable, Color> _originalSelectedColor = new Dictionary<Surfable, Color>();
        Color _surfingHighlightColor = Color.Orange;

        private SurfManager()
        {
        }

        public static SurfManager Instance()
        {
            if (_instance == null)
            {
                _instance = new SurfManager();
            }
            return _instance;
        }

        /// <summary>
        /// Starts the surfing
        /// </summary>
        /// <param name="immediately"></param>
        public void Start(bool immediately = true)
        {
            // Any running timer is torn down first, so calling Start twice does not leave two
            // timers firing SurfNextItem.
            if (_surfTimer != null)
            {
                _surfTimer.Tick -= _surfTimer_Tick;
                _surfTimer.Stop();
                _surfTimer.Dispose();
                _surfTimer = null;
            }
            // While disabled or during a symbol lookup nothing restarts, the timer stays null, and
            // IsRunning reports false.
            if (Enabled && !GuiEnvironment.CurrentlyLookingUpSymbol)
            {
                // Window and row lists are rebuilt at each start; later row changes arrive through
                // DataRefreshed.
                CollectSurfItems();
                _surfTimer = new Timer();
                _surfTimer.Interval = _timeBetweenSurfs;
                _surfTimer.Tick += _surfTimer_Tick;
                _surfTimer.Enabled = true;
                _lastSurfTimerStartTime = DateTime.Now;
                _surfTimer.Start();
                _paused = false;
                // With immediately false, the first row is surfed only after one full interval.
                if (immediately)
                {
                    SurfNextItem();
                }
                UpdateStatus();
                if (this.Started != null)
                {
                    Started();
                }
            }
        }

        /// <summary>
        /// Only the positions are rewound; _lastWindowIndex and the timer are left as they are.
        /// </summary>
        public void Reset()
        {
            _currentItemIndex = 0;
            _currentWindowIndex = 0;
        }

        /// <summary>
        /// Stops the surfing
        /// </summary>
        /// <param name="temporary">False signifies that user has explicity paused. True if SurfManager has temporarily paused e.g. when Scanner screen is up</param>
        public void Stop(bool temporary = false)
        {
            if (_surfTimer != null)
            {
                _surfTimer.Tick -= _surfTimer_Tick;
                _surfTimer.Stop();
                _surfTimer.Dispose();
                _surfTimer = null;
            }
            // A user stop restores every grid's colours, while a temporary stop leaves the
            // highlight in place and marks the manager as paused.
            if (!temporary)
            {
                UnsetSurfingStatus();
                _paused = false;
            }
            else
            {
                _paused = true;
            }
            _lastSurfTimerStartTime = null;
            UpdateStatus();
            if (this.Stopped != null)
            {
                Stopped();
            }
        }

        public bool Paused
        {
            get { return _paused; }
        }

        void UpdateStatus()
        {
            if (GuiEnvironment.UpdateSurfingStatus != null)
            {
                GuiEnvironment.UpdateSurfingStatus(IsRunning, GetPercentElapsed());
            }
        }

        private double GetPercentElapsed()
        {
            if (_lastSurfTimerStartTime != null)
            {
                // Elapsed milliseconds are a double, so this is floating-point division: with an
                // interval of 5000 and 1250 ms elapsed it gives 25.
                return GetTimeElapsed() / _timeBetweenSurfs * 100;
            }
            return 0;
        }

        private double GetTimeElapsed()
        {
            if (_lastSurfTimerStartTime != null)
            {
                return ((DateTime.Now) - _lastSurfTimerStartTime.Value).TotalMilliseconds;
            }
            return 0;
        }

        public bool IsRunning
        {
            get
            {
                return (_surfTimer != null && _surfTimer.Enabled);
            }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
                // Disabling while running triggers a permanent stop, so the highlight colours are
                // restored too.
                if (!_enabled && this.IsRunning)
                {
                    this.Stop();
                }
            }
        }

        void _surfTimer_Tick(object sender, EventArgs e)
        {
            SurfNextItem();
        }

        void SurfNextItem()
        {
            if (Enabled)
            {
                // Windows may have been removed since the last tick, so both indices are pulled
                // back to 0 if they now point past the end.
                if (_surfableWindows.Count < _currentWindowIndex + 1)
                {
                    _currentWindowIndex = 0;
                }
                if (_surfableWindows.Count < _lastWindowIndex + 1)
                {
                    _lastWindowIndex = 0;
                }
                // Moves forward to the first window with rows that is Available; an empty window
                // list yields 0, which the next check rejects.
                _currentWindowIndex = NextWindowIndexWithData(_currentWindowIndex);
                if (_surfableWindows.Count >= (_currentWindowIndex + 1))
                {
                    Surfable surfable = _surfableWindows[_currentWindowIndex];
                    // Works on a copy, so a DataRefreshed call replacing the list does not disturb
                    // this pass.
                    List<RowData> surfItems = _surfItems[surfable].ToList();
                    // This window has run out of rows, so the item index restarts and surfing
                    // moves to the next window, wrapping to the first.
                    if (surfItems.Count < (_currentItemIndex + 1))
                    {
                        _currentItemIndex = 0;
                        _lastWindowIndex = _currentWindowIndex;
                        _currentWindowIndex++;
                        if (_surfableWindows.Count < _currentWindowIndex + 1)
                        {
                            _currentWindowIndex = 0;
                        }
                        if (_surfableWindows.Count < _lastWindowIndex + 1)
                        {
                            _lastWindowIndex = 0;
                        }
                        if (_surfableWindows.Count >= _currentWindowIndex + 1)
                        {
                            surfable = _surfableWindows[_currentWindowIndex];
                            if (surfable != null && _surfItems.ContainsKey(surfable))
                            {
                                surfItems = _surfItems[surfable].ToList();
                            }
                        }
                    }
                    if (surfItems.Count >= (_currentItemIndex + 1))
                    {
                        // On a window change, the previous window's PostSurfingLogic is queued on
                        // its owner's thread before the new row is shown.
                        if (_lastWindowIndex != _currentWindowIndex)
                        {
                            Surfable lastSurfable = _surfableWindows[_lastWindowIndex];
                            if (lastSurfable != null && _surfItems.ContainsKey(lastSurfable))
                            {
                                MiscHelper.BeginInvokeIfRequired(lastSurfable.GetOwner(), new MethodInvoker(() =>
                                {

                                    lastSurfable.PostSurfingLogic();
                                }));
                            }
                            this._lastWindowIndex = _currentWindowIndex;
                        }
                        // Taken out here so the queued lambda uses this row even after the indices
                        // move on.
                        RowData surfItem = surfItems[_currentItemIndex];
                        // Highlighting, selection and symbol sending all run on the owner's
                        // thread, and only while the window still reports Available.
                        if (surfable != null && surfable.SurfStatus() == Surfer.SurfStatus.Available)
                        {
                            MiscHelper.BeginInvokeIfRequired(surfable.GetOwner(), new MethodInvoker(() =>
                            {
                                SetSurfingStatus(surfable, surfItem);
                                surfable.SelectItem(surfItem);
                                var symbol = CommonAlertFields.GetSymbol(surfItem);
                                var exchange = CommonAlertFields.GetExchange(surfItem);
                                string linkChannel = SymbolLinkChannels.DefaultLinkChannel;
                                ISymbolLinkingChannel linkingChannel = surfable.GetOwner() as ISymbolLinkingChannel;
                                if (linkingChannel != null)
                                {
                                    linkChannel = linkingChannel.GetLinkChannel();
                                }
                                // Rows with an empty symbol are highlighted and selected but are
                                // not sent to the connector.
                                if (symbol != "")
                                {
                                    string dockId = String.Empty;
                                    // The dock ID comes from the owner form itself, or from the
                                    // parent form when the owner is a UserControl.
                                    if (surfable.GetOwner() is Form)
                                    {
                                        dockId = GuiEnvironment.GetDockWindowID((Form)surfable.GetOwner());
                                    }
                                    else if (surfable.GetOwner() is UserControl)
                                    {
                                        dockId = GuiEnvironment.GetDockWindowID(((UserControl)surfable.GetOwner()).ParentForm);
                                    }
                                    GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", null, surfItem, true, surfable.WindowTitle(), false, linkChannel, dockId);
                                }
                            }));
                        }
                        // Example with three items per window: after indices 0 and 1 the test
                        // fails, but after index 2 the index becomes 3, 4 > 3 holds, and surfing
                        // moves to the next window; an index past the end is clamped on the next
                        // tick.
                        _currentItemIndex++;
                        if ((_currentItemIndex + 1) > _surfingItemsPerWindow)
                        {
                            _lastWindowIndex = _currentWindowIndex;
                            _currentWindowIndex++;
                            _currentItemIndex = 0;
                        }
                    }
                }
                // The progress clock restarts on every tick, even when nothing was surfed.
                this._lastSurfTimerStartTime = DateTime.Now;
                UpdateStatus();
            }
        }

        /// <summary>
        /// This is used to find the next window index which has data
        /// Occassionaly SurfableWindows can contain a window with no data (e.g. AlertWindow with no alerts)
        /// We need to move window to the next window with data
        /// </summary>
        /// <param name="currentWindowIndex"></param>
        /// <returns></returns>
        int NextWindowIndexWithData(int currentWindowIndex, bool reTry = true)
        {
            // Counts past windows that are empty or not Available and stops at the first usable
            // one. Example with three windows and a start of 1, where windows 1 and 2 are empty:
            // the count reaches 3, wraps to 0, and one rescan from 0 follows. The reTry flag
            // allows only that single recursion, so if the rescan also runs off the end the result
            // is 0.
            int newWindowIndex = currentWindowIndex;
            int windowsCount = _surfableWindows.Count;
            for (int i = currentWindowIndex; i < windowsCount; i++)
            {
                try
                {
                    Surfable surfable = _surfableWindows[i];
                    int itemCount = _surfItems[surfable].ToList().Count;
                    bool isSurfing = surfable.SurfStatus() == Surfer.SurfStatus.Available;
                    if (itemCount == 0 || !isSurfing)
                    {
                        newWindowIndex++;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures while checking one window are swallowed and the scan goes on to the
                    // next.
                    var stack = ex.StackTrace;
                }
            }
            if (_surfableWindows.Count < newWindowIndex + 1)
            {
                newWindowIndex = 0;
                if (reTry && currentWindowIndex != newWindowIndex)
                {
                    newWindowIndex = NextWindowIndexWithData(newWindowIndex, false);
                }
            }
            return newWindowIndex;
        }

        void CollectSurfItems()
        {
            // _originalSelectedColor is not cleared, so colours remembered in earlier sessions are
            // kept for restoring.
            _surfItems.Clear();
            _surfableWindows.Clear();

            // to stop a "Collection was modified" crash the open forms are copied to a seperate list for looping.
            // ToList also moves from Object to List so that next leg no longer has to convert.


            foreach (Form form in System.Windows.Forms.Application.OpenForms.OfType<Form>().Where(x => !x.IsDisposed).ToList())
            {
                // Only forms that are themselves Surfable are collected here; other surfables join
                // through DataRefreshed.
                var surfable = form as Surfable;
                if (surfable != null)
                {
                    surfable.AddDataRefreshedCallback(DataRefreshed);
                    if (!_surfableWindows.Contains(surfable))
                    {
                        _surfableWindows.Add(surfable);
                    }
                    // Recorded only the first time, before any highlight is applied, so the colour
                    // saved is the grid's own.
                    if (!_originalSelectedColor.ContainsKey(surfable) && surfable.GetDataGridView() != null)
                    {
                        _originalSelectedColor[surfable] = surfable.GetDataGridView().DefaultCellStyle.SelectionBackColor;
                    }
                    var items = surfable.Surf(_surfingItemsPerWindow);  // calls their overidden version of the surf method
                    _surfItems[surfable] = items;
                }
            }
        }

        /// <summary>
        /// Replaces the cached rows for a window; a window not seen before is also registered for
        /// callbacks and appended to the rotation.
        /// </summary>
        public void DataRefreshed(Surfable surfable)
        {
            _surfItems[surfable] = surfable.Surf(_surfingItemsPerWindow);
            if (!_surfableWindows.Contains(surfable))
            {
                surfable.AddDataRefreshedCallback(DataRefreshed);
                _surfableWindows.Add(surfable);
            }
        }

        /// <summary>
        /// Applies the highlight to both the grid-wide selection style and the matched row, with a
        /// foreground contrasting colour from AltColor, then restores every other remembered window
        /// so only one grid shows the surf colour.
        /// </summary>
        void SetSurfingStatus(Surfable surfable, RowData surfItem)
        {
            try
            {
                var grid = surfable.GetDataGridView();
                if (grid != null)
                {
                    if (!_originalSelectedColor.ContainsKey(surfable))
                    {
                        _originalSelectedColor[surfable] = grid.DefaultCellStyle.SelectionBackColor;
                    }
                    grid.DefaultCellStyle.SelectionBackColor = _surfingHighlightColor;
                    grid.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(_surfingHighlightColor);
                    DataGridViewRow row = GetRow(grid, surfItem);
                    if (row != null)
                    {
                        row.DefaultCellStyle.SelectionBackColor = _surfingHighlightColor;
                        row.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(_surfingHighlightColor);
                    }
                }
                foreach (var window in _originalSelectedColor.Keys.ToList())
                {
                    if (surfable != window)
                    {
                        UnsetSurfingStatus(window);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while restyling is swallowed, so one broken grid does not stop the
                // surf loop.
                var stackTrace = ex.StackTrace;
            }
        }

        /// <summary>
        /// Linear scan that matches the row's bound item against the given RowData; returns null if
        /// the grid is null or no row matches.
        /// </summary>
        DataGridViewRow GetRow(DataGridView grid, RowData rowData)
        {
            if (grid != null)
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (rowData == (RowData)row.DataBoundItem)
                    {
                        return row;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Windows that have never had a colour remembered are left untouched.
        /// </summary>
        void UnsetSurfingStatus(Surfable surfable)
        {
            if (!_originalSelectedColor.ContainsKey(surfable))
            {
                return;
            }
            var grid = surfable.GetDataGridView();            
            if (grid != null)
            {
                MiscHelper.BeginInvokeIfRequired(surfable.GetOwner(), new MethodInvoker(() =>
                {
                    // Restyling is skipped when the grid already shows its original colour and the
                    // matching foreground, so repeated calls do not keep clearing the selection.
                    if (grid.DefaultCellStyle.SelectionBackColor != _originalSelectedColor[surfable] ||
                        grid.DefaultCellStyle.SelectionForeColor != GradientInfo.AltColor(grid.DefaultCellStyle.SelectionBackColor))
                    {
                        grid.DefaultCellStyle.SelectionBackColor = _originalSelectedColor[surfable];
                        grid.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(grid.DefaultCellStyle.SelectionBackColor);
                        grid.ClearSelection();
                        // Row-level styles set by SetSurfingStatus override the grid default, so
                        // each row is reset as well.
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            row.DefaultCellStyle.SelectionBackColor = _originalSelectedColor[surfable];
                            row.DefaultCellStyle.SelectionForeColor = GradientInfo.AltColor(row.DefaultCellStyle.SelectionBackColor);
                        }
                    }
                }));
            }
        }

        void UnsetSurfingStatus()
        {
            // Iterates over a copy of the keys so that Remove or other changes to the dictionary
            // during the loop do not break it.
            foreach (var surfableWindow in _originalSelectedColor.Keys.ToList())
            {
                UnsetSurfingStatus(surfableWindow);
            }
        }

        /// <summary>
        /// Drops the window from all three collections; the surf indices are not adjusted here but
        /// are clamped on the next tick.
        /// </summary>
        public void Remove(Surfable surfable)
        {
            if (_surfItems.ContainsKey(surfable))
            {
                _surfItems.Remove(surfable);
            }
            if (_originalSelectedColor.ContainsKey(surfable))
            {
                _originalSelectedColor.Remove(surfable);
            }
            if (_surfableWindows.Contains(surfable))
            {
                _surfableWindows.Remove(surfable);
            }
        }

    }
}
