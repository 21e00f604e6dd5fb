using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Generic;
using System.Xml;
using System.IdentityModel.Tokens.Jwt;

using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary> Any window that handles data from a symbol link will implement this interface. </summary>
	public interface IAcceptSymbolLinking
	{
		string CurrentSymbol();
		void ChangeSymbol(string symbol, CyleNia.MiscSupport.RowData rowData, string sourceWindow);
		/// <summary>
		/// Windows that share the same channel follow each other's symbol changes.
		/// </summary>
		string LinkChannel { get;	set; }
		bool LinkEnabled { get;	set;}
	}
	/// <summary> Any window that handles ISymbolLinking will implement this interface. </summary>
	public interface ISymbolLinkingChannel
	{
		void SetLinkChannel(string linkChannel);
		string GetLinkChannel();
	}

    public interface ISupportLimitedMode
    {
        /// <summary>
        /// Set when the window should run with a reduced feature set.
        /// </summary>
        bool LimitedMode { get; set; }
    }

    public interface ICompareCountMainControl
    {
        void CheckMinMax();
        void CheckWindowName();
    }

    public interface IUserAnnotation
    {
        string GetId();

        /// <summary>
        /// Cache this annotation.  The user may have changed it on the screen.
        /// Save all the settings for this annotation.
        /// </summary>
        /// <param name="annotation">This is the annotation that is actually in the supervisor now.</param>
        /// <param name="startTime">
        /// About 0.5 is the start of the day bar.
        /// </param>
        void Cache(
            Annotation annotation,
            double startTime,
            CacheableAnnotation cache = null);
    }

    public interface IRowDataCapable
    {
        /// <summary>
        /// Converts the object into the row form the grids and links exchange.
        /// </summary>
        CyleNia.MiscSupport.RowData ToRowData();
    }

    public interface IRowDataExtension
    {
        /// <summary>
        /// An extension adds a menu item, can change columns and rows for a window, and keeps its
        /// own state in the layout.
        /// </summary>
        ToolStripMenuItem GetMenuItem(object parent);
        IList<CyleNia.ZenbeLio.ColumnInfo> HandleColumnInfo(object parent, IList<CyleNia.ZenbeLio.ColumnInfo> columns);
        /// <summary>
        /// Each extension can rewrite the rows before display; it receives the current column list
        /// too.
        /// </summary>
        List<CyleNia.MiscSupport.RowData> HandleRowData(object parent, string windowName, IList<CyleNia.ZenbeLio.ColumnInfo> columns, List<CyleNia.MiscSupport.RowData> rowDatas);
        void SaveToLayout(object parent, XmlNode description);
        void RestoreFromLayout(object parent, XmlNode description);
        string GetId();
    }

    public interface IClearData
    {
        void onClearData();
    }

    public interface IContextMenuStrip
    {
        ContextMenuStrip MyContextMenuStrip { get; }
    }

    public interface Depressible
    {
        bool Pressed { get; set; }
    }

    public interface ICanRefreshNow
    {
        void RefreshNow();
    }

    public interface IDemoMode
    {
        void OnDemoModeChanged();
    }

    public interface IHandlesAIData
    {
        void AIDataReady();
    }

    public interface IHandlesAISegmentChange
    {
        void AISegmentChange(string segmentName);
    }

    public interface IHaveGrids
    {
        List<DataGridView> DataGrids { get; }
    }

    public interface IMasterWindowResize
    {
        void onMasterWindowResize(System.Windows.SizeChangedEventArgs e);
    }

    internal interface IProvidesAlignment
    {
        DataGridViewContentAlignment Alignment();
    }

    public interface IRowSelect
    {
        void chooseRowSelect();
    }

    public interface ITreemapSource
    {
        System.ComponentModel.BindingList<CyleNia.MiscSupport.RowData> BoundList { get; }
        void ShowContextMenu();
        /// <returns>The Form that this UI is built around.  Since Form is a Control you can often just treat this as a Control.</returns>
        System.Windows.Forms.Form GetAsForm();
        void EnableShowChromeDevToolsMenuItem();
        event EventHandler ResizeEnd;
        event EventHandler Resize;
    }
}
