// Stand-in for CefSharp.DevTools (DevToolsClient, Emulation.EmulationClient, Page.Viewport,
// Page.CaptureScreenshotFormat, Structs.DomRect) as the program calls them. The emulation settings are kept and have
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

namespace CefSharp.Structs
{
    /// <summary>A rectangle of the page, in CSS pixels.</summary>
    public class DomRect
    {
        public DomRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }
}
