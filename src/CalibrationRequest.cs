/*
 * Holds the inputs for one calibration run: the sample, dark and white cubes, an optional in-scene
 * reference rectangle, reference mode and spectrum, target reflectance and RGB bands.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Lumetra_workspace
{
    public sealed class CalibrationRequest
    {
        public EnviLoader Sample { get; set; }
        public EnviLoader Dark { get; set; }
        public EnviLoader White { get; set; }
        public Rectangle? InSceneReference { get; set; }
        public CalibrationReferenceMode Mode { get; set; }
        public ReferenceSpectrum ReferenceSpectrum { get; set; }
        /// <summary>
        /// Defaults to 0.99 when the caller leaves it unset.
        /// </summary>
        public double ReferenceReflectance { get; set; } = 0.99;
        public List<int> DefaultRgbBands { get; set; }
    }
}
