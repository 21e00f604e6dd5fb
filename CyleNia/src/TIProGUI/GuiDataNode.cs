/*
 * Wraps a data node so that its value changes are republished on the thread that owns a hidden
 * control, letting GUI code read Value without marshalling. Init must run once on the GUI thread
 * before any node is created. GetFactory and Deconstruct wrap and unwrap factories.
 */
using System;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    [XmlSerializerInit]
    public class GuiDataNode : DataNode
    {
        private static Control _control;
        public static void Init()
        {
            if (null != _control)
                return;
            _control = new Control();
            // Reading Handle forces the window to be created, so the invoke calls have a thread to
            // target.
            IntPtr handle = _control.Handle;
        }
        DataNode _child;
        private GuiDataNode(object args)
        {
            AddAutoLink(
                ((Factory)args).Find(out _child, Forward));
            Value = _child.Value;
        }
        private void Forward()
        {
            // Captures the value now, so the posted delegate uses the value from the time of the
            // change.
            object newValue = _child.Value;
            MiscHelper
                .BeginInvokeIfRequired(_control,
                delegate
                {
                    Value = newValue;
                });
        }
        public static Factory GetFactory(Factory input)
        {
            if (null == input)
                return null;
            object typeX = input.MetaData;
            // Inputs that are already GUI-side or constant are returned as they are, which avoids
            // wrapping them twice.
            if (typeof(GuiDataNode).Equals(typeX) || typeof(ConstantDataNode).Equals(typeX))
                return input;
            return new FactoryWithHash(
                delegate(object args) { return new GuiDataNode(args); },
                typeof(GuiDataNode), input);
        }
        /// <summary>
        /// Reverses GetFactory: a GUI wrapper yields its inner factory, any other factory is
        /// returned unchanged, and anything else gives null.
        /// </summary>
        public static Factory Deconstruct(object input)
        {
            FactoryWithHash match = input as FactoryWithHash;
            if (null != match && typeof(GuiDataNode).Equals(match.MetaData))
                return (Factory)match.Arguments;
            else if (input is Factory)
                return (Factory)input;
            else
                return null;
        }
    }
}
