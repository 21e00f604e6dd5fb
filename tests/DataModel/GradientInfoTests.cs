/*
 * Checks that GradientInfo blends linearly between stops and uses fixed end colors outside the
 * range.
 */
using System.Drawing;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.DataModel
{
    public class GradientInfoTests
    {
        [Fact]
        public void GetColorBlendsBetweenStopsAndKeepsTheEndColorsOutside()
        {
            GradientInfo gradient = new GradientInfo();
            gradient.Add(0, Color.Red, Color.Black, Color.FromArgb(0, 0, 0));
            gradient.Add(10, Color.FromArgb(200, 100, 0), Color.Green, Color.Blue);

            // 2.5 is a quarter of the way from 0 to 10. A quarter of the way from black to
            // (200,100,0) gives (50,25,0). Below the first stop the color is that stop's first
            // argument, Red; above the last stop it is that stop's third argument, Blue.
            Assert.Equal(Color.FromArgb(50, 25, 0).ToArgb(), gradient.GetColor(2.5).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), gradient.GetColor(0).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), gradient.GetColor(-1).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), gradient.GetColor(11).ToArgb());
        }
    }
}
