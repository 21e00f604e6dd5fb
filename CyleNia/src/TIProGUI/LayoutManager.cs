/*
 * Saves open windows as an XML document of WINDOW elements and rebuilds windows from such a
 * document, handing each element to the restore rule registered for its FORM_TYPE. Dock host forms
 * (MainDockForm) are kept in a static list with a static focused reference, which both the static
 * helpers and the single instance from Instance() read and change. Saving writes each dock host
 * followed by its child windows, and Restore relies on that order, because restoring a
 * DOCK_PANEL_FORM element sends the elements after it into the new host. Types need a rule from
 * AddRestoreRule before Restore or Duplicate can recreate them, while SaveBase and RestoreBase
 * write and read the common BASE element of bounds, state, docking and link channel.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using CyleNia.XML;
using CyleNia;
using NAudio.Wave;
using CyleNia.MiscSupport;
using System.Security.AccessControl;
using CyleNia.ServerConnection;
using CyleNia.Logging;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Simplify the layout of all windows.  Save and restore as xml data. 
    /// 
    /// Basic intention: To make the process more automatic, systematic, flexible, and reliable, I 
    /// push tasks from the users of this into this class.  E.g., The users were careful to save 
    /// their screens sizes and locations.  Now this class should take over this job.  E.g., if a 
    /// user forgets to close windows before he restores new ones, all the old ones should be 
    /// closed.  This eliminates data members from their responsibility, and hopefully reduces
    /// coding errors.
    /// </summary>
    public class LayoutManager
    {

        public static bool OddsMakerAvailable = false;
        public static int OddsMakerTrials = 0;

        /// <summary>
        /// Attribute name on each WINDOW element. Its value selects the restore rule in RestoreOne
        /// and marks special elements such as MAIN_FORM and DOCK_PANEL_FORM, which Restore handles
        /// in their own passes.
        /// </summary>
        public const string FORM_TYPE = "FORM_TYPE";

        /// <summary>
        /// Private, so the only instance is the one Instance() creates on its first call and then
        /// reuses.
        /// </summary>
        private LayoutManager()
        {
        }

        /// <summary>
        /// Name of the child element under each WINDOW that holds bounds, window state, visibility,
        /// the docked flag, the dock layout string and the link channel.
        /// </summary>
        private const string BASE = "BASE";

        /// <summary>
        /// Reads and writes the static focused host, so every caller shares one value.
        /// AddFormToDockPanelForm tries this host before it looks one up by name, and
        /// CloseDockPanelForms and Restore set it back to null when that host closes.
        /// </summary>
        public MainDockForm DockPanelFormFocused
        {
            get { return _dockPanelFormFocused; }
            set { _dockPanelFormFocused = value; }
        }

        /// <summary>
        /// Static list of the dock hosts this class creates. A disposed host keeps its slot until
        /// AddFormToDockPanelForm puts a new host in the same position, so indexes into the list
        /// stay stable.
        /// </summary>
        private static List<MainDockForm> _mainDockFormList = new List<MainDockForm>();

        /// <summary>
        /// Returns the live static list itself, so callers see and can change the same entries the
        /// static methods use.
        /// </summary>
        public List<MainDockForm> MainDockFormList
        {
            get { return _mainDockFormList; }
        }

        private static MainDockForm _dockPanelFormFocused = null;

        /// <summary>
        /// Set to true at the end of every Restore. Until then, new and restored windows are placed
        /// without the main-window offset.
        /// </summary>
        private static bool firstDefaultLayoutCompleted = false;

        /// <summary>
        /// Puts childForm into a dock host. It tries the focused host first, then the listed host
        /// whose Name and Text both match. When neither exists, a new host is sized, shown and
        /// appended. When the host found is disposed, a new one takes its slot. A minimized host is
        /// returned to Normal before AddChildForm, so the child always lands in a restored window.
        /// </summary>
        public static void AddFormToDockPanelForm(Form childForm, string docFormText, string mainFormName, string mainFormTitle, string docPanelID)
        {
            MainDockForm currentMainDockForm = _dockPanelFormFocused;
            if (currentMainDockForm == null)
                currentMainDockForm = _mainDockFormList.Find(x => (x.Name == mainFormName && x.Text == mainFormTitle));
            //Workaround to make children visible
            if (currentMainDockForm != null && !currentMainDockForm.IsDisposed && !GuiEnvironment.KeepRestoredFormsHidden)
            {
               // The existing host is clamped back onto its screen before the child is added,
               // unless restored forms are to stay hidden.
               MakeFullyVisible(currentMainDockForm, null);
            }

            if (currentMainDockForm == null)
            {
                //dockPanelForm is created and focused. 
                currentMainDockForm = new MainDockForm();
                currentMainDockForm.Name = mainFormName;
                currentMainDockForm.Text = mainFormTitle;
                LayoutManager.Instance().SetFormDefaultSizeAndLocation(currentMainDockForm);

                // Show comes before the list append. The default size and location set just before
                // it are what the new host opens with.
                currentMainDockForm.Show();
                _mainDockFormList.Add(currentMainDockForm);
            }
            else if (currentMainDockForm.IsDisposed)
            {
                //keep mainDockFormList at the same dimensions by creating a new mainDockForm at the position in the List. Same positional values are needed for 
                //label indexing and swapping in ScreenPicker class
                int dockIndex = _mainDockFormList.IndexOf(currentMainDockForm);
                currentMainDockForm = null;
                currentMainDockForm = new MainDockForm();

                currentMainDockForm.Name = mainFormName;
                currentMainDockForm.Text = mainFormTitle;
                LayoutManager.Instance().SetFormDefaultSizeAndLocation(currentMainDockForm);

                currentMainDockForm.Show();
                // The replacement goes into the same index when that index lies inside the list;
                // otherwise it is appended.
                if (dockIndex < _mainDockFormList.Count && _mainDockFormList.Count > 0)
                {
                    _mainDockFormList[dockIndex] = currentMainDockForm;
                } else
                {
                    _mainDockFormList.Add(currentMainDockForm);
                }
            } else
            {
                currentMainDockForm.Show();
            }

            // This applies to all three paths above, so even a host that was already open but
            // minimized comes back to Normal before it receives the child.
            if (currentMainDockForm.WindowState == FormWindowState.Minimized)
            {
                currentMainDockForm.WindowState = FormWindowState.Normal;
            }

            currentMainDockForm.AddChildForm(childForm, docFormText, docPanelID);
        }

        /// <summary>
        /// Opens a classic-look host. See the overload for the naming and placement rules.
        /// </summary>
        public MainDockForm CreateDockPanelForm(string mainFormName, string mainFormTitle)
        {
            return CreateDockPanelForm(mainFormName, mainFormTitle, DockLook.Classic);
        }

        /// <summary>
        /// A new dock window of the given look: the modern one is the v2 dock (DockWindowV2),
        /// which opens at the size last saved for its kind when there is one.
        /// </summary>
        public MainDockForm CreateDockPanelForm(string mainFormName, string mainFormTitle, DockLook look, DockV2.NewDockKind kind = DockV2.NewDockKind.Plain)
        {
            //ensure that all mainDockForms are unique by looking if a current mainDockForm exists with the same name
            string tempFormName = mainFormName;
            // Appends a counter to the name until no listed host has both the same Name and the
            // same Text. Example: if hosts "MainDockForm" and "MainDockForm0" both carry the title
            // "Dock", a request for "MainDockForm" tries "MainDockForm0" and then uses
            // "MainDockForm1". Only the name changes; the title stays as given.
            bool flag = true;
            int iter = 0;
            do
            {
                if (_mainDockFormList.Find(x => (x.Name == tempFormName && x.Text == mainFormTitle)) != null)
                {
                    tempFormName = mainFormName + (iter++);
                }
                else
                {
                    flag = false;
                }
            } while (flag);
            mainFormName = tempFormName;

            // The modern look builds its form through NewDockWindowV2, so the v2 type is
            // referenced only on that path.
            MainDockForm currentMainDockForm = look == DockLook.Modern ? NewDockWindowV2() : new MainDockForm();
            currentMainDockForm.Name = mainFormName;
            currentMainDockForm.Text = mainFormTitle;
            SetFormDefaultSizeAndLocation(currentMainDockForm);
            // The default placement is applied first. A size saved for this kind then replaces
            // only the size and keeps the default location. Classic hosts never read the store.
            Size? savedSize = look == DockLook.Modern ? DockV2.NewDockSizeStore.ForUser().Load(kind) : null;
            if (savedSize.HasValue)
                currentMainDockForm.Size = savedSize.Value;

            currentMainDockForm.Show();
            // The host is appended after Show and returned so the caller can add children or
            // duplicate windows into it.
            _mainDockFormList.Add(currentMainDockForm);
            return currentMainDockForm;
        }

        /// <summary>
        /// Apart, so a classic dock opens where the v2 dock's WPF types cannot load (Mono).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static MainDockForm NewDockWindowV2()
        {
            // The v2 type appears only in this body, and NoInlining keeps the body from being
            // folded into a caller. The JIT therefore resolves the type only when this method
            // actually runs.
            return new DockV2.DockWindowV2();
        }

        /// <summary>
        /// Places a new host just below the form named MainForm, at x = 0 or at the main form's
        /// left edge when that is negative. Size is the screen size minus the position minus 100 on
        /// each axis. Example: a MainForm 120 high at Left 0 on a 1920x1080 screen gives Location
        /// (0, 112) and Size (1820, 868), since 1920-0-100 = 1820 and 1080-112-100 = 868. Without a
        /// MainForm, the top stays at 77.
        /// </summary>
        private void SetFormDefaultSizeAndLocation(MainDockForm mainDockForm)
        {
            //Position the window right at the bottom of mainWindow or any window visible
            //that is certainly visible
            int left = 0;
            int top = 77;
            int widthReduce = 100;
            int heightReduce = 100;

            // Only the first form named MainForm is used; the loop stops as soon as it is found.
            foreach (Form window in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                if (window.Name == "MainForm")
                {
                    top = window.Height - 8;
                    left = Math.Min(window.Left, left);

                    // On the first layout, or when windows do not open relative to the main
                    // window, the position is kept as found. Otherwise it is shifted by how far
                    // the main window's current origin differs from its new one.
                    if (!TIProGUI.GuiEnvironment.openRelativeToMainWindow || !firstDefaultLayoutCompleted)
                        break;
                    top += TIProGUI.GuiEnvironment.currentMainWindowTop - GuiEnvironment.newMainWindowTop;
                    left += TIProGUI.GuiEnvironment.currentMainWindowLeft - GuiEnvironment.newMainWindowLeft;
                    break;
                }
            }
            //6-20-2018: Added support to open on where the "new" form should load
            Rectangle screen = Screen.FromControl(mainDockForm).Bounds;

            // The screen bounds were read before this move, from wherever the new form was
            // sitting, so the size is worked out against that screen.
            mainDockForm.Location = new Point(left, top);

            if (TIProGUI.GuiEnvironment.openRelativeToMainWindow && firstDefaultLayoutCompleted)
            {
                // The offsets undo the shift, so the size comes from the unshifted position. The
                // shift therefore moves the window without making it smaller.
                int leftOffset = left - (TIProGUI.GuiEnvironment.currentMainWindowLeft - GuiEnvironment.newMainWindowLeft);
                int topOffset = top - (TIProGUI.GuiEnvironment.currentMainWindowTop - GuiEnvironment.newMainWindowTop);
                mainDockForm.Size = new Size(screen.Width - leftOffset - widthReduce, screen.Height - topOffset - heightReduce);
            }
            else
            {
                mainDockForm.Size = new Size(screen.Width - left - widthReduce, screen.Height - top - heightReduce);
            }
            //7-10-2018: Added support for keep restored forms hidden
            if (!GuiEnvironment.KeepRestoredFormsHidden)
            {
                // MakeFullyVisible then pulls the result inside the screen's working area.
                MakeFullyVisible(mainDockForm, null);
            }
        }

        /// <summary>
        /// Rebuilds a host from a DOCK_PANEL_FORM element written by SaveDockPanelFormLayout and
        /// reports the final name and title through the out parameters. Restore passes its own name
        /// and title variables, so the elements that follow in the document go into this host. A
        /// missing Top, Left, Width or Height reaches Convert.ToInt32 as an empty string and
        /// throws; Restore logs that and moves on to the next element.
        /// </summary>
        private void CreateDockPanelFormFromLayout(XmlNode description, out string mainFormName, out string mainFormTitle)
        {
            XmlElement baseNode = CyleNia.XML.XmlHelper.Node(description, BASE);
            int top = Convert.ToInt32(CyleNia.XML.XmlHelper.Property(baseNode, "Top", ""));
            int left = Convert.ToInt32(CyleNia.XML.XmlHelper.Property(baseNode, "Left", ""));
            int width = Convert.ToInt32(CyleNia.XML.XmlHelper.Property(baseNode, "Width", ""));
            int height = Convert.ToInt32(CyleNia.XML.XmlHelper.Property(baseNode, "Height", ""));

            mainFormName = CyleNia.XML.XmlHelper.Property(description, "FORM_NAME", "");
            mainFormTitle = CyleNia.XML.XmlHelper.Property(description, "FORM_TITLE", "");

            XmlElement layoutNode = CyleNia.XML.XmlHelper.Node(description, "LAYOUT");
            string dockPanelLayout = CyleNia.XML.XmlHelper.Property(layoutNode, "VALUE", "");
            bool pinned = CyleNia.XML.XmlHelper.Property(layoutNode, "PINNED", false);

            //Ensure that the reconstructed mainDockForm has unique values
            string tempFormName = mainFormName;
            string tempFormTitle = mainFormTitle;
            bool flag = true;
            int iter = 0;
            do
            {
                // Same renaming rule as CreateDockPanelForm: when both Name and Text clash, the
                // saved name gets 0, 1, 2 and so on appended, and the saved title is kept.
                if (_mainDockFormList.Find(x => (x.Name == tempFormName && x.Text == tempFormTitle)) != null)
                {
                    tempFormName = mainFormName + (iter++);
                }
                else
                {
                    flag = false;
                }
            } while (flag);
            mainFormName = tempFormName;

            MainDockForm currentMainDockForm = new MainDockForm();
            currentMainDockForm.Name = mainFormName;
            currentMainDockForm.Text = mainFormTitle;
            currentMainDockForm.Pinned = pinned;

            // The host is shown first, and then the saved Top, Left, Width and Height replace
            // whatever placement Show gave it. The dock layout string is loaded last, onto the
            // sized host. The host joins the static list only after all of this succeeds.
            currentMainDockForm.Show();
            currentMainDockForm.Top = top;
            currentMainDockForm.Left = left;
            currentMainDockForm.Width = width;
            currentMainDockForm.Height = height;
            currentMainDockForm.LoadLayoutFromString(dockPanelLayout);
            _mainDockFormList.Add(currentMainDockForm);
        }

        /// <summary>
        /// Used instead of CreateDockPanelFormFromLayout when Restore loads into the host that
        /// already holds the welcome screen. The focused host takes the saved name, title, pinned
        /// flag and dock layout but keeps its current bounds. With no focused host, nothing
        /// happens.
        /// </summary>
        private void UpdateDockPanelFormFromLayout(XmlNode description)
        {
            string mainFormName = CyleNia.XML.XmlHelper.Property(description, "FORM_NAME", "");
            string mainFormTitle = CyleNia.XML.XmlHelper.Property(description, "FORM_TITLE", "");

            XmlElement layoutNode = CyleNia.XML.XmlHelper.Node(description, "LAYOUT");
            string dockPanelLayout = CyleNia.XML.XmlHelper.Property(layoutNode, "VALUE", "");
            bool pinned = CyleNia.XML.XmlHelper.Property(layoutNode, "PINNED", false);

            MainDockForm currentMainDockForm = DockPanelFormFocused;
            if (currentMainDockForm != null)
            {
                currentMainDockForm.Name = mainFormName;
                currentMainDockForm.Text = mainFormTitle;
                currentMainDockForm.Pinned = pinned;

                currentMainDockForm.Show();
                currentMainDockForm.LoadLayoutFromString(dockPanelLayout);
            }
        }

        /// <summary>
        /// Counter for the link-group ids handed to restored windows. Restore resets it to 0 before
        /// its main pass and again after each dock host element.
        /// </summary>
        private int _idCount = 0;

        public int IDCount
        {
            get { return _idCount; }
            set { _idCount = value; }
        }

        /// <summary>
        /// Appends a WINDOW element under parent, sets its FORM_TYPE, and gives it a BASE child
        /// with bounds and state; the WINDOW element is returned so the caller can add its own
        /// properties. Bounds come from actualRectangle when one is given, else from RestoreBounds
        /// for a minimized or maximized form, else from the live Top, Left, Height and Width.
        /// </summary>
        public static XmlNode SaveBase(XmlNode parent, Form toSave, string formType, Rectangle? actualRectangle = null, string dockPanelLayout = null)
        {
            XmlElement xmlNode = CyleNia.XML.XmlHelper.NewNode(parent, "WINDOW");
            CyleNia.XML.XmlHelper.SetProperty(xmlNode, FORM_TYPE, formType);
            XmlNode xmlBaseNode = CyleNia.XML.XmlHelper.NewNode(xmlNode, BASE);
            if (actualRectangle.HasValue)
            {
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Top", actualRectangle.Value.Top);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Left", actualRectangle.Value.Left);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Height", actualRectangle.Value.Height);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Width", actualRectangle.Value.Width);
            }
            else if (toSave.WindowState == FormWindowState.Minimized || toSave.WindowState == FormWindowState.Maximized)
            {
                //save the restoredLayout locations of these guys rather than in Maximized or Minimized state
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Top", toSave.RestoreBounds.Top);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Left", toSave.RestoreBounds.Left);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Height", toSave.RestoreBounds.Height);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Width", toSave.RestoreBounds.Width);
            }
            else
            {
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Top", toSave.Top);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Left", toSave.Left);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Height", toSave.Height);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Width", toSave.Width);
            }
            // When RunningWin10 is set, forms that are neither dock hosts nor docked are saved
            // smaller by the size increases. Their Left also moves right by half the width
            // increase, unless placement is relative to the main window; RestoreBase adds all of
            // this back. Example: with width increase w, a form 800 wide at Left 100 is stored as
            // 800-w wide at Left 100+w/2.
            if (GuiEnvironment.RunningWin10 && !(toSave is MainDockForm) && !(toSave.ParentForm is WindowDocumentDock))
            {
                int newHeight = CyleNia.XML.XmlHelper.Property(xmlBaseNode, "Height", 0) - GuiEnvironment.HEIGHT_INCREASE;
                int newWidth = CyleNia.XML.XmlHelper.Property(xmlBaseNode, "Width", 0) - GuiEnvironment.WIDTH_INCREASE;
                int newLeft = CyleNia.XML.XmlHelper.Property(xmlBaseNode, "Left", 0) + (GuiEnvironment.WIDTH_INCREASE / 2);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Height", newHeight);
                CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Width", newWidth);
                if (!GuiEnvironment.openRelativeToMainWindow)
                {
                    CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Left", newLeft);
                }
            }
            // The state is stored as written here even when the bounds above came from
            // RestoreBounds. RestoreBase uses it to maximize or minimize again after setting the
            // normal bounds.
            CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "WindowState", toSave.WindowState);
            CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Visible", toSave.Visible);
            // Docked is true only while the form sits in a WindowDocumentDock. RestoreBase reads
            // this flag only in dock panel mode.
            CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "Docked", toSave.ParentForm is WindowDocumentDock);
            // DockPanelLayout is written only for these three form types, and only when a layout
            // string is passed in.
            if (formType == "TRADING_STRATEGY_GRID" || formType == "SINGLE_STOCK_DOCK_WINDOW" || formType == "SINGLE_STOCK_WINDOW")
            {
                if (dockPanelLayout != null)
                {
                    CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "DockPanelLayout", dockPanelLayout);
                }
            }
            // The link channel is stored for every form that takes part in symbol linking.
            if (toSave is ISymbolLinkingChannel)
            {
                ISymbolLinkingChannel linkChannelToSave = toSave as ISymbolLinkingChannel;
                if (linkChannelToSave != null)
                {
                    CyleNia.XML.XmlHelper.SetProperty(xmlBaseNode, "LinkChannel", linkChannelToSave.GetLinkChannel());
                }
            }

            return xmlNode;
        }

        //CASCADE_OFFSET makes the vertical height of each window non-overlapping with one another
        private const int CASCADE_OFFSET = 20;

        //7-10-2018: Added startHidden support for twitter messagings window
        //7-20-2018: Add support to put main forms in saved positions
        //9-22-2018: Added support to load restored windows into a parent Form
        public static void RestoreBase(XmlNode description, Form toRestore, bool ignorePosition, bool cascadePosition, object parent = null, bool startHidden = false, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Applies the BASE element that SaveBase wrote to toRestore. Docked is read only in
            // dock panel mode, where a missing attribute counts as docked. A docked form is hidden
            // and passed to AddFormToDockPanelForm, and all bounds handling is skipped. A free
            // form gets position, size, the Windows 10 size correction, on-screen clamping, state
            // and visibility, in that order. The link channel is applied to both kinds at the end.
            XmlNode baseNode = CyleNia.XML.XmlHelper.Node(description, BASE);
            bool visible = CyleNia.XML.XmlHelper.Property(baseNode, "Visible", true);
            bool docked = false;

            if (dockPanelMode)
            {
                docked = CyleNia.XML.XmlHelper.Property(baseNode, "Docked", dockPanelMode);
            }
            //Access the context menu for the form if it has one
            ContextMenuStrip contextMenu = GetContextMenu(toRestore);
            if (contextMenu != null)
            {
                // Each restored form's menu gets the shared Opening handler, which rebuilds the
                // duplicate entries every time the menu opens.
                contextMenu.Opening += Instance().contextMenuStrip_Opening;
            }
            if (docked)
            {
                toRestore.Visible = false;
                if (toRestore is ChannelBarForm)
                {
                    ((ChannelBarForm)toRestore).Docked = true;
                }
                // The form's own Name is used as the docked content's text.
                AddFormToDockPanelForm(toRestore, toRestore.Name, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            }
            else
            {
                // A form saved as hidden, or asked to start hidden, is hidden before it is moved.
                // Near the end it is shown again only when Visible was saved true and neither
                // hiding setting applies.
                if (!visible || startHidden)
                {
                    toRestore.Visible = false;
                }

                if (!ignorePosition)
                {
                    // Without Manual, the first Show puts the window at the system's default spot.
                    toRestore.StartPosition = FormStartPosition.Manual;
                    // Cascade puts the window 20 pixels down and right of its saved spot, so a
                    // copy does not sit exactly on top of its source. The relative-to-main-window
                    // shift is not applied in this case.
                    if (cascadePosition)
                    {
                        toRestore.Top = CyleNia.XML.XmlHelper.Property(baseNode, "Top", toRestore.Top) + CASCADE_OFFSET;
                        toRestore.Left = CyleNia.XML.XmlHelper.Property(baseNode, "Left", toRestore.Left) + CASCADE_OFFSET;
                    }
                    else
                    {
                        toRestore.Top = CyleNia.XML.XmlHelper.Property(baseNode, "Top", toRestore.Top);
                        toRestore.Left = CyleNia.XML.XmlHelper.Property(baseNode, "Left", toRestore.Left);
                        // After the first layout, saved positions follow the main window. Example:
                        // if the main window's current Top is 50 and its new Top is 10, a saved
                        // Top of 200 becomes 240.
                        if (GuiEnvironment.openRelativeToMainWindow && firstDefaultLayoutCompleted)
                        {
                            toRestore.Top += GuiEnvironment.currentMainWindowTop - GuiEnvironment.newMainWindowTop;
                            toRestore.Left += GuiEnvironment.currentMainWindowLeft - GuiEnvironment.newMainWindowLeft;
                        }
                    }
                }

                // When an attribute is missing, the form keeps its current size.
                toRestore.Height = CyleNia.XML.XmlHelper.Property(baseNode, "Height", toRestore.Height);
                toRestore.Width = CyleNia.XML.XmlHelper.Property(baseNode, "Width", toRestore.Width);
                // Undoes the shrink done in SaveBase. A Normal form is enlarged by the increases,
                // and unless placement is relative to the main window its Left moves back by half
                // the width increase. For other states the increases are added to RestoreBounds
                // instead.
                if (GuiEnvironment.RunningWin10)
                {
                    if (toRestore.WindowState == FormWindowState.Normal)
                    {
                        toRestore.Height += GuiEnvironment.HEIGHT_INCREASE;
                        toRestore.Width += GuiEnvironment.WIDTH_INCREASE;
                        if (!GuiEnvironment.openRelativeToMainWindow)
                        {
                            toRestore.Left += -GuiEnvironment.WIDTH_INCREASE / 2;
                        }
                    }
                    else
                    {
                        toRestore.Height = toRestore.RestoreBounds.Height + GuiEnvironment.HEIGHT_INCREASE;
                        toRestore.Width = toRestore.RestoreBounds.Width + GuiEnvironment.WIDTH_INCREASE;
                        if (!GuiEnvironment.openRelativeToMainWindow)
                        {
                            toRestore.Left = toRestore.RestoreBounds.Left + (-GuiEnvironment.WIDTH_INCREASE / 2);
                        }
                    }
                }
                //7-10-2018: Added support for keep restored forms hidden
                if (!GuiEnvironment.KeepRestoredFormsHidden)
                {
                    // Clamping happens before WindowState is set, so it works on the form's normal
                    // bounds.
                    MakeFullyVisible(toRestore, null);
                }

                // In a hosted environment, the final bounds and the whole description element are
                // handed to forms that implement IChildable.
                if (GuiEnvironment.InHostedEnvironment)
                {
                    IChildable childable = toRestore as IChildable;
                    if (childable != null)
                    {
                        childable.ActualSize = new Rectangle(toRestore.Left, toRestore.Top, toRestore.Width, toRestore.Height);
                        childable.RestoredLayout = description;
                    }
                }

                // WindowState is first set from the saved value, then parsed again inside try. A
                // missing or unknown value makes Enum.Parse throw, and the catch keeps the result
                // of the first assignment.
                toRestore.WindowState = CyleNia.XML.XmlHelper.PropertyEnum(baseNode, "WindowState", toRestore.WindowState);
                try
                {
                    var restoreState = (FormWindowState)Enum.Parse(typeof(FormWindowState), CyleNia.XML.XmlHelper.Property(baseNode, "WindowState", ""));
                    toRestore.WindowState = restoreState;
                }
                catch
                {

                }
                if (visible && !GuiEnvironment.KeepRestoredFormsHidden && !startHidden)
                {
                    toRestore.Visible = true;
                }

                // The hook, when one is set, receives the restored form and the parent argument
                // after visibility has been settled.
                if (GuiEnvironment.FormLayoutRestoredCode != null)
                {
                    GuiEnvironment.FormLayoutRestoredCode(toRestore, parent);
                    
                }
            }
            // A docked form first takes the saved channel, falling back to the dock's current
            // channel. The dock's channel is then read again: if it is not MIXED and the dock's
            // channel bar items were already added, the dock channel is set on the form, so it
            // overrides the saved value. A free form takes the saved channel or the default.
            if (toRestore is ISymbolLinkingChannel)
            {
                ISymbolLinkingChannel linkChannelToRestore = toRestore as ISymbolLinkingChannel;
                if (linkChannelToRestore != null)
                {
                    if (docked)
                    {
                        string originalChannel = GuiEnvironment.GetDockWindowLinkChannel(toRestore);
                        bool initialized = GuiEnvironment.GetDockWindowChannelBarMenuItemsAdded(toRestore);
                        linkChannelToRestore.SetLinkChannel(CyleNia.XML.XmlHelper.Property(baseNode, "LinkChannel", originalChannel));
                        originalChannel = GuiEnvironment.GetDockWindowLinkChannel(toRestore);
                        if (originalChannel != "MIXED" && initialized)
                        {
                            linkChannelToRestore.SetLinkChannel(originalChannel);
                        }
                    }
                    else
                    {
                        linkChannelToRestore.SetLinkChannel(CyleNia.XML.XmlHelper.Property(baseNode, "LinkChannel", SymbolLinkChannels.DefaultLinkChannel));
                    }
                }
            }
        }

        /// <summary>
        /// When true, the Opening handler leaves menus as they are.
        /// </summary>
        public bool PreventModifyContextMenuItems
        {
            get;
            set;
        } = false;

        #region Duplication Code

        /// <summary>
        /// Runs on every Opening of a menu hooked in RestoreBase, so the duplicate entries always
        /// match the hosts that are open at that moment.
        /// </summary>
        public void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            //Add menu items to forms only when a menu pops in one of them.
            if (PreventModifyContextMenuItems)
            {
                return;
            }
            ModifyContextMenuItems((ContextMenuStrip)sender);
            e.Cancel = false;
        }

        /// <summary>
        /// Each handler finds its source form through the strip's Tag, which GetContextMenu set.
        /// This one sends the copy into the focused host with an empty dock panel id.
        /// </summary>
        public void toolStripMenuItemDuplicateHere_Click(object sender, EventArgs e)
        {
            Control controlFocused = ((ToolStripMenuItem)sender).GetCurrentParent();
            object tagValue = ((ContextMenuStrip)controlFocused).Tag;
            Form toCopy = tagValue as Form;

            Instance().Duplicate((ISaveLayout)toCopy, true, _dockPanelFormFocused.Name, _dockPanelFormFocused.Text, "");
        }

        /// <summary>
        /// Creates a new host with a fixed name and title, then duplicates in dock mode using that
        /// name and title. AddFormToDockPanelForm still uses the focused host first, if one is set,
        /// and falls back to the name and title lookup only otherwise.
        /// </summary>
        public void toolStripMenuItemDuplicateNew_Click(object sender, EventArgs e)
        {
            Control controlFocused = ((ToolStripMenuItem)sender).GetCurrentParent();
            object tagValue = ((ContextMenuStrip)controlFocused).Tag;
            Form toCopy = tagValue as Form;

            CreateDockPanelForm("MainDockForm", "CyleNia Pro Dock - NEW");
            Instance().Duplicate((ISaveLayout)toCopy, true, "MainDockForm", "CyleNia Pro Dock - NEW", "");
        }

        /// <summary>
        /// The clicked item's Tag holds the target host, set when ModifyContextMenuItems built the
        /// item. The host is brought to the front and then receives the copy.
        /// </summary>
        public void toolStripMenuItemDuplicateInto_Click(object sender, EventArgs e)
        {
            Control controlFocused = ((ToolStripMenuItem)sender).GetCurrentParent();
            object tagValue = ((ContextMenuStrip)controlFocused).Tag;
            Form toCopy = tagValue as Form;

            ((MainDockForm)((ToolStripMenuItem)sender).Tag).BringToFront();
            Instance().Duplicate((ISaveLayout)toCopy, true, ((MainDockForm)((ToolStripMenuItem)sender).Tag).Name, ((MainDockForm)((ToolStripMenuItem)sender).Tag).Text, "");
        }

        /// <summary>
        /// Only forms that implement IContextMenuStrip have a menu. Its Tag is set to the form so
        /// the duplicate handlers can find their source. Any other form gives null, and RestoreBase
        /// then hooks nothing.
        /// </summary>
        public static ContextMenuStrip GetContextMenu(Form form)
        {
            ContextMenuStrip cms = null;

            if (form is IContextMenuStrip)
            {
                cms = ((IContextMenuStrip)form).MyContextMenuStrip;
                cms.Tag = form;
            }

            return cms;
        }

        //10-18-2018: Added support to prevent duplicates of 1 to 1 windows 
        private void ModifyContextMenuItems(ContextMenuStrip contextMenuStrip)
        {
            // Rebuilds the duplicate entries each time the menu opens. It first removes the
            // entries added on earlier openings, which are those whose text starts with "Duplicate
            // into" or equals "Duplicate Here". It keeps the renamed Duplicate item, which is
            // recognized by this exact text.
            string minusOneToOneDuplicateMenuItemText = "Duplicate into Free Floating Window";
            //IF we know the parentForm is the standard 1 to 1 windows OR only 1 dock window is left, do not duplicate.  Inserted shortly before verbiage "Duplicate"
            bool dockExists = false;
            // dockExists is true when the form sits inside a WindowDocumentDock, that is, when it
            // is docked in a host.
            if (contextMenuStrip.Tag != null && ((Form)contextMenuStrip.Tag).ParentForm is WindowDocumentDock)
            {
                dockExists = true;
            }
            List<ToolStripMenuItem> menuItems = new List<ToolStripMenuItem>();
            foreach (Object menuItem in contextMenuStrip.Items)
            {
                if (menuItem is ToolStripMenuItem)
                {
                    if (((ToolStripMenuItem)menuItem).Text.StartsWith("Duplicate into") ||
                            ((ToolStripMenuItem)menuItem).Text.Equals("Duplicate Here"))
                    {
                        //prevent orig duplicate text from being added again
                        if (!((ToolStripMenuItem)menuItem).Text.Equals(minusOneToOneDuplicateMenuItemText))
                        {
                            menuItems.Add((ToolStripMenuItem)menuItem);
                        }
                    }
                }
            }
            // Removal happens after the scan, because removing items while enumerating the
            // collection would change it mid-loop.
            foreach (ToolStripMenuItem menuItem in menuItems)
            {
                contextMenuStrip.Items.Remove(menuItem);
            }
            //For the "Pinned" menuItem, if we're in DockWindowLayout, it should not be displayed TIPro-1765
            if (dockExists)
            {
                // Pinned entries are only hidden, not removed, so they are still found and hidden
                // again on the next opening.
                foreach (Object menuItem in contextMenuStrip.Items)
                {
                    if (menuItem is ToolStripMenuItem && ((ToolStripMenuItem)menuItem).Text.Contains("Pinned"))
                    {
                        int indexOfMenuItem = contextMenuStrip.Items.IndexOf((ToolStripMenuItem)menuItem);
                        contextMenuStrip.Items[indexOfMenuItem].Visible = false;
                    }
                }
            }

            bool chartMenuExists = false;
            int indexOfDuplicate = -1;
            int indexLoopIterator = -1;
            // Finds the Duplicate item under its plain or renamed text. If the chart buy strategy
            // item is present, no duplicate entries are added at all.
            foreach (Object menuItem in contextMenuStrip.Items)
            {
                indexLoopIterator++;
                if (menuItem is ToolStripMenuItem)
                {
                    if (((ToolStripMenuItem)menuItem).Text.Equals("Duplicate") || ((ToolStripMenuItem)menuItem).Text.Equals(minusOneToOneDuplicateMenuItemText))
                    //index will always be the value in the Duplicate verbiage
                    {
                        indexOfDuplicate = indexLoopIterator;
                        continue;
                    }
                }
                if (menuItem is ToolStripMenuItem && ((ToolStripMenuItem)menuItem).Text.Equals("Edit Chart Buy Strategy..."))
                {
                    chartMenuExists = true;
                    continue;
                }
            }
            //do not duplicate chart in dock windows (The menuItem doesn't exist)
            if (indexOfDuplicate >= 0 && !chartMenuExists)
            {
                // For a docked form, the Duplicate item is renamed to the free floating text and
                // "Duplicate Here" is inserted right after it. For a floating form, "Duplicate
                // into New Dock Window" is inserted after it.
                if (dockExists)
                {
                    contextMenuStrip.Items[indexOfDuplicate].Text = minusOneToOneDuplicateMenuItemText;
                    //Add Duplicate Here (this goes up above)
                    ToolStripMenuItem duplicateHere = new ToolStripMenuItem();
                    duplicateHere.Text = "Duplicate Here";
                    duplicateHere.Click += Instance().toolStripMenuItemDuplicateHere_Click;
                    contextMenuStrip.Items.Insert(indexOfDuplicate + 1, duplicateHere);
                }
                else
                {
                    ToolStripMenuItem duplicateNew = new ToolStripMenuItem();
                    duplicateNew.Text = "Duplicate into New Dock Window";
                    duplicateNew.Click += Instance().toolStripMenuItemDuplicateNew_Click;
                    contextMenuStrip.Items.Insert(indexOfDuplicate + 1, duplicateNew);
                }
                // for each main dock panel form, add the item to add to all dock panels
                foreach (MainDockForm mdf in Instance().MainDockFormList)
                {
                    if (mdf != null && !mdf.IsDisposed)
                    {
                        if (!dockExists || mdf != _dockPanelFormFocused)
                        {
                            ToolStripMenuItem duplicateMDF = new ToolStripMenuItem();
                            duplicateMDF.Text = "Duplicate into " + mdf.Text;
                            duplicateMDF.Tag = mdf;
                            duplicateMDF.Click += Instance().toolStripMenuItemDuplicateInto_Click;
                            indexOfDuplicate++;
                            contextMenuStrip.Items.Insert(indexOfDuplicate + 1, duplicateMDF);
                        }
                    }
                }
            }
        }

        #endregion Duplication Code

        /// <summary>
        /// Writes each listed host's dock layout to a file named after the host, inside Directory.
        /// </summary>
        public void SaveDockPanelFormLayouts()
        {
            foreach (var mainDockPanel in _mainDockFormList)
            {
                string fileName = Directory + @"\" + mainDockPanel.Name + ".config";

                mainDockPanel.SaveLayout(fileName);
            }
        }

        /// <summary>
        /// Closes listed hosts: all of them, or only the unpinned ones when honorPinned is set.
        /// Rejects are collected first because the list is changed while closing. The focused
        /// reference is cleared if it points at a closed host. A set close hook takes over the
        /// closing; otherwise the host is hidden, closed and disposed.
        /// </summary>
        public void CloseDockPanelForms(bool honorPinned = false)
        {
            List<Form> rejects = new List<Form>();
            foreach (var mainDockPanel in _mainDockFormList)
            {
                if (honorPinned == false || mainDockPanel.Pinned == false)
                {
                    rejects.Add(mainDockPanel);
                }
            }
            foreach (var reject in rejects)
            {
                _mainDockFormList.Remove(((MainDockForm)reject));
                //12-11-2018: Fix setting focus to null when closing MainDockFormCall in a MainDockForm closing context
                if (_dockPanelFormFocused == ((MainDockForm)reject))
                {
                    DockPanelFormFocused = null;
                }
                if (GuiEnvironment.FormLayoutClosedCode != null)
                {
                    GuiEnvironment.FormLayoutClosedCode(reject);
                }
                else
                {
                    reject.Visible = false;
                    reject.Close();
                    reject.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one element's FORM_TYPE is DOCK_PANEL_FORM.
        /// </summary>
        public bool ContainsDockPanelForm(XmlNode all)
        {
            bool containsDockPanelForm = false;

            foreach (XmlNode node in CyleNia.XML.XmlHelper.Enum(all))
            {
                if (node is XmlElement && CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") == "DOCK_PANEL_FORM")
                {
                    containsDockPanelForm = true;
                    break;
                }
            }

            return containsDockPanelForm;
        }
        //This supports the case where we load new symbols into a this form (dock window), we only want to load this if our config file save contains it
        private bool ContainsChannelBarForm(XmlNode all)
        {
            bool containsChannelBarForm = false;

            foreach (XmlNode node in CyleNia.XML.XmlHelper.Enum(all))
            {
                if (node is XmlElement && CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") == "WELCOME_SCREEN")
                {
                    containsChannelBarForm = true;
                    break;
                }
            }

            return containsChannelBarForm;
        }


        /// <summary>
        /// This is called after most windows are saved, and given a chance to add more to the layout.
        /// This is used to save settings that are not visible.  For example the portfolios, and the 
        /// alerts for the list windows.
        /// </summary>
        /// <param name="parent">An element, on a document, that is similar to a windows that I'm going to create.  
        /// You can just give this to any LayoutManager.SaveLayout method.
        /// You can also add extra information.  For example, we know the node is a XMLElement.  By 
        /// modifying the TAG we can store some settings.</param>
        public event SaveLayout SpecialSaveLayout;

        /// <summary>
        /// Builds a LAYOUT document from the given windows only. ISaveLayout forms write
        /// themselves. Other MainDockForms get a DOCK_PANEL_FORM element, but their child forms are
        /// not written here. A window that throws is skipped so the rest still save. The special
        /// handlers run only when includeSpecial is true.
        /// </summary>
        public XmlDocument SaveSome(bool includeSpecial, List<Form> windows)
        {
            //Create XML document that will contain all the forms' saved states
            XmlDocument saveFile = new XmlDocument();
            XmlNode saveRoot = saveFile.CreateElement("LAYOUT");
            saveFile.AppendChild(saveRoot);

            // for each window pass a parent node for the window's data to be saved into
            foreach (Form saveWindow in windows)
            {
                ISaveLayout saveLayout = saveWindow as ISaveLayout;
                if (saveLayout != null)
                {
                    //add the current window's save node to the document
                    try
                    {
                        saveLayout.SaveLayout(saveRoot);
                    }
                    catch (Exception saveException)
                    {
                        saveException.ToString();
                    }
                }
                else if (saveWindow is MainDockForm)
                {
                    SaveDockPanelFormLayout(saveRoot, saveWindow);
                }
            }
            if (includeSpecial && SpecialSaveLayout != null)
            {
                // IMPORTANT: The saveRoot is NOT a window.  It is created by the previous
                // line of code.  The person who implements the SpecialSaveLayout event
                // should work directly on the Element, not create a "child".
                try
                {
                    SpecialSaveLayout(saveRoot);
                }
                catch
                {
                }
            }
            return saveFile;
        }

        /// <summary>
        /// Writes a DOCK_PANEL_FORM element: base bounds through SaveBase, FORM_NAME and FORM_TITLE
        /// on the WINDOW, and a LAYOUT child with the dock layout string and pinned flag.
        /// CreateDockPanelFormFromLayout and UpdateDockPanelFormFromLayout read these back.
        /// </summary>
        public void SaveDockPanelFormLayout(XmlNode parent, Form form)
        {
            XmlNode xmlNode = SaveBase(parent, form, "DOCK_PANEL_FORM");
            CyleNia.XML.XmlHelper.SetProperty(xmlNode, "FORM_NAME", form.Name);
            CyleNia.XML.XmlHelper.SetProperty(xmlNode, "FORM_TITLE", form.Text);

            XmlElement xmlLayoutNode = CyleNia.XML.XmlHelper.NewNode(xmlNode, "LAYOUT");
            string dockPanelLayout = ((MainDockForm)form).SaveLayout();

            CyleNia.XML.XmlHelper.SetProperty(xmlLayoutNode, "VALUE", dockPanelLayout);
            CyleNia.XML.XmlHelper.SetProperty(xmlLayoutNode, "PINNED", ((MainDockForm)form).Pinned);
        }

        /// <summary>
        /// Update a subset of the layout.  This should be called when we're trying to close 
        /// the system as a whole.
        /// </summary>
        /// <param name="filename">Filename</param>
        public void UpdateDefaulLayout(string filename, ApplicationClosingState state)
        {
            // Loads the existing file, lets each open IUpdateLayout form change its part of the
            // first node, and then saves over the same file. If loading or saving fails, no error
            // is raised. One form throwing does not stop the others.
            try
            {
                XmlDocument saveFile = new XmlDocument();
                saveFile.Load(filename);
                XmlNode saveRoot = saveFile.FirstChild;
                if (saveRoot != null)
                {
                    foreach (Form saveWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
                    {
                        IUpdateLayout updateLayout = saveWindow as IUpdateLayout;
                        if (updateLayout != null)
                        {
                            try
                            {
                                updateLayout.UpdateLayout(saveRoot, state);
                            }
                            catch
                            {
                            }
                        }
                    }
                    saveFile.Save(filename);
                }
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Makes two passes over open forms. The first writes each dock host followed by its child
        /// forms, so their elements come right after the host element that Restore uses to route
        /// them. The second writes the remaining ISaveLayout forms, skipping those docked in a
        /// WindowDocumentDock and Charts that have a parent form.
        /// </summary>
        public XmlDocument SaveAll()
        {
            XmlDocument saveFile = new XmlDocument();
            XmlNode saveRoot = saveFile.CreateElement("LAYOUT");
            saveFile.AppendChild(saveRoot);
            //IMPORTANT:
            //Forms that can contain other forms in their interior should come first , e.g. MainDockForm             
            foreach (Form saveWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                if (saveWindow is MainDockForm)
                {
                    //NOTE: this function will not call SaveLayout for any childForm....we take care of that here
                    SaveDockPanelFormLayout(saveRoot, saveWindow);
                    foreach (Form childForm in ((MainDockForm)saveWindow).ChildForms)
                    {
                        ISaveLayout saveLayout = childForm as ISaveLayout;
                        if (saveLayout != null)
                        {
                            try
                            {
                                saveLayout.SaveLayout(saveRoot);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            foreach (Form saveWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                ISaveLayout saveLayout = saveWindow as ISaveLayout;
                if (saveLayout != null && !(saveWindow.ParentForm is WindowDocumentDock))
                {
                    if (!(saveWindow is Charts) || saveWindow.ParentForm == null)
                    {
                        try
                        {
                            saveLayout.SaveLayout(saveRoot);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            if (SpecialSaveLayout != null)
            {
                // IMPORTANT: The saveRoot is NOT a window.  It is created by the previous
                // line of code.  The person who implements the SpecialSaveLayout event
                // should work directly on the Element, not create a "child".
                try
                {
                    SpecialSaveLayout(saveRoot);
                }
                catch
                {
                }
            }
            return saveFile;
        }

        /// <summary>
        /// Any failure, in building or in writing the file, is swallowed and nothing is reported.
        /// </summary>
        public void SaveAll(string fileName)
        {
            try
            {
                SaveAll().Save(fileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// code writes one WINDOW into the root. Removing Docked from that window's BASE makes
        /// RestoreBase fall back to the dock-mode flag given at load time, so the saved window
        /// opens docked or floating to match how it is later loaded.
        /// </summary>
        public void SaveOne(SaveLayout code, string fileName)
        {
            //Create XML document that will contain the form's saved state
            XmlDocument saveFile = new XmlDocument();
            XmlNode saveRoot = saveFile.CreateElement("LAYOUT");
            saveFile.AppendChild(saveRoot);
            code(saveRoot);
            //Remove the docked property from the window base before saving
            try
            {
                XmlNode mainWindowLayout = CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(saveFile, 0), "WINDOW");
                if (mainWindowLayout != null)
                    CyleNia.XML.XmlHelper.Node(mainWindowLayout, BASE).Attributes.RemoveNamedItem("Docked");
                saveFile.Save(fileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps the window's SaveLayout method as the delegate for the overload above.
        /// </summary>
        public void SaveOne(ISaveLayout window, string fileName)
        {
            SaveOne(
                new SaveLayout(window.SaveLayout),
                fileName
            );
        }

        //TIPro-2087
        public bool MultiChannelEnabled { get; set; } = true;

        /// <summary>
        /// Restores a layout in stages: an optional screen choice, closing old windows by one of
        /// three rules, MAIN_FORM elements, then all other elements in document order, optional
        /// screen filling, and closing an empty welcome host. At the end
        /// firstDefaultLayoutCompleted is set and LayoutRestoreComplete fires with the final
        /// closeOldWindows, which dock mode may have forced to true.
        /// </summary>
        public void Restore(XmlNode all, bool closeOldWindows, bool fillScreen = false, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", int idFixedValue = -100, bool loadCloudLinkIntoDockChannel = false)
        {
            bool loadChannelBarForm = false;
            bool mainDockHasChannelBarForm = false;
            //TRUE if the layout contains dock panel forms
            bool layoutMissingDockPanelForms = false;
            //Focused dock panel form
            MainDockForm focusedDockPanelForm = null;
            //dealing with dock panels, forms are inside of dock panels
            if (dockPanelMode)
            {
                if (DockPanelFormFocused != null)
                {
                    focusedDockPanelForm = DockPanelFormFocused;
                    mainDockHasChannelBarForm = DockPanelFormFocused.ContainsChannelBarForm();
                }
                // This flag is set true when the layout contains DOCK_PANEL_FORM elements.
                layoutMissingDockPanelForms = ContainsDockPanelForm(all);
                // When the focused host holds the welcome screen and the layout brings its own
                // hosts, old windows are always closed. If the caller had not asked for closing,
                // the load is treated as a cloud link load. Every DOCK_PANEL_FORM element is then
                // applied to the focused host instead of creating a new host.
                if (mainDockHasChannelBarForm && layoutMissingDockPanelForms == true)
                {
                    //If we open a cloud layout, we'll want a clean slate for the layout
                    if (!closeOldWindows)
                    {
                        loadCloudLinkIntoDockChannel = true;
                    }
                    closeOldWindows = true;
                    if (loadCloudLinkIntoDockChannel)
                    {
                        loadChannelBarForm = true;
                    }
                }
            }

            Screen screen = null;
            // The picker appears only when there is more than one screen, and cancelling it
            // returns before anything is closed. With a single screen, screen stays null and
            // FillScreens is used later.
            if (fillScreen && Screen.AllScreens.Length > 1)
            {
                using (ScreenPicker picker = new ScreenPicker())
                {
                    picker.ShowDialog();
                    screen = picker.Choice;
                    if (screen == null)
                    {
                        return;
                    }
                }
            }

            // Outside dock mode, a form is closed when it implements ISaveLayout, is not pinned
            // and is not docked in a WindowDocumentDock, or when it is an unpinned MainDockForm.
            // All other forms stay open.
            if (closeOldWindows && dockPanelMode == false)
            {
                List<Form> rejects = new List<Form>();
                foreach (Form oldWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
                {
                    ISaveLayout layout = oldWindow as ISaveLayout;
                    if (layout == null || layout.Pinned || oldWindow.ParentForm is WindowDocumentDock)
                    {
                        MainDockForm dockForm = oldWindow as MainDockForm;
                        if (dockForm == null || dockForm.Pinned)
                            continue;
                    }
                    rejects.Add(oldWindow);
                }
                foreach (Form reject in rejects)
                {
                    if (GuiEnvironment.FormLayoutClosedCode != null)
                    {
                        GuiEnvironment.FormLayoutClosedCode(reject);
                    }
                    else
                    {
                        reject.Close();
                        reject.Dispose();
                    }
                }
            }
            else if (closeOldWindows && dockPanelMode == true && mainDockHasChannelBarForm && loadCloudLinkIntoDockChannel)
            {
                // Welcome-screen case: the focused host is retitled and emptied but kept open.
                // Other windows are closed, by the same rule as above, only when the layout has
                // neither hosts nor a welcome screen.
                MainDockForm dockPanelHoldingWelcomeScreen = DockPanelFormFocused;
                if (dockPanelHoldingWelcomeScreen != null && dockPanelHoldingWelcomeScreen.ContainsChannelBarForm())
                {
                    dockPanelHoldingWelcomeScreen.Text = mainDockPanelTitle;
                    dockPanelHoldingWelcomeScreen.CloseAllChildForms(false);
                    dockPanelHoldingWelcomeScreen.CloseAllDocuments();
                }
                if (layoutMissingDockPanelForms == false && ContainsChannelBarForm(all) == false)
                {
                    //The config file doesn't contain dock panel forms so it's safe to conclude that
                    //we have a singleDockPanelForm with welcomeScreen
                    List<Form> rejects = new List<Form>();
                    foreach (Form oldWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
                    {
                        ISaveLayout layout = oldWindow as ISaveLayout;
                        if (layout == null || layout.Pinned || oldWindow.ParentForm is WindowDocumentDock)
                        {
                            MainDockForm dockForm = oldWindow as MainDockForm;
                            if (dockForm == null || dockForm.Pinned)
                                continue;
                        }
                        rejects.Add(oldWindow);
                    }
                    foreach (Form reject in rejects)
                    {
                        if (GuiEnvironment.FormLayoutClosedCode != null)
                        {
                            GuiEnvironment.FormLayoutClosedCode(reject);
                        }
                        else
                        {
                            reject.Close();
                            reject.Dispose();
                        }
                    }
                }
            }
            else if (closeOldWindows && dockPanelMode == true)
            {
                // Plain dock mode uses the same close rule, and then also closes the unpinned
                // listed hosts.
                List<Form> rejects = new List<Form>();
                foreach (Form oldWindow in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
                {
                    ISaveLayout layout = oldWindow as ISaveLayout;
                    if (layout == null || layout.Pinned || oldWindow.ParentForm is WindowDocumentDock)
                    {
                        MainDockForm dockForm = oldWindow as MainDockForm;
                        if (dockForm == null || dockForm.Pinned)
                            continue;
                    }
                    rejects.Add(oldWindow);
                }
                foreach (Form reject in rejects)
                {
                    if (GuiEnvironment.FormLayoutClosedCode != null)
                    {
                        GuiEnvironment.FormLayoutClosedCode(reject);
                    }
                    else
                    {
                        reject.Close();
                        reject.Dispose();
                    }
                }
                CloseDockPanelForms(true);
            }
            //TIPro-2087
            if (!MultiChannelEnabled && closeOldWindows)
            {
                // With multi-channel off, unpinned hosts close on any restore that closes old
                // windows, including outside dock mode.
                CloseDockPanelForms(true);
            }

            // Bounds of every open form are recorded before restoring, so screen filling can tell
            // which forms the restore created or moved.
            Dictionary<Form, Rectangle> rectangles = new Dictionary<Form, Rectangle>();
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                rectangles.Add(open, open.DesktopBounds);
            }

            // MAIN_FORM elements are restored first, in their own pass, and get no link id.
            foreach (XmlNode node in CyleNia.XML.XmlHelper.Enum(all))
            {
                if (node is XmlElement && CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") == "MAIN_FORM")
                {
                    try
                    {
                        RestoreOne(node, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle);
                    }
                    catch (Exception restoreException)
                    {
                        TILogger.Error(restoreException.Message, restoreException);
                    }
                }
            }
            //Reset IDCount for each restore LayoutManager
            _idCount = 0;
            // Id for every other window. With idFixedValue -200 it is empty. With 0 or more, every
            // window gets that value. Otherwise, windows other than SYMBOL_LIST_WINDOW and
            // EXTERNAL_LINKING get 0, 1, 2 in order, starting again after each DOCK_PANEL_FORM.
            // Example: chart, chart, host, chart, symbol list gives "0", "1", then "0", and "" for
            // the symbol list.
            foreach (XmlNode node in CyleNia.XML.XmlHelper.Enum(all))
            {
                if (node is XmlElement && CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") != "MAIN_FORM")
                {
                    if (node is XmlElement && CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") == "DOCK_PANEL_FORM")
                    {
                        try
                        {
                            // Each host element either updates the focused host or creates a new
                            // one. The out arguments replace mainDockPanelName and
                            // mainDockPanelTitle, so later elements restore into that host. A
                            // failed element is logged and the loop carries on.
                            if (loadChannelBarForm)
                            {
                                UpdateDockPanelFormFromLayout(node);
                            }
                            else
                            {
                                //6-19-2018: Added support for multiple charting charts across multiple panels
                                CreateDockPanelFormFromLayout(node, out mainDockPanelName, out mainDockPanelTitle);
                            }

                            //Reset to 0 for each panel opened so ids begin new for each group link
                            _idCount = 0;

                            continue;
                        }
                        catch (Exception restoreException)
                        {
                            TILogger.Error(restoreException.Message, restoreException);
                            continue;
                        }
                    }
                    try
                    {
                        string idValue = "";
                        if (idFixedValue != -200)
                        {
                            if (idFixedValue >= 0)
                            {
                                //Use a dynamic value provided by either the WelcomeScreen or the CloudLinkSaveManager
                                idValue = idFixedValue.ToString();
                            }
                            else if (CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") != "SYMBOL_LIST_WINDOW" &&
                                CyleNia.XML.XmlHelper.Property(node, FORM_TYPE, "") != "EXTERNAL_LINKING")
                            {
                                idValue = _idCount.ToString();
                                _idCount++;
                            }
                        }
                        RestoreOne(node, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, idValue);
                    }
                    catch (Exception restoreException)
                    {
                        TILogger.Error(restoreException.Message, restoreException);
                    }
                }
            }

            // A form is filled when it is new since the snapshot or when its bounds changed, so
            // forms the restore left untouched keep their place. Example: a form still at its old
            // bounds is left out, while a newly opened one is included.
            if (fillScreen)
            {
                List<Form> forms = new List<Form>();
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
                {
                    bool keep = true;
                    {
                        Rectangle old;
                        if (rectangles.TryGetValue(open, out old))
                            keep = old != open.DesktopBounds;
                    }
                    if (keep)
                        forms.Add(open);
                }
                if (screen == null)
                    ScreenFiller.FillScreens(forms);
                else
                    ScreenFiller.FillScreen(screen, forms);
            }

            // If the welcome host was kept but the layout had neither hosts nor a welcome screen,
            // and the host ended up empty, it is closed and the focus cleared.
            if (mainDockHasChannelBarForm && !(layoutMissingDockPanelForms) && ContainsChannelBarForm(all) == false &&
                    focusedDockPanelForm != null && focusedDockPanelForm.IsEmpty())
            {
                focusedDockPanelForm.Close();
                DockPanelFormFocused = null;
            }

            //3-9-2018: Added support to check state before fixing screen location.
            firstDefaultLayoutCompleted = true;
            if (LayoutRestoreComplete != null)
                LayoutRestoreComplete(closeOldWindows);
        }
        /// <summary>
        /// Returns the document's root element, or null when the file cannot be read or parsed.
        /// Errors are not reported here.
        /// </summary>
        public XmlNode GetXmlFromFile(string fileName)
        {
            XmlNode found = null;
            try
            {
                XmlDocument source = new XmlDocument();
                source.Load(fileName);
                found = source.DocumentElement;
            }
            catch
            {
            }
            return found;
        }

        /// <summary>
        /// Loads fileName and restores it. An unreadable file shows an error box with phrases from
        /// the LAYOUT_MANAGER section of the config, and *** where a phrase is missing. With
        /// loadOriginalFormat, a dock-mode load of a file without hosts restores its windows as
        /// free windows. Screen filling is never used from this path. Returns the loaded root, or
        /// null.
        /// </summary>
        public XmlNode Restore(string fileName, bool closeOldWindows, bool dockPanelMode = false, string mainDockPanelName = "", 
            string mainDockPanelTitle = "", int idFixedValue = -100, bool loadOriginalFormat = false)
        {
            XmlNode node = null;
            try
            {
                node = GetXmlFromFile(fileName);
            }
            catch
            {
            }
            if (node == null)
            {
                String message = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "LAYOUT_MANAGER"), "PHRASES"), "INVALID_FILE"), "TEXT", "***");
                String title = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "LAYOUT_MANAGER"), "PHRASES"), "ERROR"), "TEXT", "***");
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                bool restorePanels = dockPanelMode;
                if (dockPanelMode && loadOriginalFormat && !ContainsDockPanelForm(node))
                {
                    restorePanels = false;
                }
                Restore(node, closeOldWindows, false, restorePanels, mainDockPanelName, mainDockPanelTitle, idFixedValue);
            }

            //3-15-2018: Added support to check state before fixing screen location.
            firstDefaultLayoutCompleted = true;
            // These run whether or not the file loaded, so handlers hear of failed loads too.
            // After a successful load, Restore has already raised the event once.
            if (LayoutRestoreComplete != null)
                LayoutRestoreComplete(closeOldWindows);
            return node;
        }


        /// <summary>
        /// Folder that SaveDockPanelFormLayouts writes its files into.
        /// </summary>
        public string Directory
        {
            get;
            set;
        }

        /// <summary>
        /// Restore a single window
        /// </summary>
        /// <param name="description">An XML element, that describes the current window as
        /// an element of SaveLayout.</param>
        /// <param name="ignorePosition">In some cases, I only want to restore the status of
        /// a window, not move it around.  If this flag is true, then the position will be
        /// ignored.  This is used for portfolios associated with list windows, and
        /// anything else that looks more like data than a window.</param>
        /// <param name="cascadePosition">If true, the window will be moved diagonally.  If
        /// the user closes all the windows, and then restores the same configuration, 
        /// they would all be at exactly the same position.  At this point it can
        /// be hard to see that there are multiple windows.</param>
        private void RestoreOne(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Looks up the rule by FORM_TYPE. An element whose type has no rule is skipped without
            // notice, so unknown windows in a file do nothing.
            RestoreLayout restore;
            if (_restoreRules.TryGetValue(CyleNia.XML.XmlHelper.Property(description, FORM_TYPE, ""), out restore))
                restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
        }

        /// <summary>
        /// Each window type may be registered once; a second registration throws ArgumentException
        /// and leaves the first rule in place.
        /// </summary>
        public void AddRestoreRule(string windowType, RestoreLayout code)
        {
            if (_restoreRules.ContainsKey(windowType))
            {
                throw new ArgumentException("Duplicate restore handler for " + windowType);
            }
            _restoreRules[windowType] = code;
        }

        private Dictionary<string, RestoreLayout> _restoreRules = new Dictionary<string, RestoreLayout>();

        /// <summary>
        /// Live view of the registered type names.
        /// </summary>
        public ICollection<string> RestoreRuleTypes { get { return _restoreRules.Keys; } }


        /// <summary>
        /// Copies a window by saving it into a throwaway TEMP root, then restoring each written
        /// element with cascade on, so the copy appears 20 pixels down and right of the original.
        /// Each element's Docked flag is overwritten with dockPanelMode.
        /// </summary>
        public void Duplicate(ISaveLayout original, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            //Create XML document that will contain a save of the window to be duplicated
            XmlDocument saveFile = new XmlDocument();
            XmlNode saveRoot = saveFile.CreateElement("TEMP");
            saveFile.AppendChild(saveRoot);

            //Save original window to a new XmlNode
            original.SaveLayout(saveRoot);
            foreach (XmlNode xmlNode in saveRoot.ChildNodes)
            {
                XmlNode baseNode = CyleNia.XML.XmlHelper.Node(xmlNode, BASE);
                Form formOriginal = original as Form;
                if (formOriginal != null)
                {
                    // A form inside a DockContent that is copied out to float loses small borders
                    // and takes the pane's height, so the copy is as tall as the pane it sat in.
                    DockContent docked = formOriginal.Parent as DockContent;
                    if (docked != null && dockPanelMode == false)
                    {
                        CyleNia.XML.XmlHelper.SetProperty(xmlNode, "SMALL_BORDERS", false);
                        System.Windows.Forms.Control controlPane = docked.Pane as System.Windows.Forms.Control;
                        int paneHeight = controlPane.Height;
                        CyleNia.XML.XmlHelper.SetProperty(baseNode, "Height", paneHeight);
                    }

                }
                CyleNia.XML.XmlHelper.SetProperty(baseNode, "Docked", dockPanelMode);
                // Only the dock window channel is replaced, and only for a floating copy; any
                // other channel is copied unchanged.
                string duplicatedWindowLinkChannel = CyleNia.XML.XmlHelper.Property(baseNode, "LinkChannel", "");
                //Dock window links are not copied when duplicating into a free floating window
                if (!dockPanelMode && duplicatedWindowLinkChannel == SymbolLinkChannels.DockWindowChannel)
                {
                    CyleNia.XML.XmlHelper.SetProperty(baseNode, "LinkChannel", SymbolLinkChannels.DefaultLinkChannel);
                }
                RestoreOne(xmlNode, false, true, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            }
        }

        private static LayoutManager _instance;

        /// <summary>
        /// Returns the one shared instance, creating it on the first call. Event handlers, restore
        /// rules and the id counter live on this instance, while the host list and focus are
        /// static.
        /// </summary>
        public static LayoutManager Instance()
        {
            if (_instance == null)
            {
                _instance = new LayoutManager();
            }
            return _instance;
        }

        /// <summary>
        /// Raised at the end of each Restore with whether old windows were closed.
        /// </summary>
        public event LayoutRestoreCompleteHandler LayoutRestoreComplete;

        /// <summary>
        /// Moves a form so it lies within its screen's working area, using RestoreBounds when the
        /// form is not Normal. Right and bottom overflow are pulled back first, then top and left
        /// are clamped, so on a screen that is too small the top-left corner wins. A form that is
        /// still too tall has its height cut. Example: working area 0 to 1920 wide, no padding,
        /// Left 1800 and width 400 gives Left 1520.
        /// </summary>
        public static void MakeFullyVisible(Form form, Screen screen = null)
        {
            //Ensure that when the form is restored, it won't "appear" off screen
            int defaultTop = (form.WindowState == FormWindowState.Normal)
                ? form.Location.Y
                : form.RestoreBounds.Y;
            int defaultLeft = (form.WindowState == FormWindowState.Normal)
                ? form.Location.X
                : form.RestoreBounds.X;
            int defaultWidth = (form.WindowState == FormWindowState.Normal)
                ? form.Width
                : form.RestoreBounds.Width;
            int defaultHeight = (form.WindowState == FormWindowState.Normal)
                ? form.Height
                : form.RestoreBounds.Height;
            int dy = defaultTop;
            if (screen == null)
            {
                screen = Screen.FromControl(form);
            }
            if (screen == null)
            {
                // Falls back to the primary screen if no screen was found for the form.
                screen = Screen.PrimaryScreen;
            }
            int widthPadding = 0;
            int heightPadding = 0;
            // With RunningWin10 set, the form may extend past the left and right edges by half the
            // width increase and past the bottom by the height increase.
            if (GuiEnvironment.RunningWin10)
            {
                widthPadding = GuiEnvironment.WIDTH_INCREASE / 2;
                heightPadding = GuiEnvironment.HEIGHT_INCREASE;

            }
            int newLeft = defaultLeft;
            int newTop = dy;
            if ((newLeft + defaultWidth) > (screen.WorkingArea.Right + widthPadding))
            {
                newLeft = screen.WorkingArea.Right - defaultWidth + widthPadding;
            }
            if ((newTop + defaultHeight) > (screen.WorkingArea.Bottom + heightPadding))
            {
                newTop = screen.WorkingArea.Bottom - defaultHeight + heightPadding;
            }
            if ((newTop) < (screen.WorkingArea.Top))
            {
                //Ensure window's title bar is showing at least
                newTop = screen.WorkingArea.Top;
            }
            if ((newLeft) < (screen.WorkingArea.Left - widthPadding))
            {
                //Ensure window's title bar is showing at least
                newLeft = screen.WorkingArea.Left - widthPadding;
            }
            if ((newTop) + defaultHeight > (screen.WorkingArea.Bottom + heightPadding))
            {
                // Only the height is ever reduced. A form wider than the screen keeps its full
                // width, with its left edge at the clamp.
                form.Height = screen.WorkingArea.Bottom - newTop + heightPadding;
            }
            form.Left = newLeft;
            form.Top = newTop;
        }

        public void MakeAllDockPanelChildWindowsVisible()
        {
            // Tells each open dock host to make its child forms visible.
            foreach (MainDockForm form in Application.OpenForms.OfType<MainDockForm>().Where(x => !x.IsDisposed).ToList())
            {
                MainDockForm mainDockForm = form;
                mainDockForm?.MakeAllChildFormsVisible();
            }
        }
    }
}
