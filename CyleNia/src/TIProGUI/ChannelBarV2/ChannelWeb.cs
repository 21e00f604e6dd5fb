/*
 * Reads a page's text for the channel bar. A file address is read from disk as UTF-8. An http or
 * https address is fetched with redirects followed and gzip or deflate decoded. Any other scheme,
 * a missing file or a read error gives null, and landed tells where a redirect ended.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The web as the channel bar reads it: http and https pages, and local files given as
    /// file addresses. A page that cannot be read gives null.
    /// </summary>
    public sealed class ChannelWeb : IChannelWeb
    {
        /// <summary>How long a request may take.</summary>
        public const int TimeoutMs = 15000;

        public string GetText(Uri address, out Uri landed)
        {
            // landed starts as the address asked for, so a file read, a refused scheme or a
            // failure reports it unchanged.
            landed = address;
            if (address == null) return null;
            try
            {
                if (address.IsFile)
                    return File.Exists(address.LocalPath) ? File.ReadAllText(address.LocalPath, Encoding.UTF8) : null;
                if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                    return null;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                request.Timeout = TimeoutMs;
                // Timeout bounds getting the response and ReadWriteTimeout bounds reading the
                // body, so both are set.
                request.ReadWriteTimeout = TimeoutMs;
                request.AllowAutoRedirect = true;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // After redirects ResponseUri is the final address; an http page sent on to
                    // https lands on the https one.
                    landed = response.ResponseUri ?? address;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // GetResponse throws WebException for an error status such as 404 as well as for a
                // network failure, so both give null.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
