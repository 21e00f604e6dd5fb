using System.Web;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// this is the delegate that will be called when a cached image is ready. For example, this is the method called when a selected company information company logo comes down from the web.
    /// </summary>
    public delegate void CachedImageAvailable();
}
