/*
 * Turns a numeric data node value into a colour taken from a GradientInfo, and registers how these
 * nodes and their gradients are written to and read from XML. GetFactory packs the gradient and
 * the source factory into a hashed factory. The private constructor unpacks them, links to the
 * source node, and recomputes the colour through Update whenever the source changes. The static
 * init method registers the encoder and decoder, an alternate-colour transformation, and the
 * standard factory decoder.
 */
using System;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using System.Xml;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    [XmlSerializerInit("*")]
    public class GradientInfoDataNode : DataNode
    {
        private readonly GradientInfo _gradientInfo;
        private DataNode _child;

        private GradientInfoDataNode(object arguments)
        {
            // The list order matches StaticList.Create in GetFactory: index 0 is the gradient and
            // index 1 is the source factory.
            StaticList parameters = (StaticList)arguments;
            _gradientInfo = (GradientInfo)parameters[0];
            Factory basedOn = (Factory)parameters[1];
            // Find fills _child and subscribes Update to its changes; AddAutoLink keeps that link
            // tied to this node.
            AddAutoLink(basedOn.Find(out _child, Update));
            // Sets Value at once so the node has a colour before any change arrives.
            Update();
        }

        private void Update()
        {
            object rawInput = _child.Value;
            // Only a boxed double is coloured; an int 5 or a string yields null.
            if (!(rawInput is double))
            {
                Value = null;
                return;
            }
            if (_gradientInfo.Empty())
            {
                Value = null;
                return;
            }
            Value = _gradientInfo.GetColor((double)rawInput);
        }

        public static Factory GetFactory(GradientInfo gradientInfo, Factory basedOn)
        {
            return new FactoryWithHash(
                delegate(object args) { return new GradientInfoDataNode(args); },
                typeof(GradientInfoDataNode),
                StaticList.Create(gradientInfo, basedOn)
                );
        }

        public static Object AltColor(Object originalColor)
        {
            if (!(originalColor is Color))
                return null;
            return GradientInfo.AltColor((Color)originalColor);
        }


        const string GRADIENT_INFO = "gradient_info";
        static void XmlSerializerInit()
        {
            // The GRADIENT_INFO key matches the TYPE tag that EncodeGradientInfo writes.
            XmlSerializer.RegisterDecoder(GRADIENT_INFO, DecodeGradientInfo);
            XmlSerializer.RegisterEncoder(typeof(GradientInfo), EncodeGradientInfo);
            XmlSerializer.AddKnownObject(new TransformationDataNode.Transformation(AltColor), "ALT_COLOR");
            FactoryWithHash.RegisterStandardDecoder(typeof(GradientInfoDataNode));
        }

        static object DecodeGradientInfo(XmlElement parent)
        {
            XmlElement body = XmlHelper.Node(parent, "VALUE");
            // A gradient element without a VALUE child cannot be rebuilt, so decoding stops with
            // an exception.
            if (null == body)
                throw new ArgumentException("Can't find VALUE for GradientInfo.");
            return new GradientInfo(body);
        }

        static void EncodeGradientInfo(object toEncode, XmlElement body)
        {
            ((GradientInfo)toEncode).SaveAs(body, "VALUE");
            XmlHelper.SetProperty(body, "TYPE", GRADIENT_INFO);
        }

    }
}
