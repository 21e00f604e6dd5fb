// Stand-in for CefSharp's handler interfaces, callbacks, request types and enums, as the program
// implements and calls them. The stand-in browser never calls a handler: no page is loaded.
using System;

namespace CefSharp
{
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IKeyboardHandler
    {
    }

    /// <summary>
    /// CefSharp's IRequestHandler declares the browse, resource-request, certificate,
    /// authentication and render-process callbacks; this stub declares no member, so an implementer
    /// needs to supply none.
    /// </summary>
    public interface IRequestHandler
    {
    }

    public interface IResourceRequestHandler
    {
    }

    public interface IRenderProcessMessageHandler
    {
    }

    public interface IDownloadHandler
    {
    }

    public interface IPermissionHandler
    {
    }

    public interface IContextMenuParams
    {
    }

    /// <summary>The items of a context menu.</summary>
    public interface IMenuModel
    {
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public interface IRunContextMenuCallback : IDisposable
    {
    }

    public interface IRequest
    {
        string Url { get; }
        TransitionType TransitionType { get; }
    }

    public interface IResponse
    {
    }

    public interface IRequestCallback : IDisposable
    {
    }

    public interface IAuthCallback : IDisposable
    {
    }

    public interface ISslInfo
    {
    }

    public interface ISelectClientCertificateCallback : IDisposable
    {
    }

    public interface IDomNode
    {
    }

    public interface IMediaAccessCallback : IDisposable
    {
        void Continue(MediaAccessPermissionType allowedPermissions);
        void Cancel();
    }

    public interface IPermissionPromptCallback : IDisposable
    {
        void Continue(PermissionRequestResult result);
    }

    public class Cookie
    {
    }

    public enum CefMenuCommand
    {
    }

    [Flags]
    public enum CefEventFlags
    {
    }

    public enum KeyType
    {
        RawKeyDown,
        KeyUp,
        Char,
    }

    /// <summary>How a navigation was started.</summary>
    public enum TransitionType
    {
        LinkClicked,
    }

    /// <summary>
    /// CefSharp numbers Cancel 0, Continue 1 and ContinueAsync 2; in this stub Continue is 0 and
    /// the other two are absent.
    /// </summary>
    public enum CefReturnValue
    {
        Continue,
    }

    public enum CefErrorCode
    {
    }

    public enum CefTerminationStatus
    {
    }

    public enum WindowOpenDisposition
    {
    }

    public enum UrlRequestStatus
    {
    }

    [Flags]
    public enum MediaAccessPermissionType
    {
        None = 0,
        DeviceAudioCapture = 1,
    }

    [Flags]
    public enum PermissionRequestType : uint
    {
        None = 0,
        MicStream = 256,
    }

    public enum PermissionRequestResult
    {
        Accept,
        Deny,
    }

    public enum LogSeverity
    {
        Verbose,
        Error,
    }
}
