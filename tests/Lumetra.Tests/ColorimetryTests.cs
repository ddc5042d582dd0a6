using System;
using System.Linq;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class ColorimetryTests
    {
        [Fact]
        public void FlatReflectorUnderD65GivesWhitePointAndNeutralLab()
        {
            // 81 samples at 5 nm steps cover 380 to 780 nm.
            var wavelengths = Enumerable.Range(0, 81).Select(i => 380.0 + i * 5).ToArray();
            var reflectance = wavelengths.Select(_ => 0.5).ToArray();

            var result = new ColorimetryCalculator().Calculate(wavelengths, reflectance, 1.0, false, "D65");

            Assert.Equal(0.3127, result.x, 3);
            Assert.Equal(0.3290, result.y, 3);
            Assert.Equal(50.0, result.Y, 6);
            // Y/Yn = 0.5 is above the cube-root threshold, so L = 116·0.5^(1/3) − 16 ≈ 76.07. A
            // flat reflector gives X/Xn = Y/Yn = Z/Zn, so a and b are 0.
            Assert.Equal(116 * Math.Pow(0.5, 1.0 / 3) - 16, result.L, 6);
            Assert.Equal(0.0, result.a, 6);
            Assert.Equal(0.0, result.b, 6);
        }

        [Fact]
        public void InputWithoutVisibleWavelengthsFailsWithCalculatorError()
        {
            // 1000 to 1200 nm lies wholly outside the visible range.
            var error = Assert.Throws<InvalidOperationException>(() =>
                new ColorimetryCalculator().Calculate(new[] { 1000.0, 1100.0, 1200.0 }, new[] { 0.4, 0.5, 0.6 }, 1.0, false, "D65"));

            Assert.Contains("공통 가시광 파장", error.Message);
        }
    }
}
