/*
 * Checks nodes built from factories. A gradient node turns a numeric constant into the gradient's
 * colour and a string constant into null. Equal transformation factories hand out one shared node,
 * and it is dropped once its last link is released.
 */
using System.Drawing;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    public class DataNodeTests
    {
        [Fact]
        public void GradientNodeColoursANumberAndGivesNoColourForAnythingElse()
        {
            GradientInfo gradient = new GradientInfo();
            gradient.Add(0, Color.Red);
            gradient.Add(10, Color.Blue);

            DataNode number;
            // Find puts the node in the out parameter and returns the link that holds it; both
            // links are released at the end.
            DataNode.Link numberLink = GradientInfoDataNode.GetFactory(gradient, ConstantDataNode.GetFactory(5.0)).Find(out number);
            DataNode text;
            DataNode.Link textLink = GradientInfoDataNode.GetFactory(gradient, ConstantDataNode.GetFactory("5")).Find(out text);

            Assert.Equal(gradient.GetColor(5.0), number.Value);
            // "5" is a string, not a number, so the gradient gives it no colour.
            Assert.Null(text.Value);
            numberLink.Release();
            textLink.Release();
        }

        [Fact]
        public void EqualFactoriesShareOneNodeUntilTheLastLinkIsReleased()
        {
            DataNode first, second, third;
            DataNode.Link a = TransformationDataNode.GetFactory(GradientInfoDataNode.AltColor, ConstantDataNode.GetFactory(Color.White)).Find(out first);
            // This factory is built separately but equal to the first, so Find returns the same
            // node.
            DataNode.Link b = TransformationDataNode.GetFactory(GradientInfoDataNode.AltColor, ConstantDataNode.GetFactory(Color.White)).Find(out second);
            Assert.Same(first, second);
            Assert.Equal(GradientInfo.AltColor(Color.White), first.Value);

            a.Release();
            b.Release();
            // Both links are gone, so an equal factory now builds a fresh node, which proves the
            // shared one was dropped.
            TransformationDataNode.GetFactory(GradientInfoDataNode.AltColor, ConstantDataNode.GetFactory(Color.White)).Find(out third).Release();
            Assert.NotSame(first, third);
        }
    }
}
