/*
 * Lets a data node link be released automatically when a WinForms component is disposed, by
 * hooking its Disposed event.
 */
using System.ComponentModel;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public static class GuiDataNodeHelper
    {
        public static void AutoRelease(this DataNode.Link link, Component component)
        {
            component.Disposed +=
                delegate
                {
                    link.Release();
                };
        }
    }
}
