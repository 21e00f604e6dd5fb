/*
 * Exposes the methods the assistant's page calls to reach its AIAssistantForm: token refresh,
 * cloud and collaborate links, onboarding options, the launch count, the clipboard and a
 * microphone probe log. The methods that return a value, and the two link methods, run directly on
 * the thread that calls them. Each wraps its work in a try/catch that logs any exception, and the
 * returning ones then give back a fallback (null or 0) instead of throwing. Methods that touch the
 * clipboard, save settings or log the probe result hand their work to
 * MiscHelper.BeginInvokeIfRequired with the form, so it runs on the form's UI thread.
 */
using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.AIAssistant
{
    public class AIAssistantFormJSInteractionObj
    {
        /// <summary>
        /// The form every request is forwarded to. It is also the control MiscHelper uses to choose
        /// the thread for marshalled work.
        /// </summary>
        private readonly AIAssistantForm _control;

        public AIAssistantFormJSInteractionObj(AIAssistantForm control)
        {
            this._control = control;
        }

        public string RefreshAccessToken()
        {
            try
            {
                // If GetJwt throws, the exception is logged and null is returned, so the page gets
                // null instead of a token.
                return this._control.GetJwt();
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("AIAssistantForm bridge RefreshAccessToken — could not refresh the token for the page", e);
                return null;
            }
        }

        public void CaptureProbeResult(string json)
        {
            MiscHelper.BeginInvokeIfRequired(this._control, () =>
            {
                SupportUploadLogger.Log("AIAssistantForm bridge CaptureProbeResult — mic capture probe result: " + json);
            });
        }

        public void LoadCloudLink(string requestJson)
        {
            try
            {
                AiAssistantCloudLinkRequest request = AiAssistantCloudLink.ParseRequest(requestJson);
                // A null result from ParseRequest is dropped without any log entry; only
                // exceptions reach the error log.
                if (request == null)
                    return;
                this._control.LoadCloudLinkRequest(request);
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("AIAssistantForm bridge LoadCloudLink — could not read the page's cloud link request", e);
            }
        }

        public void AlertConfigLinkClicked(string href)
        {
            try
            {
                // The href is passed to LoadCollaborateLinks unchanged.
                this._control.LoadCollaborateLinks(href);
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("AIAssistantForm bridge AlertConfigLinkClicked — could not open the alert config link", e);
            }
        }

        public void ExecuteInitUser(int userId, string username, bool isDemo)
        {
        }

        public void ExecuteExampleQuestions(AIHelpType type)
        {
        }

        public string GetAiAssistantOptions()
        {
            try
            {
                // When GuiEnvironment has no getter registered, the ?.Invoke yields null. The
                // value used is then whatever LaunchOnStartOrDefault and
                // DisplayOnboardingOrDefault choose for null.
                bool launchOnStart = AiAssistantOnboardingPolicy.LaunchOnStartOrDefault(GuiEnvironment.GetLaunchAiAssistantOnStart?.Invoke());
                bool displayTiProOnboarding = AiAssistantOnboardingPolicy.DisplayOnboardingOrDefault(GuiEnvironment.GetDisplayTiProOnboarding?.Invoke());
                SupportUploadLogger.Log($"AIAssistantForm bridge GetAiAssistantOptions — page read launchOnStart {launchOnStart}, displayTiProOnboarding {displayTiProOnboarding}");
                // The values written to the log are the same ones serialized for the page.
                return AiAssistantOnboardingPolicy.BuildOptionsJson(launchOnStart, displayTiProOnboarding);
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("AIAssistantForm bridge GetAiAssistantOptions — could not read the AI Assistant options", e);
                return null;
            }
        }

        public void SetAiAssistantOptions(string optionsJson)
        {
            MiscHelper.BeginInvokeIfRequired(this._control, () =>
            {
                try
                {
                    // Each option comes back as a nullable, and only options with a value are
                    // written. For example, JSON holding only launchOnStart=true calls
                    // SetLaunchAiAssistantOnStart(true), leaves the onboarding setting untouched,
                    // and logs it as "unchanged".
                    AiAssistantOnboardingPolicy.ParseOptionsJson(optionsJson, out bool? launchOnStart, out bool? displayTiProOnboarding);
                    if (launchOnStart.HasValue)
                        GuiEnvironment.SetLaunchAiAssistantOnStart?.Invoke(launchOnStart.Value);
                    if (displayTiProOnboarding.HasValue)
                        GuiEnvironment.SetDisplayTiProOnboarding?.Invoke(displayTiProOnboarding.Value);
                    SupportUploadLogger.Log($"AIAssistantForm bridge SetAiAssistantOptions — page saved launchOnStart {launchOnStart?.ToString() ?? "unchanged"}, displayTiProOnboarding {displayTiProOnboarding?.ToString() ?? "unchanged"}");
                }
                catch (Exception e)
                {
                    SupportUploadLogger.LogError("AIAssistantForm bridge SetAiAssistantOptions — could not save the AI Assistant options", e);
                }
            });
        }

        public int GetAiAssistantLaunchCount()
        {
            try
            {
                // A missing getter passes null to LaunchCountOrDefault; an exception makes the
                // page see 0.
                return AiAssistantOnboardingPolicy.LaunchCountOrDefault(GuiEnvironment.GetAiAssistantLaunchCount?.Invoke());
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("AIAssistantForm bridge GetAiAssistantLaunchCount — could not read the launch count", e);
                return 0;
            }
        }

        // MiscHelper hops to the UI thread since Clipboard is an STA API.
        public void CopyToClipboard(string value)
        {
            MiscHelper.BeginInvokeIfRequired(this._control, () =>
            {
                try
                {
                    // Null or empty text is skipped, leaving the clipboard contents as they were.
                    if (!string.IsNullOrEmpty(value))
                        Clipboard.SetText(value);
                }
                catch (Exception e)
                {
                    SupportUploadLogger.LogError("AIAssistantForm bridge CopyToClipboard — could not copy the page's text to the clipboard", e);
                }
            });
        }
    }
}
