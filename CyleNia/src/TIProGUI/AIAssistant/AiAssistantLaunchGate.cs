using System;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AIAssistant
{
    /// <summary>
    /// Holds the AI Assistant's launch back while the server's default layout is pending.
    /// Once <see cref="ServerLayoutRequested"/> has been called, <see cref="Launch"/> waits until
    /// <see cref="ServerLayoutSettled"/> is called or a time limit runs out; otherwise it launches
    /// straight away.
    /// </summary>
    public sealed class AiAssistantLaunchGate
    {
        private readonly Control _uiOwner;
        private readonly Action _launch;
        private bool _isServerLayoutPending;
        private bool _isLaunchWaiting;
        private Timer _waitTimer;

        public AiAssistantLaunchGate(Control uiOwner, Action launch)
        {
            _uiOwner = uiOwner;
            _launch = launch;
        }

        public void ServerLayoutRequested() => _isServerLayoutPending = true;

        /// <summary>
        /// Open the assistant now, or park the request until the server's layout settles. The wait is
        /// capped, so a layout that never arrives does not leave the assistant unopened.
        /// </summary>
        public void Launch()
        {
            if (!_isServerLayoutPending)
            {
                _launch();
                return;
            }
            // A second Launch while already waiting is dropped, so only one timer exists and the
            // assistant opens once per wait.
            if (_isLaunchWaiting)
                return;

            var waitSeconds = AiAssistantAutoLaunchPolicy.ServerLayoutTimeoutSecondsOrDefault(ConfiguredServerLayoutTimeoutSeconds());
            _isLaunchWaiting = true;
            // Forms Timer ticks on the UI thread; e.g. a 20 s limit gives an Interval of 20000 ms.
            _waitTimer = new Timer { Interval = waitSeconds * 1000 };
            // The timeout takes the same path as a real settle, so stopping and disposing the
            // timer happens in one place.
            _waitTimer.Tick += (_, _) => ServerLayoutSettled($"the server's default layout did not finish within {waitSeconds} s");
            _waitTimer.Start();
            SupportUploadLogger.Log($"AiAssistantLaunchGate — waiting up to {waitSeconds} s for the server's default layout before opening the AI Assistant");
        }

        public void ServerLayoutSettled(string reason)
        {
            // BeginInvoke needs a live handle; if the owner is gone, the call is dropped and a
            // waiting launch never runs.
            if (!_uiOwner.IsHandleCreated || _uiOwner.IsDisposed || _uiOwner.Disposing)
                return;

            _uiOwner.BeginInvoke((MethodInvoker)(() =>
            {
                // Cleared even when nothing is waiting, so a later Launch opens at once instead of
                // waiting again.
                _isServerLayoutPending = false;
                if (!_isLaunchWaiting)
                    return;
                // Reset before launching, so a settle and a timer tick queued together launch only
                // once.
                _isLaunchWaiting = false;
                _waitTimer?.Stop();
                _waitTimer?.Dispose();
                _waitTimer = null;
                SupportUploadLogger.Log("AiAssistantLaunchGate — opening the AI Assistant now: " + reason);
                _launch();
            }));
        }

        /// <summary>
        /// A missing setting reads as 0, which the policy turns into its default.
        /// </summary>
        private static int ConfiguredServerLayoutTimeoutSeconds()
            => XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"), "SERVER_DEFAULT_LAYOUT_TIMEOUT_SECONDS"), "VALUE", 0);
    }
}
