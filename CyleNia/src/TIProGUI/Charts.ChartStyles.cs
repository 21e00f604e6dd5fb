/*
 * Partial part of the Charts form that handles chart styling and related chrome. It opens the
 * chart style dialog, previews each change live, and then either keeps the edits or restores a
 * snapshot taken before the dialog opened. Line mode, line width and line color are stored per
 * chart type, and a per-type value falls back to defaultChartColorSettings when none has been
 * stored. The file also sizes the advanced OEP popout window and rebuilds the symbol-linking
 * channel menu. It refreshes comparison symbols and shows their help tooltip, which is marked as
 * seen once completed, and it controls which context menu items are visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LumenWorks.Framework.IO.Csv;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.TIProGUI.Charting.Controls.CustomHelpTooltip;
using CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker;
using CyleNia.XML;
using WeifenLuo.WinFormsUI.Docking;
using IDataObject = System.Windows.Forms.IDataObject;
using DataFormats = System.Windows.Forms.DataFormats;
using System.Dynamic;
using TimeZoneConverter;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.Remoting.Services;
using System.Web;
using System.IdentityModel.Tokens.Jwt;
using Facebook;

namespace CyleNia.TIProGUI
{
  public partial class Charts : Form,
        IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont,
        IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
  {
    /// <summary>
    /// Resizes the form only in popout mode, and only when the requested expanded-table or limit-in
    /// state differs from the cached one (or nothing is cached yet). Repeated calls with the same
    /// state leave the size untouched, so a user resize is not overwritten.
    /// </summary>
    private void SetAdvancedOEPPanel(bool expandedLimitIn = false)
    {
      if (!AdvancedOEPPopoutMode)
      {
        return;
      }
      // The stored sizes come from the shared settings instance, while the expanded-table state is
      // parsed from this chart's own _chartStyleUserSettings string. A null settings object parses
      // an empty string.
      var chartUserSettings = ChartStyleUserSettings.GetInstance();
      var state = AdvancedOEPState.GetState(this._chartStyleUserSettings?.AdvancedOEPState ?? string.Empty);

      if (!AdvancedOEPExpandedTable.HasValue || AdvancedOEPExpandedTable.Value != state.ExpandedTable)
      {
        int width = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_WIDTH;
        // Width choice, in priority order: a positive saved width for the current mode, then the
        // expanded default (dev-mode or normal) when the table is expanded, then the base
        // ADVANCED_OEP_WIDTH. A saved width of 0 or null counts as not set.
        int? widthFromSettings = state.ExpandedTable ? chartUserSettings.AdvancedOEPExpandedWidth : chartUserSettings.AdvancedOEPWidth;
        if (widthFromSettings.HasValue && widthFromSettings.Value > 0)
        {
          width = widthFromSettings.Value;
        }
        else if (state.ExpandedTable)
        {
          if (ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_TOS_DEVMODE_ENABLED)
          {
            width = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_DEVMODE_EXPANED_WIDTH;
          }
          else
          {
            width = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_EXPANED_WIDTH;
          }
        }
        // Caching the state before the next call is what stops the width from being recomputed on
        // every call.
        AdvancedOEPExpandedTable = state.ExpandedTable;
        this.Width = width;
      }

      // Height choice: the saved height is used only on the very first call, while
      // AdvancedOEPExpandedLimitIn is still null. Later toggles use constants. For example, a
      // saved height of 500 gives 500 first, then ADVANCED_OEP_EXPANED_HEIGHT on a switch to true,
      // then ADVANCED_OEP_HEIGHT on a switch back to false.
      if (!AdvancedOEPExpandedLimitIn.HasValue || AdvancedOEPExpandedLimitIn.Value != expandedLimitIn)
      {
        int height = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_HEIGHT;
        if (
            !AdvancedOEPExpandedLimitIn.HasValue
            && chartUserSettings.AdvancedOEPHeight.HasValue
            && chartUserSettings.AdvancedOEPHeight.Value > 0)
        {
          height = chartUserSettings.AdvancedOEPHeight.Value;
        }
        else if (expandedLimitIn)
        {
          height = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_EXPANED_HEIGHT;
        }
        this.Height = height;
        // Assigned after the height is picked, because the HasValue test above must still see the
        // previous value to detect the first call.
        AdvancedOEPExpandedLimitIn = expandedLimitIn;
      }
    }
    /// <summary>
    /// Rebuilds the channel list each time the submenu opens, so the checkmark always reflects the
    /// current _linkChannel and whether the window is docked.
    /// </summary>
    private void _toolStripMenuItemSymbolLinking_DropDownOpening(object sender, EventArgs e)
    {
      this._toolStripMenuItemSymbolLinking.DropDown.Items.Clear();
      // The dock-window channel is offered only when GuiEnvironment returns a non-empty dock
      // window ID for this form.
      bool hideDockWindowChannel = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
      foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
      {
        if (channel.Key == SymbolLinkChannels.DockWindowChannel && hideDockWindowChannel)
        {
          continue;
        }

        // The foreach variable is scoped per iteration in C# 5 and later, so each item's click
        // handler passes its own channel key to SetLinkChannel.
        ToolStripMenuItem item = new ToolStripMenuItem(channel.Key, null, (a, b) =>
        {
          this.SetLinkChannel(channel.Key);
        });

        item.BackColor = channel.Value;

        // Each item is painted in its channel color, and the text color is derived from that color
        // by GradientInfo.AltColor.
        var foreColor = GradientInfo.AltColor(channel.Value);
        item.ForeColor = foreColor;

        item.Checked = _linkChannel == channel.Key;
        this._toolStripMenuItemSymbolLinking.DropDown.Items.Add(item);
      }
    }
    /// <summary>
    /// Sets the caption, wires the click to open the style dialog on its first tab, and appends the
    /// item to contextMenuStrip1. The contextMenuStrip argument is not used for this.
    /// </summary>
    private void AddSetBackgroundColorDialog(ContextMenuStrip contextMenuStrip)
    {
      _toolStripMenuItemSetBackgroundColor.Text = "Select Chart Style...";
      // Each call adds another Click subscription to the same item.
      _toolStripMenuItemSetBackgroundColor.Click += this.DisplayChartColorPickerDialog;
      contextMenuStrip1.Items.Add(_toolStripMenuItemSetBackgroundColor);
    }

    /// <summary>
    /// Returns the stored one-color flag for the current ChartType, or the default from
    /// defaultChartColorSettings when this chart type has no entry yet.
    /// </summary>
    private Boolean IsCurrentChartTypeColorOnOneColorMode()
    {
      var result = ChartTypeColorMode.TryGetValue(ChartType, out var value);
      return result ? value : defaultChartColorSettings.IsOneColorMode(ChartType);
    }

    /// <summary>
    /// Adds or overwrites the one-color flag for the current ChartType only. Entries for other
    /// chart types are kept.
    /// </summary>
    private void SetCurrentChartTypeColorOnMode(Boolean isOneColorMode)
    {
      if (ChartTypeColorMode.ContainsKey(ChartType))
      {
        ChartTypeColorMode[ChartType] = isOneColorMode;
        return;
      }

      ChartTypeColorMode.Add(ChartType, isOneColorMode);
    }

    /// <summary>
    /// Adds or overwrites the line width for the current ChartType only.
    /// </summary>
    private void SetCurrentChartTypeLineWidth(int lineWidth)
    {
      if (ChartTypeLineWidth.ContainsKey(ChartType))
      {
        ChartTypeLineWidth[ChartType] = lineWidth;
        return;
      }

      ChartTypeLineWidth.Add(ChartType, lineWidth);
    }

    /// <summary>
    /// Returns the stored line width for the current ChartType, or the default width for that type
    /// when none is stored.
    /// </summary>
    private int GetCurrentChartTypeLineWidth()
    {
      var result = ChartTypeLineWidth.TryGetValue(ChartType, out var value);

      return result ? value : defaultChartColorSettings.GetLineWidth(ChartType);
    }

    /// <summary>
    /// Adds or overwrites the line color for the current ChartType only.
    /// </summary>
    private void SetCurrentChartTypeLineColor(Color value)
    {
      if (ChartTypeLineColor.ContainsKey(ChartType))
      {
        ChartTypeLineColor[ChartType] = value;
        return;
      }

      ChartTypeLineColor.Add(ChartType, value);
    }

    /// <summary>
    /// Returns the stored line color for the current ChartType, or the default line color for that
    /// type when none is stored.
    /// </summary>
    private Color GetCurrentChartTypeLineColor()
    {
      var result = ChartTypeLineColor.TryGetValue(ChartType, out var value);
      return result ? value : defaultChartColorSettings.GetLineColor(ChartType);
    }

    private void DisplayChartColorPickerDialog(object sender, EventArgs e)
    {
      ShowChartStylesDialog(activeTab: 0);
    }

    /// <summary>
    /// Opens the modal style dialog on the given tab. The dialog previews edits live through
    /// OnPickerPropertyChanged. On OK the dialog's values are kept, and on Cancel the model built
    /// here is used to restore the prior state.
    /// </summary>
    private void ShowChartStylesDialog(int activeTab)
    {
      // For a named theme, the PIP style layout is looked up by case-insensitive dropdown value.
      // It becomes null when no theme matches.
      if (!SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
      {
        this.SelectedPIPChartStyle = this.ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(SelectedChartThemeValue))?.Value?.PipChartStyleLayout;
      }

      // This model is both the dialog's input and the snapshot that the Cancel branch reads back
      // to undo every live preview.
      var chartStyleModel = new ChartStylesDialogConfigModel
      {
        BackgroundSelectedColor = SelectedChartBackgroundColor,
        GradientSelectedColor = SelectedChartGradientColor,
        PriceTextSelectedColor = SelectedPriceTextColor,
        DateTextSelectedColor = SelectedDateTextColor,
        StatusLineTextSelectedColor = SelectedStatusLineTextColor,
        DownCandleSelectedColor = SelectedDownCandleColor,
        UpCandleSelectedColor = SelectedUpCandleColor,
        OutlineWickSelectedColor = SelectedOutlineWickColor,
        DisplayPriorDayCloseSelectedColor = SelectedDisplayPriorDayCloseColor,
        IsGradientChecked = ColorPickerIsGradientChecked,
        IsGradientAreaColorChecked = ColorPickerIsGradientAreaColorChecked,
        IsDisplayPriorDayCloseChecked = ColorPickerIsDisplayPriorDayCloseChecked,
        IsWatermarkDarkTheme = IsWatermarkDarkTheme,
        IsLogarithmicMode = IsLogarithmicMode,
        ChartType = ChartType,
        WatermarkOpacity = WatermarkOpacity,
        DefaultColor = defaultChartColorSettings.BackgroundColor,
        DefaultTextColor = defaultChartColorSettings.TextColor,
        DefaultStatusLineTextColor = defaultChartColorSettings.StatusLineTextColor,
        DefaultUpCandleColor = defaultChartColorSettings.UpCandleColor,
        DefaultDownCandleColor = defaultChartColorSettings.DownCandleColor,
        DefaultOutlineWickColor = defaultChartColorSettings.OutlineWickColor,
        DefaultDisplayPriorDayCloseSelectedColor = defaultChartColorSettings.DisplayPriorDayCloseColor,
        ComparisonSymbols = ComparisonSymbols,
        ComparisonSymbolLineWidth = ComparisonSymbolLineWidth,
        ComparisonSymbolState = ComparisonSymbolState,
        DefaultComparisonSymbolColors = defaultChartColorSettings.DefaultComparisonSymbolColors,
        SelectedActiveTab = activeTab,
        SelectedChartThemeValue = this.SelectedChartThemeValue,
        SelectedPIPChartStyle = this.SelectedPIPChartStyle,
        ChartThemes = this.ChartThemes
      };

      chartStyleModel.SetChartTypeColorMode(ChartTypeColorMode);
      chartStyleModel.SetChartTypeLineWidth(ChartTypeLineWidth);
      chartStyleModel.SetChartTypeLineColor(ChartTypeLineColor);

      using (var form = new ChartStylesDialog(chartStyleModel))
      {
        // The flag stays true while the dialog is up and is cleared in the OK and Cancel branches
        // below.
        this.colorPickerDialogIsOpen = true;
        form.OnPropertyChanged += this.OnPickerPropertyChanged;
        form.OnSaveAsDefaultLayoutRequested += this.OnSaveAsDefaultLayoutRequested;
        // ShowDialog blocks until the dialog closes. Property-change events fire during this call
        // and repaint the chart with the preview values.
        var result = form.ShowDialog();
        if (result == DialogResult.OK)
        {
          SelectedChartBackgroundColor = form.BackgroundSelectedColor;
          SelectedChartGradientColor = form.GradientSelectedColor;
          SelectedPriceTextColor = form.PriceTextSelectedColor;
          SelectedDateTextColor = form.DateTextSelectedColor;
          SelectedStatusLineTextColor = form.StatusLineTextSelectedColor;
          SelectedDownCandleColor = form.DownCandleSelectedColor;
          SelectedUpCandleColor = form.UpCandleSelectedColor;
          SelectedOutlineWickColor = form.OutlineWickSelectedColor;
          SelectedDisplayPriorDayCloseColor = form.DisplayPriorDayCloseSelectedColor;
          ColorPickerIsGradientChecked = form.IsGradientChecked;
          ColorPickerIsGradientAreaColorChecked = form.IsGradientAreaColorChecked;
          ColorPickerIsDisplayPriorDayCloseChecked = form.IsDisplayPriorDayCloseChecked;
          WatermarkOpacity = form.WatermarkOpacity;
          IsWatermarkDarkTheme = form.IsWatermarkDarkTheme;
          IsLogarithmicMode = form.IsLogarithmicMode;
          ChartType = form.ChartType;

          // Comparison settings are applied in this order: symbols, then compare-type annotations,
          // then the anchor default, then line width. The per-chart-type values are written only
          // for the chart type selected in the dialog.
          this.ComparisonSymbols = form.ComparisonSymbols;
          this.SetComparisonSymbolsCompareTypeAnnotations(form.ComparisonSymbolCompareTypeMode);
          this.SetComparisonAnchorPointForDefault();
          this.SetComparisonSymbolsLineWidth(form.ComparisonSymbolLineWidth);
          SetCurrentChartTypeColorOnMode(form.IsOneColorMode);
          SetCurrentChartTypeLineWidth(form.LineWidth);
          SetCurrentChartTypeLineColor(form.LineSelectedColor);


          this.SelectedChartThemeValue = form.SelectedChartThemeValue;
          if (!this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
          {
            this.SelectedPIPChartStyle = this.ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(SelectedChartThemeValue))?.Value?.PipChartStyleLayout;
          }
          // When the dialog reports a theme with a main layout, its colors, watermark and gradient
          // flags override the individual values copied above. The prior-day-close settings and
          // logarithmic mode are not part of this override.
          var selectedChartThemesModel = form.GetSelectedChartThemesModel();
          if (selectedChartThemesModel != null && selectedChartThemesModel.Value != null && selectedChartThemesModel.Value.MainChartStyleLayout != null)
          {
            SelectedChartBackgroundColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedChartBackgroundColor;
            SelectedChartGradientColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedChartGradientColor;
            SelectedPriceTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedPriceTextColor;
            SelectedDateTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedDateTextColor;
            SelectedStatusLineTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedStatusLineTextColor;
            SelectedDownCandleColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedDownCandleColor;
            SelectedUpCandleColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedUpCandleColor;
            SelectedOutlineWickColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedOutlineWickColor;
            WatermarkOpacity = selectedChartThemesModel.Value.MainChartStyleLayout.WatermarkOpacity;
            ColorPickerIsGradientChecked = selectedChartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientChecked;
            ColorPickerIsGradientAreaColorChecked = selectedChartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientAreaColorChecked;
            IsWatermarkDarkTheme = selectedChartThemesModel.Value.MainChartStyleLayout.IsWatermarkDarkTheme;
            SetCurrentChartTypeLineColor(selectedChartThemesModel.Value.MainChartStyleLayout.SelectedLineColor);
            // Pushes the theme's values back into the dialog so that it matches what was applied.
            form.SetPropertyValueFromSaveTheme(selectedChartThemesModel.Value.MainChartStyleLayout);
          }

          // UpdateTheme runs before the comparison refresh. Passing true also rebuilds the
          // comparison legend.
          UpdateTheme();
          this.HandleInitialOrUpdateComparisonSymbols(true);
          this.colorPickerDialogIsOpen = false;

          return;
        }

        if (result == DialogResult.Cancel)
        {
          // Restores every scalar style value from the snapshot taken before the dialog opened,
          // undoing any live preview.
          SelectedChartBackgroundColor = chartStyleModel.BackgroundSelectedColor;
          SelectedChartGradientColor = chartStyleModel.GradientSelectedColor;
          SelectedPriceTextColor = chartStyleModel.PriceTextSelectedColor;
          SelectedDateTextColor = chartStyleModel.DateTextSelectedColor;
          SelectedStatusLineTextColor = chartStyleModel.StatusLineTextSelectedColor;
          SelectedDownCandleColor = chartStyleModel.DownCandleSelectedColor;
          SelectedUpCandleColor = chartStyleModel.UpCandleSelectedColor;
          SelectedOutlineWickColor = chartStyleModel.OutlineWickSelectedColor;
          SelectedDisplayPriorDayCloseColor = chartStyleModel.DisplayPriorDayCloseSelectedColor;
          ColorPickerIsGradientChecked = chartStyleModel.IsGradientChecked;
          ColorPickerIsGradientAreaColorChecked = chartStyleModel.IsGradientAreaColorChecked;
          ColorPickerIsDisplayPriorDayCloseChecked = chartStyleModel.IsDisplayPriorDayCloseChecked;
          WatermarkOpacity = chartStyleModel.WatermarkOpacity;
          IsWatermarkDarkTheme = chartStyleModel.IsWatermarkDarkTheme;
          IsLogarithmicMode = chartStyleModel.IsLogarithmicMode;
          ChartType = chartStyleModel.ChartType;
          // The compare-type mode is taken from the dialog, while the line width comes from the
          // snapshot.
          this.SetComparisonSymbolsCompareTypeAnnotations(form.ComparisonSymbolCompareTypeMode);
          this.SetComparisonAnchorPointForDefault();
          this.SetComparisonSymbolsLineWidth(chartStyleModel.ComparisonSymbolLineWidth);
          // The three per-chart-type dictionaries are emptied and refilled from the snapshot, so
          // entries added during preview for other chart types are dropped.
          ChartTypeColorMode.Clear();
          foreach (var entry in chartStyleModel.ChartTypeColorMode)
          {
            ChartTypeColorMode[entry.Key] = entry.Value;
          }
          ChartTypeLineWidth.Clear();
          foreach (var entry in chartStyleModel.ChartTypeLineWidth)
          {
            ChartTypeLineWidth[entry.Key] = entry.Value;
          }
          ChartTypeLineColor.Clear();
          foreach (var entry in chartStyleModel.ChartTypeLineColor)
          {
            ChartTypeLineColor[entry.Key] = entry.Value;
          }
          // Writes the current chart type's entry again, using the snapshot value or, if the
          // snapshot had none, the default for that type. This means a key for the restored
          // ChartType is always present afterwards.
          SetCurrentChartTypeColorOnMode(chartStyleModel.ChartTypeColorMode.ContainsKey(ChartType) ? chartStyleModel.ChartTypeColorMode[ChartType] : defaultChartColorSettings.IsOneColorMode(ChartType));
          SetCurrentChartTypeLineWidth(chartStyleModel.ChartTypeLineWidth.ContainsKey(ChartType) ? chartStyleModel.ChartTypeLineWidth[ChartType] : defaultChartColorSettings.GetLineWidth(ChartType));
          SetCurrentChartTypeLineColor(chartStyleModel.ChartTypeLineColor.ContainsKey(ChartType) ? chartStyleModel.ChartTypeLineColor[ChartType] : defaultChartColorSettings.GetLineColor(ChartType));
          // The earnings menu and status menu take their colors from the restored background. The
          // status menu is passed the chart control's BackColor together with fixed red and pink
          // shades.
          _MenuToolBar.EarningsMenu.SetBackgroundColor(SelectedChartBackgroundColor);
          _MenuToolBar.StatusMenu.SetDynamicBackgroundColor(chart1.BackColor, Color.FromArgb(255, 196, 196), Color.FromArgb(255, 0, 0), Color.FromArgb(230, 93, 93), Color.FromArgb(255, 196, 196));
          this.SelectedChartThemeValue = chartStyleModel.SelectedChartThemeValue;
          if (!this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
          {
            this.SelectedPIPChartStyle = this.ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(SelectedChartThemeValue))?.Value?.PipChartStyleLayout;
          }
          UpdateTheme();
          this.colorPickerDialogIsOpen = false;
        }
      }
    }

    /// <summary>
    /// Live-preview handler raised by the dialog on each edit. It applies the same assignments as
    /// the OK branch, including a theme override, and then calls UpdateTheme. It does not refresh
    /// comparison data or clear colorPickerDialogIsOpen. A null sender is ignored, and any sender
    /// other than a ChartStylesDialog throws on the cast.
    /// </summary>
    private void OnPickerPropertyChanged(object sender)
    {
      if (sender != null)
      {
        ChartStylesDialog form = (ChartStylesDialog)sender;

        SelectedChartBackgroundColor = form.BackgroundSelectedColor;
        SelectedChartGradientColor = form.GradientSelectedColor;
        SelectedPriceTextColor = form.PriceTextSelectedColor;
        SelectedDateTextColor = form.DateTextSelectedColor;
        SelectedStatusLineTextColor = form.StatusLineTextSelectedColor;
        SelectedDownCandleColor = form.DownCandleSelectedColor;
        SelectedUpCandleColor = form.UpCandleSelectedColor;
        SelectedOutlineWickColor = form.OutlineWickSelectedColor;
        SelectedDisplayPriorDayCloseColor = form.DisplayPriorDayCloseSelectedColor;
        ColorPickerIsGradientChecked = form.IsGradientChecked;
        ColorPickerIsGradientAreaColorChecked = form.IsGradientAreaColorChecked;
        ColorPickerIsDisplayPriorDayCloseChecked = form.IsDisplayPriorDayCloseChecked;
        WatermarkOpacity = form.WatermarkOpacity;
        IsWatermarkDarkTheme = form.IsWatermarkDarkTheme;
        IsLogarithmicMode = form.IsLogarithmicMode;
        ChartType = form.ChartType;

        this.SetComparisonSymbolsCompareTypeAnnotations(form.ComparisonSymbolCompareTypeMode);
        this.SetComparisonAnchorPointForDefault();
        this.SetComparisonSymbolsLineWidth(form.ComparisonSymbolLineWidth);
        SetCurrentChartTypeColorOnMode(form.IsOneColorMode);
        SetCurrentChartTypeLineWidth(form.LineWidth);
        SetCurrentChartTypeLineColor(form.LineSelectedColor);

        this.SelectedChartThemeValue = form.SelectedChartThemeValue;
        if (!this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue))
        {
          this.SelectedPIPChartStyle = this.ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(SelectedChartThemeValue))?.Value?.PipChartStyleLayout;
        }
        var selectedChartThemesModel = form.GetSelectedChartThemesModel();
        if (selectedChartThemesModel != null && selectedChartThemesModel.Value != null && selectedChartThemesModel.Value.MainChartStyleLayout != null)
        {
          SelectedChartBackgroundColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedChartBackgroundColor;
          SelectedChartGradientColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedChartGradientColor;
          SelectedPriceTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedPriceTextColor;
          SelectedDateTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedDateTextColor;
          SelectedStatusLineTextColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedStatusLineTextColor;
          SelectedDownCandleColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedDownCandleColor;
          SelectedUpCandleColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedUpCandleColor;
          SelectedOutlineWickColor = selectedChartThemesModel.Value.MainChartStyleLayout.SelectedOutlineWickColor;
          WatermarkOpacity = selectedChartThemesModel.Value.MainChartStyleLayout.WatermarkOpacity;
          ColorPickerIsGradientChecked = selectedChartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientChecked;
          ColorPickerIsGradientAreaColorChecked = selectedChartThemesModel.Value.MainChartStyleLayout.ColorPickerIsGradientAreaColorChecked;
          IsWatermarkDarkTheme = selectedChartThemesModel.Value.MainChartStyleLayout.IsWatermarkDarkTheme;
          SetCurrentChartTypeLineColor(selectedChartThemesModel.Value.MainChartStyleLayout.SelectedLineColor);
          form.SetPropertyValueFromSaveTheme(selectedChartThemesModel.Value.MainChartStyleLayout);
        }

        UpdateTheme();
      }
    }

    /// <summary>
    /// Marks the chart as using the default layout entry before saving, so the saved layout records
    /// that theme value.
    /// </summary>
    private void OnSaveAsDefaultLayoutRequested(object sender)
    {
      if (sender != null)
      {
        this.SelectedChartThemeValue = ChartThemesHelper.DefaultLayoutDropdownValue;
        SaveCurrentLayoutAsDefault();
      }
    }

    /// <summary>
    /// IsDarkTheme is recomputed from the selected background before the theme colors and chart
    /// background are applied.
    /// </summary>
    private void UpdateTheme()
    {
      IsDarkTheme = SelectedChartBackgroundColor.IsDark();
      SetThemeColors();
      SetChartBackgroundColorsFromSelectedIfSet();
    }

    /// <summary>
    /// Refreshes comparison symbols. When ShouldRequestComparisonUpdate is true, the model is
    /// updated and update data is requested. Otherwise the model is prepared, initial data is
    /// requested, and the legend is optionally rebuilt. The JavaScript bridge and the colors are
    /// then synchronised whether or not any symbols are enabled.
    /// </summary>
    private void HandleInitialOrUpdateComparisonSymbols(bool setupComparisonLegend)
    {
      var hasComparisonSymbols = _enableComparisonSymbols != null && _enableComparisonSymbols.Any();
      // The tooltip flag is cleared on every call and set again only when symbols exist and the
      // help has not been marked as seen.
      this._comparisonShouldDisplayTooltip = false;
      if (hasComparisonSymbols)
      {
        if (!this._chartStyleUserSettings.ComparisonAlreadyDisplaySymbolLookupHelp)
        {
          this._comparisonShouldDisplayTooltip = true;
        }
        if (ShouldRequestComparisonUpdate())
        {
          UpdateEnabledComparisonModel();
          this.RequestSymbolUpdateData();
        }
        else
        {
          if (IsComparisonCompareTypeChange())
          {
            /*only reset status line when changed the compare interval*/
            ResetStatusLine();
            // Clearing the panel Tag along with the status line reset discards whatever was cached
            // there for the previous compare interval.
            flowLayoutPanelStatusLine.Tag = null;
          }
          PrepareEnabledComparisonModel(setupComparisonLegend);
          this.RequestSymbolInitialData();
          if (setupComparisonLegend)
          {
            this.SetupComparisonLegend();
          }
        }
      }

      // Only the enabled data entries whose Symbol is still in _enableComparisonSymbols are sent
      // to the chart script. The call is skipped when no bridge exists.
      this._chartJSBridgeExcuteScript?.ExecuteComparisonDataInit(this._enableComparisonDataSymbols.Where(x => this._enableComparisonSymbols.Contains(x.Symbol)).ToList());
      this.RemoveDisableComparisonDataPoints();
      this.UpdateComparisonDataPointsColor();
      UpdateComparisonLegendColor();
    }

    /// <summary>
    /// Display the custom tooltip to the Comparison Symbol element (FIRST ELEMENT in the array) &
    /// Display the tooltip the Anchor (SECOND ELEMENT in the array)
    /// </summary>
    private void DisplaySymbolLookupTooltip()
    {
      // Nothing is shown when no comparison symbol is enabled.
      EnabledComparisonSymbolData firstEnabledSymbol = this._enableComparisonDataSymbols.FirstOrDefault();

      if (firstEnabledSymbol == null)
      {
        return;
      }

      int parentTopLocation = 0;
      int parentLeftLocation = 0;

      // When docked, the Left and Top of every ancestor control are added up. For example,
      // ancestors at (10,20) and (100,50) give a left offset of 110 and a top offset of 70.
      if (_dockPanelMode)
      {
        for (Control c = this.Parent; c != null; c = c.Parent)
        {
          parentLeftLocation += c.Left;
          parentTopLocation += c.Top;
        }
      }

      // Show the symbol legend first, the comparision flow layout panel contain the item so ensure that is shown
      this.GetComparisonLegendForSymbol(firstEnabledSymbol.Symbol);

      // For example, Top 200 with a parent offset of 70 and a comparison panel height of 30 gives
      // 200 + 70 + 90 + 8 = 368.
      var comparisonSymbolTop = this.Top + parentTopLocation + (this.flowLayoutPanelComparison.Height * 3) + 8; // atleast 8px below
      var comparisonSymbolLeft = this.Left + parentLeftLocation + this.picLogoCompany.Width + 14; // atleast 14px to the right

      var comparisonSymbolAnchorControlTop = 0;
      var comparisonSymbolAnchorControlLeft = 0;
      // The anchor is found by a Tag equal to "ComparisonAnchor", ignoring case. If it is missing,
      // the anchor step keeps position (0,0).
      ComparisonSymbolAnchorControl comparisonSymbolAnchorControl = this.flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolAnchorControl>().FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));
      if (comparisonSymbolAnchorControl != null)
      {
        comparisonSymbolAnchorControlTop = comparisonSymbolTop;
        comparisonSymbolAnchorControlLeft = comparisonSymbolLeft + comparisonSymbolAnchorControl.Left - 13; // aligned to the left and extra room for arrow
      }

      var customToolTipSettingsModel = new CustomHelpTooltipSettingsModel();
      var symbolLookupToolTip = ChartGlobalSettings.Charts.HELP_POPUPS;
      // Steps come from the first HELP_POPUPS node: one message per child node. The first child is
      // placed at the symbol, and every later child at the anchor.
      if (symbolLookupToolTip.Count > 0)
      {
        // display from the Help Popups in file
        for (int i = 0; i < symbolLookupToolTip[0].ChildNodes.Count; i++)
        {
          var item = symbolLookupToolTip[0].ChildNodes[i];
          var title = XmlHelper.Property(XmlHelper.Node(item, "TITLE"), "VALUE", "Comparison Symbols");
          var description = XmlHelper.Property(XmlHelper.Node(item, "DESCRIPTION"), "VALUE", "Click the symbol textbox...");
          var buttonText = XmlHelper.Property(XmlHelper.Node(item, "BUTTON_TEXT"), "VALUE", "Done");
          customToolTipSettingsModel.Messages.Add(new CustomHelpTooltipMessageModel()
          {
            Title = title,
            Description = description,
            ButtonText = buttonText,
            Top = i == 0 ? comparisonSymbolTop : comparisonSymbolAnchorControlTop,
            Left = i == 0 ? comparisonSymbolLeft : comparisonSymbolAnchorControlLeft,
          });
        }
      }
      else
      {
        // add default tooltip helper
        customToolTipSettingsModel.Messages.Add(new CustomHelpTooltipMessageModel()
        {
          Title = "Comparison Symbols",
          Description = "Click the symbol to easily change it by typing in a new symbol",
          ButtonText = "Next",
          Top = comparisonSymbolTop,
          Left = comparisonSymbolLeft,
        });
        customToolTipSettingsModel.Messages.Add(new CustomHelpTooltipMessageModel()
        {
          Title = "Comparison Symbols",
          Description = "Click the Anchor icon to set a new Anchor for the Comparison Symbol(s)",
          ButtonText = "Done",
          Top = comparisonSymbolAnchorControlTop,
          Left = comparisonSymbolAnchorControlLeft,
        });
      }

      this._customHelpTooltipModal = new CustomHelpTooltipModal(customToolTipSettingsModel);

      // Only an OK result, which the last step's button produces, marks the help as seen. Closing
      // the modal any other way leaves it to appear again.
      if (this._customHelpTooltipModal.ShowDialog() == DialogResult.OK)
      {
        this.OnCustomHelpTooltipModalLastStepClicked();
      }
    }

    /// <summary>
    /// Persists the seen flag immediately, so HandleInitialOrUpdateComparisonSymbols will not set
    /// _comparisonShouldDisplayTooltip again, even in later sessions.
    /// </summary>
    private void OnCustomHelpTooltipModalLastStepClicked()
    {
      // do not display the help anymore after done
      this._comparisonShouldDisplayTooltip = false;
      this._chartStyleUserSettings.ComparisonAlreadyDisplaySymbolLookupHelp = true;
      this._chartStyleUserSettings.Save();
    }

    /// <summary>
    /// Applies the background to every StatusLabel in the status line panel. ToList takes a
    /// snapshot before the assignments are made.
    /// </summary>
    private void SetSeriesBackgroundColor(Color backgroundColor)
    {
      (from StatusLabel label in this.flowLayoutPanelStatusLine.Controls.OfType<StatusLabel>()
       select label).ToList().ForEach(x => x.SelectedBackgroundColor = backgroundColor);
    }
    /// <summary>
    /// Shows or hides the chart-specific menu items as a group, including all separators. Create
    /// Limit Alert is also hidden for demo logins, whatever the argument.
    /// </summary>
    private void ShowContextMenu(bool showContextmenuItems = true)
    {
      this._toolStripMenuItemCreateLimitAlert.Visible = !_connectionMaster.LoginManager.IsDemo && showContextmenuItems;
      this._toolStripMenuItemTimeFrame.Visible = showContextmenuItems;
      this._toolStripMenuItemSendTo.Visible = showContextmenuItems;
      this._toolStripMenuItemDuplicate.Visible = showContextmenuItems;
      this._toolStripMenuItemMarkUp.Visible = showContextmenuItems;
      this._toolStripMenuItemProperties.Visible = showContextmenuItems;
      this._toolStripMenuItemPinned.Visible = showContextmenuItems;
      this._toolStripMenuItemSaveToCloud.Visible = showContextmenuItems;
      this._toolStripMenuItemSaveAs.Visible = showContextmenuItems;
      this._toolStripMenuItemSaveAsDefault.Visible = showContextmenuItems;
      this._toolStripMenuItemUseBrowserInterface.Visible = showContextmenuItems;
      this._indicatorManagerToolStripMenuItem.Visible = showContextmenuItems;
      // The indicators item is changed only in development mode. Otherwise its visibility is left
      // as it is.
      if (GuiEnvironment.DevelopmentMode)
      {
        this._indicatorsToolStripMenuItem.Visible = showContextmenuItems;
      }
      this._modifyParameterToolStripMenuItem.Visible = showContextmenuItems;
      foreach (var separator in this.contextMenuStrip1.Items.OfType<ToolStripSeparator>())
      {
        separator.Visible = showContextmenuItems;
      }
      this._toolStripMenuItemDisplayBrowserDevToolInterface.Visible = showContextmenuItems;
      this._toolStripMenuItemSaveToCloud.Visible = showContextmenuItems;
      this._toolStripMenuItemSetBackgroundColor.Visible = showContextmenuItems;
      this._toolStripMenuItemShowAiTrades.Visible = showContextmenuItems;
    }

    /// <summary>
    /// Routes the call through MiscHelper.BeginInvokeIfRequired with this form, so the menu is
    /// shown by the form's UI thread. Cursor.Position is read when the delegate runs, not when this
    /// method is called.
    /// </summary>
    public void ShowContextStripMenu()
    {
      MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
      {
        this.contextMenuStrip1.Show(Cursor.Position);
      }));
    }
  }
}
