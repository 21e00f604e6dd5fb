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

    /// <summary>
    /// Settings that hold for every window of a type, read from the program's settings
    /// (GlobalSettings): here the grid settings of each window type, from DATA_GRID_SETTINGS,
    /// one child per type with FORM_TYPE and FILL_MODE.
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
    }
}
