using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using CyleNia.XML;
using System.Net;
using System.ComponentModel;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Manager for company logos based on the symbol
    /// </summary>
    public static class CompanyLogoManager
    {
        /// <summary>
        /// Default logo folder; each load overwrites it with the configured SOURCE, so the value
        /// last read from settings persists for later calls.
        /// </summary>
        private static string _companyLogosWebResource = "https://static.logos.example/CompanyLogos/";

        /// <summary>
        /// Loads the company logo.
        /// </summary>
        /// <param name="pictureBox">The picture box.</param>
        /// <param name="symbol">The symbol.</param>
        public static void LoadCompanyLogo(PictureBox pictureBox, string symbol)
        {
            _companyLogosWebResource = XmlHelper.Property(
                XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"), "SINGLE_STOCK_WINDOW_COMPANYLOGOS"), "SOURCE", _companyLogosWebResource);

            // Symbol is URL-encoded so characters like '/' or '.' in a ticker stay inside one file
            // name, e.g. "BRK.B" gives ".../BRK.B.png".
            var query = _companyLogosWebResource + WebUtility.UrlEncode(symbol) + ".png";
            // Cleared first so a failed load leaves no previous ticker's logo behind.
            pictureBox.Image = null;
            // A box still loading keeps that load, as .NET does; Mono's PictureBox throws instead.
            try { pictureBox.LoadAsync(query); }
            catch (System.NotSupportedException) { }
        }

        /// <summary>
        /// The address of a symbol's logo, from the same source LoadCompanyLogo reads.
        /// </summary>
        public static string GetLogoUrl(string symbol)
        {
            _companyLogosWebResource = XmlHelper.Property(
                XmlHelper.Node(
                XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"), "SINGLE_STOCK_WINDOW_COMPANYLOGOS"), "SOURCE", _companyLogosWebResource);
            return _companyLogosWebResource + WebUtility.UrlEncode(symbol) + ".png";
        }

        /// <summary>
        /// Colors from symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <returns><see cref="Color"/> generated from the symbol.</returns>
        public static Color ColorFromSymbol(string symbol)
        {
            // Same symbol always yields the same colour, because the hash is deterministic; only
            // the first three bytes are used, as red, green and blue.
            byte[] md5hashinBytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(symbol));
            return Color.FromArgb(md5hashinBytes[0], md5hashinBytes[1], md5hashinBytes[2]);
        }

        /// <summary>
        /// Raised when the asynchronous load of the current image completes, is canceled, or generates an error.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">System.ComponentModel.AsyncCompletedEventArgs that contains the event data.</param>
        public static void symbolPictureBox_LoadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var pictureBox = sender as PictureBox;
            if (pictureBox != null)
            {
                // A failed or cancelled load may leave a partial image, so it is dropped to fall
                // through to the colour fallback.
                if (e.Error != null || e.Cancelled)
                {
                    pictureBox.Image = null;
                }

                if (pictureBox.Image != null)
                {
                    // Works on a clone because the picture box still owns its current image while
                    // it is being replaced.
                    pictureBox.Image = CollaborateForm.resizeImage((Image)pictureBox.Image.Clone(), new Size(pictureBox.Width, pictureBox.Height));
                }
                else
                {
                    // Relies on Tag holding the symbol; a null Tag throws here.
                    pictureBox.BackColor = ColorFromSymbol(pictureBox.Tag.ToString());
                }
                pictureBox.Visible = true;
            }
        }
    }
}
