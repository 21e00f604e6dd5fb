/*
 * Shows sector classification labels and a business summary for the symbol in the single-stock
 * window. setSingleStockWindowInstance caches the window's controls and subscribes to its
 * top-list, combo-symbol and form-loaded events; the summary handler is attached only once the
 * form loads. A valid top-list row fills the labels and shows the grid, while an invalid row or a
 * new combo symbol clears them. profileData turns the current contents into plain text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public class ProfileTab : TabItem, IMasterWindowResize
    {

        WPF_SingleStock _mainWindow;
        Grid _profileGrid;
        Expander _expander;
        TextBox _textArea;
        RowData _currentRowData;
        Label _lblSectorValue;
        Label _lblSubSectorValue;
        Label _lblIndGroupValue;
        Label _lblIndustryValue;
        Label _lblSubIndustryValue;

        /// <summary>
        /// Counts resize calls up to 2 so that the first call is skipped.
        /// </summary>
        int initializationTally = 0;
        const int SCROLLBAR_WIDTH = 7;

        public ProfileTab() : base()
        {

        }

        public void setSingleStockWindowInstance(WPF_SingleStock instance)
        {
            _mainWindow = instance;
            _expander = instance.expanderProfile;
            _textArea = instance.textAreaProfile;
            _lblSectorValue = instance.lblSectorValue;
            _lblSubSectorValue = instance.lblSubSectorValue;
            _lblIndGroupValue = instance.lblIndGroupValue;
            _lblIndustryValue = instance.lblIndustryValue;
            _lblSubIndustryValue = instance.lblSubIndustryValue;
            _profileGrid = _mainWindow.profileGrid;
            _mainWindow.receiveTopListDataEvent += new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.receiveSymbolFromComboEvent += new WPF_SingleStock.ReceiveSymbolFromCombo(MainWindow_receiveSymbolFromComboEvent);
            _mainWindow.formLoadedEvent += new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
        }

        /// <summary>
        /// The first call only advances the tally to 1; from the second call on, the summary box is
        /// resized every time. Example: a width of 400 gives 393. A width under 7 leaves the box's
        /// width unchanged but still left-aligns it.
        /// </summary>
        public void onMasterWindowResize(SizeChangedEventArgs e)
        {
            if (initializationTally != 2) initializationTally++;
            if (initializationTally == 2)
            {
                if ((e.NewSize.Width - SCROLLBAR_WIDTH) >= 0)
                {
                    _textArea.Width = e.NewSize.Width - SCROLLBAR_WIDTH;
                }
                _textArea.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Because the subscription happens here, profile info raised before the form loads is not
        /// shown.
        /// </summary>
        void _MaininWindow_formLoadedEvent(double mainWindowWidth)
        {
            _mainWindow.onCompanyProfileInfo += new WPF_SingleStock.ReceivedCompanyProfileInfo(_mainWindow_onCompanyProfileInfo);
        }

        void _mainWindow_onCompanyProfileInfo(CompanyProfileInfo profile)
        {
            // Invoke blocks the caller until the UI thread has set the text; ScrollToHome shows
            // the start of each new summary.
            this.Dispatcher.Invoke(() =>
            {
                _textArea.Text = profile.Summary;
                _textArea.ScrollToHome();
            });
        }

        /// <summary>
        /// Clears the old labels and summary as soon as a symbol is picked from the combo.
        /// </summary>
        void MainWindow_receiveSymbolFromComboEvent(string symbol)
        {
            clearLabelData();
        }

        void MainWindow_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {

			// Valid rows show the grid and fill the labels; otherwise the labels and summary are
			// cleared and the grid is hidden.
			if (validDataReceived == true)
            {
                _currentRowData = rowData;
                visiblityOfFixedLabels(true);
                populateProfilePanel(rowData);
            }
            else
            {
                clearLabelData();
                visiblityOfFixedLabels(false);
            }
        }

        /// <summary>
        /// A missing field gives an empty label.
        /// </summary>
        void populateProfilePanel(RowData rowData)
        {
            _lblSectorValue.Content = rowData.GetAsString("c_D_Sector", "");
            _lblSubSectorValue.Content = rowData.GetAsString("c_D_SubSector", "");
            _lblIndGroupValue.Content = rowData.GetAsString("c_D_IndGrp", "");
            _lblIndustryValue.Content = rowData.GetAsString("c_D_Industry", "");
            _lblSubIndustryValue.Content = rowData.GetAsString("c_D_SubIndustry", "");
        }

        /// <summary>
        /// Also clears the summary text, which otherwise changes only when new profile info
        /// arrives.
        /// </summary>
        void clearLabelData()
        {
            _textArea.Text = "";
            _lblSectorValue.Content = "";
            _lblSubSectorValue.Content = "";
            _lblIndGroupValue.Content = "";
            _lblIndustryValue.Content = "";
            _lblSubIndustryValue.Content = "";
        }

        /// <summary>
        /// Hidden keeps the grid's layout space rather than collapsing it.
        /// </summary>
        void visiblityOfFixedLabels(bool value)
        {
            if (value == true)
            {
                _profileGrid.Visibility = Visibility.Visible;
            }
            else
            {
                _profileGrid.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Also drops the profile-info handler; removing it does nothing if the form never loaded
        /// and the handler was never added.
        /// </summary>
        public void unLoadEventHandlers()
        {
            _mainWindow.receiveTopListDataEvent -= new WPF_SingleStock.ReceiveTopListData(MainWindow_receiveTopListDataEvent);
            _mainWindow.receiveSymbolFromComboEvent -= new WPF_SingleStock.ReceiveSymbolFromCombo(MainWindow_receiveSymbolFromComboEvent);
            _mainWindow.formLoadedEvent -= new WPF_SingleStock.OnFormLoaded(_MaininWindow_formLoadedEvent);
            _mainWindow.onCompanyProfileInfo -= new WPF_SingleStock.ReceivedCompanyProfileInfo(_mainWindow_onCompanyProfileInfo);
        }

        /// <summary>
        /// Builds a plain-text copy of the tab, with one 'Name: value' line per label followed by
        /// the summary; a null label content gives an empty value. Any exception returns its
        /// message and stack trace in place of the text.
        /// </summary>
        public string profileData()
        {
            string profileTabString = "";
            try
            {
                profileTabString = "Sector: " + _lblSectorValue.Content?.ToString() + Environment.NewLine;
                profileTabString += "SubSector: " + _lblSubSectorValue.Content?.ToString() + Environment.NewLine;
                profileTabString += "Industry Group: " + _lblIndGroupValue.Content?.ToString() + Environment.NewLine;
                profileTabString += "Industry: " + _lblIndustryValue.Content?.ToString() + Environment.NewLine;
                profileTabString += "Sub Industry: " + _lblSubIndustryValue.Content?.ToString() + Environment.NewLine;
                profileTabString += "Business Summary:"+Environment.NewLine;
                profileTabString+=_textArea.Text + Environment.NewLine;
            }
            catch(Exception e)
            {
                profileTabString = "Got exception in profile tab. " + e.Message + ", st=" + e.StackTrace;
            }
            return profileTabString;
        }

 
    }
}
