using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.XML;

// Callers name these CyleNia.ZenbeLio.GlobalDataSettings; they read the GUI's settings, so they
// live with the GUI. The class is partial: each area adds the settings it reads.
namespace CyleNia.ZenbeLio
{
    /// <summary>How a window type's grid shares its width among its columns.</summary>
    public enum DataGridFillMode
    {
        /// <summary>The columns keep their own widths.</summary>
        None,
        /// <summary>Every column gets an equal share of the grid's width.</summary>
        Fill
    }

    /// <summary>The grid settings of one window type.</summary>
    public class DataGridSetting
    {
        public string FormType { get; set; }
        /// <summary>A DataGridFillMode name.</summary>
        public string FillMode { get; set; }
    }

    /// <summary>The settings of one column of a window type's grid.</summary>
    public class DataGridColumnSetting
    {
        public string FormType { get; set; }
        public string Code { get; set; }
        /// <summary>How the column is drawn, e.g. "symbolplus"; null keeps the column's own format.</summary>
        public string Format { get; set; }
        /// <summary>The column's title; null keeps the column's own.</summary>
        public string DisplayName { get; set; }
        /// <summary>Widths in pixels; 0 keeps the column's own.</summary>
        public int PreferredWidth { get; set; }
        public int MinimumWidth { get; set; }
        public int MaximumWidth { get; set; }
        /// <summary>Whether the column takes the grid's spare width.</summary>
        public bool FillMode { get; set; }
    }

    /// <summary>
    /// Settings that hold for every window of a type, read from the program's settings
    /// (GlobalSettings): here the grid settings of each window type, from DATA_GRID_SETTINGS,
    /// one child per type with FORM_TYPE and FILL_MODE, and COLUMN children with CODE and FORMAT.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        /// <summary>The grid settings of a window type, or null when the settings name none.</summary>
        public static DataGridSetting GetDataGridSetting(string formType)
        {
            if (string.IsNullOrEmpty(formType))
                return null;
            foreach (XmlNode node in GuiEnvironment.GlobalSettings.Node("DATA_GRID_SETTINGS").Enum())
            {
                if (node.Property("FORM_TYPE", "") == formType)
                    return new DataGridSetting { FormType = formType, FillMode = node.Property("FILL_MODE", DataGridFillMode.None.ToString()) };
            }
            return null;
        }

        /// <summary>
        /// The settings of one column of a window type's grid; never null: a column the settings
        /// do not name keeps all its own values.
        /// </summary>
        public static DataGridColumnSetting GetDataGridColumnSetting(string formType, string code)
        {
            DataGridColumnSetting result = new DataGridColumnSetting { FormType = formType, Code = code };
            foreach (XmlNode node in GuiEnvironment.GlobalSettings.Node("DATA_GRID_SETTINGS").Enum())
            {
                if (node.Property("FORM_TYPE", "") != formType)
                    continue;
                foreach (XmlNode column in node.Enum())
                    if (column.Property("CODE", "") == code)
                    {
                        result.Format = column.Property("FORMAT", (string)null);
                        result.DisplayName = column.Property("DISPLAY_NAME", (string)null);
                        result.PreferredWidth = column.Property("PREFERREDWIDTH", 0);
                        result.MinimumWidth = column.Property("MINIMUMWIDTH", 0);
                        result.MaximumWidth = column.Property("MAXIMUMWIDTH", 0);
                        result.FillMode = column.Property("FILL_MODE", false);
                    }
            }
            return result;
        }
    }
}

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The Money Machine's settings, from the MONEY_MACHINE node of the program's settings:
    /// TRADE_WAVE_LABEL, the name its messages give the TradeWave signals, and ONE_SESSION_ONLY,
    /// whether an account runs one session at a time.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        public static string TradeWaveLabel
        {
            get { return GuiEnvironment.GlobalSettings.Node("MONEY_MACHINE").Property("TRADE_WAVE_LABEL", "TradeWave"); }
        }

        public static bool MoneyMachineOneSessionOnly
        {
            get { return GuiEnvironment.GlobalSettings.Node("MONEY_MACHINE").Property("ONE_SESSION_ONLY", false); }
        }
    }
}
