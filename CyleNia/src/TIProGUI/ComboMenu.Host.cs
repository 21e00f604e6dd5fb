using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What the classic Alert and Top List windows call on their strategy and column
    /// drop-downs. The windows hold the drop-down by this interface, so their classes load
    /// where WPF is missing (Mono).
    /// </summary>
    public interface IComboMenu
    {
        bool IsColumns { get; set; }
        void loadTheCombo(ConfigurationType configurationType, IConnectionMaster connectionMaster, string config, object form);
        void selectTheFont(string fontFamilyName, float sizeInPoints);
        void setTheHeader(string header);
        double getActualHeight();
        void UpdateSelectedOrderingColumn(ColumnInfo column, TopListSortType sortType, string serverSortField = "");
        void close();
    }

    public partial class ComboMenu : IComboMenu
    {
    }

    /// <summary>
    /// Makes a classic window's drop-down: the WPF ComboMenu in an ElementHost; where WPF
    /// cannot load, a plain label that shows the header and offers no menu.
    /// </summary>
    public static class ComboMenuHost
    {
        public static Control Create(out IComboMenu menu)
        {
            try
            {
                return CreateWpf(out menu);
            }
            catch (Exception e) when (e is System.IO.FileNotFoundException || e is TypeLoadException)
            {
                PlainComboMenu plain = new PlainComboMenu();
                menu = plain;
                return plain;
            }
        }

        // Kept apart so that only this method needs WPF to compile at run time.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Control CreateWpf(out IComboMenu menu)
        {
            ComboMenu comboMenu = new ComboMenu();
            menu = comboMenu;
            return new ElementHost { Child = comboMenu };
        }

        private class PlainComboMenu : Label, IComboMenu
        {
            public bool IsColumns { get; set; }

            public void loadTheCombo(ConfigurationType configurationType, IConnectionMaster connectionMaster, string config, object form) { }

            public void selectTheFont(string fontFamilyName, float sizeInPoints)
            {
                Font = new System.Drawing.Font(fontFamilyName, sizeInPoints);
            }

            public void setTheHeader(string header)
            {
                Text = header;
            }

            public double getActualHeight()
            {
                return PreferredHeight;
            }

            public void UpdateSelectedOrderingColumn(ColumnInfo column, TopListSortType sortType, string serverSortField = "") { }

            public void close() { }
        }
    }
}
