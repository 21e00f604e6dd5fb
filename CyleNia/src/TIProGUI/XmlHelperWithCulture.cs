/*
 * Extension methods turn a Control or ToolStripMenuItem into a link configured from XML. The text
 * and action come from the TEXT and ACTION properties, read per culture, with the caller's
 * defaults as fallback. The action is stored in Tag and started through Process.Start when the
 * item is clicked. The list overloads reduce the list to one node through XmlHelper.Select and
 * then delegate.
 */
namespace CyleNia.TIProGUI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.Xml;
    using CyleNia.XML;

    public static class XmlHelperWithCulture
    {
        public static bool MakeHyperlink(this Control control, List<XmlNode> node, string defaultText = null, string defaultAction = null)
        {
            return control.MakeHyperlink(XmlHelper.Select(node), defaultText, defaultAction);
        }

        public static bool MakeHyperlink(this Control control, XmlNode node, string defaultText = null, string defaultAction = null)
        {
            // The handler is removed first so repeated calls never attach it twice; removing one
            // that is not attached does nothing.
            control.Click -= OnClick;

            var text = XmlHelper.PropertyForCulture(node, "TEXT", defaultText);
            var action = XmlHelper.PropertyForCulture(node, "ACTION", defaultAction);

            // If either value is missing, the item is hidden and returns false, and the handler
            // stays detached.
            if (text == null || action == null)
            {
                control.Visible = false;
                return false;
            }

            control.Text = text;
            control.Visible = true;
            control.Tag = action;
            control.Click += OnClick;

            return true;
        }

        public static bool MakeHyperlink(this ToolStripMenuItem menuItem, List<XmlNode> node, string defaultText = null, string defaultAction = null)
        {
            return menuItem.MakeHyperlink(XmlHelper.Select(node), defaultText, defaultAction);
        }

        public static bool MakeHyperlink(this ToolStripMenuItem menuItem, XmlNode node, string defaultText = null, string defaultAction = null)
        {
            // Uses the same detach-then-attach pattern as the Control overload, with a separate
            // handler for menu items.
            menuItem.Click -= OnMenuClick;

            var text = XmlHelper.PropertyForCulture(node, "TEXT", defaultText);
            var action = XmlHelper.PropertyForCulture(node, "ACTION", defaultAction);

            if (text == null || action == null)
            {
                menuItem.Visible = false;
                return false;
            }

            menuItem.Text = text;
            menuItem.Visible = true;
            menuItem.Tag = action;
            menuItem.Click += OnMenuClick;

            return true;
        }

        /// <summary>
        /// Ignores senders that are not Controls and controls with a null Tag; otherwise
        /// Tag.ToString() is passed to Process.Start.
        /// </summary>
        static void OnClick(object? sender, EventArgs e)
        {
            Control? control = sender as Control;
            if (control == null)
                return;

            if (control.Tag == null)
                return;

            Process.Start(control.Tag.ToString());
        }

        /// <summary>
        /// Handles menu items separately because ToolStripMenuItem does not derive from Control.
        /// </summary>
        static void OnMenuClick(object? sender, EventArgs e)
        {
            ToolStripMenuItem? control = sender as ToolStripMenuItem;
            if (control == null)
                return;

            if (control.Tag == null)
                return;

            Process.Start(control.Tag.ToString());
        }
    }
}
