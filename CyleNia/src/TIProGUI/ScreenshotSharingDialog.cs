/*
 * Shows a dialog that uploads a screenshot to a sharing endpoint and then offers the returned link
 * for copying, opening in a browser or tweeting. Nothing is sent until the form is first shown.
 * The Shown handler builds the form fields and PNG parts, posts them through UploadFilesAsync, and
 * passes the reply bytes to ProcessResponse. ProcessResponse writes either the link or an error
 * into the read-only text box. That text box is the only store of the link: copy, open and tweet
 * all read it from there. Tweeting either posts directly on a worker thread when both OAuth tokens
 * are set, or opens a browser intent URL, which is also the fallback when a direct post fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One part of a multipart form: Name is the form field, Filename is the name reported to the
    /// server, and Stream supplies the bytes.
    /// </summary>
    public class UploadFile
    {
        public UploadFile()
        {
            // Default content type for parts that do not set one; the dialog always sets
            // image/png.
            this.ContentType = "application/octet-stream";
        }

        public string Name { get; set; }
        public string Filename { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// UploadFilesAsync copies this stream from its current position to the end and does not
        /// dispose it, so callers rewind it beforehand.
        /// </summary>
        public Stream Stream { get; set; }
    }


    public class ScreenshotSharingDialog : Form
    {
        /// <summary>
        /// Sent as the fileToUpload part and written to disk by the Save button.
        /// </summary>
        private Image _screenshot;
        /// <summary>
        /// May be null; the upload then has one part, and SendTweet passes no image bytes.
        /// </summary>
        private Image _screenshotTwitter;
        /// <summary>
        /// Base name without extension; ".png" is appended for the upload parts.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Extra form fields for the upload; Chart messages also read the keys "symbol",
        /// "timeframe" and "companyname" in CreateMessage, which throws KeyNotFoundException if one
        /// is missing.
        /// </summary>
        private readonly Dictionary<string, string> _parameters;
        private List<XmlNode> _phrases;
        private List<XmlNode> _socialNetwork;
        /// <summary>
        /// Only its two Twitter token fields are read, by IsTwitterEnhanced.
        /// </summary>
        private SocialSettings _socialMediaConfig;

        private IContainer components;
        private TextBox textBoxScreenshotLink;
        private Button buttonOk;
        private Button buttonCancel;
        private Button buttonCopy;
        private Button buttonSave;
        private SaveFileDialog saveFileDialog1;
        private Label labelCopyNotification;
        private ImageList imageList1;
        private Label labelTwitter;
        private Button btnTwitter;

        /// <summary>
        /// Chooses which endpoint setting and which tweet template are used.
        /// </summary>
        public enum ScreenSharingType
        {
            /// <summary>
            /// Sharing quotes chart
            /// </summary>
            Chart,
            /// <summary>
            /// Sharing stock race
            /// </summary>
            StockRace
        }
        private ScreenSharingType _sharingType;

        public ScreenshotSharingDialog(Image screenshot, Image screenshotTwitter, string fileName, Dictionary<string, string> parameters, ScreenSharingType sharingType)
        {
            // Must run first: imageList1, btnTwitter and the labels that PopulateStrings sets
            // exist only after it.
            InitializeComponent();

            // Scales the first image-list image to the button's size and replaces the designer's
            // ImageList image with it.
            Image image = CollaborateForm.resizeImage(imageList1.Images[0], btnTwitter.Size);
            btnTwitter.Image = image;

            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES");
            _socialNetwork = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES");
            _socialMediaConfig = new SocialSettings();

            _screenshot = screenshot;
            _screenshotTwitter = screenshotTwitter;
            _fileName = fileName;

            _sharingType = sharingType;

            _parameters = parameters;

            // Replaces the designer texts with configured ones. The upload itself starts later, in
            // the Shown handler.
            PopulateStrings();
        }

        private void buttonCopy_Click(object sender, EventArgs e)
        {
            // Hidden first so that the notice shows only after a real copy; Clipboard.SetText
            // throws on an empty string, which the check avoids.
            labelCopyNotification.Visible = false;
            if (!string.IsNullOrEmpty(textBoxScreenshotLink.Text))
            {
                Clipboard.SetText(textBoxScreenshotLink.Text);
                labelCopyNotification.Visible = true;
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            saveFileDialog1.FileName = _fileName;
            // Only the first save falls back to My Pictures; after that, whatever InitialDirectory
            // the dialog holds is kept.
            if (string.IsNullOrEmpty(saveFileDialog1.InitialDirectory))
                saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Always writes the main screenshot as PNG, whatever extension the user types.
                _screenshot.Save(saveFileDialog1.FileName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Modal and blocking; GetDialog below builds the same dialog but leaves showing it to the
        /// caller.
        /// </summary>
        public static void ShowDialog(Image screenshot, Image screenshotTwitter, string fileName, Dictionary<string, string> parameters, ScreenSharingType sharingType = ScreenSharingType.Chart)
        {
            ScreenshotSharingDialog dialog = new ScreenshotSharingDialog(screenshot, screenshotTwitter, fileName, parameters, sharingType);
            dialog.TopMost = true;
            dialog.ShowDialog();
        }

        static public ScreenshotSharingDialog GetDialog(Image screenshot, Image screenshotTwitter, string fileName, Dictionary<string, string> parameters, ScreenSharingType sharingType = ScreenSharingType.Chart)
        {
            ScreenshotSharingDialog dialog = new ScreenshotSharingDialog(screenshot, screenshotTwitter, fileName, parameters, sharingType);
            dialog.TopMost = true;
            return dialog;
        }


        // Backwards compatibility; default sharing type for chart occurs.
        public static void ShowDialog(Image screenshot, string fileName, Dictionary<string, string> parameters, ScreenSharingType sharingType = ScreenSharingType.Chart)
        {
            // Call other method without twitter screenshot
            ScreenshotSharingDialog.ShowDialog(screenshot, null, fileName, parameters, sharingType);
        }

        /// <summary>
        /// Expects an XML reply whose first node is an element with success="1" and a url child,
        /// for example &lt;response success="1"&gt;&lt;url&gt;…&lt;/url&gt;&lt;/response&gt;.
        /// GetAttribute returns an empty string when the attribute is absent, so a missing flag
        /// counts as failure. The synthetic &lt;response success="0"&gt;Timeout&lt;/response&gt;
        /// from UploadFilesAsync shows "Failure uploading screenshot to server:", a newline, then
        /// "Timeout".
        /// </summary>
        private void ProcessResponse(byte[] result)
        {
            if (result != null && result.Length > 0)
            {
                XmlNode x = XmlHelper.Node(XmlHelper.Get(result), 0);
                XmlElement e = x as XmlElement;
                if (e != null && e.GetAttribute("success").Equals("1"))
                {
                    string shareLink = XmlHelper.Node(e, "url").InnerXml;
                    textBoxScreenshotLink.Text = shareLink;
                    // Copy and Link stay disabled until this point, so they never act on the
                    // "Uploading..." placeholder.
                    buttonCopy.Enabled = true;
                    buttonOk.Enabled = true;
                    textBoxScreenshotLink.SelectAll();
                }
                else
                {
                    textBoxScreenshotLink.Text = "Failure uploading screenshot to server:";
                    buttonCopy.Enabled = false;
                    buttonOk.Enabled = false;
                    string err = x.InnerXml;
                    textBoxScreenshotLink.Text += Environment.NewLine + err;
                }
            }
            else
            {
                // Null or empty bytes; UploadFilesAsync returns an empty array when the server
                // sends an empty body.
                textBoxScreenshotLink.Text = "No response from the server.";
                buttonCopy.Enabled = false;
                buttonOk.Enabled = false;
            }
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            Uri link;
            // Only absolute http or https links are passed to the shell; any other text just
            // closes the dialog.
            if (Uri.TryCreate(textBoxScreenshotLink.Text.Trim(), UriKind.Absolute, out link)
                && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(link.AbsoluteUri);
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }


        /// <summary>
        /// Writes the multipart body by hand: each value gets a delimiter line, a
        /// Content-Disposition header, a blank line and the value; each file also gets a
        /// Content-Type header and its raw bytes; a closing delimiter ends the body.
        /// </summary>
        public async Task<byte[]> UploadFilesAsync(string address,
    IEnumerable<UploadFile> files, NameValueCollection values)
        {
            try
            {
                // This is a process-wide ServicePointManager setting, so the body is sent without
                // waiting for a 100-Continue reply, for this and later requests.
                System.Net.ServicePointManager.Expect100Continue = false;
                var request = WebRequest.Create(address);
                request.Method = "POST";
                var boundary = "---------------------------" +
                    DateTime.Now.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // The header declares the bare boundary, while delimiters in the body carry two
                // extra leading dashes, as multipart requires; the final one also ends with "--".
                boundary = "--" + boundary;

                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    // Write the values
                    foreach (string name in values.Keys)
                    {
                        var buffer = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                        buffer = Encoding.ASCII.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"{1}{1}", name, Environment.NewLine));
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                        // Field values are UTF-8 while header lines are ASCII, so non-ASCII text
                        // in values keeps its characters.
                        buffer = Encoding.UTF8.GetBytes(values[name] + Environment.NewLine);
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                    }

                    // Write the files
                    foreach (var file in files)
                    {
                        var buffer = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                        buffer = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"{2}", file.Name, file.Filename, Environment.NewLine));
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                        buffer = Encoding.ASCII.GetBytes(string.Format("Content-Type: {0}{1}{1}", file.ContentType, Environment.NewLine));
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                        // Copies from the stream's current position, which is why the caller
                        // rewinds each MemoryStream.
                        await file.Stream.CopyToAsync(requestStream);
                        buffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                        await requestStream.WriteAsync(buffer, 0, buffer.Length);
                    }

                    var boundaryBuffer = Encoding.ASCII.GetBytes(boundary + "--");
                    await requestStream.WriteAsync(boundaryBuffer, 0, boundaryBuffer.Length);
                }

                using (var response = await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var stream = new MemoryStream())
                {
                    // The whole response body is buffered and returned as one array.
                    await responseStream.CopyToAsync(stream);

                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an HTTP error status (which GetResponseAsync raises as
                // WebException), becomes a success="0" reply, so callers handle every outcome
                // through ProcessResponse.
                var exMessageResponse = "<response success=\"0\">" + ex.Message + "</response>";
                return Encoding.ASCII.GetBytes(exMessageResponse);
            }
        }

        /// <summary>
        /// async void handler on the UI thread; after the await it resumes on the UI context, so
        /// ProcessResponse can update controls directly.
        /// </summary>
        private async void ScreenshotSharingDialog_Shown(object sender, EventArgs e)
        {
            var username = ConnectionMaster.First.LoginManager.Username;
            var service_password = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "SHARING_ENDPOINT_PASSWORD"), "VALUE", "<SHARING_ENDPOINT_PASSWORD>");
            var endpointUrl = "https://www.sharing.example/ajax/share_image.php";

            // Chart sharing
            if (_sharingType == ScreenSharingType.Chart)
            {
                // The Chart URL comes from the VALUE attribute of a CHARTS child node, while
                // StockRace below reads a SHARING_ENDPOINT_URL attribute on its settings node
                // itself.
                endpointUrl = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "SHARING_ENDPOINT_URL"), "VALUE", "https://www.sharing.example/ajax/share_image.php"); ;
            }

            // Stockrace share specs
            if (_sharingType == ScreenSharingType.StockRace)
            {
                endpointUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "STOCK_RACE_SETTINGS"), "SHARING_ENDPOINT_URL", "https://www.sharing.example/ajax/share_stockrace_image.php");
            }

            // Caller parameters are appended with Add, so a key that repeats a fixed field holds
            // both values, and the indexer used in UploadFilesAsync returns them comma-joined,
            // e.g. "Upload,x".
            var values = new NameValueCollection
                {
                    { "service_password", service_password },
                    { "username", username },
                    { "submit", "Upload" }
                };

            foreach (var key in _parameters.Keys)
            {
                values.Add(key, _parameters[key]);
            }

            MemoryStream ms = new MemoryStream();
            _screenshot.Save(ms, ImageFormat.Png); // let's save it as a png
            // Without rewinding, CopyToAsync would start at the end of the stream and send an
            // empty part.
            ms.Position = 0;

            var fileForChart = new List<UploadFile>
                {
                    new UploadFile
                    {
                        Filename = _fileName + ".png",
                        Name = "fileToUpload",
                        ContentType = "image/png",
                        Stream = ms
                    }
                };

            // The optional second image goes under its own field name but with the same filename.
            if (_screenshotTwitter != null)
            {
                MemoryStream ms2 = new MemoryStream();
                _screenshotTwitter.Save(ms2, ImageFormat.Png); // let's save it as a png
                ms2.Position = 0;
                fileForChart.Add(
                    new UploadFile
                    {
                        Filename = _fileName + ".png",
                        Name = "fileToUploadTwitter",
                        ContentType = "image/png",
                        Stream = ms2
                    });
            }

            var result = await UploadFilesAsync(
                endpointUrl,
                fileForChart,
                values);

            ProcessResponse(result);
        }

        /// <summary>
        /// The fallback texts match the designer defaults, so missing settings leave the buttons
        /// unchanged.
        /// </summary>
        private void PopulateStrings()
        {
            buttonOk.Text = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BUTTON_LINK"), "VALUE", "Link");
            buttonCancel.Text = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "BUTTON_CLOSE"), "VALUE", "Close");
            labelCopyNotification.Text = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "LABEL_COPY"), "VALUE", "Link Copied");
        }

        private void btnTwitter_Click(object sender, EventArgs e)
        {
            // The message uses whatever the text box holds at click time as the share link.
            // Setting DialogResult closes the modal dialog.
            labelTwitter.Visible = false;

            // With enhanced Twitter access and no external composer requested, tweet directly
            if (IsTwitterEnhanced && !GuiEnvironment.TwitterUseExternalComposer)
            {
                SendTweet(CreateMessage());
            }
            else
            {
                OpenTwitterComposer(CreateMessage());
            }

            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Chooses a template by sharing type, which a setting can override, and applies the
        /// configured hashtags if any. It then fills the placeholders and escapes "#". Example:
        /// template "{SYMBOL} #x {SHARE_LINK}", configured tag "#a", and ValidateHashtag accepting
        /// "#x" gives "{SYMBOL} {SHARE_LINK} #a", then "XYZ &lt;link&gt; %23a".
        /// </summary>
        private string CreateMessage()
        {
            string defaultMessage = "";
            if (_sharingType == ScreenSharingType.StockRace)
                defaultMessage = "#cylenia #stockmarket #stockracing {SHARE_LINK}";
            if (_sharingType == ScreenSharingType.Chart)
                defaultMessage = "${SYMBOL} #cylenia #stockmarket {SHARE_LINK}";

            string message = "";
            if (_sharingType == ScreenSharingType.StockRace)
                message = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "STOCK_RACE_SETTINGS"), "TWEET_MESSAGE", defaultMessage);
            if (_sharingType == ScreenSharingType.Chart)
                message = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "TWEET_MESSAGE"), "VALUE", defaultMessage);

            // Associate all the hashtags from the XML
            if (GuiEnvironment.TwitterHashtags.Count > 0)
            {
                // Remove all hashtag if they appear in the text
                List<string> words = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                // Words that ValidateHashtag accepts are dropped before the configured tags are
                // appended, so tags are not repeated; placeholders are still unreplaced at this
                // point.
                words = words.Where(word => !TwitterHelper.ValidateHashtag(word)).ToList<string>();
                message = string.Join(" ", words) + " " + string.Join(" ", GuiEnvironment.TwitterHashtags);
            }

            message = message.Replace(@"{SHARE_LINK}", _shareLink);

            // Only Chart messages get symbol, timeframe and company name filled in; a StockRace
            // template keeps those placeholders literally.
            if (_sharingType == ScreenSharingType.Chart)
            {
                message = message.Replace(@"{SYMBOL}", this._parameters["symbol"]);
                message = message.Replace(@"{TIMEFRAME}", this._parameters["timeframe"]);
                message = message.Replace(@"{COMPANY_NAME}", this._parameters["companyname"]);
            } 


            // Encode the string
            message = message.Replace("#", "%23");

            return message;
        }

        private string _shareLink { get { return this.textBoxScreenshotLink.Text; } }

        /// <summary>
        /// Direct posting requires both the token and the token secret to be non-empty.
        /// </summary>
        private bool IsTwitterEnhanced { get { return !string.IsNullOrEmpty(_socialMediaConfig.oAuthTokenTwitter) && !string.IsNullOrEmpty(_socialMediaConfig.oAuthTokenSecretTwitter); } }

        /// <summary>
        /// Sends the tweet with image using enhanced (Twitter API) method.
        /// </summary>
        /// <param name="message">The message.</param>
        private void SendTweet(string message)
        {
            byte[] imageBytes = null;
            // The image is encoded here, on the calling thread, so the worker thread receives only
            // a byte array.
            if (_screenshotTwitter != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    _screenshotTwitter.Save(ms, ImageFormat.Png);
                    imageBytes = ms.ToArray();
                }
            }
            // TwitterRequest is constructed on the worker thread; its outcome is applied to the
            // label back through InvokeIfRequired.
            System.Threading.Thread oThread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                TwitterRequest request = new TwitterRequest(message, this, imageBytes);

                MiscHelper.InvokeIfRequired(this, new MethodInvoker(() =>
                {
                    labelTwitter.ForeColor = request.SuccessColor;
                    labelTwitter.Text = request.Message;
                    // The label is shown only on success; on failure the same message goes to the
                    // browser composer.
                    labelTwitter.Visible = request.Success;

                    if (!request.Success)
                        OpenTwitterComposer(message);
                }));
            }));

            oThread.Start();
        }

        /// <summary>
        /// The message is appended to the intent URL as is; CreateMessage has only escaped "#".
        /// </summary>
        private void OpenTwitterComposer(string message)
        {
            // Default to opening the browser for the user and setting data
            System.Diagnostics.Process.Start(@"https://twitter.com/intent/tweet?text=" + message);
        }

        protected override void Dispose(bool disposing)
        {
            // components owns imageList1, so disposing it also releases the image list.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It wires Shown to start the upload, makes buttonOk the Enter key
        /// target, and gives buttonCancel DialogResult.Cancel so Esc or a click closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ScreenshotSharingDialog));
            this.textBoxScreenshotLink = new System.Windows.Forms.TextBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.buttonSave = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.labelCopyNotification = new System.Windows.Forms.Label();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.labelTwitter = new System.Windows.Forms.Label();
            this.btnTwitter = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxScreenshotLink
            // 
            this.textBoxScreenshotLink.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.textBoxScreenshotLink.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxScreenshotLink.Location = new System.Drawing.Point(17, 16);
            this.textBoxScreenshotLink.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxScreenshotLink.Multiline = true;
            this.textBoxScreenshotLink.Name = "textBoxScreenshotLink";
            this.textBoxScreenshotLink.ReadOnly = true;
            this.textBoxScreenshotLink.Size = new System.Drawing.Size(386, 65);
            this.textBoxScreenshotLink.TabIndex = 0;
            this.textBoxScreenshotLink.Text = "Uploading...";
            // 
            // buttonOk
            // 
            this.buttonOk.Enabled = false;
            this.buttonOk.Location = new System.Drawing.Point(304, 113);
            this.buttonOk.Margin = new System.Windows.Forms.Padding(4);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(100, 28);
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "Link";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(412, 113);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(4);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(100, 28);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Close";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonCopy
            // 
            this.buttonCopy.Enabled = false;
            this.buttonCopy.FlatAppearance.BorderSize = 0;
            this.buttonCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonCopy.Image = global::CyleNia.TIProGUI.Properties.Resources.screenshot_copy;
            this.buttonCopy.Location = new System.Drawing.Point(411, 16);
            this.buttonCopy.Margin = new System.Windows.Forms.Padding(4);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(48, 66);
            this.buttonCopy.TabIndex = 3;
            this.buttonCopy.UseVisualStyleBackColor = true;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // buttonSave
            // 
            this.buttonSave.FlatAppearance.BorderSize = 0;
            this.buttonSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonSave.Image = global::CyleNia.TIProGUI.Properties.Resources.screenshot_save;
            this.buttonSave.Location = new System.Drawing.Point(465, 16);
            this.buttonSave.Margin = new System.Windows.Forms.Padding(4);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(48, 66);
            this.buttonSave.TabIndex = 4;
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "png";
            this.saveFileDialog1.Filter = "Image Files|*.png";
            this.saveFileDialog1.RestoreDirectory = true;
            this.saveFileDialog1.Title = "Save Screenshot";
            // 
            // labelCopyNotification
            // 
            this.labelCopyNotification.AutoSize = true;
            this.labelCopyNotification.Location = new System.Drawing.Point(413, 86);
            this.labelCopyNotification.Name = "labelCopyNotification";
            this.labelCopyNotification.Size = new System.Drawing.Size(78, 16);
            this.labelCopyNotification.TabIndex = 5;
            this.labelCopyNotification.Text = "Link Copied";
            this.labelCopyNotification.Visible = false;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "twitter_button1.png");
            // 
            // labelTwitter
            // 
            this.labelTwitter.AutoSize = true;
            this.labelTwitter.Location = new System.Drawing.Point(233, 159);
            this.labelTwitter.Name = "labelTwitter";
            this.labelTwitter.Size = new System.Drawing.Size(70, 16);
            this.labelTwitter.TabIndex = 7;
            this.labelTwitter.Text = "Twitter Info";
            this.labelTwitter.Visible = false;
            // 
            // btnTwitter
            // 
            this.btnTwitter.ImageIndex = 0;
            this.btnTwitter.ImageList = this.imageList1;
            this.btnTwitter.Location = new System.Drawing.Point(236, 100);
            this.btnTwitter.Name = "btnTwitter";
            this.btnTwitter.Size = new System.Drawing.Size(56, 56);
            this.btnTwitter.TabIndex = 8;
            this.btnTwitter.UseVisualStyleBackColor = true;
            this.btnTwitter.Click += new System.EventHandler(this.btnTwitter_Click);
            // 
            // ScreenshotSharingDialog
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(528, 180);
            this.Controls.Add(this.btnTwitter);
            this.Controls.Add(this.labelTwitter);
            this.Controls.Add(this.labelCopyNotification);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonCopy);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.textBoxScreenshotLink);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScreenshotSharingDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Screenshot Share";
            this.Shown += new System.EventHandler(this.ScreenshotSharingDialog_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
