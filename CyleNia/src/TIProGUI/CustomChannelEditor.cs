/*
 * Lets the user build a channel tile from a stock image or an uploaded picture, then name it and
 * attach a cloud link. An uploaded picture is fitted into the upload box, a dashed 128x73
 * rectangle is dragged over it, and Crop copies that area; a stock image skips the crop. Each tile
 * source is darkened toward the bottom by createChannelOverlay, and a second copy gets an orange
 * border and "ON" from getActiveChannel, giving the inactive and active previews, and WriteText
 * stamps the name. The static Create methods rebuild both tiles from a base image or a resource
 * key, and OK publishes the results through the read-only properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
	public class CustomChannelEditor : Form
	{
		/// <summary>
		/// Size of a finished channel tile; the designer gives both preview boxes and the stock
		/// image list this size.
		/// </summary>
		private const int CHANNEL_IMAGE_WIDTH = 128;
		private const int CHANNEL_IMAGE_HEIGHT = 73;
		/// <summary>
		/// Largest size of a fitted upload; LoadImage uses the literal 346 for the same bound.
		/// </summary>
		private const int UPLOAD_PBOX_HEIGHT = 346;
		private const int UPLOAD_PBOX_WIDTH = 346;
		private const int PBOX_UPLOAD_X = 3;
		private const int PBOX_UPLOAD_Y = 3;
		/// <summary>
		/// Crop area in pictureBoxUpload coordinates; Paint draws it, the mouse handlers move it
		/// and Crop copies the pixels under it.
		/// </summary>
		private Rectangle _cropRect;
		/// <summary>
		/// Offset from the mouse point to the crop rectangle's corner, taken on MouseDown so a drag
		/// keeps the grab point under the cursor.
		/// </summary>
		private int _xVal;
		private int _yVal;
		private Pen _cropPen;
		/// <summary>
		/// Cleared by Crop so the dashed box disappears once the cut is taken; LoadImage sets it
		/// again.
		/// </summary>
		private bool _paintCropBox = true;
		/// <summary>
		/// Stays false until an upload is loaded, so the crop box is never painted over a stock
		/// image shown at startup.
		/// </summary>
		private bool _readyToPaint;
		/// <summary>
		/// Shared by every instance and by the static drawing methods, which all read Families[0].
		/// </summary>
		private static PrivateFontCollection _pfc;
		private static IntPtr _fontPtr = IntPtr.Zero;
		private Image _currentChannelImage;
		private Image _currentActiveChannelImage;
		private Image _currentBaseImage;
		private string _currentChannelName = "";
		private string _cloudCodeURL = "";
		/// <summary>
		/// The caller's item, kept untouched; edits go to _dataClone so a cancelled dialog leaves
		/// the original as it was.
		/// </summary>
		private CustomChannelList.UserChannelData _dataEdit;
		private CustomChannelList.UserChannelData _dataClone;
		private bool _inEditMode;
		/// <summary>
		/// Key of the chosen stock image; null when the tile comes from an uploaded file.
		/// </summary>
		private string _imageResourceName;
		private IConnectionMaster _connectionMaster;

		private IContainer components;
		private Button btnSelect;
		private OpenFileDialog openFileDialog1;
		private Button btnOK;
		private Button btnCancel;
		private TextBox txtCloudLink;
		private Label label1;
		private CustomPanel pnlImageUpload;
		private CustomPanel pnlImageChannel;
		private PictureBox pictureBoxChannel;
		private PictureBox pictureBoxUpload;
		private Button btnCrop;
		private Label label2;
		private Label label3;
		private TextBox txtName;
		private Label label4;
		private Button btnPreviewText;
		private Button btnUndo;
		private CheckBox checkBox1;
		private Panel pnllActiveChannel;
		private PictureBox pictureBoxActiveChannel;
		private Label label5;
		private Label lblTitle;
		private ImageList imageResourceThumbnail;
		private ListView imageResourceListView;
		private Label label6;
		private ImageList imageResourceImageList;
		private Button btnSelectFromCloud;

		public CustomChannelEditor(CustomChannelList.UserChannelData selectedItemToEdit = null)
		{
			InitializeComponent();
			// The font must be loaded before any tile is drawn, and the list must be filled before
			// the edit path sets _imageResourceName, because filling it resets that field to null.
			_connectionMaster = GuiEnvironment.FindConnectionMaster("");
			InitOratorStdFont();
			LoadImageResourceListView();
			_xVal = pictureBoxUpload.Location.X;
			_yVal = pictureBoxUpload.Location.Y;
			// Starts as a 128x73 tile-sized box at the picture box's own location.
			_cropRect = new Rectangle(_xVal, _yVal, 128, 73);
			btnCrop.Enabled = false;

			if (selectedItemToEdit != null)
			{
				_dataEdit = selectedItemToEdit;
				lblTitle.Text = "Update Existing Channel";
				_dataClone = CloneDataObject(_dataEdit);
				_currentBaseImage = _dataClone.baseImage;
				_currentChannelName = _dataClone.channelName;

				// Tiles from an uploaded base image come first; a stock key, if set, overrides
				// them below.
				if (_currentBaseImage != null)
				{
					_currentChannelImage = CreateDynamicInactiveChannel(_currentBaseImage, _currentChannelName);
					_currentActiveChannelImage = CreateDynamicActiveChannel(_currentBaseImage, _currentChannelName);
				}
				if ((_dataClone.imageResourceName != null) && (!_dataClone.imageResourceName.Equals("")))
				{
					_currentChannelImage = CreateDynamicInactiveResourceImageChannel(_dataClone.imageResourceName, _currentChannelName);
					_currentActiveChannelImage = CreateDynamicActiveResourceImageChannel(_dataClone.imageResourceName, _currentChannelName);
					//Find Image Resource Image Name from Default List
					int pos = GuiEnvironment.GetCustomChannelImageResourceList().Images.IndexOfKey(_dataClone.imageResourceName);
					if (pos != -1)
						_imageResourceName = imageResourceImageList.Images.Keys[pos].ToString();
				}
				// In edit mode the upload box shows the finished inactive tile rather than a
				// croppable picture, so no crop box is painted.
				pictureBoxUpload.Image = _currentChannelImage;
				pictureBoxChannel.Image = _currentChannelImage;
				pictureBoxActiveChannel.Image = _currentActiveChannelImage;
				txtName.Text = _currentChannelName;
				txtCloudLink.Text = _dataClone.cloudLink;
				btnPreviewText.Enabled = true;
				btnUndo.Enabled = true;
				_inEditMode = true;
				updateGUI(true);
				return;
			}

			// A new channel starts from the first stock image, and its name controls stay
			// disabled.
			if (imageResourceListView.Items.Count > 0)
			{
				lblTitle.Text = "Add New Channel";
				imageResourceListView.Items[0].Selected = true;
				imageResourceListView.Select();
				updateGUI(false);
			}
		}

		/// <summary>
		/// Loads the font from embedded bytes into a static collection that every tile drawing
		/// method reads through Families[0]. Each editor constructed replaces the collection. The
		/// unmanaged buffer is kept until the collection is next replaced.
		/// </summary>
		public static void InitOratorStdFont()
		{
			PrivateFontCollection oldPfc = _pfc;
			IntPtr oldFontPtr = _fontPtr;
			_pfc = new PrivateFontCollection();
			int fontLength = Properties.Resources.OratorStd.Length;
			byte[] fontdata = Properties.Resources.OratorStd;
			IntPtr fontPtr = Marshal.AllocCoTaskMem(fontLength);
			Marshal.Copy(fontdata, 0, fontPtr, fontLength);
			_pfc.AddMemoryFont(fontPtr, fontLength);
			_fontPtr = fontPtr;
			if (oldPfc != null)
				oldPfc.Dispose();
			if (oldFontPtr != IntPtr.Zero)
				Marshal.FreeCoTaskMem(oldFontPtr);
		}

		public Image CurrentBaseImage
		{
			get
			{
				return _currentBaseImage;
			}
		}
		public Image CurrentChannelImage
		{
			get
			{
				return _currentChannelImage;
			}
		}
		public Image CurrentActiveChannelImage
		{
			get
			{
				return _currentActiveChannelImage;
			}
		}
		public string CurrentChannelName
		{
			get
			{
				return _currentChannelName;
			}
		}

		public string CloudCodeURL
		{
			get
			{
				return _cloudCodeURL;
			}
		}

		public string ImageResourceName
		{
			get
			{
				return _imageResourceName;
			}
		}

		/// <summary>
		/// Requires the editor to have been built with an item, since it reads id and base image
		/// from _dataClone; the link comes straight from the text box, not from the trimmed value
		/// stored by OK.
		/// </summary>
		public CustomChannelList.UserChannelData getDataEditObject()
		{
			return new CustomChannelList.UserChannelData()
			{
				id = _dataClone.id,
				cloudLink = txtCloudLink.Text,
				channelName = _currentChannelName,
				baseImage = _dataClone.baseImage,
				imageResourceName = this.ImageResourceName
			};
		}

		private void btnSelect_Click(object sender, EventArgs e)
		{
			try
			{
				if (openFileDialog1.ShowDialog() == DialogResult.OK)
				{
					// Uploading replaces any stock choice: the list item is deselected and the
					// resource key cleared so the caller sees the file as the source.
					if (imageResourceListView.SelectedItems.Count > 0)
						imageResourceListView.SelectedItems[0].Selected = false;
					_imageResourceName = null;
					LoadImage(openFileDialog1.FileName);
				}
			}
			catch (Exception exception)
			{
				// Errors from the dialog or from loading the file are only reported; the form
				// stays open.
				MessageBox.Show(exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// Fills the list with one icon per stock image; item ImageIndex i matches position i in
		/// imageResourceImageList, which the selection handler relies on.
		/// </summary>
		private void LoadImageResourceListView()
		{
			LoadImageResourceThumbnail();
			imageResourceListView.Items.Clear();
			_imageResourceName = null;
			for(int i = 0; i < imageResourceThumbnail.Images.Count; i++)
			{
				ListViewItem lvi = new ListViewItem();
				// Keys run ch_1, ch_2, ... in the order LoadImageResourceThumbnail added them, so
				// each lookup finds that image's own index.
				string key = "ch_" + (i + 1).ToString();
				lvi.ImageIndex = imageResourceThumbnail.Images.IndexOfKey(key);
				if (lvi.ImageIndex != -1)
					imageResourceListView.Items.Add(lvi);
			}
		}

		private void LoadImageResourceThumbnail()
		{
			// Empties the designer-made list before the field is pointed at the shared resource
			// list.
			imageResourceImageList.Images.Clear();
			imageResourceImageList = GuiEnvironment.GetCustomChannelImageResourceList();
			imageResourceThumbnail.Images.Clear();
			for (int i = 0; i < imageResourceImageList.Images.Count; i++)
			{
				string key = "ch_" + (i + 1).ToString();
				// Clones go into the thumbnail list, which shows them at its 90x51 size, so the
				// shared full-size images are not handed to it.
				imageResourceThumbnail.Images.Add(key, (Image)imageResourceImageList.Images[i].Clone());
			}
		}

		/// <summary>
		/// Fits the file into a 346x346 box, either shrinking it whole or, with "Trim to fit",
		/// filling the box and cutting the overflow evenly from both sides.
		/// </summary>
		private void LoadImage(string path)
		{
			// Name editing stays off until a crop produces a tile.
			updateGUI(false);
			_paintCropBox = true;
			pictureBoxUpload.Location = new Point(3, 3);
			pictureBoxUpload.Width = 346;
			pictureBoxUpload.Height = 346;
			// The crop box restarts at the top-left of the newly loaded picture.
			_cropRect.X = 0;
			_cropRect.Y = 0;
			_yVal = 0;
			pictureBoxUpload.Image = (Image)null;
			Image image = Image.FromFile(path);
			if (image != null)
			{
				int trimWidth = 0;
				int trimHeight = 0;
				int sourceWidth = image.Width;
				int sourceHeight = image.Height;
				int fitWidth = sourceWidth;
				int fitHeight = sourceHeight;
				// Pictures already within 346x346 are shown at their own size.
				if (sourceWidth > 346 || sourceHeight > 346)
				{
					if (checkBox1.Checked)
					{
						// Example: a 692x1384 picture gives scale max(0.5, 0.25) = 0.5, so it is
						// resized to 346x692, trimHeight is 346 and fitHeight drops back to 346.
						double scale = Math.Max((double)346 / (double)sourceWidth, (double)346 / (double)sourceHeight);
						fitWidth = (int)Math.Ceiling((double)sourceWidth * scale);
						fitHeight = (int)Math.Ceiling((double)sourceHeight * scale);
						trimWidth = fitWidth - 346;
						trimHeight = fitHeight - 346;
						fitWidth -= trimWidth;
						fitHeight -= trimHeight;
					}
					else
					{
						// Same 692x1384 picture without trimming: scale min(0.5, 0.25) = 0.25
						// gives 173x346, so all of it fits.
						double scale = Math.Min((double)346 / (double)sourceWidth, (double)346 / (double)sourceHeight);
						fitWidth = (int)Math.Ceiling((double)sourceWidth * scale);
						fitHeight = (int)Math.Ceiling((double)sourceHeight * scale);
					}
					// The thumbnail is made at the full scaled size; fit plus trim restores the
					// values before trimming.
					image = image.GetThumbnailImage(fitWidth + trimWidth, fitHeight + trimHeight, (Image.GetThumbnailImageAbort)null, IntPtr.Zero);
					if (trimWidth > 0 || trimHeight > 0)
					{
						Bitmap trimmed = new Bitmap(fitWidth, fitHeight);
						using (Graphics tg = Graphics.FromImage(trimmed))
						{
							// Copies the centre: for the 346x692 example the source starts at y =
							// 173 and is 346 high.
							tg.DrawImage(image, new Rectangle(0, 0, fitWidth, fitHeight), new Rectangle(trimWidth / 2, trimHeight / 2, fitWidth, fitHeight), GraphicsUnit.Pixel);
						}
						image = trimmed;
					}
				}
				pictureBoxUpload.Image = image;
				pictureBoxUpload.Width = image.Width;
				pictureBoxUpload.Height = image.Height;
				pictureBoxChannel.Image = (Image)null;
				pictureBoxActiveChannel.Image = (Image)null;
				if (_inEditMode)
				{
					pictureBoxActiveChannel.Image = (Image)null;
				}
				_readyToPaint = true;
				Pen pen = getCropPen();
				// Draws the box at once; the Invalidate below lets the Paint handler redraw it
				// with its handles.
				pictureBoxUpload.CreateGraphics().DrawRectangle(pen, _cropRect);
				pen.Dispose();
				pictureBoxUpload.Invalidate();
				btnCrop.Enabled = true;
			}
		}

		private Image Image
		{
			get
			{
				return pictureBoxUpload.Image;
			}
		}

		/// <summary>
		/// Draws the dashed crop box with a 5-pixel white handle at the middle of each side; for a
		/// 128x73 box at the origin the handles sit at (64,0), (64,68), (0,36) and (123,36).
		/// </summary>
		private void pictureBoxUpload_Paint(object sender, PaintEventArgs e)
		{
			if (_readyToPaint && _paintCropBox)
			{
				int handleSize = 5;
				_cropPen = new Pen(Color.Black, 2f);
				_cropPen.DashStyle = DashStyle.Dash;
				e.Graphics.DrawRectangle(_cropPen, _cropRect);

				Pen pen1 = new Pen(Color.White, 2f);
				pen1.DashStyle = DashStyle.Solid;
				int x1 = _cropRect.Location.X + _cropRect.Width / 2;
				Rectangle rect1 = new Rectangle(x1, _cropRect.Location.Y, handleSize, handleSize);
				e.Graphics.DrawRectangle(pen1, rect1);
				e.Graphics.FillRectangle(Brushes.White, rect1);

				Pen pen2 = new Pen(Color.White, 2f);
				pen2.DashStyle = DashStyle.Solid;
				int x2 = _cropRect.Location.X + _cropRect.Width / 2;
				Rectangle rect2 = new Rectangle(x2, _cropRect.Location.Y + _cropRect.Height - handleSize, handleSize, handleSize);
				e.Graphics.DrawRectangle(pen2, rect2);
				e.Graphics.FillRectangle(Brushes.White, rect2);

				Pen pen3 = new Pen(Color.White, 2f);
				pen3.DashStyle = DashStyle.Solid;
				int x3 = _cropRect.Location.X;
				Rectangle rect3 = new Rectangle(x3, _cropRect.Location.Y + _cropRect.Height / 2, handleSize, handleSize);
				e.Graphics.DrawRectangle(pen3, rect3);
				e.Graphics.FillRectangle(Brushes.White, rect3);

				Pen pen4 = new Pen(Color.White, 2f);
				pen4.DashStyle = DashStyle.Solid;
				int x4 = _cropRect.Location.X + _cropRect.Width - handleSize;
				Rectangle rect4 = new Rectangle(x4, _cropRect.Location.Y + _cropRect.Height / 2, handleSize, handleSize);
				e.Graphics.DrawRectangle(pen4, rect4);
				e.Graphics.FillRectangle(Brushes.White, rect4);

				_cropPen.Dispose();
				pen1.Dispose();
				pen2.Dispose();
				pen3.Dispose();
				pen4.Dispose();
			}
		}

		private Pen getCropPen()
		{
			return new Pen(Color.Black, 2f) { DashStyle = DashStyle.Dash };
		}

		private void pictureBoxUpload_MouseMove(object sender, MouseEventArgs e)
		{
			// Only a left-button drag that starts inside the box moves it; the new corner is the
			// mouse point plus the offset from MouseDown.
			if (e.Button == MouseButtons.Left && _cropRect.Contains(e.Location))
			{
				_cropRect.X = e.X + _xVal;
				_cropRect.Y = e.Y + _yVal;
				Cursor.Current = Cursors.Hand;
				pictureBoxUpload.Refresh();
			}
			else
				Cursor.Current = Cursors.Arrow;
		}

		private void pictureBoxUpload_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && _cropRect.Contains(e.Location))
			{
				// Example: box at X 10, press at X 30 gives an offset of -20, so moving to X 50
				// puts the box at X 30.
				_xVal = _cropRect.X - e.X;
				_yVal = _cropRect.Y - e.Y;
				Cursor.Current = Cursors.Hand;
			}
			else
				Cursor.Current = Cursors.Arrow;
		}

		private void btnCrop_Click(object sender, EventArgs e)
		{
			Image img = Crop(pictureBoxUpload.Image, _cropRect.Size, _cropRect.Left - pictureBoxUpload.Left, _cropRect.Top - pictureBoxUpload.Top);
			// createChannelOverlay draws on the image it is given, so an unshaded copy is kept as
			// the base for later rebuilds.
			Image base_img = (Image)img.Clone();
			if (_inEditMode)
			{
				// Only the clone is changed; the caller's item keeps its old base image until it
				// reads getDataEditObject.
				_dataClone.baseImage = base_img;
			}
			_currentBaseImage = base_img;

			Image croppedImage = createChannelOverlay(img);
			pictureBoxUpload.Image = croppedImage;
			pictureBoxUpload.Width = croppedImage.Width;
			pictureBoxUpload.Height = croppedImage.Height;
			adjustPictureBoxLocation();
			btnCrop.Enabled = false;
			pictureBoxChannel.Image = croppedImage;
			updateGUI(true);
			// The stored inactive tile has no name, which Erase Text restores later; the active
			// tile is built from a separate copy.
			makeBackupImage(croppedImage);
			makeBackupActiveImage(croppedImage);
			pictureBoxActiveChannel.Image = _currentActiveChannelImage;
		}

		/// <summary>
		/// Scales the shown image to the picture box's size, then copies the area under _cropRect
		/// into a new bitmap of the target size.
		/// </summary>
		private Image Crop(Image image, Size targetSize, int x, int y)
		{
			Rectangle rect = new Rectangle(_cropRect.X, _cropRect.Y, targetSize.Width, targetSize.Height);
			Bitmap shown = new Bitmap(pictureBoxUpload.Image, pictureBoxUpload.Width, pictureBoxUpload.Height);
			Bitmap cropped = new Bitmap(targetSize.Width, targetSize.Height);
			cropped.SetResolution(image.HorizontalResolution, image.VerticalResolution);
			Graphics graphics = Graphics.FromImage((Image)cropped);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
			graphics.CompositingQuality = CompositingQuality.HighQuality;
			// Hides the crop box from now on, so the picture box shows only the cut result.
			_paintCropBox = false;
			graphics.DrawImage((Image)shown, 0, 0, rect, GraphicsUnit.Pixel);
			graphics.Dispose();
			return (Image)cropped;
		}


		/// <summary>
		/// Stores a copy so later drawing on the shown image does not reach the stored tile; a null
		/// image clears it.
		/// </summary>
		private void makeBackupImage(Image image)
		{
			Image img = null;
			if (image != null)
			{
				img = (Image)image.Clone();
			}
			_currentChannelImage = img;
		}

		private void makeBackupActiveImage(Image img)
		{
			Image activeImg = null;
			if (img != null)
			{
				activeImg = (Image)img.Clone();
			}
			_currentActiveChannelImage = getActiveChannel(activeImg);
		}

		/// <summary>
		/// Shades the image in place and returns it: clear down to 40% of the height, then fading
		/// to black at alpha 165 at the bottom edge.
		/// </summary>
		private static Image createChannelOverlay(Image img)
		{
			if (img == null)
			{
				return null;
			}
			Graphics gc = Graphics.FromImage(img);
			Rectangle rect = new Rectangle(Point.Empty, img.Size);
			LinearGradientBrush lgb = new LinearGradientBrush(rect, Color.Transparent, Color.Transparent, LinearGradientMode.Vertical);
			ColorBlend cb = new ColorBlend();
			cb.Positions = new[] { 0f, 0.4f, 1f };
			cb.Colors = new[] { Color.FromArgb(0, Color.Transparent), Color.FromArgb(0, Color.Transparent), Color.FromArgb(165, Color.Black) };
			lgb.InterpolationColors = cb;
			gc.FillRectangle(lgb, rect);
			lgb.Dispose();
			gc.Dispose();
			return img;
		}


		/// <summary>
		/// Draws in place a 2-pixel orange border and a centred white "ON" 15 pixels from the top,
		/// using the shared font.
		/// </summary>
		private static Image getActiveChannel(Image img)
		{

			if (img == null)
			{
				return null;
			}
			using (Graphics gc = Graphics.FromImage(img))
			{
				Rectangle rect = new Rectangle(Point.Empty, img.Size);
				ControlPaint.DrawBorder(gc, rect, Color.Orange, 2, ButtonBorderStyle.Solid, Color.Orange, 2, ButtonBorderStyle.Solid, Color.Orange, 2, ButtonBorderStyle.Solid, Color.Orange, 2, ButtonBorderStyle.Solid);
				Brush textBrush = new SolidBrush(Color.White);
				StringFormat stringFormat = new StringFormat();
				stringFormat.Alignment = StringAlignment.Center;
				RectangleF textrect = new RectangleF(0, 15, img.Width, 80);
				gc.SmoothingMode = SmoothingMode.AntiAlias;
				gc.InterpolationMode = InterpolationMode.HighQualityBicubic;
				gc.PixelOffsetMode = PixelOffsetMode.HighQuality;
				gc.DrawString("ON", new Font(_pfc.Families[0], 24, FontStyle.Regular), textBrush, textrect, stringFormat);
				gc.Dispose();
			}
			return img;
		}

		/// <summary>
		/// Centres the picture box in the upload panel; a 128x73 tile in the 350x350 panel goes to
		/// (111, 138).
		/// </summary>
		private void adjustPictureBoxLocation()
		{
			int x = 0;
			int y = 0;
			if (pnlImageUpload.Width > pictureBoxUpload.Width)
			{
				x = (pnlImageUpload.Width - pictureBoxUpload.Width) / 2;
			}
			if (pnlImageUpload.Height > pictureBoxUpload.Height)
			{
				y = (pnlImageUpload.Height - pictureBoxUpload.Height) / 2;
			}
			pictureBoxUpload.Location = new Point(x, y);
		}

		private void btnPreviewText_Click(object sender, EventArgs e)
		{
			// In edit mode the tile is rebuilt without a name first, so a new name is not drawn
			// over an old one.
			if (_inEditMode)
			{
				if (_currentBaseImage != null)
				{
					_currentChannelImage = CreateDynamicInactiveChannel(_currentBaseImage, "");
					_currentActiveChannelImage = CreateDynamicActiveChannel(_currentBaseImage, "");
				}
				else if (!string.IsNullOrEmpty(_imageResourceName))
				{
					_currentChannelImage = CreateDynamicInactiveResourceImageChannel(_imageResourceName, "");
					_currentActiveChannelImage = CreateDynamicActiveResourceImageChannel(_imageResourceName, "");
				}
			}
			else
			{
				// For a new channel the stored tiles never carry text, so the name is drawn on a
				// copy and the stored tile stays plain for Erase Text.
				makeBackupImage(_currentChannelImage);
				makeBackupActiveImage(_currentActiveChannelImage);
			}
			_currentChannelName = txtName.Text.ToString().Trim();
			// The name band starts at y 54, in the dark lower part of a 73-high tile.
			Image textImage = WriteText(_currentChannelImage, _currentChannelName, 0, 54);
			if (textImage == null)
			{
				return;
			}
			// The active preview gets the name first and then the border and "ON", on a separate
			// copy.
			Image test = (Image)textImage.Clone();
			pictureBoxChannel.Image = textImage;
			pictureBoxActiveChannel.Image = getActiveChannel(test);
			pictureBoxActiveChannel.Invalidate();
			pictureBoxChannel.Invalidate();
		}

		/// <summary>
		/// Shows the stored tiles, which hold no name, and clears the name box; the edit-mode
		/// rebuild drops any name from the saved item's tiles.
		/// </summary>
		private void btnUndo_Click(object sender, EventArgs e)
		{
			if (_inEditMode)
			{
				if (_currentBaseImage != null)
				{
					_currentChannelImage = CreateDynamicInactiveChannel(_currentBaseImage, "");
					_currentActiveChannelImage = CreateDynamicActiveChannel(_currentBaseImage, "");
				}
				else if (!string.IsNullOrEmpty(_imageResourceName))
				{
					_currentChannelImage = CreateDynamicInactiveResourceImageChannel(_imageResourceName, "");
					_currentActiveChannelImage = CreateDynamicActiveResourceImageChannel(_imageResourceName, "");
				}
			}
			pictureBoxChannel.Image = _currentChannelImage;
			pictureBoxActiveChannel.Image = _currentActiveChannelImage;
			txtName.Clear();
		}

		private void updateGUI(bool isEnabled)
		{
			txtName.Enabled = isEnabled;
			btnPreviewText.Enabled = isEnabled;
			btnUndo.Enabled = isEnabled;
		}

		/// <summary>
		/// Copies the fields one by one; the base image reference is shared, not copied.
		/// </summary>
		public static CustomChannelList.UserChannelData CloneDataObject(CustomChannelList.UserChannelData dat)
		{
			return new CustomChannelList.UserChannelData()
			{
				id = dat.id,
				cloudLink = dat.cloudLink,
				channelName = dat.channelName,
				baseImage = dat.baseImage,
				imageResourceName = dat.imageResourceName
			};
		}

		/// <summary>
		/// Both Create methods work on a clone, so the given image is left unchanged; the name goes
		/// on last.
		/// </summary>
		public static Image CreateDynamicInactiveChannel(Image img, string channelName)
		{
			return WriteText(createChannelOverlay((Image)img.Clone()), channelName, 0, 54);
		}

		public static Image CreateDynamicActiveChannel(Image img, string channelName)
		{
			return WriteText(getActiveChannel(createChannelOverlay((Image)img.Clone())), channelName, 0, 54);
		}

		/// <summary>
		/// Returns null when the key is not in the shared resource list, and so does its active
		/// counterpart.
		/// </summary>
		public static Image CreateDynamicInactiveResourceImageChannel(string key, string channelName)
		{
			int pos = GuiEnvironment.GetCustomChannelImageResourceList().Images.IndexOfKey(key);
			if (pos == -1)
				return null;
			return WriteText(createChannelOverlay((Image)GuiEnvironment.GetCustomChannelImageResourceList().Images[pos].Clone()), channelName, 0, 54);
		}

		public static Image CreateDynamicActiveResourceImageChannel(string key, string channelName)
		{
			int pos = GuiEnvironment.GetCustomChannelImageResourceList().Images.IndexOfKey(key);
			if (pos == -1)
				return null;
			return WriteText(getActiveChannel(createChannelOverlay((Image)GuiEnvironment.GetCustomChannelImageResourceList().Images[pos].Clone())), channelName, 0, 54);
		}

		/// <summary>
		/// Draws on a copy and returns it; null in gives null, and an empty name returns the
		/// original image itself, not a copy.
		/// </summary>
		private static Image WriteText(Image img, string name, int x, int y)
		{
			Image sourceImage = null;
			if (img != null)
			{
				sourceImage = (Image)img.Clone();
			}
			if (sourceImage == null)
			{
				return sourceImage;
			}
			if (name == "")
			{
				return img;
			}
			Brush textBrush = new SolidBrush(Color.White);
			StringFormat stringFormat = new StringFormat();
			stringFormat.Alignment = StringAlignment.Center;
			// The text box spans the 127-pixel tile width, 15 pixels high, and the name is centred
			// within it at font size 11.
			RectangleF rectf = new RectangleF(x, y, 127, 15);
			Graphics g = Graphics.FromImage(sourceImage);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			g.PixelOffsetMode = PixelOffsetMode.HighQuality;
			g.DrawString(name, new Font(_pfc.Families[0], 11, FontStyle.Regular), textBrush, rectf, stringFormat);
			textBrush.Dispose();
			g.Dispose();
			return sourceImage;
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			// The cloud link is required; without it the dialog stays open.
			if (txtCloudLink.Text.ToString().Trim() == "")
			{
				MessageBox.Show("Please enter your cloud code", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			_cloudCodeURL = txtCloudLink.Text.ToString().Trim();
			_currentChannelName = txtName.Text.ToString().Trim();
			// Results come from the preview boxes, so a name typed but never written with Write
			// Name is returned without being drawn on the tile.
			_currentChannelImage = pictureBoxChannel.Image;
			_currentActiveChannelImage = pictureBoxActiveChannel.Image;
			// Setting DialogResult closes the modal form with OK.
			DialogResult = DialogResult.OK;
		}

		private void imageResourceListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (imageResourceListView.SelectedItems.Count > 0)
			{
				// ImageIndex is the position in imageResourceImageList, by the order
				// LoadImageResourceListView built the items.
				int pos = imageResourceListView.SelectedItems[0].ImageIndex;
				Image img = (Image)imageResourceImageList.Images[pos].Clone();
				Image baseImage = (Image)img.Clone();
				_imageResourceName = imageResourceImageList.Images.Keys[pos].ToString();
				// A stock image has no base image; the caller tells the sources apart by which of
				// the two is set.
				_currentBaseImage = null;

				// The stock image is used whole as the tile, so the crop step is skipped and Crop
				// stays disabled.
				Image croppedImage = createChannelOverlay(img);
				pictureBoxUpload.Image = croppedImage;
				pictureBoxUpload.Width = croppedImage.Width;
				pictureBoxUpload.Height = croppedImage.Height;
				adjustPictureBoxLocation();
				btnCrop.Enabled = false;
				pictureBoxChannel.Image = croppedImage;
				updateGUI(true);
				makeBackupImage(croppedImage);
				makeBackupActiveImage(croppedImage);
				pictureBoxActiveChannel.Image = _currentActiveChannelImage;
			}
		}

		private void btnSelectFromCloud_Click(object sender, EventArgs e)
		{
			// Lets the user pick a saved link through the connection's send manager; on OK the
			// link fills the text box and focus moves to OK.
			using (LoadFromCloud load = new LoadFromCloud(_connectionMaster.SendManager, true, false))
			{
				load.StartPosition = FormStartPosition.CenterParent;
				if (load.ShowDialog() == DialogResult.OK)
				{
					txtCloudLink.Text = load.SelectedCloudLink();
					btnOK.Focus();
				}
				load.Close();
			}
		}

		/// <summary>
		/// components owns the two designer image lists and disposes them with the form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the form's layout; the upload picture box's paint and mouse events and every
		/// button's click are wired here, and Cancel is the form's cancel button.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(CustomChannelEditor));
			this.btnSelect = new Button();
			this.openFileDialog1 = new OpenFileDialog();
			this.btnOK = new Button();
			this.btnCancel = new Button();
			this.txtCloudLink = new TextBox();
			this.label1 = new Label();
			this.btnCrop = new Button();
			this.label2 = new Label();
			this.label3 = new Label();
			this.txtName = new TextBox();
			this.label4 = new Label();
			this.btnPreviewText = new Button();
			this.btnUndo = new Button();
			this.checkBox1 = new CheckBox();
			this.pnllActiveChannel = new Panel();
			this.pictureBoxActiveChannel = new PictureBox();
			this.label5 = new Label();
			this.lblTitle = new Label();
			this.imageResourceThumbnail = new ImageList(this.components);
			this.imageResourceListView = new ListView();
			this.label6 = new Label();
			this.imageResourceImageList = new ImageList(this.components);
			this.btnSelectFromCloud = new Button();
			this.pnlImageChannel = new CustomPanel();
			this.pictureBoxChannel = new PictureBox();
			this.pnlImageUpload = new CustomPanel();
			this.pictureBoxUpload = new PictureBox();
			this.pnllActiveChannel.SuspendLayout();
			((ISupportInitialize)(this.pictureBoxActiveChannel)).BeginInit();
			this.pnlImageChannel.SuspendLayout();
			((ISupportInitialize)(this.pictureBoxChannel)).BeginInit();
			this.pnlImageUpload.SuspendLayout();
			((ISupportInitialize)(this.pictureBoxUpload)).BeginInit();
			this.SuspendLayout();
			// 
			// btnSelect
			// 
			this.btnSelect.Location = new Point(256, 406);
			this.btnSelect.Name = "btnSelect";
			this.btnSelect.Size = new Size(118, 23);
			this.btnSelect.TabIndex = 3;
			this.btnSelect.Text = "Upload Image File";
			this.btnSelect.UseVisualStyleBackColor = true;
			this.btnSelect.Click += new EventHandler(this.btnSelect_Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.CheckFileExists = false;
			this.openFileDialog1.FileName = "openFileDialog1";
			this.openFileDialog1.Filter = "\"Image Files|*.jpg;*.jpeg;*.png;*.gif;\";";
			this.openFileDialog1.ShowHelp = true;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.btnOK.Location = new Point(290, 508);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(75, 23);
			this.btnOK.TabIndex = 10;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point(382, 508);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(75, 23);
			this.btnCancel.TabIndex = 11;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// txtCloudLink
			// 
			this.txtCloudLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.txtCloudLink.AutoCompleteMode = AutoCompleteMode.Suggest;
			this.txtCloudLink.AutoCompleteSource = AutoCompleteSource.CustomSource;
			this.txtCloudLink.Location = new Point(22, 472);
			this.txtCloudLink.Name = "txtCloudLink";
			this.txtCloudLink.Size = new Size(577, 20);
			this.txtCloudLink.TabIndex = 8;
			// 
			// label1
			// 
			this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.label1.AutoSize = true;
			this.label1.Location = new Point(22, 456);
			this.label1.Name = "label1";
			this.label1.Size = new Size(343, 13);
			this.label1.TabIndex = 5;
			this.label1.Text = "Enter the cloud code for your layout. Please enter the entire URL string.";
			// 
			// btnCrop
			// 
			this.btnCrop.Location = new Point(396, 406);
			this.btnCrop.Name = "btnCrop";
			this.btnCrop.Size = new Size(75, 23);
			this.btnCrop.TabIndex = 4;
			this.btnCrop.Text = "Crop Image";
			this.btnCrop.UseVisualStyleBackColor = true;
			this.btnCrop.Click += new EventHandler(this.btnCrop_Click);
			// 
			// label2
			// 
			this.label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.label2.AutoSize = true;
			this.label2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new Point(535, 170);
			this.label2.Name = "label2";
			this.label2.Size = new Size(164, 13);
			this.label2.TabIndex = 10;
			this.label2.Text = "Preview of custom channel:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(154, 29);
			this.label3.Name = "label3";
			this.label3.Size = new Size(303, 13);
			this.label3.TabIndex = 11;
			this.label3.Text = "Drag the dotted cropping rectangle to select your channel area";
			// 
			// txtName
			// 
			this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.txtName.AutoCompleteMode = AutoCompleteMode.Suggest;
			this.txtName.AutoCompleteSource = AutoCompleteSource.CustomSource;
			this.txtName.Location = new Point(535, 313);
			this.txtName.Name = "txtName";
			this.txtName.Size = new Size(188, 20);
			this.txtName.TabIndex = 5;
			// 
			// label4
			// 
			this.label4.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.label4.AutoSize = true;
			this.label4.Location = new Point(535, 295);
			this.label4.Name = "label4";
			this.label4.Size = new Size(188, 13);
			this.label4.TabIndex = 13;
			this.label4.Text = "Input the name of your channel below:";
			// 
			// btnPreviewText
			// 
			this.btnPreviewText.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnPreviewText.Location = new Point(535, 337);
			this.btnPreviewText.Name = "btnPreviewText";
			this.btnPreviewText.Size = new Size(87, 23);
			this.btnPreviewText.TabIndex = 6;
			this.btnPreviewText.Text = "Write Name";
			this.btnPreviewText.UseVisualStyleBackColor = true;
			this.btnPreviewText.Click += new EventHandler(this.btnPreviewText_Click);
			// 
			// btnUndo
			// 
			this.btnUndo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnUndo.Location = new Point(636, 337);
			this.btnUndo.Name = "btnUndo";
			this.btnUndo.Size = new Size(87, 23);
			this.btnUndo.TabIndex = 7;
			this.btnUndo.Text = "Erase Text";
			this.btnUndo.UseVisualStyleBackColor = true;
			this.btnUndo.Click += new EventHandler(this.btnUndo_Click);
			// 
			// checkBox1
			// 
			this.checkBox1.AutoSize = true;
			this.checkBox1.Location = new Point(178, 410);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new Size(69, 17);
			this.checkBox1.TabIndex = 2;
			this.checkBox1.Text = "Trim to fit";
			this.checkBox1.UseVisualStyleBackColor = true;
			// 
			// pnllActiveChannel
			// 
			this.pnllActiveChannel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.pnllActiveChannel.BorderStyle = BorderStyle.FixedSingle;
			this.pnllActiveChannel.Controls.Add(this.pictureBoxActiveChannel);
			this.pnllActiveChannel.Location = new Point(569, 83);
			this.pnllActiveChannel.Name = "pnllActiveChannel";
			this.pnllActiveChannel.Size = new Size(130, 75);
			this.pnllActiveChannel.TabIndex = 18;
			// 
			// pictureBoxActiveChannel
			// 
			this.pictureBoxActiveChannel.Anchor = AnchorStyles.None;
			this.pictureBoxActiveChannel.Location = new Point(0, 0);
			this.pictureBoxActiveChannel.Name = "pictureBoxActiveChannel";
			this.pictureBoxActiveChannel.Size = new Size(CHANNEL_IMAGE_WIDTH, CHANNEL_IMAGE_HEIGHT);
			this.pictureBoxActiveChannel.TabIndex = 0;
			this.pictureBoxActiveChannel.TabStop = false;
			// 
			// label5
			// 
			this.label5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.label5.AutoSize = true;
			this.label5.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label5.Location = new Point(532, 46);
			this.label5.Name = "label5";
			this.label5.Size = new Size(230, 13);
			this.label5.TabIndex = 19;
			this.label5.Text = "Preview of custom channel (Activated):";
			// 
			// lblTitle
			// 
			this.lblTitle.AutoSize = true;
			this.lblTitle.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.lblTitle.Location = new Point(22, 9);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new Size(30, 17);
			this.lblTitle.TabIndex = 20;
			this.lblTitle.Text = "text";
			// 
			// imageResourceThumbnail
			// 
			this.imageResourceThumbnail.ColorDepth = ColorDepth.Depth32Bit;
			this.imageResourceThumbnail.ImageSize = new Size(90, 51);
			this.imageResourceThumbnail.TransparentColor = Color.Transparent;
			// 
			// imageResourceListView
			// 
			this.imageResourceListView.BorderStyle = BorderStyle.FixedSingle;
			this.imageResourceListView.HideSelection = false;
			this.imageResourceListView.LabelWrap = false;
			this.imageResourceListView.Location = new Point(25, 45);
			this.imageResourceListView.MultiSelect = false;
			this.imageResourceListView.Name = "imageResourceListView";
			this.imageResourceListView.ShowGroups = false;
			this.imageResourceListView.Size = new Size(109, 349);
			this.imageResourceListView.SmallImageList = this.imageResourceThumbnail;
			this.imageResourceListView.TabIndex = 0;
			this.imageResourceListView.UseCompatibleStateImageBehavior = false;
			this.imageResourceListView.View = View.SmallIcon;
			this.imageResourceListView.SelectedIndexChanged += new EventHandler(this.imageResourceListView_SelectedIndexChanged);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new Point(41, 29);
			this.label6.Name = "label6";
			this.label6.Size = new Size(68, 13);
			this.label6.TabIndex = 22;
			this.label6.Text = "Select image";
			// 
			// imageResourceImageList
			// 
			this.imageResourceImageList.ColorDepth = ColorDepth.Depth32Bit;
			this.imageResourceImageList.ImageSize = new Size(CHANNEL_IMAGE_WIDTH, CHANNEL_IMAGE_HEIGHT);
			this.imageResourceImageList.TransparentColor = Color.Transparent;
			// 
			// btnSelectFromCloud
			// 
			this.btnSelectFromCloud.Anchor = AnchorStyles.None;
			this.btnSelectFromCloud.Location = new Point(636, 472);
			this.btnSelectFromCloud.Name = "btnSelectFromCloud";
			this.btnSelectFromCloud.Size = new Size(118, 23);
			this.btnSelectFromCloud.TabIndex = 9;
			this.btnSelectFromCloud.Text = "Select from Cloud";
			this.btnSelectFromCloud.UseVisualStyleBackColor = true;
			this.btnSelectFromCloud.Click += new EventHandler(this.btnSelectFromCloud_Click);
			// 
			// pnlImageChannel
			// 
			this.pnlImageChannel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.pnlImageChannel.BorderStyle = BorderStyle.FixedSingle;
			this.pnlImageChannel.Controls.Add(this.pictureBoxChannel);
			this.pnlImageChannel.Location = new Point(565, 199);
			this.pnlImageChannel.Name = "pnlImageChannel";
			this.pnlImageChannel.Size = new Size(130, 75);
			this.pnlImageChannel.TabIndex = 8;
			// 
			// pictureBoxChannel
			// 
			this.pictureBoxChannel.Anchor = AnchorStyles.None;
			this.pictureBoxChannel.Location = new Point(0, 0);
			this.pictureBoxChannel.Name = "pictureBoxChannel";
			this.pictureBoxChannel.Size = new Size(CHANNEL_IMAGE_WIDTH, CHANNEL_IMAGE_HEIGHT);
			this.pictureBoxChannel.TabIndex = 0;
			this.pictureBoxChannel.TabStop = false;
			// 
			// pnlImageUpload
			// 
			this.pnlImageUpload.BorderStyle = BorderStyle.FixedSingle;
			this.pnlImageUpload.Controls.Add(this.pictureBoxUpload);
			this.pnlImageUpload.Location = new Point(157, 45);
			this.pnlImageUpload.Name = "pnlImageUpload";
			this.pnlImageUpload.Size = new Size(350, 350);
			this.pnlImageUpload.TabIndex = 1;
			// 
			// pictureBoxUpload
			// 
			this.pictureBoxUpload.Anchor = AnchorStyles.None;
			this.pictureBoxUpload.Location = new Point(0, 0);
			this.pictureBoxUpload.Name = "pictureBoxUpload";
			this.pictureBoxUpload.Size = new Size(348, 348);
			this.pictureBoxUpload.TabIndex = 0;
			this.pictureBoxUpload.TabStop = false;
			this.pictureBoxUpload.Paint += new PaintEventHandler(this.pictureBoxUpload_Paint);
			this.pictureBoxUpload.MouseDown += new MouseEventHandler(this.pictureBoxUpload_MouseDown);
			this.pictureBoxUpload.MouseMove += new MouseEventHandler(this.pictureBoxUpload_MouseMove);
			// 
			// CustomChannelEditor
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new Size(793, 543);
			this.Controls.Add(this.btnSelectFromCloud);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.imageResourceListView);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.pnllActiveChannel);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.btnUndo);
			this.Controls.Add(this.btnPreviewText);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnCrop);
			this.Controls.Add(this.pnlImageChannel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.txtCloudLink);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnSelect);
			this.Controls.Add(this.pnlImageUpload);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.Name = "CustomChannelEditor";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Custom Channel Editor";
			this.pnllActiveChannel.ResumeLayout(false);
			((ISupportInitialize)(this.pictureBoxActiveChannel)).EndInit();
			this.pnlImageChannel.ResumeLayout(false);
			((ISupportInitialize)(this.pictureBoxChannel)).EndInit();
			this.pnlImageUpload.ResumeLayout(false);
			((ISupportInitialize)(this.pictureBoxUpload)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
