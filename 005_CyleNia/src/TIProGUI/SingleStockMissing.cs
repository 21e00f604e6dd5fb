using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The stock-race settings the server and the race windows share: the ready-made races the
    /// launchers offer, the page the browser race loads, whether a race opens in the browser, and
    /// how many lanes a race may show before it moves them at once rather than gliding.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        /// <summary>The ready-made races, as the server lists them. Never null.</summary>
        public static List<RaceSetup> RaceSetups = new List<RaceSetup>();

        /// <summary>The browser race's page; empty keeps the race's own address.</summary>
        public static string RaceURL = "";

        /// <summary>The last choice of the browser interface, the default of a new race.</summary>
        public static bool RaceBrowserMode;

        /// <summary>Above this many lanes the lanes jump to their places; 0 means no limit.</summary>
        public static int RaceLaneThreshold;
    }

    /// <summary>
    /// What the windows that run strategies ask of a strategy's config.
    /// </summary>
    public static class HandlesStrategyUtils
    {
        /// <summary>
        /// True when the config limits its symbols to one of the user's own symbol lists
        /// (SL_0_&lt;id&gt;=on), which others opening a shared copy cannot see. With no lists known
        /// every such reference counts; otherwise only ids among the lists given.
        /// </summary>
        public static bool StrategyConfigContainsPrivateList(string config, List<SymbolListsCacheManager.SymbolListInfo> lists)
        {
            if (string.IsNullOrEmpty(config))
                return false;
            foreach (string pair in config.Split('&'))
            {
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                if (!key.StartsWith("SL_0_", StringComparison.Ordinal) || !string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (null == lists)
                    return true;
                int id;
                if (int.TryParse(key.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && lists.Any(list => list.Id == id))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The sector columns of the top list and the grids built like it.
    /// </summary>
    public partial class TopListForm
    {
        /// <summary>The internal codes of the classification columns, which may be narrowed to nothing.</summary>
        public static readonly string[] sectorColumns = { "D_Sector", "D_SubSector", "D_IndGrp", "D_Industry", "D_SubIndustry" };

        /// <summary>The column's internal code when it is a sector column, otherwise "".</summary>
        public static string getSectorColumn(Column c)
        {
            string code = c.ColumnInfo.InternalCode;
            return sectorColumns.Contains(code) ? code : "";
        }
    }

    /// <summary>
    /// Reading row data the server sends as text.
    /// </summary>
    public static partial class RowDataHelper
    {
        /// <summary>
        /// A thermograph from a list of values (one a minute) sent as text, separated by commas,
        /// semicolons or spaces; each value is scaled by shares times multiplier. The limits
        /// start at the values' own range around a middle of 0.
        /// </summary>
        public static Thermograph GetThermograph(string values, int shares, double multiplier)
        {
            List<double> parsed = new List<double>();
            foreach (string text in (values ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double value;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    parsed.Add(value * shares * multiplier);
            }
            Thermograph thermograph = new Thermograph { Values = parsed, Mid = 0, LastValueApplied = DateTime.Now };
            if (parsed.Count > 0)
            {
                thermograph.Max = Math.Max(0, parsed.Max());
                thermograph.Min = Math.Min(0, parsed.Min());
            }
            return thermograph;
        }
    }

    /// <summary>
    /// Title-bar glyphs drawn rather than carried as files, kept per kind, colour and size so a
    /// theme change draws them once.
    /// </summary>
    public static class LinkGlyphIcon
    {
        private static readonly ConcurrentDictionary<string, Icon> _icons = new ConcurrentDictionary<string, Icon>();

        /// <summary>
        /// The glyph of one kind: in its link channel's colour when linked, otherwise in the
        /// theme's text colour (the live theme, or the palette given).
        /// </summary>
        public static Icon For(string kind, Func<Color, int, Bitmap> draw, string linkChannel = null, bool linked = false, ModernPalette palette = null)
        {
            Color color;
            if (!linked || string.IsNullOrEmpty(linkChannel) || !SymbolLinkChannels.Channels.TryGetValue(linkChannel, out color))
                color = TextColor(palette ?? ModernThemeService.Current);
            string key = kind + "|" + color.ToArgb().ToString(CultureInfo.InvariantCulture);
            return _icons.GetOrAdd(key, unused =>
            {
                using (Bitmap bitmap = draw(color, 32))
                    return Icon.FromHandle(bitmap.GetHicon());
            });
        }

        private static Color TextColor(ModernPalette palette)
        {
            System.Windows.Media.SolidColorBrush brush = palette["TextBrush"] as System.Windows.Media.SolidColorBrush;
            if (null == brush)
                return palette.IsLight ? Color.Black : Color.White;
            return Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
        }
    }

    /// <summary>
    /// The embedded pages' keyboard handler: the page gets every key as it is typed, none is
    /// taken for the program's own shortcuts.
    /// </summary>
    public class MyKeyboardHandler : IKeyboardHandler
    {
    }

    /// <summary>
    /// The embedded pages' request handler: the page loads what it asks for, with no requests
    /// blocked or rewritten.
    /// </summary>
    public class BrowserRequestHandler : IRequestHandler
    {
    }

    /// <summary>
    /// Shows the next dialog (a message box) centred on its owner instead of on the screen:
    /// made just before the dialog and disposed after it.
    /// </summary>
    public sealed class CenterWinDialog : IDisposable
    {
        private readonly Form _owner;
        private bool _done;

        public CenterWinDialog(Form owner)
        {
            _owner = owner;
            if (null != owner && owner.IsHandleCreated)
                owner.BeginInvoke(new MethodInvoker(Center));
        }

        /// <summary>Runs once the dialog is up: moves the first other window now open over the owner.</summary>
        private void Center()
        {
            if (_done || _owner.IsDisposed)
                return;
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != _owner && form.Visible && form.Modal);
            if (null == dialog)
                return;
            Rectangle area = _owner.Bounds;
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Location = new Point(area.Left + (area.Width - dialog.Width) / 2, area.Top + (area.Height - dialog.Height) / 2);
        }

        public void Dispose()
        {
            _done = true;
        }
    }
}
