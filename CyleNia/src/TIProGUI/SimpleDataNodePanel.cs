using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A panel that lets you place controls that use DataNodeViewer objects.
    /// This is a straight-forward descendant of WinForms Panel, so you can do anything else you like.
    /// </summary>
    public class SimpleDataNodePanel : Panel, IReplaceWithRuntime
    {
        /// <summary>
        /// Information about a child that belongs in a <see cref="SimpleDataNodePanel.Factory"/>.
        /// </summary>
        [XmlSerializerInit("*")]
        public class Child : XmlSerializer.Self {
            /// <summary>
            /// These are the XML property names. Changing any of them stops saved children from
            /// reading back.
            /// </summary>
            const string FACTORY = "FACTORY";
            const string PANEL_CHILD = "PANEL_CHILD";
            const string TOP = "TOP";
            const string HEIGHT = "HEIGHT";
            const string BOTTOM = "BOTTOM";
            const string LEFT = "LEFT";
            const string WIDTH = "WIDTH";
            const string RIGHT = "RIGHT";
            /// <summary>
            /// What this child is like.
            /// </summary>
            public DataNodeControlFactory Factory;
            /// <summary>
            /// If non-null, an offset from the top of the panel to the top of the child.
            /// If neither this nor Bottom and Height are present the top is 0.
            /// </summary>
            public int? Top;
            /// <summary>
            /// If non-null, the height of the child.
            /// </summary>
            public int? Height;
            /// <summary>
            /// If non-null, an offset from the bottom of the panel to the bottom of the child.
            /// </summary>
            public int? Bottom;

            /// <summary>
            /// If non-null, an offset from the left of the panel to the left of the child.
            /// If neither this nor Right and Width are present the left is 0.
            /// </summary>
            public int? Left;
            /// <summary>
            /// If non-null, the width of the child.
            /// </summary>
            public int? Width;

            /// <summary>
            /// If non-null, an offset from the right of the panel to the right of the child.
            /// </summary>
            public int? Right;
            /// <summary>
            /// Default constructor, the most basic valid object we can create.
            /// </summary>
            public Child() { }
            // Used in the panel designer.
            public Child(DataNodeControlFactory factory) {
                Factory = factory;
                // We need to have a valid Top, Height, Left, Width after we save and reopen.
                // That means we need a redundant value and than auto-adjust one value so that
                // each dimension is fully constrained when we save and reopen.
                Left = 5;
                // With Left and Width set and Right null, the horizontal dimension holds two of
                // its three values, so Valid is true and the anchor is Left.
                Width = 100;
                Top = 5;
                Height = 25;
            }
            /// <summary>
            /// Factory stays null when there is no FACTORY node. Missing position properties read
            /// as null.
            /// </summary>
            public Child(XmlElement top) {
                XmlElement factory = XmlHelper.Node(top, FACTORY);
                if (factory != null)
                    Factory = (DataNodeControlFactory)XmlSerializer.Decode(factory);
                Top = XmlHelper.PropertyInt32(top, TOP);
                Height = XmlHelper.PropertyInt32(top, HEIGHT);
                Bottom = XmlHelper.PropertyInt32(top, BOTTOM);
                Left = XmlHelper.PropertyInt32(top, LEFT);
                Width = XmlHelper.PropertyInt32(top, WIDTH);
                Right = XmlHelper.PropertyInt32(top, RIGHT);
                // Each dimension must hold exactly two of its three values. Anything else throws
                // here instead of guessing a position.
                if (!Valid) {
                    throw new ArgumentException("Invalid position information.");
                }
            }

            /// <summary>
            /// As needed, add one value to body.
            /// </summary>
            /// <param name="name">The property name.</param>
            /// <param name="i">The property value.</param>
            private static void AddValue(XmlElement body, string name, int? i) {
                // Null values are left out of the XML, so the saved form keeps the same
                // two-of-three choice and reads back equal.
                if (i.HasValue)
                    XmlHelper.SetProperty(body, name, i.Value);
            }
            public void Encode(XmlElement body) {
                XmlHelper.SetProperty(body, "TYPE", PANEL_CHILD);
                if (Factory != null) {
                    XmlSerializer.Encode(Factory, XmlHelper.NewNode(body, FACTORY));
                }
                AddValue(body, TOP, Top);
                AddValue(body, HEIGHT, Height);
                AddValue(body, BOTTOM, Bottom);
                AddValue(body, LEFT, Left);
                AddValue(body, WIDTH, Width);
                AddValue(body, RIGHT, Right);
            }
            static void XmlSerializerInit() {
                XmlSerializer.RegisterDecoder(PANEL_CHILD, top => new Child(top));
            }
            /// <summary>
            /// true if we have exactly two valid values, false otherwise.
            /// </summary>
            private static bool OneDimensionValid(int? a, int? b, int? c) {
                // For example, Top 5, Height 25 and Bottom null counts 2 and is valid. All three
                // set is invalid even if the values agree.
                int validCount = 0;
                if (a.HasValue) {
                    validCount++;
                }
                if (b.HasValue) {
                    validCount++;
                }
                if (c.HasValue) {
                    validCount++;
                }
                return validCount == 2;
            }
            /// <summary>
            /// If true we really will be able to add this control to a panel.
            /// If false the panel.Controls.Add will always throw an exception.
            /// </summary>
            public bool Valid { get { return OneDimensionValid(Top, Height, Bottom) && OneDimensionValid(Left, Width, Right); } }
            /// <summary>
            /// Calculate the AnchorStyles to match how we stick to our parent panel.
            /// The main issue is that both directions of each dimension have the same bit.
            /// That does not match how we handle it.
            /// I expect this to return Left|Top, Right|Top, Left|Bottom, or Right|Bottom depending on which of the redundant parameters were given.
            /// </summary>
            public AnchorStyles AnchorStyles {
                get {
                    // With two of three set, Left and Width give Left; Width and Right give Right;
                    // Left and Right give both, so the child stretches with the parent.
                    AnchorStyles answer = AnchorStyles.None;
                    if (Top != null)
                        answer |= AnchorStyles.Top;
                    if (Left != null)
                        answer |= AnchorStyles.Left;
                    if (Bottom != null)
                        answer |= AnchorStyles.Bottom;
                    if (Right != null)
                        answer |= AnchorStyles.Right;
                    return answer;
                }
            }
            /// <summary>
            /// Return the Top from the values we have.
            /// We prefer Top, then Bottom and Height.
            /// </summary>
            /// <param name="relativeTo"></param>
            /// <returns></returns>
            public int GetTop(Size relativeTo) {
                if (Top != null)
                    return Top.Value;
                else if (Height != null && Bottom != null)
                    return relativeTo.Height - Bottom.Value - Height.Value;
                else
                    return 0;
            }
            /// <summary>
            /// Return the Left from the values we have.
            /// We prefer Left, then Right and Width.
            /// </summary>
            /// <param name="relativeTo"></param>
            /// <returns></returns>
            public int GetLeft(Size relativeTo) {
                if (Left != null)
                    return Left.Value;
                else if (Width != null && Right != null)
                    return relativeTo.Width - Right.Value - Width.Value;
                else
                    return 0;
            }
            /// <summary>
            /// Return the height from the values we have.  We prefer height from explicit values.
            /// </summary>
            /// <param name="relativeTo"></param>
            /// <returns></returns>
            public int GetHeight(Size relativeTo) {
                if (Height != null)
                    return Height.Value;
                else if (Top != null && Bottom != null)
                    return relativeTo.Height - Top.Value - Bottom.Value;
                else
                    throw new ArgumentException("Exactly one of Height, Top, and Bottom should be null.");
            }
            /// <summary>
            /// Return the width from the values we have.  We prefer width from explicit values.
            /// </summary>
            /// <param name="relativeTo"></param>
            /// <returns></returns>
            public int GetWidth(Size relativeTo) {
                if (Width != null)
                    return Width.Value;
                else if (Left != null && Right != null)
                    return relativeTo.Width - Left.Value - Right.Value;
                else
                    throw new ArgumentException("Exactly one of Width, Left and Right should be null.");
            }
            /// <summary>
            /// Add a control to the parent.  The values we've configured will be used to figure out where the
            /// child will go.
            /// </summary>
            /// <param name="child">What to add.</param>
            /// <param name="parent">The parent to add child to.</param>
            public void AddToParent(Control child, Panel parent) {
                child.Parent = null;    // Make sure all the following code is safe,
                //   even if child.Parent has been set.
                child.Anchor = AnchorStyles;
                var parentSize = parent.ClientSize;
                child.Top = GetTop(parentSize);
                child.Left = GetLeft(parentSize);
                child.Height = GetHeight(parentSize);
                child.Width = GetWidth(parentSize);
                // Adding raises ControlAdded, and on a SimpleDataNodePanel that hands the child
                // the panel's replacements.
                parent.Controls.Add(child);
            }
            /// <summary>
            /// Get the distance from the right edge of the parent to the right edge of the child.
            /// </summary>
            /// <returns></returns>
            public int GetRightFromRight(Size relativeTo) {
                if (Right != null) {
                    return Right.Value;
                } else {
                    // This needs Left and Width when Right is null. For example, a parent width of
                    // 400 with Left 5 and Width 100 gives 295.
                    return relativeTo.Width - Left.Value - Width.Value;
                }
            }
            /// <summary>
            /// Get the distance from the bottom edge of the parent to the bottom edge of the child.
            /// </summary>
            public int GetBottomFromBottom(Size relativeTo) {
                if (Bottom != null) {
                    return Bottom.Value;
                } else {
                    return relativeTo.Height - Top.Value - Height.Value;
                }
            }
            /// <summary>
            /// Get the distance from the left edge of the parent to the right edge of the child.
            /// </summary>
            public int GetRightFromLeft(Size relativeTo) {
                int rightFromRight = GetRightFromRight(relativeTo);
                // For example, 400 - 295 gives 105.
                return relativeTo.Width - rightFromRight;
            }
            /// <summary>
            /// Get the distance from the top edge of the parent to the bottom edge of the child.
            /// </summary>
            public int GetBottomFromTop(Size relativeTo) {
                int rightFromRight = GetBottomFromBottom(relativeTo);
                return relativeTo.Height - rightFromRight;
            }
            /// <summary>
            /// Use the factory plus the stored position and size information to create this
            /// child.  Also add it to parent if it's non-null.
            /// </summary>
            /// <param name="parent"></param>
            /// <returns></returns>
            public Control Create(Panel parent = null) {
                Control answer = Factory.Create();
                if (parent != null) {
                    try {
                        // If placing the control fails it is disposed, so no half-added control is
                        // left behind. The exception still reaches the caller.
                        AddToParent(answer, parent);
                    } catch {
                        answer.Dispose();
                        throw;
                    }
                }
                return answer;
            }
            /// <summary>
            /// Move the left edge of this control so many pixels to the right.
            /// </summary>
            /// <param name="pixelsRight">the amount to move the edge by</param>
            public void MoveLeftEdgeToTheRight(int pixelsRight) {
                // Only the stored values change. With Left and Width set, the right edge stays
                // where it was. With Width and Right set, the child narrows from the left.
                if (Left != null)
                    Left += pixelsRight;
                if (Width != null)
                    Width -= pixelsRight;
            }
            /// <summary>
            /// Move this control to the right by the specified amount.
            /// </summary>
            /// <param name="pixelsRight">how far to move it.</param>
            public void MoveToTheRight(int pixelsRight) {
                if (Left != null)
                    Left += pixelsRight;
                if (Right != null)
                    Right -= pixelsRight;
            }
            /// <summary>
            /// Move the right edge of this control so many pixels to the right.
            /// </summary>
            /// <param name="pixelsRight">the amount to move the edge by</param>
            public void MoveRightEdgeToTheRight(int pixelsRight) {
                if (Width != null)
                    Width += pixelsRight;
                if (Right != null)
                    Right -= pixelsRight;
            }
            /// <summary>
            /// Move the top edge of this control so many pixels down.
            /// </summary>
            /// <param name="pixelsDown">the amount to move the edge by</param>
            public void MoveTopEdgeDown(int pixelsDown) {
                // With Top and Height set, the bottom edge stays where it was.
                if (Top != null)
                    Top += pixelsDown;
                if (Height != null)
                    Height -= pixelsDown;
            }
            /// <summary>
            /// Move this control down by the specified amount.
            /// </summary>
            /// <param name="pixelsDown">how far to move it.</param>
            public void MoveDown(int pixelsDown) {
                if (Top != null)
                    Top += pixelsDown;
                if (Bottom != null)
                    Bottom -= pixelsDown;
            }
            /// <summary>
            /// Move the bottom edge of this control so many pixels down.
            /// </summary>
            /// <param name="pixelsDown">the amount to move the edge by</param>
            public void MoveBottomEdgeDown(int pixelsDown) {
                if (Height != null)
                    Height += pixelsDown;
                if (Bottom != null)
                    Bottom -= pixelsDown;
            }
            /// <summary>
            /// If Left is non-null Width and Right become non-null and Left becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustLeft(Size relativeTo) {
                if (Left == null)
                    return;
                // Missing values are computed while Left is still set, because GetWidth and
                // GetRightFromRight read it. Left must be cleared last.
                if (Width == null)
                    Width = GetWidth(relativeTo);
                if (Right == null)
                    Right = GetRightFromRight(relativeTo);
                Left = null;
            }
            /// <summary>
            /// If Width is non-null Left and Right become non-null and Width becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustWidth(Size relativeTo) {
                if (Width == null)
                    return;
                // After this the dimension is stored as offsets from both sides, so the child
                // stretches when the parent is resized.
                if (Left == null)
                    Left = GetLeft(relativeTo);
                if (Right == null)
                    Right = GetRightFromRight(relativeTo);
                Width = null;
            }
            /// <summary>
            /// If Right is non-null Left and Width become non-null and Right becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustRight(Size relativeTo) {
                if (Right == null)
                    return;
                // Left and Width are filled while Right is still set, because the getters may need
                // it.
                if (Left == null)
                    Left = GetLeft(relativeTo);
                if (Width == null)
                    Width = GetWidth(relativeTo);
                Right = null;
            }
            /// <summary>
            /// If Top is non-null Height and Bottom become non-null and Top becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustTop(Size relativeTo) {
                if (Top == null)
                    return;
                // Height and Bottom are filled from the current parent size before Top is cleared,
                // so the anchor switches to Bottom.
                if (Height == null)
                    Height = GetHeight(relativeTo);
                if (Bottom == null)
                    Bottom = GetBottomFromBottom(relativeTo);
                Top = null;
            }
            /// <summary>
            /// If Height is non-null Top and Bottom become non-null and Height becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustHeight(Size relativeTo) {
                if (Height == null)
                    return;
                // Top and Bottom are filled before Height is cleared, so the child keeps its
                // position at the current parent size.
                if (Top == null)
                    Top = GetTop(relativeTo);
                if (Bottom == null)
                    Bottom = GetBottomFromBottom(relativeTo);
                Height = null;
            }
            /// <summary>
            /// If Bottom is non-null Top and Height become non-null and Bottom becomes
            /// null.
            /// </summary>
            /// <param name="relativeTo"></param>
            public void AutoAdjustBottom(Size relativeTo) {
                if (Bottom == null)
                    return;
                // Top and Height are filled while Bottom is still set, because GetTop may need it.
                if (Top == null)
                    Top = GetTop(relativeTo);
                if (Height == null)
                    Height = GetHeight(relativeTo);
                Bottom = null;
            }
            /// <summary>
            /// This uses the same fields as Equals, so equal children hash alike.
            /// </summary>
            public override int GetHashCode() {
                Hasher answer = new Hasher(typeof(Child));
                answer.Add(Factory, Top, Height, Bottom, Left, Width, Right);
                return answer.GetHashCode();

            }
            public override bool Equals(object obj) {
                if (this == obj) {
                    return true;
                }
                var that = obj as Child;
                if (that == null) {
                    return false;
                }
                if (Top != that.Top) {
                    return false;
                }
                if (Height != that.Height) {
                    return false;
                }
                if (Bottom != that.Bottom) {
                    return false;
                }
                if (Left != that.Left) {
                    return false;
                }
                if (Width != that.Width) {
                    return false;
                }
                if (Right != that.Right) {
                    return false;
                }
                if (!Equals(Factory, that.Factory)) {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Only used in the editor.
        /// </summary>
        public class Factory : DataNodeControlFactory
        {
            public readonly List<Child> Children = new List<Child>();
            public override System.Windows.Forms.Control Create()
            {
                SimpleDataNodePanel panel = new SimpleDataNodePanel();
                // A child that fails to build or place is skipped, so one bad entry does not lose
                // the whole panel.
                foreach (var child in Children) {
                    try {
                        child.Create(panel);
                    } catch (Exception) {
                    }
                }
                return panel;
            }

            public override bool Equals(object obj) {
                if (!base.Equals(obj))
                    return false;
                var that = (Factory)obj;
                // Order matters here, because children are added in this order.
                return Children.SequenceEqual(that.Children);
            }
            public override int GetHashCode() {
                return MakeHashCode(Children.ToArray());
            }
        }

        /// <summary>
        /// Used when calling DataNodeViewer.GetData.
        /// </summary>
        private Dictionary<string, object> _replacements;
        /// <summary>
        /// Used to change some magic.  From the description:
        /// <para>The dual bars control is based on a pair of bars that are shown on top of each other, one in
        /// front of the other.  This controls which one is in front and with what components.</para>
        /// <para>First means put the first one in front and the background color in the other.</para>
        /// <para>Second means put the second one in front and the background color in the other.</para>
        /// <para>Both means put the first one in front and the second one behind it.</para>
        /// </summary>
        public enum StickTo
        {
            First,
            Second,
            Both
        }
        /// <summary>
        /// Used when calling DataNodeViewer.GetData.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, object> Replacements {
            get { return _replacements; }
            set {
                _replacements = value;
                // Existing children get the new replacements now. Later children get them through
                // DoControlAdded.
                foreach (Control child in Controls)
                    IReplaceWithRuntimeHelper.TryReplaceWith(child, Replacements);
            }
        }
        public SimpleDataNodePanel() {
            ControlAdded += DoControlAdded;
        }

        /// <summary>
        /// Apply any replacements to all children that are added.
        /// </summary>
        private void DoControlAdded(object sender, ControlEventArgs e) {
            // _replacements may still be null here if Replacements was never set.
            IReplaceWithRuntimeHelper.TryReplaceWith(e.Control, _replacements);
        }
    }
}
