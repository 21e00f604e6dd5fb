/*
 * Describes a disposable welcome assistant that exposes a WPF element, takes questions, focus,
 * visibility and a first name, raises setup and color events, and reports a background color; two
 * enums name content and action kinds.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.WelcomeV2
{
    public interface IWelcomeAssistant : IDisposable
    {
        UIElement Element { get; }

        void Ask(string question);
        void FocusInput();
        void SetShown(bool shown);
        void SetFirstName(string firstName);

        event Action<ConfigurationType, string, bool> SetupRequested;
        event Action ColorsChanged;

        /// <summary>
        /// Fully qualified because System.Windows.Media, imported above, has its own Color type,
        /// and an unqualified Color would be ambiguous.
        /// </summary>
        System.Drawing.Color BackgroundColor { get; }
    }

    public enum WelcomeKind
    {
        Channel,
        Strategy,
        Window,
        Cloud,
        Help,
        Link,
        /// <summary>A shelf with no tiles yet: sized like a plain list of contents.</summary>
        Contents,
    }

    public enum WelcomeActionKind
    {
        None,
        Cloud,
        CloudItem,
        Link,
        Setup,
        Configure,
        WindowType,
        Assistant,
        Host,
    }
}
