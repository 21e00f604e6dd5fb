/*
 * Finds the open windows whose strategies can be offered to a Multi-Strategy window, and brings
 * such a window forward. AllForms gathers the top-level forms plus each MainDockForm's child
 * forms. Find reads each form through Read, which turns AlertForm, AlertWindowV2 and MultiStrategy
 * configurations into MsCandidate lists grouped in an MsOpenSource. WhereIs and Show handle
 * floating and docked windows alike, and NotAlreadyIn and IsIn compare candidates with a bank by
 * configuration identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The open windows whose strategies can be pulled into a Multi-Strategy
    /// window.
    ///
    /// <para>Windows are enumerated from <see cref="Application.OpenForms"/>,
    /// together with the child forms of every main dock form.</para>
    /// </summary>
    public static class MsOpenWindows
    {
        /// <summary>
        /// Copies OpenForms into a list before looping, then adds each dock form's children. Null
        /// and disposed forms are left out at both levels.
        /// </summary>
        public static List<Form> AllForms()
        {
            List<Form> forms = new List<Form>();
            foreach (Form main in Application.OpenForms.Cast<Form>().Where(f => f != null && !f.IsDisposed).ToList())
            {
                forms.Add(main);
                MainDockForm asMain = main as MainDockForm;
                if (asMain != null && asMain.ChildForms != null)
                    forms.AddRange(asMain.ChildForms.Where(c => c != null && !c.IsDisposed));
            }
            // A child form that also appears among the top-level forms would otherwise be listed
            // twice; Distinct keeps its first place.
            return forms.Distinct().ToList();
        }

        /// <summary>
        /// Every window other than <paramref name="exclude"/> that holds
        /// strategies, alert windows first and Multi-Strategy windows last,
        /// each group ordered by title.
        /// </summary>
        public static List<MsOpenSource> Find(Form exclude)
        {
            List<MsOpenSource> found = new List<MsOpenSource>();
            foreach (Form form in AllForms())
            {
                // This is a reference comparison, so the window that is asking is never offered
                // its own strategies.
                if (ReferenceEquals(form, exclude)) continue;
                // Any exception while reading a form drops just that window, and the search goes
                // on.
                try
                {
                    MsOpenSource source = Read(form);
                    if (source != null && source.Candidates.Count > 0) found.Add(source);
                }
                catch (Exception) { /* a window that cannot be read is skipped */ }
            }
            // Alert windows sort as 0 and Multi-Strategy windows as 1, then by title ignoring
            // case. For example, alert "b", multi "a" and alert "A" come out as alert "A", alert
            // "b", multi "a".
            return found.OrderBy(s => s.IsMultiStrategy ? 1 : 0)
                .ThenBy(s => s.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static MsOpenSource Read(Form form)
        {
            AlertForm alert = form as AlertForm;
            AlertWindowV2 classicV2 = form as AlertWindowV2;
            MultiStrategy multi = form as MultiStrategy;

            // The casts are tried in this order, so a form matching more than one type is read as
            // the first that fits; a form matching none gives null, which Find skips.
            if (alert != null)
                return FromAlert(form, alert.GetConfigString(), alert.GetOddsMakerSettings(), "Alert Window");
            if (classicV2 != null)
                return FromAlert(form, classicV2.Config, classicV2.GetOddsMakerSettings(), "Alert Window v2");
            if (multi != null)
                return FromMulti(multi);
            return null;
        }

        /// <summary>
        /// Gives a source with exactly one candidate, or null when the configuration is blank once
        /// its columns are stripped.
        /// </summary>
        private static MsOpenSource FromAlert(Form form, string config, OddsMakerConfiguration.OddsMakerConfigMemento oddsMaker, string kind)
        {
            // Config is kept without its columns, while Columns is read from the full string, so
            // the two travel separately.
            string plain = MsStrategyConfig.StripColumns(config);
            if (string.IsNullOrWhiteSpace(plain)) return null;
            string name = MsStrategyConfig.NameOf(plain);
            // A configuration without a name takes the window's caption, for both the source title
            // and the candidate.
            if (name.Length == 0) name = form.Text;
            MsOpenSource source = new MsOpenSource
            {
                Window = form,
                Title = name,
                Kind = kind,
                Where = WhereIs(form)
            };
            source.Candidates.Add(new MsCandidate
            {
                Config = plain,
                Name = name,
                Columns = MsStrategyConfig.ColumnsOf(config),
                OddsMaker = oddsMaker,
                Source = kind
            });
            return source;
        }

        /// <summary>
        /// Always returns a source, even one with no candidates; Find drops such a source.
        /// </summary>
        private static MsOpenSource FromMulti(MultiStrategy window)
        {
            MsOpenSource source = new MsOpenSource
            {
                Window = window,
                Title = window.BaseWindowName,
                Kind = "Multi-Strategy Window",
                Where = WhereIs(window),
                IsMultiStrategy = true
            };
            List<MultiStrategy.DataWatcher> strategies = window.MultiStrategyConfiguration?.Strategies;
            if (strategies == null) return source;
            // A watcher gives no candidate when its configuration is not valid, or when that
            // configuration is blank once its columns are stripped.
            foreach (MultiStrategy.DataWatcher watcher in strategies.Where(w => w.ConfigValid()))
            {
                string plain = MsStrategyConfig.StripColumns(watcher.Config);
                if (string.IsNullOrWhiteSpace(plain)) continue;
                // The classic fore and back colours are taken as ARGB integers, and MsPalette
                // derives both the row colour and the text colour from the pair.
                int fore = watcher.Style.ForeColor.ToArgb(), back = watcher.Style.BackColor.ToArgb();
                // RepeatMinutes carries the interval only in no-repeat mode and is null otherwise;
                // an unnamed watcher takes its name from its configuration.
                source.Candidates.Add(new MsCandidate
                {
                    Config = plain,
                    Name = string.IsNullOrWhiteSpace(watcher.Name) ? MsStrategyConfig.NameOf(plain) : watcher.Name,
                    Columns = MsStrategyConfig.ColumnsOf(watcher.Config),
                    Color = MsPalette.FromClassic(fore, back),
                    TextColor = MsPalette.TextFromClassic(fore, back),
                    Disabled = watcher.Disabled,
                    RepeatMinutes = watcher.InNoRepeatMode ? watcher.RepeatInterval : (int?)null,
                    OddsMaker = watcher._userOddsSettings,
                    Source = "Multi-Strategy Window"
                });
            }
            return source;
        }

        /// <summary>Where a window is, for the window list: floating, or in
        /// the dock of a named main window.</summary>
        public static string WhereIs(Form form)
        {
            // A form counts as docked only when its parent is a WindowDocumentDock; the main
            // window is the form that holds that dock's panel.
            WindowDocumentDock dock = form.ParentForm as WindowDocumentDock;
            if (dock == null) return "Floating";
            MainDockForm main = dock.DockHandler?.DockPanel?.FindForm() as MainDockForm;
            if (main != null && !string.IsNullOrWhiteSpace(main.Text)) return "In " + main.Text;
            return "In a dock";
        }

        /// <summary>
        /// Brings a window forward, restoring it from minimised.
        /// <para>
        /// Where the window sits in a dock, the main window holding the dock is
        /// restored and raised, and the dock is shown and activated.
        /// </para>
        /// </summary>
        public static void Show(Form form)
        {
            if (form == null || form.IsDisposed) return;
            // For a docked form, the main window is restored and raised before the dock is shown.
            // A disposed dock falls through to the form's own path.
            WindowDocumentDock dock = form.ParentForm as WindowDocumentDock;
            if (dock != null && !dock.IsDisposed)
            {
                Form main = dock.DockHandler?.DockPanel?.FindForm();
                if (main != null)
                {
                    if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
                    main.BringToFront();
                }
                dock.Show();
                dock.Activate();
            }
            else
            {
                if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                form.BringToFront();
                form.Activate();
            }
        }

        /// <summary>Which of <paramref name="candidates"/> are not already in
        /// <paramref name="bank"/>, by identity. Pure.</summary>
        public static List<MsCandidate> NotAlreadyIn(IEnumerable<MsCandidate> candidates, IEnumerable<MsStrategy> bank)
        {
            // The bank's identities go into a set once, so each candidate costs a single lookup.
            // Candidates that repeat each other are all kept when none of them is in the bank.
            HashSet<string> held = new HashSet<string>(bank.Select(s => MsStrategyConfig.Identity(s.Config)));
            return candidates.Where(c => !held.Contains(c.Identity)).ToList();
        }

        /// <summary>Whether the bank already holds this candidate. Pure.</summary>
        public static bool IsIn(MsCandidate candidate, IEnumerable<MsStrategy> bank)
        {
            string identity = candidate.Identity;
            return bank.Any(s => MsStrategyConfig.Identity(s.Config) == identity);
        }
    }

    /// <summary>One open window and the strategies it can give.</summary>
    public sealed class MsOpenSource
    {
        public Form Window { get; set; }
        public bool IsMultiStrategy { get; set; }
        /// <summary>
        /// These defaults keep Title and Kind non-null and Where at "Floating" when a source is
        /// built without them.
        /// </summary>
        public string Title { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Where { get; set; } = "Floating";
        public List<MsCandidate> Candidates { get; } = new List<MsCandidate>();
    }
}
