/*
 * Dialog for social-network settings: it shows localized instructions and three checkboxes, starts
 * the Twitter or LinkedIn authorization, and saves the checkbox choices. The constructor loads
 * phrases and stored settings. The OK handler writes the choices both to a SocialSettings instance
 * and to static flags on GuiEnvironment, so other code sees them without reloading. CultureChanged
 * can only run after InitializeComponent, since it fills controls created there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Summary description for ConfigureSocial.
    /// </summary>
    public class ConfigureSocial : Form, ICultureListener
    {
        /// <summary>
        /// Phrase nodes from the OPTIONS/PHRASES section of the shared XML config; every localized
        /// label is looked up here.
        /// </summary>
        List<XmlNode> _phrases;
        private FontManager _fontManager;
        /// <summary>
        /// Base font size handed to the FontManager.
        /// </summary>
        private const float DEFAULT_FONT_SIZE = 8.25f;

        /// <summary>
        /// Created with the form, so the checkboxes start from whatever it holds at construction;
        /// it is changed only by OK and the Twitter button.
        /// </summary>
        private SocialSettings _socialSettings = new SocialSettings();

        public ConfigureSocial()
        {
            // Loaded before InitializeComponent and CultureChanged, because CultureChanged reads
            // it.
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "OPTIONS"), "PHRASES");

            InitializeComponent();

            CultureChanged();

            Icon = GuiEnvironment.Icon;
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            selectTheFont();

            // The picture and both button images are scaled to the LinkedIn button's 65 by 65 size
            // so the three icons match.
            pictureBox1.Size = btnLinkedInConfig.Size;
            Image tempImage1 = CollaborateForm.resizeImage(pictureBox1.Image, btnLinkedInConfig.Size);
            pictureBox1.Image = tempImage1;

            Image tempImageLI = CollaborateForm.resizeImage(btnLinkedInConfig.Image, btnLinkedInConfig.Size);
            btnLinkedInConfig.Image = tempImageLI;

            Image tempImageT = CollaborateForm.resizeImage(btnTwitterConfig.Image, btnLinkedInConfig.Size);
            btnTwitterConfig.Image = tempImageT;
          

            // Each stored flag sets its checkbox and the matching GuiEnvironment flag, so the
            // static flags reflect saved settings as soon as the dialog opens, even if it is
            // closed without OK.
            chkTwitter.Checked = _socialSettings.StockTwitConnectTwitter;
            GuiEnvironment.stTwitter = _socialSettings.StockTwitConnectTwitter;

            chkFaceBook.Checked = _socialSettings.StockTwitConnectFaceBook;
            GuiEnvironment.stFacebook = _socialSettings.StockTwitConnectFaceBook;

            chkLinkeIn.Checked = _socialSettings.StockTwitConnectLinkedIn;
            GuiEnvironment.stLinkedIn = _socialSettings.StockTwitConnectLinkedIn;
        }


        public void CultureChanged()
        {
            // Missing phrases show as *** rather than failing; the designer's resource text on
            // textBox1 is replaced here.
            lblConfigure.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "SOCIAL_NETWORKS_LABEL" ) , "TEXT" , "***" );
            textBox1.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "TWITTER_CONFIG_INSTRUCTIONS" ) , "TEXT" , "***" );
            textBox2.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "LINKED_IN_CONFIG" ) , "TEXT" , "***" );
      
            chkTwitter.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "ST_TWITTER" ) , "TEXT" , "***" );
            chkFaceBook.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "ST_FACEBOOK" ) , "TEXT" , "***" );
            chkLinkeIn.Text = CyleNia.XML.XmlHelper.PropertyForCulture( CyleNia.XML.XmlHelper.Node( _phrases , "ST_LINKEDIN" ) , "TEXT" , "***" );
        }

        /// <summary>
        /// Runs before the dialog closes through the button's OK DialogResult; Save is the only
        /// point here where the choices persist.
        /// </summary>
        private void btnOK_Click( object sender , System.EventArgs e )
        {
            GuiEnvironment.stTwitter = chkTwitter.Checked;
            _socialSettings.StockTwitConnectTwitter = chkTwitter.Checked;

            GuiEnvironment.stFacebook = chkFaceBook.Checked;
            _socialSettings.StockTwitConnectFaceBook = chkFaceBook.Checked;

            GuiEnvironment.stLinkedIn = chkLinkeIn.Checked;
            _socialSettings.StockTwitConnectLinkedIn = chkLinkeIn.Checked;

            _socialSettings.Save();
        }

        /// <summary>
        /// Sets the form font from the shared settings, then has the FontManager reapply it.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;

            foreach (Control c in Controls)
            {
                _fontManager.selectTheFont();
            }
        }

        private void btnTwitterConfig_Click(object sender, System.EventArgs e)
        {
            // Clears the stored Twitter token and secret before TwitterForm runs, so a fresh
            // authorization replaces them; this handler does not call Save itself.
            oAuthTwitter oAuth = new oAuthTwitter();
            _socialSettings.oAuthTokenTwitter = "";
            _socialSettings.oAuthTokenSecretTwitter = "";
            TwitterForm twitterForm = new TwitterForm(oAuth, _socialSettings);

            twitterForm.ShowDialog();

        }

        private void btnLinkedInConfig_Click(object sender, EventArgs e)
        {
            // Authorization must come before the access-token request; liAuth is local and dropped
            // after the calls, so this handler stores nothing.
            oAuthLinkedIn liAuth = new oAuthLinkedIn();
            liAuth.authorizeToken();
            liAuth.getAccessToken();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Designer components are released only on explicit disposal, not from a finalizer.
            if ( disposing )
                if ( components != null )
                    components.Dispose();

            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigureSocial));
            this.SocialImageList = new System.Windows.Forms.ImageList(this.components);
            this.btnTwitterConfig = new System.Windows.Forms.Button();
            this.btnLinkedInConfig = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.lblConfigure = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.chkTwitter = new System.Windows.Forms.CheckBox();
            this.chkFaceBook = new System.Windows.Forms.CheckBox();
            this.chkLinkeIn = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // SocialImageList
            // 
            this.SocialImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("SocialImageList.ImageStream")));
            this.SocialImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.SocialImageList.Images.SetKeyName(0, "twitter-H-120.png");
            this.SocialImageList.Images.SetKeyName(1, "LI-final.png");
            // 
            // btnTwitterConfig
            // 
            this.btnTwitterConfig.ImageIndex = 0;
            this.btnTwitterConfig.ImageList = this.SocialImageList;
            this.btnTwitterConfig.Location = new System.Drawing.Point(40, 64);
            this.btnTwitterConfig.Name = "btnTwitterConfig";
            this.btnTwitterConfig.Size = new System.Drawing.Size(65, 65);
            this.btnTwitterConfig.TabIndex = 1;
            this.btnTwitterConfig.UseVisualStyleBackColor = true;
            this.btnTwitterConfig.Click += new System.EventHandler(this.btnTwitterConfig_Click);
            // 
            // btnLinkedInConfig
            // 
            this.btnLinkedInConfig.ImageIndex = 1;
            this.btnLinkedInConfig.ImageList = this.SocialImageList;
            this.btnLinkedInConfig.Location = new System.Drawing.Point(40, 155);
            this.btnLinkedInConfig.Name = "btnLinkedInConfig";
            this.btnLinkedInConfig.Size = new System.Drawing.Size(65, 65);
            this.btnLinkedInConfig.TabIndex = 4;
            this.btnLinkedInConfig.UseVisualStyleBackColor = true;
            this.btnLinkedInConfig.Click += new System.EventHandler(this.btnLinkedInConfig_Click);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(140, 67);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(258, 62);
            this.textBox1.TabIndex = 5;
            this.textBox1.Text = resources.GetString("textBox1.Text");
            // 
            // textBox2
            // 
            this.textBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox2.BackColor = System.Drawing.SystemColors.Control;
            this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox2.Location = new System.Drawing.Point(140, 158);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox2.Size = new System.Drawing.Size(258, 62);
            this.textBox2.TabIndex = 6;
            // 
            // lblConfigure
            // 
            this.lblConfigure.AutoSize = true;
            this.lblConfigure.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConfigure.Location = new System.Drawing.Point(37, 20);
            this.lblConfigure.Name = "lblConfigure";
            this.lblConfigure.Size = new System.Drawing.Size(200, 13);
            this.lblConfigure.TabIndex = 7;
            this.lblConfigure.Text = "Configure  your social networking:";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(40, 250);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(65, 65);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            // 
            // chkTwitter
            // 
            this.chkTwitter.AutoSize = true;
            this.chkTwitter.Location = new System.Drawing.Point(157, 239);
            this.chkTwitter.Name = "chkTwitter";
            this.chkTwitter.Size = new System.Drawing.Size(80, 17);
            this.chkTwitter.TabIndex = 9;
            this.chkTwitter.Text = "checkBox1";
            this.chkTwitter.UseVisualStyleBackColor = true;
            // 
            // chkFaceBook
            // 
            this.chkFaceBook.AutoSize = true;
            this.chkFaceBook.Location = new System.Drawing.Point(157, 277);
            this.chkFaceBook.Name = "chkFaceBook";
            this.chkFaceBook.Size = new System.Drawing.Size(80, 17);
            this.chkFaceBook.TabIndex = 10;
            this.chkFaceBook.Text = "checkBox2";
            this.chkFaceBook.UseVisualStyleBackColor = true;
            // 
            // chkLinkeIn
            // 
            this.chkLinkeIn.AutoSize = true;
            this.chkLinkeIn.Location = new System.Drawing.Point(157, 315);
            this.chkLinkeIn.Name = "chkLinkeIn";
            this.chkLinkeIn.Size = new System.Drawing.Size(80, 17);
            this.chkLinkeIn.TabIndex = 11;
            this.chkLinkeIn.Text = "checkBox3";
            this.chkLinkeIn.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(162, 365);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(97, 29);
            this.btnOK.TabIndex = 12;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // ConfigureSocial
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 406);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.chkLinkeIn);
            this.Controls.Add(this.chkFaceBook);
            this.Controls.Add(this.chkTwitter);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lblConfigure);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.btnLinkedInConfig);
            this.Controls.Add(this.btnTwitterConfig);
            this.Name = "ConfigureSocial";
            this.Text = "Configure Social Settings";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Container for designer components such as the image list, freed in Dispose.
        /// </summary>
        private IContainer components;
        private ImageList SocialImageList;
        private Button btnTwitterConfig;
        private Button btnLinkedInConfig;
        private TextBox textBox1;
        private TextBox textBox2;
        private Label lblConfigure;
        private PictureBox pictureBox1;
        private CheckBox chkTwitter;
        private CheckBox chkFaceBook;
        private CheckBox chkLinkeIn;
        private Button btnOK;
    }
}
