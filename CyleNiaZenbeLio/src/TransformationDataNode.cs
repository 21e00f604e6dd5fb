/*
 * Builds a node whose Value is a transformation of another node's Value. GetFactory packs the
 * delegate and the input's factory into a list that the private constructor reads by position. The
 * constructor gets the input node from that factory, passing it Update, and then runs Update once
 * so Value is set from the start.
 */
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A node whose value is a function of another node's value, worked out again at each change.
    /// </summary>
    [XmlSerializerInit("*")]
    public class TransformationDataNode : DataNode
    {
        public delegate object Transformation(object input);

        private readonly Transformation _transformation;
        private DataNode _input;

        private TransformationDataNode(object arguments)
        {
            StaticList parameters = (StaticList)arguments;
            // Index 0 is the delegate and index 1 the input factory, the order StaticList.Create
            // uses in GetFactory.
            _transformation = (Transformation)parameters[0];
            AddAutoLink(((Factory)parameters[1]).Find(out _input, Update));
            Update();
        }

        private void Update()
        {
            Value = _transformation(_input.Value);
        }

        public static Factory GetFactory(Transformation transformation, Factory input)
        {
            return new FactoryWithHash(delegate(object args) { return new TransformationDataNode(args); },
                typeof(TransformationDataNode), StaticList.Create(transformation, input));
        }

        static void XmlSerializerInit()
        {
            FactoryWithHash.RegisterStandardDecoder(typeof(TransformationDataNode));
        }
    }
}
