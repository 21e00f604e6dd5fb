using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.FirstRunV2;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The v2 shell's steps in the start: the while-away clock, the toolbar laid over the main
    /// window when the choice says so, the first-run welcome, and the exit card when the main
    /// window closes. They are WPF, so each is kept in a method of its own that is only compiled
    /// when it runs; where WPF is missing (Mono) the step is logged and left out.
    /// </summary>
    public static partial class Program
    {
        private static void ShellStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                TILogger.Warning(name + " left out: " + e.Message, "Program.Shell");
            }
        }

        /// <summary>Stamps the clock the while-away recap measures from, early in the start.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BeginWhileAway()
        {
            WhileAwayRecap.Begin(GuiEnvironment.DataDirectory);
        }

        /// <summary>
        /// The toolbar over the menu bar: the environment, then the TOOLBAR_V2 node of the
        /// configuration, then the choice saved from the Tools menu decide (ToolbarV2Host.Attach).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AttachToolbar()
        {
            System.Xml.XmlNode startup = XmlHelper.Node(GuiEnvironment.XmlConfig, "TOOLBAR_V2").FirstOrDefault();
            ToolbarV2Host.Attach(_mainForm, _mainForm.MenuStrip, _mainForm.ToolsMenu, new UserToolbarChoice(), ToolbarStartup.From(startup));
        }

        /// <summary>The first-run welcome, for a user with no first-run record yet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OfferFirstRun(bool hasLayout)
        {
            FirstRunFlow.Offer(new FirstRunHost { Owner = _mainForm, Connection = _connection, DataDirectory = GuiEnvironment.DataDirectory }, hasLayout, true);
        }

        /// <summary>
        /// The exit card: Yes saves the layout for next time, No keeps the one saved before,
        /// Cancel keeps the program open.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DialogResult AskOnExit()
        {
            return ExitDialogWindow.Ask(_mainForm);
        }

        /// <summary>
        /// On closing the main window: the exit card's answer, or, where the card cannot be
        /// shown, the layout is saved.
        /// </summary>
        private static void OnMainFormClosing(FormClosingEventArgs e, string layoutFile)
        {
            DialogResult answer = DialogResult.Yes;
            ShellStep("The exit card", () => answer = AskOnExit());
            if (answer == DialogResult.Cancel)
                e.Cancel = true;
            else if (answer == DialogResult.Yes)
                SaveLayout(layoutFile);
        }
    }
}
