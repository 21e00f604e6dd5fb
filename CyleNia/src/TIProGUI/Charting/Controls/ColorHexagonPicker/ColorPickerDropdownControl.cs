/*
 * Builds a dropdown color field: a label shows the color, and clicking it or the arrow grows or
 * shrinks the panel holding a MultiColorPicker. The label is handed to the picker as LabelToSet,
 * and any change to its BackColor is re-raised as ColorChanged. Expanding collapses each control
 * in OtherColorPickerControl, and a click hides ControlsToToHideOrShow while expanded and shows
 * them when collapsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker;

namespace CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker
{
    public partial class ColorPickerDropdownControl : UserControl
    {
        public ColorPickerDropdownControl()
        {
            InitializeComponent();
            Resources = new System.ComponentModel.ComponentResourceManager(typeof(ColorPickerDropdownControl));
            this.formColorPickerDemo1.LabelToSet = this.ddlLabelSelectedColor;
            // IsExpanded starts false, so this sets the collapsed height and arrow without raising
            // OnCollapse.
            Collapse();
        }

        #region Events

        public event EventHandler Entered;
        public event EventHandler ColorChanged;
        public event EventHandler OnExpand;
        public event EventHandler OnCollapse;

        #endregion

        #region Properties

        public List<Control> ControlsToToHideOrShow { get; set; }

        public List<ColorPickerDropdownControl> OtherColorPickerControl { get; set; }

        public Color CurrentSelectedColor
        {
            get
            {
                return formColorPickerDemo1.CurrentSelectedColor;
            }
        }

        public bool IsExpanded;
        public readonly int CollapsedHeight = 30;
        public readonly int ExpandedHeight = 450;
        private ComponentResourceManager Resources { get; set; }
        private Color DefaultSelectedColor { get; set; }

        public int ColorPickerMainPanelHeigth
        {
            get
            {
                return panelMainContainer.Height;
            }
            set
            {
                panelMainContainer.Height = value;
                // Sizes the picker to reach from its top edge to the panel's bottom; with the
                // designer's picker top of 31 and a value of 400, the picker becomes 369 high.
                this.formColorPickerDemo1.Height = Math.Abs(this.formColorPickerDemo1.Top - panelMainContainer.Height);

            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Only turns scrolling on; passing false makes no call.
        /// </summary>
        public void EnableVerticalScroll(bool enabled)
        {
            if (enabled)
                formColorPickerDemo1.EnabledVerticalScroll(true);
        }
        public void SetColorSliderColor(Color color)
        {
            this.DefaultSelectedColor = color;
            formColorPickerDemo1.SetColorSliderColor(color);
        }

        #endregion

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (Entered != null)
                Entered(this, e);
        }


        /// <summary>
        /// Fires on every BackColor change of the label, whatever sets it, including ToggleEnabled.
        /// </summary>
        private void ddlLabelSelectedColor_BackColorChanged(object sender, EventArgs e)
        {
            if (this.ColorChanged != null)
                this.ColorChanged(this, new EventArgs());
        }

        private void ddlLabelSelectedColor_Click(object sender, EventArgs e)
        {
            ExpandOrCollapse();
        }

        private void ddlArrowIcon_Click(object sender, EventArgs e)
        {
            ExpandOrCollapse();
        }

        private void ExpandOrCollapse()
        {
            if (IsExpanded)
            {
                Collapse();
            }
            else
            {
                Expand();
            }

            // Runs after the state flip so it reads the new IsExpanded.
            ToggleOtherControls();
        }

        private void ToggleOtherControls()
        {
            if (ControlsToToHideOrShow != null)
            {
                bool shouldHide = this.IsExpanded;
                ControlsToToHideOrShow.ForEach(x => x.Visible = !shouldHide);
            }
        }

        #region Expand & Collapse
        public void Collapse(bool toggleControls = false)
        {
            // Holds the state before collapsing, so OnCollapse is raised only when the control was
            // actually expanded.
            var expandedStateChanged = this.IsExpanded;
            panelMainContainer.Height = CollapsedHeight;
            this.IsExpanded = false;
            SetArrowPoisition();

            if (expandedStateChanged && OnCollapse != null)
                OnCollapse(this, new EventArgs());

            // Clicks toggle the other controls through ExpandOrCollapse; callers of Collapse pass
            // true to get the same effect.
            if (toggleControls)
                ToggleOtherControls();
        }

        public void Expand()
        {
            panelMainContainer.Height = ExpandedHeight;
            this.IsExpanded = true;
            SetArrowPoisition();

            if (OnExpand != null)
                OnExpand(this, new EventArgs());

            // Other pickers are collapsed without toggleControls, so their ControlsToToHideOrShow
            // lists stay as they are; each raises OnCollapse only if it was expanded.
            if (OtherColorPickerControl != null)
                OtherColorPickerControl.ForEach(x => x.Collapse());
        }

        private void SetArrowPoisition()
        {
            var resources = Resources.GetObject("ddlArrowIcon_BackgroundColor.Image");
            var originalImage = (Image)resources;

            // Expanded turns the arrow by 180 degrees; collapsed applies no rotation, so the image
            // is shown as the resource gives it.
            if (IsExpanded)
            {
                var imageToChange = originalImage;
                imageToChange.RotateFlip(RotateFlipType.Rotate180FlipNone);
                this.ddlArrowIcon_BackgroundColor.Image = imageToChange;
            }
            else
            {
                var imageToChange = originalImage;
                imageToChange.RotateFlip(RotateFlipType.RotateNoneFlipNone);
                this.ddlArrowIcon_BackgroundColor.Image = imageToChange;
            }
        }
        #endregion

        public void ToggleEnabled()
        {
            // Disabled shows light gray; enabled shows the color last given to
            // SetColorSliderColor, or an empty color if none was given. Either change raises
            // ColorChanged.
            this.ddlLabelSelectedColor.BackColor = (this.Enabled ? this.DefaultSelectedColor : Color.LightGray);
        }
    }
}
