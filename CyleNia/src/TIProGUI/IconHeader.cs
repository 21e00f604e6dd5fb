/*
 * Draws a DataGridView column header as a raised or pressed bevelled box with a filter image
 * centred inside it. The image comes from the connection's ImageCacheManager under the key "Min"
 * plus the column's InternalCode. If the image is not cached yet, the cell subscribes to
 * CachedImageAvailable. The handler hops onto the given control's thread, fetches the image again
 * and repaints the column. It unsubscribes once a different image object arrives, or when the
 * control or cell is disposed. FixImage accepts only 40x20 bitmaps and crops them to 38x18; any
 * other image is dropped, so only the bevel is painted.
 */
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Represents the header cell that creates the image for each filter column
    /// </summary>
    class IconHeader : DataGridViewColumnHeaderCell, Depressible
    {
        /// <summary>
        /// Every instance shares these brushes; the raised and pressed bevels use the same three
        /// brushes with HIGHLIGHT and SHADOW swapped.
        /// </summary>
        static readonly Brush BACKGROUND = new SolidBrush(Color.FromArgb( 255, 0, 192, 192));
        static readonly Brush HIGHLIGHT = new SolidBrush(Color.FromArgb( 255, 0, 252, 252));
        static readonly Brush SHADOW = new SolidBrush(Color.FromArgb( 255, 0, 130, 130));
        /// <summary>
        /// Alpha 100 makes this a translucent overlay, so the bevel and image still show through
        /// it.
        /// </summary>
        static readonly Brush FREEZEIT = new SolidBrush(Color.FromArgb(100, 153, 0, 255));

        private bool _isFrozen;
        private Image _image;
        /// <summary>
        /// Cache key, fixed at construction and reused on every notification.
        /// </summary>
        private readonly string _filterCode;
        private readonly ImageCacheManager _imageCacheManager;
        /// <summary>
        /// Used both to marshal cache notifications onto its thread and to detect teardown through
        /// IsDisposed.
        /// </summary>
        private readonly Control _threadControl;
        private bool _pressed;
        /// <summary>
        /// Selects the bevel orientation in Paint; setting it does not invalidate the cell, so the
        /// caller must trigger a repaint.
        /// </summary>
        public bool Pressed
        {
            get
            {
                return _pressed;
            }
            set
            {
                _pressed = value;
            }
        }
        
        /// <summary>
        /// Leaves every field at its default, so Dispose skips the unsubscribe and Paint draws the
        /// bevel without an image.
        /// </summary>
        public IconHeader()
        {
        }

        public IconHeader(ColumnInfo columnInfo, IConnectionMaster connectionMaster, Control threadControl, bool isFrozen)
        {
            _filterCode = "Min" + columnInfo.InternalCode;
            _imageCacheManager = connectionMaster.ImageCacheManager;
            _threadControl = threadControl;
            ToolTipText = columnInfo.LongDescription();
            // A null result means the image is not cached yet, so the cell listens for
            // CachedImageAvailable until it arrives.
            _image = _imageCacheManager.GetFilter(_filterCode, false);
            _isFrozen = isFrozen;
            if (_image == null)
                _imageCacheManager.CachedImageAvailable += ImageCacheManager_CachedImageAvailable;
            // Trims or rejects the image if one was found; with null it returns at once.
            FixImage();
        }

        private void ImageCacheManager_CachedImageAvailable()
        {
            // Once the grid's control is gone, the handler detaches instead of touching a disposed
            // control.
            if (_threadControl.IsDisposed)
            {
                _imageCacheManager.CachedImageAvailable -= ImageCacheManager_CachedImageAvailable;
                return;
            }
            if (_threadControl.InvokeRequired)
            {
                // Invoke blocks until the recursive call, now on the control's thread, has run the
                // else branch.
                _threadControl.Invoke(new MethodInvoker(() =>
                {
                    ImageCacheManager_CachedImageAvailable();
                }));
            }
            else
            {
                bool unBind = false;

                // The event does not say which image arrived, so each notification looks this key
                // up again.
                var image = _imageCacheManager.GetFilter(_filterCode, false);

                // The same reference, including null to null, means this filter is unchanged, so
                // the cell stays subscribed and waits.
                if (!ReferenceEquals(image, _image))
                {
                    _image = image;
                    unBind = true;
                    // Even if FixImage rejects the new image, the handler still unsubscribes
                    // below.
                    FixImage();
                    //force redraw
                    DataGridView?.InvalidateColumn(ColumnIndex);
                }

                if (unBind)
                    _imageCacheManager.CachedImageAvailable -= ImageCacheManager_CachedImageAvailable;
            }
        }

        /// <summary>
        /// Example: a 40x20 bitmap becomes a 38x18 clone cut at (1,1), which drops its one-pixel
        /// border; a 40x21 image or a non-Bitmap leaves _image null.
        /// </summary>
        private void FixImage()
        {
            if (null == _image)
                return;

            if ((40 != _image.Width) || (20 != _image.Height))
            {
                _image = null;
                return;
            }
            Bitmap bitmap = _image as Bitmap;
            if (null == bitmap)
            {
                _image = null;
                return;
            }
            
            var rect = new Rectangle(1, 1, 38, 18);
            // Clone produces a new bitmap, so the cached source image is not altered.
            _image = bitmap.Clone(rect, bitmap.PixelFormat);
        }

        protected override void Dispose(bool disposing)
        {
            // Only cells built with a cache manager ever subscribed, so only they detach here.
            if (disposing && _imageCacheManager != null)
                _imageCacheManager.CachedImageAvailable -= ImageCacheManager_CachedImageAvailable;
            base.Dispose(disposing);
        }

        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            // Fixed at the 40x20 size of the accepted source images, regardless of style or
            // constraints.
            return new Size(40, 20);
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds,
            int rowIndex, DataGridViewElementStates dataGridViewElementState, object value,
            object formattedValue, string errorText, DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Removing ContentForeground keeps the base painter from drawing the header's text and
            // glyphs.
            var REMOVE_SELECTED = paintParts & ~DataGridViewPaintParts.ContentForeground;
            if ((cellBounds.Width < 3) || (cellBounds.Height < 3))
            {
                // too small.  Don't bother painting it. 
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value,
                    formattedValue, errorText, cellStyle, advancedBorderStyle, REMOVE_SELECTED);
                return;
            }
            Rectangle shadow;
            // For a 40x20 cell at (0,0): SHADOW fills the whole cell, HIGHLIGHT fills (1,1,39,19)
            // and BACKGROUND fills (1,1,38,18). That leaves a one-pixel dark top and left edge and
            // a light right and bottom edge.
            if (_pressed)
            {
                graphics.FillRectangle(SHADOW, cellBounds);
                shadow = new Rectangle(cellBounds.X + 1, cellBounds.Y + 1, cellBounds.Width - 1, cellBounds.Height - 1);
                graphics.FillRectangle(HIGHLIGHT, shadow);
                shadow.Height -= 1;
                shadow.Width -= 1;
                graphics.FillRectangle(BACKGROUND, shadow);
            }
            else
            {
                graphics.FillRectangle(HIGHLIGHT, cellBounds);
                shadow = new Rectangle(cellBounds.X + 1, cellBounds.Y + 1, cellBounds.Width - 1, cellBounds.Height - 1);
                graphics.FillRectangle(SHADOW, shadow);
                shadow.Height -= 1;
                shadow.Width -= 1;
                graphics.FillRectangle(BACKGROUND, shadow);
            }

            // For example, an inner area 58 wide with a 38-wide image moves X by 10 and narrows to
            // 38. If the image is larger than the area, DrawImage scales it down to fit.
            if (null != _image)
            {
                if (_image.Width < shadow.Width)
                {
                    shadow.X += (shadow.Width - _image.Width) / 2;
                    shadow.Width = _image.Width;
                }
                if (_image.Height < shadow.Height)
                {
                    shadow.Y += (shadow.Height - _image.Height) / 2;
                    shadow.Height = _image.Height;
                }
                graphics.DrawImage(_image, shadow);

                if (_isFrozen)
                {
                    // The overlay covers the whole cell, bevel included, and only when an image is
                    // present.
                    graphics.FillRectangle(FREEZEIT, cellBounds);
                }
            }
        }
    }
}
