// Stand-in for CefSharp.DevTools (DevToolsClient, Emulation.EmulationClient, Page.Viewport,
// Page.CaptureScreenshotFormat) as the program calls them. The emulation settings are kept and have
// no page to act on.
using System;
using System.Threading.Tasks;

namespace CefSharp.DevTools
{
    public class DevToolsClient : IDisposable
    {
        public CefSharp.DevTools.Emulation.EmulationClient Emulation { get; } = new CefSharp.DevTools.Emulation.EmulationClient();

        public void Dispose()
        {
        }
    }
}

namespace CefSharp.DevTools.Emulation
{
    public class EmulationClient
    {
        public Task SetDeviceMetricsOverrideAsync(int width, int height, double deviceScaleFactor, bool mobile)
        {
            return Task.FromResult(0);
        }

        public Task ClearDeviceMetricsOverrideAsync()
        {
            return Task.FromResult(0);
        }

        public Task SetUserAgentOverrideAsync(string userAgent)
        {
            return Task.FromResult(0);
        }
    }
}

namespace CefSharp.DevTools.Page
{
    public enum CaptureScreenshotFormat
    {
        Jpeg,
        Png,
        Webp,
    }

    /// <summary>A part of the page, in CSS pixels.</summary>
    public class Viewport
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Scale { get; set; }
    }
}
