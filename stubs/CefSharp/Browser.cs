// Stand-in for CefSharp's browser-side interfaces (IWebBrowser, IBrowser, IFrame, IBrowserHost,
// IRequestContext, IJavascriptObjectRepository) and the script results, as the program calls them.
// Nothing here runs a page.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>A browser control as the handlers see it.</summary>
    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    /// <summary>The browser behind a control.</summary>
    public interface IBrowser
    {
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
    }

    /// <summary>A frame of a page.</summary>
    public interface IFrame
    {
        bool IsMain { get; }
        bool IsValid { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank");
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    /// <summary>The host side of a browser.</summary>
    public interface IBrowserHost
    {
        void ShowDevTools();
    }

    /// <summary>A browser's request context (cookies, cache); the stand-in keeps none.</summary>
    public interface IRequestContext
    {
    }

    /// <summary>The objects a page can reach from script.</summary>
    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    /// <summary>How a bound object's values are turned into .NET values.</summary>
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder
        {
            get { return new BindingOptions(); }
        }
    }

    /// <summary>The result of a script evaluated in a page.</summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    /// <summary>A script error a page did not catch.</summary>
    public class JavascriptException
    {
    }
}
