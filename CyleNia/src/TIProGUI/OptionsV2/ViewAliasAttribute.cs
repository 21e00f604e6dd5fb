/*
 * Marker attribute with no members that can be placed only on properties.
 */
using System;

namespace CyleNia.TIProGUI.OptionsV2
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ViewAliasAttribute : Attribute { }
}
