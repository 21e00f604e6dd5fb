using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.ServerConnection;
using MessageBox = System.Windows.Forms.MessageBox;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
    // What is known about one window offered for saving, and for a window in
    // a dock, the dock it is under.
    public sealed class SaveWindowInfo
    {
        public object Handle;
        public object DockHandle;
        public SaveRowKind Kind;
        public string Title = "";
        public string Detail = "";
        public string IconName = "";
        public string WindowName = "";      // the window's own name
        public bool V2Only;
    }

    public sealed class SaveRow : INotifyPropertyChanged
    {
        // IsChecked is bound from XAML, which has no *Changed callback to
        // intercept the way a dependency property does. A host that owns the
        // selection (a child's checkbox tracks its dock's) sets Toggled instead
        // of Checked so the change passes through it first.
        internal Action<SaveRow, bool> Toggled;
        bool _checked;

        internal SaveRow(int number, SaveWindowInfo info, int dockNumber)
        {
            // Number is the row's own number; DockNumber is that of the dock above it, which is
            // how a child finds its dock.
            Number = number;
            Handle = info.Handle;
            Kind = info.Kind;
            Title = info.Title ?? "";
            Detail = info.Detail ?? "";
            IconName = info.IconName ?? "";
            WindowName = info.WindowName ?? "";
            V2Only = info.V2Only;
            DockNumber = dockNumber;     // the dock under a child, otherwise 0
        }

        public int Number { get; private set; }

        public object Handle { get; private set; }
        public SaveRowKind Kind { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        public string IconName { get; private set; }
        public string WindowName { get; private set; }
        public bool V2Only { get; private set; }
        // The dock this child is under; 0 on every row that is not a child.
        public int DockNumber { get; private set; }

        public bool IsChild { get { return Kind == SaveRowKind.DockChild; } }
        /// <summary>
        /// Children are drawn 22 units in under their dock.
        /// </summary>
        public double Indent { get { return IsChild ? 22 : 0; } }

        public bool IsChecked
        {
            get { return _checked; }
            set
            {
                // Setting the value it already holds does nothing and raises nothing.
                if (value == _checked) return;
                var t = Toggled;
                // With Toggled set the value is not stored here; the host decides and calls Apply,
                // on this row and on any others it ties to it.
                if (t != null) t(this, value);
                else Apply(value);
            }
        }

        internal void Apply(bool value)
        {
            // Apply repeats the equality check because a host may call it on rows that already
            // hold the value.
            if (value == _checked) return;
            _checked = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs("IsChecked"));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    // What reading the layout gave: the layout itself, whether it has a
    // private list, or why there is no layout at all.
    public sealed class SaveLayoutResult
    {
        public string Layout;
        public bool HasPrivateList;
        public string Problem;           // why there is no Layout at all, for the box
    }

    // The wording of the Save to Cloud card, in one place.
    public static class SaveCloudText
    {
        public const string SpecialItems = "Special layout items";
        public const string Caption = "Save or Share to Cloud";
        public const string Intro =
            "Choose the windows to keep in your cloud. Anyone you give the link to can open a copy of them; yours stay as they are.";
        public const string NothingChosen = "Nothing is chosen yet.";
        public const string EmptyLayout = "Unable to save this layout to the cloud. The layout is empty.";
        public const string TooBig = "Unable to save this layout to the cloud. It is too big: leave some windows out.";
        public const string SavedAndCopied = "Saved. The link is on your clipboard.";
        public const string SavedNotCopied = "Saved. The clipboard was busy, so copy the link from the box.";
        public const string LinkCopied = "Link copied.";
        public const string ClipboardBusy =
            "The clipboard is busy. Select the link in the box and copy it from there.";

        public static string Where(int x, int y, int width, int height)
        {
            return "at " + x + ", " + y + "  (" + width + " x " + height + ")";
        }

        public static string Chosen(int windows, bool special)
        {
            string w = windows == 1 ? "1 window" : windows + " windows";
            // No windows with the special items gives "The special layout items are chosen."; with
            // neither it gives NothingChosen.
            if (windows == 0) return special ? "The special layout items are chosen." : NothingChosen;
            // Example: Chosen(3, true) gives "3 windows and the special layout items are chosen.";
            // Chosen(1, false) gives "1 window is chosen."
            return w + (special ? " and the special layout items are chosen."
                                : windows == 1 ? " is chosen." : " are chosen.");
        }

        // The v2 only note: nothing when they all have a v1 counterpart, and
        // worded for the ones that do not.
        public static string V2OnlyNote(int count)
        {
            // Zero or a negative count gives an empty string, so the card shows no note.
            if (count <= 0) return "";
            return count == 1
                ? "1 of these windows is v2 only: a CyleNia Pro without v2 opens nothing for it."
                : count + " of these windows are v2 only: a CyleNia Pro without v2 opens nothing for them.";
        }
    }
}
