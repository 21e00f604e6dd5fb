using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The filter and alert icons, as the image cache has them. An icon not there yet is
    /// fetched in the background and ImageAvailable fires when it arrives.
    /// </summary>
    public interface IIconImages
    {
        /// <summary>
        /// The alert type's icon, or null while it is not there yet.
        /// </summary>
        System.Drawing.Image GetAlert(string internalCode);

        /// <summary>
        /// The filter's icon, or null while it is not there yet.
        /// </summary>
        System.Drawing.Image GetFilter(string internalCode);

        event CachedImageAvailable ImageAvailable;
    }
}
