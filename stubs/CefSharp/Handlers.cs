// Stand-in for CefSharp's handler interfaces, callbacks, request types and enums, as the program
// implements and calls them. The stand-in browser never calls a handler: no page is loaded.
using System;
using System.Security.Cryptography.X509Certificates;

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
        NotFound = -1,
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
    }

    public enum KeyType
    {
        RawKeyDown = 0,
        KeyDown,
        KeyUp,
        Char,
    }

    /// <summary>How a navigation was started.</summary>
    public enum TransitionType
    {
        LinkClicked = 0,
        Explicit = 1,
    }

    public enum CefReturnValue
    {
        Cancel = 0,
        Continue,
        ContinueAsync,
    }

    public enum CefErrorCode
    {
        None = 0,
        Aborted = -3,
    }

    public enum CefTerminationStatus
    {
        AbnormalTermination,
        ProcessWasKilled,
        ProcessCrashed,
        OutOfMemory,
    }

    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        SingletonTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow,
    }

    public enum UrlRequestStatus
    {
        Unknown,
        Success,
        IoPending,
        Canceled,
        Failed,
    }

    [Flags]
    public enum MediaAccessPermissionType
    {
        None = 0,
        DeviceAudioCapture = 1,
        DeviceVideoCapture = 2,
        DesktopAudioCapture = 4,
        DesktopVideoCapture = 8,
    }

    [Flags]
    public enum PermissionRequestType : uint
    {
        None = 0,
        CameraStream = 8,
        MicStream = 256,
    }

    public enum PermissionRequestResult
    {
        Accept,
        Deny,
        Dismiss,
        Ignore,
    }

    public enum LogSeverity
    {
        Default = 0,
        Verbose,
        Info,
        Warning,
        Error,
        Fatal,
        Disable = 99,
    }
}
