/*
 * Write turns a callback of (x, y, band) into raw values in the requested interleave and ENVI data
 * type, then writes a header describing them. Load reads a written pair back through EnviLoader,
 * header first.
 */
using System;
using System.IO;

namespace Lumetra_workspace.Tests
{
    /// <summary>
    /// Writes small ENVI cubes (name.hdr + name.dat) into a temporary folder that is removed on
    /// Dispose.
    /// </summary>
    public sealed class TestCube : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder per instance keeps tests from sharing files.
        /// </summary>
        internal readonly string Directory = Path.Combine(Path.GetTempPath(), "lumetra-tests", Guid.NewGuid().ToString("N"));

        public TestCube() { System.IO.Directory.CreateDirectory(Directory); }

        internal string Write(string name, int samples, int lines, int bands, Func<int, int, int, double> value,
            string interleave = "bsq", int dataType = 4, int byteOrder = 0, string extraHeader = "")
        {
            using (var stream = new FileStream(Path.Combine(Directory, name + ".dat"), FileMode.Create))
                for (int i = 0; i < samples * lines * bands; i++)
                {
                    int x, y, band;
                    switch (interleave.ToUpperInvariant())
                    {
                        case "BIL": x = i % samples; band = i / samples % bands; y = i / (samples * bands); break;
                        case "BIP": band = i % bands; x = i / bands % samples; y = i / (bands * samples); break;
                        // Any interleave not matched here is laid out as BSQ, while the header
                        // keeps the text as given.
                        default: x = i % samples; y = i / samples % lines; band = i / (samples * lines); break;
                    }
                    byte[] bytes = Encode(value(x, y, band), dataType);
                    // Byte order 1 reverses each value's bytes, giving big-endian data where
                    // BitConverter is little-endian.
                    if (byteOrder == 1) Array.Reverse(bytes);
                    stream.Write(bytes, 0, bytes.Length);
                }
            string headerPath = Path.Combine(Directory, name + ".hdr");
            File.WriteAllText(headerPath, "ENVI\nsamples = " + samples + "\nlines = " + lines + "\nbands = " + bands +
                "\ndata type = " + dataType + "\ninterleave = " + interleave + "\nbyte order = " + byteOrder + "\n" + extraHeader);
            return headerPath;
        }

        internal EnviLoader Load(string headerPath)
        {
            var loader = new EnviLoader();
            loader.LoadHeader(headerPath);
            loader.LoadRawData(Path.ChangeExtension(headerPath, ".dat"));
            return loader;
        }

        private static byte[] Encode(double value, int dataType)
        {
            // ENVI codes map as 1 byte, 2 Int16, 12 UInt16, 3 Int32 and 5 double, and any other
            // code is written as float. Integer casts drop fractions.
            switch (dataType)
            {
                case 1: return new[] { (byte)value };
                case 2: return BitConverter.GetBytes((short)value);
                case 12: return BitConverter.GetBytes((ushort)value);
                case 3: return BitConverter.GetBytes((int)value);
                case 5: return BitConverter.GetBytes(value);
                default: return BitConverter.GetBytes((float)value);
            }
        }

        public void Dispose()
        {
            // A folder that cannot be deleted is left behind instead of making Dispose throw.
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
