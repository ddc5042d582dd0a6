/*
 * Holds ENVI header fields as plain settable properties, with defaults for interleave, file type
 * and default bands. It also keeps two case-insensitive string dictionaries for calibration and
 * result metadata. IsClassification and LumetraResultType are computed from FileType and the
 * result dictionary rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lumetra_workspace
{
    /// <summary>
    /// Represents ENVI header file information.
    /// </summary>
    public class EnviHeader
    {
        public int Samples { get; set; }
        public int Lines { get; set; }
        public int Bands { get; set; }
        public int DataType { get; set; }
        public string Interleave { get; set; } = "BSQ";
        public bool HasHeaderDefaultBands { get; set; }
        /// <summary>
        /// Holds band indices 0, 1 and 2 until it is replaced.
        /// </summary>
        public List<int> DefaultBands { get; set; } = new List<int> { 0, 1, 2 };
        public long HeaderOffset { get; set; }
        public int ByteOrder { get; set; }
        public string FileType { get; set; } = "ENVI Standard";
        public string DataFile { get; set; }
        public double? DataIgnoreValue { get; set; }
        public List<double> Wavelength { get; set; } = new List<double>();
        public string WavelengthUnit { get; set; }
        public List<string> BandNames { get; set; } = new List<string>();
        public List<string> ClassNames { get; set; } = new List<string>();
        public int Classes { get; set; }
        public List<Color> ClassLookup { get; set; } = new List<Color>();
        /// <summary>
        /// Case-insensitive substring test, so any FileType containing "classification" in any
        /// letter case counts.
        /// </summary>
        public bool IsClassification =>
            FileType.IndexOf("classification", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// The property is get-only, but entries can still be added, and key lookups ignore case.
        /// </summary>
        public Dictionary<string, string> CalibrationMetadata { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> LumetraResultMetadata { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool IsReflectanceCalibrated { get; set; }
        public ReflectanceDataOrigin ReflectanceOrigin { get; set; }
        public string LumetraResultType
        {
            get
            {
                string value;
                // The dictionary's comparer means a key stored as "Result Type" also matches; when
                // the key is absent, the result is an empty string.
                return LumetraResultMetadata.TryGetValue("result type", out value)
                    ? value
                    : string.Empty;
            }
        }
    }
}
