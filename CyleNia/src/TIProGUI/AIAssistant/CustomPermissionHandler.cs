using System;
using System.Linq;
using System.Diagnostics.Contracts;

using CefSharp;

namespace CyleNia.TIProGUI.AIAssistant
{
    // The embedded Chromium browser denies every media request unless an
    // IPermissionHandler grants it. This grants audio only, and only to the
    // exact scheme/host/port the assistant is loaded from.
    public sealed class CustomPermissionHandler : IPermissionHandler
    {
        /// <summary>
        /// Parsed once in the constructor; an invalid origin string makes construction throw.
        /// </summary>
        private readonly Uri _allowedOrigin;

        public CustomPermissionHandler(string allowedOrigin)
        {
            this._allowedOrigin = new Uri(allowedOrigin);
        }

        // A string compare alone would accept the assistant's host followed by an
        // attacker-controlled port, or a longer host that merely starts with it, so
        // the origin is parsed and compared by scheme, host, and port.
        private bool IsAllowedOrigin(string requestingOrigin)
        {
            // Uri.Port fills in the scheme's default port, so an origin written with and without
            // its default port compares equal.
            return Uri.TryCreate(requestingOrigin, UriKind.Absolute, out Uri requestedOrigin) &&
                string.Equals(requestedOrigin.Scheme, this._allowedOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(requestedOrigin.Host, this._allowedOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
                requestedOrigin.Port == this._allowedOrigin.Port;
        }

        // Grant only when the caller is the assistant and asked for audio; every
        // other origin or capture type is cancelled, and the request is still handled.
        // The callback is disposed exactly once, here via the using block.
        public bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback)
        {
            using (callback)
            {
                // Exact match, not HasFlag: a combined audio+video request must also be
                // cancelled, since the assistant never needs the camera.
                bool audioOnly = requestedPermissions == MediaAccessPermissionType.DeviceAudioCapture;
                if (IsAllowedOrigin(requestingOrigin) && audioOnly)
                    callback.Continue(MediaAccessPermissionType.DeviceAudioCapture);
                else
                    callback.Cancel();
                // Returning true tells the browser the request was answered, even when it was
                // cancelled.
                return true;
            }
        }

        // Accept only a microphone-only prompt from the assistant; deny everything else.
        // The callback is disposed exactly once, here via the using block.
        public bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions, IPermissionPromptCallback callback)
        {
            using (callback)
            {
                // The mic flag must be set and no other flag may be present; a prompt that also
                // asks for the camera or anything else is denied.
                bool audioOnly = requestedPermissions.HasFlag(PermissionRequestType.MicStream) &&
                    (requestedPermissions & ~PermissionRequestType.MicStream) == 0;
                callback.Continue(IsAllowedOrigin(requestingOrigin) && audioOnly ? PermissionRequestResult.Accept : PermissionRequestResult.Deny);
                return true;
            }
        }

        /// <summary>
        /// Nothing to clean up, because every prompt is already answered in OnShowPermissionPrompt.
        /// </summary>
        public void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result)
        {
        }
    }
}
