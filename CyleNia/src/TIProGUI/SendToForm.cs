/*
 * Composes a short social-network post about one symbol and sends it to Twitter, Facebook,
 * LinkedIn or StockTwits. The constructor reads its labels and prefixes from the XML config,
 * builds a first message from the cashtag, the alert description, a hashtag and a time string, and
 * starts a worker thread that asks for shortened links for the strategy config and the symbol
 * page. When the symbol link arrives, the worker marshals back to the UI thread, which applies the
 * checkbox state to the text and enables the checkbox. Ticking or clearing the box then inserts or
 * strips those links, and the send button hands the current text to a per-network method that
 * posts on its own thread and reports back through InvokeIfRequired. The two link fields are
 * written on the worker thread and read on the UI thread, and the checkbox preference is static,
 * so it carries over between instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class SendToForm : Form
    {
        /// <summary>
        /// Prefix plus config text; it stays null when the caller passes an empty config, and both
        /// RequestTinyUrl and UpdateBasedOnStrategyCheckbox test for that.
        /// </summary>
        private readonly string _configUrl;
        /// <summary>
        /// Null until RequestTinyUrl finishes; volatile because it is written on the worker thread
        /// and read on the UI thread. For the custom EOC and AI window types it holds a plain tag
        /// such as "AI_" plus the symbol instead of a link.
        /// </summary>
        private volatile string _tinyConfig;
        /// <summary>
        /// Shortened link for the symbol page; once it is non-null, RequestTinyUrl hands control to
        /// TinyUrlAvailable.
        /// </summary>
        private volatile string _tickyLink;
        private readonly string _twitterHashTag;
        /// <summary>
        /// Upper bound checked in textBox1_TextChanged; it falls back to 140 when the config gives
        /// no value.
        /// </summary>
        private readonly int _maxTwitterMessageLength;
        private AlertForm.SocialNetwork _network;
        private string _windowType;

        private string _urlPrefix;
        private string _tickyPrefix;

        /// <summary>
        /// Keyed by exchange; LoadSymbolTranslations keeps only the first entry it meets for each
        /// exchange.
        /// </summary>
        private Dictionary<string, SymbolTranslation.SymbolTranslationArgs> _symbolTranslations = new Dictionary<string, SymbolTranslation.SymbolTranslationArgs>();

        private string _symbol;
        private string _twitterSymbol;
        private string _timeString = "";
        private string _totalDataString = "";
        /// <summary>
        /// The user's own words with the symbol, hashtag, link and time removed, saved so that
        /// ticking the box again can append them after _totalDataString.
        /// </summary>
        private string _userMessage = "";
        /// <summary>
        /// Set by PostToStockTwits on the worker thread and shown by the UI callback when the chart
        /// upload fails.
        /// </summary>
        private string _errorMessage = "";

        /// <summary>
        /// When set, StockTwits sending uploads this image as a multipart post; when null, it sends
        /// a text-only request.
        /// </summary>
        private Image _chart;

        public Image Chart
        {
            get { return _chart; }
            set { _chart = value; }
        }

        /// <summary>
        /// Static, so the last choice made in any instance is used by the next non-Facebook form;
        /// it is saved on every send click.
        /// </summary>
        private static bool PreferredIncludeStrategyChecked = true;

        /// <summary>
        /// The alert may be null, which leaves the symbol and exchange empty. An empty config
        /// leaves _configUrl null, and initialMessage is used only when the alert has neither
        /// description field.
        /// </summary>
        public SendToForm(AlertForm.SocialNetwork network, RowData alert, string config, string windowType,string initialMessage = "")
        {
            InitializeComponent();
            
            // Facebook posts start without the strategy; other networks use the last preferred choice
            if (network == AlertForm.SocialNetwork.FBOOK)
            {
                this.includeStrategyCheckbox.Checked = false;
            }
            else
            {
                includeStrategyCheckbox.Checked = PreferredIncludeStrategyChecked;
            }

            Font = GuiEnvironment.FontSettings;

            Icon = GuiEnvironment.Icon;

            _network = network;
            _windowType = windowType;
            // Sets the send button label per network; any other value keeps the designer text, and
            // a missing phrase shows "***".
            switch (_network)
            {
                case AlertForm.SocialNetwork.TWEET:
                    sendToSocialButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "SEND_TWITTER"), "TEXT", "***");
                    break;
                case AlertForm.SocialNetwork.FBOOK:
                    sendToSocialButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "SEND_FACEBOOK"), "TEXT", "***");
                    break;
                case AlertForm.SocialNetwork.LINKEDIN:
                    sendToSocialButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "SEND_LINKEDIN"), "TEXT", "***");
                    break;
                case AlertForm.SocialNetwork.STWITS:
                    sendToSocialButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "SEND_STOCKTWITS"), "TEXT", "***");
                    break;
            }

            // Facebook and the two custom window types use the "in tweet" wording for the
            // checkbox; every other window uses the config wording.
            if (network == AlertForm.SocialNetwork.FBOOK || _windowType == "CUSTOM_EOC" || _windowType == "AI_STRATEGY_TRADE")
            {
                includeStrategyCheckbox.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "INCLUDE_STRATEGY_IN_TWEET"), "TEXT", "***");
            }
            else
            {
                includeStrategyCheckbox.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "INCLUDE_STRATEGY_CONFIG"), "TEXT", "***");
            }
            cancelButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "CANCEL"), "TEXT", "***");

            // RequestTinyUrl puts this in front of _configUrl, so the shortened address is this
            // prefix, then the window prefix, then the config.
            _urlPrefix = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "LINK_PREFIX"), "BASE", "");
            _tickyPrefix = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SEND_TO_DYNAMIC"), "PHRASES"), "TICKY_PREFIX"), "TEXT", "");

            LoadSymbolTranslations(GuiEnvironment.XmlConfig);

            // Alert, MultiStrategy and CompareCount share the alert-window prefix and TopList has
            // its own; any other window type leaves the prefix empty.
            string prefix = "";
            switch (_windowType)
            {
                case "Alert":
                    prefix = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***");
                    break;
                case "TopList":
                    prefix = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "CONFIG_PREFIX"), "BASE", "***");
                    break;
                case "MultiStrategy":
                    prefix = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***");
                    break;
                case "CompareCount":
                    prefix = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***");
                    break;
            }

            _symbol = "";
            if (alert != null)
            {
                _symbol = CommonAlertFields.GetSymbol(alert, "");
            }

            // some toplists don't have a config yet - this sets up the fail save so we do not get lengthy URL's
            if (config != "")
            {
                _configUrl = prefix + config;
            }

            // Started before the hashtag, cashtag and time fields below are set. The thread itself
            // reads only _configUrl, _urlPrefix, _tickyPrefix, _symbol and _windowType, all of
            // which are assigned above, so those assignments must stay ahead of this line.
            new Thread(RequestTinyUrl).Start();
            
            _twitterHashTag = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "TWITTER_HASH"), "TEXT", "***");
            _maxTwitterMessageLength = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "TEXT", 140);

            string exchange = "";
            if (alert != null)
            {
                exchange = CommonAlertFields.GetExchange(alert, "");
            }

            // The exchange chooses which regex translation, if any, reshapes the symbol into its
            // cashtag.
            _twitterSymbol = makeTwitterSymbol(_symbol, exchange);

            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES"), "SEND_SYMBOL_TO"), "TEXT", "***");
            // The window title phrase carries a {symbol} placeholder that is filled with the raw
            // symbol, without the cashtag form.
            Text = Text.Replace("{symbol}", _symbol);
            string textMessage;
            // An alert that carries either description field gets the formatted text; otherwise
            // the caller's initialMessage is used, which may be empty.
            if (alert != null && (alert.Data.ContainsKey(CommonAlertFields.DESCRIPTION) ||
                                  alert.Data.ContainsKey(CommonAlertFields.ALT_DESCRIPTION)))
            {
                DescriptionFormatter df = new DescriptionFormatter();
                textMessage = df.FormatAltDescription(alert);
            }
            else
            {
                textMessage = initialMessage;
            }

            _timeString = GetTimeString(alert);

            // With cashtag "$ABC", description "New high" and time string " 9:45", this gives
            // "$ABC New high " followed by the hashtag and then " 9:45".
            string message = _twitterSymbol + " " + textMessage + " " + _twitterHashTag + _timeString;

            // In that example selection starts at index 5, just after "$ABC ", and covers the
            // eight characters of "New high", so typing replaces only the description.
            int selectionStartIndex = _twitterSymbol.Length + 1;
            int selectionLength = textMessage.Length;

            if (network != AlertForm.SocialNetwork.FBOOK)
            {
                textBox1.Text = message;
            }
            else
            {
                textBox1.Text = "";
            }
            textBox1.Select(selectionStartIndex, selectionLength);
        }

        /// <summary>
        /// Reads each child of SOCIAL_NETWORKING/TWITTER_SYMBOL_TRANSLATIONS. An entry that lacks
        /// any of PATTERN, REPLACEMENT or EXCHANGE is skipped, and later entries for an exchange
        /// already present are ignored.
        /// </summary>
        private void LoadSymbolTranslations(List<XmlNode> appConfig)
        {
            foreach (XmlElement node in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(appConfig, "SOCIAL_NETWORKING"), "TWITTER_SYMBOL_TRANSLATIONS")))
            {
                var symbolTranslation = new SymbolTranslation.SymbolTranslationArgs();
                string pattern = XmlHelper.Property(node, "PATTERN", null);
                string replacement = XmlHelper.Property(node, "REPLACEMENT", null);
                string exchange = XmlHelper.Property(node, "EXCHANGE", null);
                if(pattern != null && replacement != null && exchange != null)
                {
                    symbolTranslation.Pattern = pattern;
                    symbolTranslation.Replacement = replacement;

                    if (!_symbolTranslations.ContainsKey(exchange))
                    {
                        _symbolTranslations.Add(exchange, symbolTranslation);
                    }
                }
            }
        }

        /// <summary>
        /// Returns " H:mm" plus a zone suffix, with the short date added when the day differs from
        /// today in the export zone. It returns "" when the alert has no time, is under two minutes
        /// old, or when any step throws. For example, an alert at 9:30 standard time seen at 9:40
        /// the same day gives " 9:30" followed by SHORT_STANDARD.
        /// </summary>
        private static string GetTimeString(RowData alert)
        {
            try
            {
                var time = CommonAlertFields.GetTime(alert);

                if (!time.HasValue) return "";

                var timeVal = time.Value;

                // Only send time with the alert if the alert is a little old
                var timeToAdd = new TimeSpan(0, 2, 0);
                if (ServerFormats.Now - timeVal < timeToAdd)
                    return "";


                // The export zone id comes from the TEXT of OPTIONS/TIMEZONES/TIME; an unknown id
                // makes FindSystemTimeZoneById throw, and the catch below turns that into "".
                var timeNode = XmlHelper.Select(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "OPTIONS"), "TIMEZONES"), "TIME"));
                var timeToExport = TimeZoneInfo.FindSystemTimeZoneById(XmlHelper.Property(timeNode, "TEXT", "***"));
                var time_1 = GuiEnvironment.ConvertTimeCheckingKindProperty(timeVal, ServerFormats.CurrentTimeZone, timeToExport);
                // Picks the daylight or standard suffix by testing the converted time, not the
                // current time.
                var suffix = (timeToExport.IsDaylightSavingTime(time_1)) ? XmlHelper.Property(timeNode, "SHORT_DAYLIGHT", "") : XmlHelper.Property(timeNode, "SHORT_STANDARD", "");
                var date = "";
                var nowOurTime = TimeZoneInfo.ConvertTime(DateTime.Now, timeToExport);
                // Today is measured in the export zone, so an alert from yesterday there gets its
                // date appended.
                if (time_1.Date != nowOurTime.Date) date = " " + time_1.ToShortDateString();
                return " " + time_1.ToString("H:mm") + suffix + date;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs on the worker thread started by the constructor, and network calls happen here. The
        /// config link is shortened only when _configUrl is non-empty, and the custom EOC and AI
        /// windows then replace it with a fixed tag. The symbol link is always requested, and only
        /// a non-null result triggers the UI update, so without it the checkbox stays disabled as
        /// the designer leaves it.
        /// </summary>
        void RequestTinyUrl()
        {
            if (_configUrl != null && _configUrl != "")
            {
                _tinyConfig = GuiEnvironment.makeTinyURL(_urlPrefix + _configUrl);
            }

            if (_windowType == "CUSTOM_EOC")
            {
                _tinyConfig = "EOC_" + _symbol;
            }

            if (_windowType == "AI_STRATEGY_TRADE")
            {
                _tinyConfig = "AI_" + _symbol;
            }
            
            _tickyLink = GuiEnvironment.makeTinyURL(_tickyPrefix + _symbol);

            if (_tickyLink != null)
            {
                this.InvokeIfRequired(TinyUrlAvailable);
            }

        }

        /// <summary>
        /// Runs on the UI thread. It applies the checkbox state first, since the box may already be
        /// ticked from the saved preference, and only then lets the user toggle it.
        /// </summary>
        private void TinyUrlAvailable()
        {
            UpdateBasedOnStrategyCheckbox();
            includeStrategyCheckbox.Enabled = true;
        }

        /// <summary>
        /// Builds the cashtag by prefixing "$". For an exchange with a translation the regex is
        /// applied first; for example, a pattern "\." with replacement "-" turns "BRK.B" into
        /// "$BRK-B". A symbol that does not match keeps its original form.
        /// </summary>
        private string makeTwitterSymbol(string symbol, string exchange)
        {
            if (_symbolTranslations.ContainsKey(exchange))
            {
                var translationParts = _symbolTranslations[exchange];
                var result = symbol;

                try
                {
                    if (Regex.IsMatch(symbol, translationParts.Pattern))
                    {
                        result = Regex.Replace(symbol, translationParts.Pattern, translationParts.Replacement);
                    }
                }
                catch { } //We do not want to fail because of bad pattern/replacement configuration, prefer default to unmatch

                return "$" + result;
            }
            return "$" + symbol;
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The preference is stored as soon as the send starts; the send itself finishes later on
        /// its own thread.
        /// </summary>
        private void sendToSocialButton_Click(object sender, EventArgs e)
        {
            switch (_network)
            {
                case AlertForm.SocialNetwork.TWEET:
                    SendToTwitter();
                    break;
                case AlertForm.SocialNetwork.FBOOK:
                    SendToFacebook();
                    break;
                case AlertForm.SocialNetwork.LINKEDIN:
                    SendToLinkedIn();
                    break;
                case AlertForm.SocialNetwork.STWITS:
                    SendToStockTwits();
                    break;
            }

            PreferredIncludeStrategyChecked = includeStrategyCheckbox.Checked;
        }

        /// <summary>
        /// Each toggle rewrites the whole message, then returns focus to the text box so the user
        /// can keep typing.
        /// </summary>
        private void includeStrategyCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateBasedOnStrategyCheckbox();
            textBox1.Focus();
        }

        /// <summary>
        /// With the box ticked, Facebook puts the cashtag, hashtag and link at the front; other
        /// networks insert the config link before the hashtag and the symbol link after it, and the
        /// custom and chart windows rebuild the text from _totalDataString and _userMessage. With
        /// the box cleared, the same pieces are stripped out again.
        /// </summary>
        private void UpdateBasedOnStrategyCheckbox()
        {
            // Returns while a config exists but neither link has arrived yet; TinyUrlAvailable
            // calls this method again once the links are in.
            if (_configUrl != null && _tinyConfig == null && _tickyLink == null)
            {
                return;
            }
            
            var currentText = textBox1.Text;
            var newText = "";

            if (includeStrategyCheckbox.Checked)
            {
                if (_network == AlertForm.SocialNetwork.FBOOK)
                {

                    newText = currentText.Replace(_twitterSymbol + " ", "").Replace(_twitterHashTag + " ", "").Replace(_tickyLink, "");
                    newText = _twitterSymbol + " " + _twitterHashTag + " " + _tickyLink + " " + currentText;

                }
                else
                {

                    newText = currentText.Replace(_tinyConfig + " ", "");
                    newText = currentText.Replace(" " + _tickyLink, "");

                    if (_windowType != "CUSTOM_EOC" && _windowType != "AI_STRATEGY_TRADE" && _windowType != "CHART")
                    {
                        // For "$ABC New high #h 9:45" this gives "$ABC New high " plus the config
                        // link, " #h ", the symbol link and " 9:45".
                        newText = newText.Replace(" " + _twitterHashTag, " " + _tinyConfig + " " + _twitterHashTag + " " + _tickyLink);
                    }
                    else
                    {
                        // The data may have been loaded after the window was created
                        // In this case, fall back to the default values.
                        if (_totalDataString == "" || _totalDataString == null)
                        {
                            _totalDataString = _twitterSymbol + " " + _twitterHashTag + " " + _tickyLink + " " + _timeString + " ";
                        }

                        newText = _totalDataString + _userMessage;
                    }
                }
            }
            else
            {
                if (_windowType == "CUSTOM_EOC" || _windowType == "AI_STRATEGY_TRADE" || _windowType == "CHART")
                {
                    // Strips the generated pieces and keeps only what the user typed; the time
                    // string is removed separately below because it has no trailing space.
                    var messageWithoutData = currentText.Replace(_twitterSymbol + " ", "").Replace(_twitterHashTag + " ", "").Replace(_tickyLink + " ","");

                    if (_timeString.Length > 0)
                    {
                        messageWithoutData = messageWithoutData.Replace(_timeString, "");
                    }
                    // Saved so that ticking the box again can put the user's words back after the
                    // data.
                    _userMessage = messageWithoutData.Trim();
                    newText = _userMessage;
                }
                else if (_network == AlertForm.SocialNetwork.FBOOK)
                {
                    newText = currentText.Replace(_twitterSymbol + " ", "").Replace(_twitterHashTag + " ", "").Replace(_tickyLink, "").Trim();
                }
                else
                {
                    // When there is no config link, the text is left as it is.
                    newText = string.IsNullOrEmpty(_tinyConfig) ? currentText : currentText.Replace(_tinyConfig + " ", "");
                }
            }

            // Setting Text moves the caret, so the old selection is read first and put back
            // afterwards; the try/catch keeps a failed restore from ending the handler.
            int selectionStart = textBox1.SelectionStart;
            int selectionLength = textBox1.SelectionLength;

            textBox1.Text = newText;
            try
            {
                //Attempt to restore position.
                textBox1.Select(selectionStart, selectionLength);
            }
            catch{}
        }

        /// <summary>
        /// Fires on every programmatic change as well, so each rewrite above also refreshes the
        /// counter and enables or disables the send button.
        /// </summary>
        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            int messageLength = textBox1.Text.Length;
            messageLengthLabel.Text = messageLength.ToString() + " " + XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES"), "CHARACTERS"), "TEXT", "***");
            if (messageLength > _maxTwitterMessageLength)
            {
                messageLengthLabel.ForeColor = Color.Red;
                sendToSocialButton.Enabled = false;
            }
            else
            {
                messageLengthLabel.ForeColor = Color.Black;
                sendToSocialButton.Enabled = true;
            }
        }

        # region Twitter

        /// <summary>
        /// The text is read on the UI thread before the worker starts. With both stored tokens, and
        /// the external composer not forced, it posts directly, shows the result, and opens the
        /// browser composer only when the request fails. Without tokens it goes straight to the
        /// composer.
        /// </summary>
        private void SendToTwitter()
        {
            
            sendToSocialButton.Enabled = false;
            string outgoingMessage = textBox1.Text;

            new Thread(() =>
                {
                    SocialSettings socialSetting = new SocialSettings();
                    // only send twitter request if there are tokens, otherwise open a twitter compose thingy
                    if (!string.IsNullOrEmpty(socialSetting.oAuthTokenTwitter) && !string.IsNullOrEmpty(socialSetting.oAuthTokenSecretTwitter) && !GuiEnvironment.TwitterUseExternalComposer)
                    {
                        TwitterRequest request = new TwitterRequest(outgoingMessage, this, null);
                        
                        this.InvokeIfRequired(() =>
                            {
                                txtComments.ForeColor = request.SuccessColor;
                                txtComments.Text = request.Message;
                                changeCancelButtonLabel(request.SuccessColor);
                                // if the request was successful don't show the composer
                                if (!request.Success)
                                {
                                    OpenTwitterComposer(outgoingMessage);
                                }
                            });


                    }
                    else
                    {
                        OpenTwitterComposer(outgoingMessage);
                    }

                }).Start();
        }

        /// <summary>
        /// URL-encodes the message and opens the Twitter intent address with Process.Start, which
        /// hands it to the default browser.
        /// </summary>
        private void OpenTwitterComposer(string message)
        {
            var client = new oAuthTwitter();
            var encoded = client.UrlEncode(message);
            System.Diagnostics.Process.Start("https://twitter.com/intent/tweet?text=" + encoded);
        }

        # endregion

        # region Facebook

        /// <summary>
        /// Also passes the config link. The send button comes back only on failure, so a successful
        /// post cannot be sent twice.
        /// </summary>
        private void SendToFacebook()
        {
            sendToSocialButton.Enabled = false;
            string outgoingMessage = textBox1.Text;

            new Thread(() =>
            {
                FacebookRequest request = new FacebookRequest(outgoingMessage, this, _tinyConfig);

                this.InvokeIfRequired(() =>
                {
                    txtComments.ForeColor = request.SuccessColor;
                    txtComments.Text = request.Message;
                    changeCancelButtonLabel(request.SuccessColor);
                    sendToSocialButton.Enabled = !request.Success;
                });

            }).Start();
        }

        # endregion

        # region LinkedIn

        /// <summary>
        /// Same pattern as Facebook: the text is captured on the UI thread, the request runs on a
        /// worker, and the button is re-enabled only when the post fails.
        /// </summary>
        private void SendToLinkedIn()
        {
            sendToSocialButton.Enabled = false;
            string outgoing = textBox1.Text;

            new Thread(() =>
            {
                LinkedInRequest request = new LinkedInRequest(outgoing, this);

                this.InvokeIfRequired(() =>
                {
                    txtComments.ForeColor = request.SuccessColor;
                    txtComments.Text = request.Message;
                    changeCancelButtonLabel(request.SuccessColor);
                    sendToSocialButton.Enabled = !request.Success;
                });

            }).Start();
        }

        # endregion

        # region StockTwits

        /// <summary>
        /// Without a chart, a form-style "body=" string goes through StockTwitRequest. With a
        /// chart, PostToStockTwits sends a multipart upload, and this shows "Success!" or the
        /// stored error in green or red.
        /// </summary>
        private void SendToStockTwits()
        {
            sendToSocialButton.Enabled = false;
            if (_chart == null)
            {
                string outgoingMessage = "body=" + textBox1.Text;
                new Thread(() =>
                {
                    StockTwitRequest request = new StockTwitRequest(outgoingMessage, this);
                    this.InvokeIfRequired(() =>
                    {
                        txtComments.ForeColor = request.SuccessColor;
                        txtComments.Text = request.Message;
                        changeCancelButtonLabel(request.SuccessColor);
                        sendToSocialButton.Enabled = !request.Success;
                    });
                }).Start();
                return;
            }
            new Thread(() => 
            { 
                bool success = PostToStockTwits();

                this.InvokeIfRequired(() =>
                {
                    if (success)
                    {
                        txtComments.ForeColor = Color.Green;
                    }
                    else
                    {
                        txtComments.ForeColor = Color.Red;
                    }
                    
                    if(success){
                        txtComments.Text = "Success!";
                    } else {
                        txtComments.Text = _errorMessage;
                    }
                    changeCancelButtonLabel(Color.Green);
                    sendToSocialButton.Enabled = !success;
                });
            }).Start();
        }

        /// <summary>
        /// A GUID name in the temp folder keeps concurrent sends from colliding; PostToStockTwits
        /// deletes the file afterwards.
        /// </summary>
        private string SaveChartToTempFile(){
            string tempFileLocation = System.IO.Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".png";
            _chart.Save(tempFileLocation);
            return tempFileLocation;
        }
        
        /// <summary>
        /// Runs on the worker thread. It refreshes the StockTwits token first and then reads it
        /// back from SocialSettings, so that order matters. It posts access_token, body and the
        /// chart as one multipart form. It returns true on a success status; otherwise it returns
        /// false and leaves the reason phrase or exception message in _errorMessage.
        /// </summary>
        private bool PostToStockTwits(){
            bool result = false;
            oAuthStockTwits oauth = new oAuthStockTwits();
            StockTwitRequest.GetStockTwitsToken(this, oauth);

            SocialSettings socialSetting = new SocialSettings();
            
            HttpContent messageBody = new StringContent(textBox1.Text);
            HttpContent accessToken = new StringContent(socialSetting.oAuthTokenStockTwits);

            string tempFileLocation = SaveChartToTempFile();
            
            FileStream chart = new FileStream(tempFileLocation, FileMode.Open, FileAccess.Read);
            HttpContent chartContent = new StreamContent(chart);
            chartContent.LoadIntoBufferAsync(chart.Length);
            chartContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
            chartContent.Headers.ContentDisposition.Name = "\"chart\"";
            chartContent.Headers.ContentDisposition.FileName = "\"chart.png\"";
            chartContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            
            string requestString = "https://api.stocktwits.com/api/2/messages/create.json";

            using (var client = new HttpClient())
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(accessToken, "\"access_token\"");
                form.Add(messageBody, "\"body\"");
                form.Add(chartContent, "chart", "chart.png");
            
                try
                {
                    // Result blocks until the response arrives, which is why the caller runs this
                    // off the UI thread; any failure during the send lands in the catch.
                    HttpResponseMessage response = client.PostAsync(requestString, form).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        _errorMessage = "";
                        result = true;
                    }
                    else
                    {
                        _errorMessage = response.ReasonPhrase;
                        result = false;
                    }
                }
                catch(Exception e){
                    _errorMessage = e.Message;
                    result = false;
                }
            }
            // The temp file is removed after the request, whether it succeeded or failed.
            if(System.IO.File.Exists(tempFileLocation)){
                System.IO.File.Delete(tempFileLocation);
            }

            return result;
        }
        
        # endregion

        #region Common

        /// <summary>
        /// Only the green success colour relabels Cancel with the DONE phrase; any other colour
        /// leaves the label unchanged.
        /// </summary>
        void changeCancelButtonLabel(Color c)
        {
            if (c == Color.Green)
            {
                cancelButton.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "DONE"), "TEXT", "***");
            }
        }

        # endregion
        
        /// <summary>
        /// Disposes the designer component container before the base form cleans up its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;
        private TextBox textBox1;
        private Button sendToSocialButton;
        private Button cancelButton;
        private Label txtComments;
        private CheckBox includeStrategyCheckbox;
        private Label messageLengthLabel;

        /// <summary>
        /// Designer layout. The checkbox starts disabled until TinyUrlAvailable enables it, the
        /// "test" text is replaced by the constructor, and the send button carries DialogResult.OK.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SendToForm));
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.sendToSocialButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.txtComments = new System.Windows.Forms.Label();
            this.includeStrategyCheckbox = new System.Windows.Forms.CheckBox();
            this.messageLengthLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.Location = new System.Drawing.Point(12, 12);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(595, 72);
            this.textBox1.TabIndex = 0;
            this.textBox1.Text = "test";
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // sendToSocialButton
            // 
            this.sendToSocialButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.sendToSocialButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.sendToSocialButton.Location = new System.Drawing.Point(12, 113);
            this.sendToSocialButton.Name = "sendToSocialButton";
            this.sendToSocialButton.Size = new System.Drawing.Size(150, 23);
            this.sendToSocialButton.TabIndex = 1;
            this.sendToSocialButton.Text = "Send";
            this.sendToSocialButton.UseVisualStyleBackColor = true;
            this.sendToSocialButton.Click += new System.EventHandler(this.sendToSocialButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cancelButton.Location = new System.Drawing.Point(168, 113);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(150, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // txtComments
            // 
            this.txtComments.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtComments.Location = new System.Drawing.Point(324, 113);
            this.txtComments.Name = "txtComments";
            this.txtComments.Size = new System.Drawing.Size(289, 32);
            this.txtComments.TabIndex = 3;
            // 
            // includeStrategyCheckbox
            // 
            this.includeStrategyCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.includeStrategyCheckbox.AutoSize = true;
            this.includeStrategyCheckbox.Enabled = false;
            this.includeStrategyCheckbox.Location = new System.Drawing.Point(12, 90);
            this.includeStrategyCheckbox.Name = "includeStrategyCheckbox";
            this.includeStrategyCheckbox.Size = new System.Drawing.Size(193, 17);
            this.includeStrategyCheckbox.TabIndex = 4;
            this.includeStrategyCheckbox.Text = "Include Strategy Config in Message";
            this.includeStrategyCheckbox.UseVisualStyleBackColor = true;
            this.includeStrategyCheckbox.CheckedChanged += new System.EventHandler(this.includeStrategyCheckbox_CheckedChanged);
            // 
            // messageLengthLabel
            // 
            this.messageLengthLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.messageLengthLabel.AutoSize = true;
            this.messageLengthLabel.Location = new System.Drawing.Point(508, 91);
            this.messageLengthLabel.Name = "messageLengthLabel";
            this.messageLengthLabel.Size = new System.Drawing.Size(66, 13);
            this.messageLengthLabel.TabIndex = 5;
            this.messageLengthLabel.Text = "0 characters";
            this.messageLengthLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // SendToForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(619, 148);
            this.Controls.Add(this.messageLengthLabel);
            this.Controls.Add(this.includeStrategyCheckbox);
            this.Controls.Add(this.txtComments);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.sendToSocialButton);
            this.Controls.Add(this.textBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SendToForm";
            this.Text = "Send To";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

}
