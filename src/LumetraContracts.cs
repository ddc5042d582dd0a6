/*
 * Defines the data passed between the workspace's views and its processing code. DocumentViewState
 * is the one mutable holder, keeping a document's current view settings and its latest results.
 * The snapshot classes are immutable once built, with private setters set only in their
 * constructors. Every constructor that takes a list copies it into a fresh read-only collection,
 * so later changes to the caller's list do not show up. The EventArgs classes carry user requests,
 * and most of them pair a request with the DocumentKind and document Version it was raised
 * against.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace Lumetra_workspace
{
    /// <summary>
    /// Mutable per-document view state. Every property except DocumentKind can be reassigned, and
    /// Rois is a fixed list instance whose contents are edited in place. Results such as Spectrum
    /// and ColorResults start as null until something assigns them.
    /// </summary>
    internal sealed class DocumentViewState
    {
        /// <summary>
        /// Sets only the defaults listed below. Version stays 0, IsAvailable false, Image null,
        /// PanOffset empty and all six band indices 0 until a caller assigns them.
        /// </summary>
        internal DocumentViewState(DocumentKind documentKind)
        {
            DocumentKind = documentKind;
            ZoomFactor = 1f;
            ActiveRoiTool = RoiToolKind.Rectangle;
            SelectionMode = RoiSelectionMode.Single;
            PanMode = false;
            DisplayMode = LumetraDisplayMode.Rgb;
            // -1 matches the default that DisplaySettingsChangedEventArgs uses for its band
            // arguments.
            SingleBand = -1;
            // The shared static Default instances are assigned by reference to every new state.
            // This works because their properties have private setters and cannot be changed
            // afterwards.
            Display = DisplaySettingsSnapshot.Default;
            ColorSettings = ColorCalculationSettingsSnapshot.Default;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long Version { get; set; }
        internal bool IsAvailable { get; set; }
        internal Bitmap Image { get; set; }
        /// <summary>
        /// Neither zoom nor rotation is clamped or normalized here. ViewportStateSnapshot is where
        /// zoom is limited to 0.05–32 and rotation is wrapped into 0–3.
        /// </summary>
        internal float ZoomFactor { get; set; }
        internal PointF PanOffset { get; set; }
        internal int RotationQuarterTurns { get; set; }
        /// <summary>
        /// Band indices are not range-checked against any image band count in this class.
        /// </summary>
        internal int RedBand { get; set; }
        internal int GreenBand { get; set; }
        internal int BlueBand { get; set; }
        internal int RgbRedBand { get; set; }
        internal int RgbGreenBand { get; set; }
        internal int RgbBlueBand { get; set; }
        internal LumetraDisplayMode DisplayMode { get; set; }
        internal int SingleBand { get; set; }
        internal RoiToolKind ActiveRoiTool { get; set; }
        internal RoiSelectionMode SelectionMode { get; set; }
        internal bool PanMode { get; set; }
        internal DisplaySettingsSnapshot Display { get; set; }
        internal SpectrumResultSnapshot Spectrum { get; set; }
        internal ColorResultSnapshot ColorResults { get; set; }
        internal ColorCalculationSettingsSnapshot ColorSettings { get; set; }
        /// <summary>
        /// Get-only and initialized once, so callers replace ROIs by clearing and refilling this
        /// same list rather than assigning a new one.
        /// </summary>
        internal List<RoiDisplayData> Rois { get; } = new List<RoiDisplayData>();
    }

    /// <summary>
    /// Immutable description of one loaded or derived image: its rendered Bitmap, its cube
    /// dimensions and its header metadata. It is tied to the operation and document version that
    /// produced it.
    /// </summary>
    internal sealed class ImageDocumentSnapshot
    {
        /// <summary>
        /// Optional string arguments become string.Empty and optional lists become empty
        /// collections. The nullable values (wavelength range and DataSizeBytes) keep null. No
        /// check ties Samples, Lines or Bands to the Bitmap size or to the Wavelengths count.
        /// </summary>
        internal ImageDocumentSnapshot(Guid operationId, DocumentKind documentKind,
            long version, Bitmap image, int samples, int lines, int bands,
            double? minimumWavelength, double? maximumWavelength,
            bool isReflectanceCalibrated, string headerFileName = null,
            string dataFileName = null, long? dataSizeBytes = null,
            string interleave = null, string dataType = null,
            IList<double> wavelengths = null,
            string wavelengthUnit = null,
            ReflectanceDataOrigin reflectanceOrigin = ReflectanceDataOrigin.Unknown,
            string processingDescription = null, IList<string> bandNames = null,
            string classificationSource = null, string spectralIndexName = null)
        {
            OperationId = operationId;
            DocumentKind = documentKind;
            Version = version;
            Image = image;
            Samples = samples;
            Lines = lines;
            Bands = bands;
            MinimumWavelength = minimumWavelength;
            MaximumWavelength = maximumWavelength;
            IsReflectanceCalibrated = isReflectanceCalibrated;
            HeaderFileName = headerFileName ?? string.Empty;
            DataFileName = dataFileName ?? string.Empty;
            DataSizeBytes = dataSizeBytes;
            Interleave = interleave ?? string.Empty;
            DataType = dataType ?? string.Empty;
            // new List copies the elements, so the caller can reuse or modify its list afterwards.
            // The ReadOnlyCollection wrapper blocks writes through the property. Passing null
            // yields a collection with Count 0.
            Wavelengths = new ReadOnlyCollection<double>(new List<double>(wavelengths ?? new double[0]));
            WavelengthUnit = wavelengthUnit ?? string.Empty;
            ReflectanceOrigin = reflectanceOrigin;
            ProcessingDescription = processingDescription ?? string.Empty;
            BandNames = new ReadOnlyCollection<string>(new List<string>(bandNames ?? new string[0]));
            ClassificationSource = classificationSource ?? string.Empty;
            SpectralIndexName = spectralIndexName ?? string.Empty;
        }
        internal Guid OperationId { get; private set; }
        internal DocumentKind DocumentKind { get; private set; }
        internal long Version { get; private set; }
        /// <summary>
        /// The Bitmap is stored by reference, not cloned, so the snapshot and whoever built it
        /// share the same image object.
        /// </summary>
        internal Bitmap Image { get; private set; }
        internal int Samples { get; private set; }
        internal int Lines { get; private set; }
        internal int Bands { get; private set; }
        internal double? MinimumWavelength { get; private set; }
        internal double? MaximumWavelength { get; private set; }
        internal bool IsReflectanceCalibrated { get; private set; }
        internal string HeaderFileName { get; private set; }
        internal string DataFileName { get; private set; }
        internal long? DataSizeBytes { get; private set; }
        internal string Interleave { get; private set; }
        internal string DataType { get; private set; }
        internal IReadOnlyList<double> Wavelengths { get; private set; }
        internal string WavelengthUnit { get; private set; }
        internal ReflectanceDataOrigin ReflectanceOrigin { get; private set; }
        internal string ProcessingDescription { get; private set; }
        internal IReadOnlyList<string> BandNames { get; private set; }
        internal string ClassificationSource { get; private set; }
        internal string SpectralIndexName { get; private set; }
    }

    /// <summary>
    /// Immutable viewport state whose constructor normalizes its inputs, unlike
    /// ViewportStateChangedEventArgs, which stores raw values.
    /// </summary>
    internal sealed class ViewportStateSnapshot
    {
        internal ViewportStateSnapshot(DocumentKind documentKind, long documentVersion,
            float zoomFactor, PointF panOffset, int rotationQuarterTurns)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            // Clamps zoom into [0.05, 32]. For example, 0.01 becomes 0.05, 50 becomes 32, and 2.5
            // is kept.
            ZoomFactor = Math.Max(0.05f, Math.Min(32f, zoomFactor));
            PanOffset = panOffset;
            // C# % keeps the dividend's sign, so a single % 4 could give a negative value. Adding
            // 4 and taking % 4 again maps any int into 0–3. Traces: -1 gives -1, then 3, then 3; 5
            // gives 1, then 5, then 1; -8 gives 0, then 4, then 0. The first % keeps the sum far
            // from int overflow.
            RotationQuarterTurns = ((rotationQuarterTurns % 4) + 4) % 4;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal float ZoomFactor { get; private set; }
        internal PointF PanOffset { get; private set; }
        internal int RotationQuarterTurns { get; private set; }
    }

    /// <summary>
    /// Immutable image-display settings. The constructor stores every value as given, with no range
    /// checks on percentiles, brightness, contrast or gamma.
    /// </summary>
    internal sealed class DisplaySettingsSnapshot
    {
        internal DisplaySettingsSnapshot(DisplayStretchMode stretchMode,
            double lowPercentile, double highPercentile, int brightness,
            int contrast, double gamma,
            DisplayColorMapKind colorMap = DisplayColorMapKind.Grayscale,
            bool invertColorMap = false,
            bool gridOverlay = false)
        {
            StretchMode = stretchMode;
            LowPercentile = lowPercentile;
            HighPercentile = highPercentile;
            Brightness = brightness;
            Contrast = contrast;
            Gamma = gamma;
            ColorMap = colorMap;
            InvertColorMap = invertColorMap;
            GridOverlay = gridOverlay;
        }
        internal DisplayStretchMode StretchMode { get; private set; }
        internal double LowPercentile { get; private set; }
        internal double HighPercentile { get; private set; }
        internal int Brightness { get; private set; }
        internal int Contrast { get; private set; }
        internal double Gamma { get; private set; }
        internal DisplayColorMapKind ColorMap { get; private set; }
        internal bool InvertColorMap { get; private set; }
        internal bool GridOverlay { get; private set; }
        /// <summary>
        /// Default is a 2–98 percentile stretch, brightness and contrast 0, gamma 1, and a
        /// non-inverted grayscale map with no grid.
        /// </summary>
        internal static readonly DisplaySettingsSnapshot Default = new DisplaySettingsSnapshot(
            DisplayStretchMode.Percentile, 2, 98, 0, 0, 1,
            DisplayColorMapKind.Grayscale, false, false);
    }

    /// <summary>
    /// Immutable description of one ROI as drawn on the image. ImageBounds is always set, while
    /// Vertices holds a copy of the given points.
    /// </summary>
    internal sealed class RoiDisplayData
    {
        internal RoiDisplayData(int index, RoiToolKind tool, Rectangle imageBounds,
            Color color, string label, int? validPixelCount = null,
            IEnumerable<Point> vertices = null)
        {
            Index = index;
            Tool = tool;
            ImageBounds = imageBounds;
            Color = color;
            // A null label becomes string.Empty, while a missing pixel count stays null rather
            // than 0.
            Label = label ?? string.Empty;
            ValidPixelCount = validPixelCount;
            // Copies the points once, and null becomes an empty list. Because Point is a struct,
            // later changes to the caller's points cannot reach this list.
            Vertices = new ReadOnlyCollection<Point>(new List<Point>(
                vertices ?? new Point[0]));
        }
        internal int Index { get; private set; }
        internal RoiToolKind Tool { get; private set; }
        internal Rectangle ImageBounds { get; private set; }
        internal Color Color { get; private set; }
        internal string Label { get; private set; }
        internal int? ValidPixelCount { get; private set; }

        /// <summary>
        /// 다각형 ROI의 모든 클릭 꼭짓점. 비다각형은 비워 두며 ImageBounds가 기하 계약이다.
        /// </summary>
        internal IReadOnlyList<Point> Vertices { get; private set; }
    }
    /// <summary>
    /// Immutable color-calculation options, shared through the Default instance by
    /// DocumentViewState and ColorResultSnapshot.
    /// </summary>
    internal sealed class ColorCalculationSettingsSnapshot
    {
        internal ColorCalculationSettingsSnapshot(ColorObserverKind observer,
            ColorIlluminantKind illuminant, ReflectanceScaleKind reflectanceScale,
            int referenceRoiIndex, ColorDifferenceFormulaKind differenceFormula,
            ColorDisplayFormatKind displayFormat)
        {
            Observer = observer;
            Illuminant = illuminant;
            ReflectanceScale = reflectanceScale;
            // Stored without validation. Default uses -1, the same value DocumentViewState gets
            // through Default.
            ReferenceRoiIndex = referenceRoiIndex;
            DifferenceFormula = differenceFormula;
            DisplayFormat = displayFormat;
        }
        internal ColorObserverKind Observer { get; private set; }
        internal ColorIlluminantKind Illuminant { get; private set; }
        internal ReflectanceScaleKind ReflectanceScale { get; private set; }
        internal int ReferenceRoiIndex { get; private set; }
        internal ColorDifferenceFormulaKind DifferenceFormula { get; private set; }
        internal ColorDisplayFormatKind DisplayFormat { get; private set; }
        /// <summary>
        /// Default uses the CIE 1931 2° observer, D65, a 0–1 reflectance scale, reference ROI -1,
        /// the CIE 1976 difference formula and Lab display.
        /// </summary>
        internal static readonly ColorCalculationSettingsSnapshot Default = new ColorCalculationSettingsSnapshot(
            ColorObserverKind.Cie1931TwoDegree, ColorIlluminantKind.D65, ReflectanceScaleKind.ZeroToOne,
            -1, ColorDifferenceFormulaKind.Cie1976, ColorDisplayFormatKind.Lab);
    }

    /// <summary>
    /// One plotted spectrum line with optional min/max envelopes. Wavelengths and Values are
    /// guaranteed to be equal in length, but the envelopes are not checked against that length.
    /// </summary>
    internal sealed class SpectrumSeriesData
    {
        internal SpectrumSeriesData(string name, Color color, IList<double> wavelengths,
            IList<double> values, IList<double> minimumValues = null,
            IList<double> maximumValues = null, bool emphasized = false)
        {
            // Unlike most constructors in this file, a null wavelength or value list throws
            // instead of becoming empty.
            if (wavelengths == null) throw new ArgumentNullException("wavelengths");
            if (values == null) throw new ArgumentNullException("values");
            // For example, 100 wavelengths with 99 values throws ArgumentException before any
            // field is set.
            if (wavelengths.Count != values.Count)
                throw new ArgumentException("파장과 스펙트럼 값의 개수가 같아야 합니다.");
            Name = name ?? string.Empty;
            Color = color;
            Wavelengths = Copy(wavelengths);
            Values = Copy(values);
            // A null envelope stays null rather than becoming an empty list, so readers of
            // MinimumValues and MaximumValues must check for null.
            MinimumValues = minimumValues == null ? null : Copy(minimumValues);
            MaximumValues = maximumValues == null ? null : Copy(maximumValues);
            Emphasized = emphasized;
        }
        internal string Name { get; private set; }
        internal Color Color { get; private set; }
        internal IReadOnlyList<double> Wavelengths { get; private set; }
        internal IReadOnlyList<double> Values { get; private set; }
        internal IReadOnlyList<double> MinimumValues { get; private set; }
        internal IReadOnlyList<double> MaximumValues { get; private set; }
        internal bool Emphasized { get; private set; }
        /// <summary>
        /// Copies element by element into a new array and wraps it read-only. An input list of 3
        /// values yields a read-only list of 3 independent doubles.
        /// </summary>
        private static IReadOnlyList<double> Copy(IList<double> values)
        {
            double[] copied = new double[values.Count];
            for (int i = 0; i < values.Count; i++) copied[i] = values[i];
            return new ReadOnlyCollection<double>(copied);
        }
    }

    /// <summary>
    /// Immutable set of spectrum series for one document version. The list is copied, but the
    /// SpectrumSeriesData objects are shared by reference, which is harmless because they are
    /// themselves read-only.
    /// </summary>
    internal sealed class SpectrumResultSnapshot
    {
        internal SpectrumResultSnapshot(Guid operationId, DocumentKind documentKind,
            long documentVersion, IList<SpectrumSeriesData> series)
        {
            OperationId = operationId;
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            // A null series list becomes an empty collection.
            Series = new ReadOnlyCollection<SpectrumSeriesData>(
                new List<SpectrumSeriesData>(series ?? new SpectrumSeriesData[0]));
        }
        internal Guid OperationId { get; private set; }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal IReadOnlyList<SpectrumSeriesData> Series { get; private set; }
    }

    /// <summary>
    /// One ROI's color measurement: tristimulus X/Y/Z, chromaticity x/y and the Lab-style
    /// lightness, a, b, chroma and hue. The measured values are fixed at construction. TypeLabel,
    /// DisplayLabel, SrgbColor and DeltaE stay settable.
    /// </summary>
    internal sealed class ColorResultData
    {
        internal ColorResultData(int roiIndex, string roiLabel, Color roiColor,
            double xValue, double yValue, double zValue, double chromaticityX,
            double chromaticityY, double lightness, double a, double b,
            double chroma, double hue, int validPixelCount)
        {
            RoiIndex = roiIndex;
            RoiLabel = roiLabel ?? string.Empty;
            RoiColor = roiColor;
            X = xValue;
            Y = yValue;
            Z = zValue;
            ChromaticityX = chromaticityX;
            ChromaticityY = chromaticityY;
            Lightness = lightness;
            A = a;
            B = b;
            Chroma = chroma;
            Hue = hue;
            ValidPixelCount = validPixelCount;
            // Both labels start as the ROI label, or empty when it is null, and can be reassigned
            // afterwards without changing RoiLabel.
            TypeLabel = roiLabel ?? string.Empty;
            DisplayLabel = TypeLabel;
            // Black and a null DeltaE are placeholders until a caller assigns a display color or a
            // difference value.
            SrgbColor = Color.Black;
            DeltaE = null;
        }
        internal int RoiIndex { get; private set; }
        internal string RoiLabel { get; private set; }
        internal Color RoiColor { get; private set; }
        internal double X { get; private set; }
        internal double Y { get; private set; }
        internal double Z { get; private set; }
        internal double ChromaticityX { get; private set; }
        internal double ChromaticityY { get; private set; }
        internal double Lightness { get; private set; }
        internal double A { get; private set; }
        internal double B { get; private set; }
        internal double Chroma { get; private set; }
        internal double Hue { get; private set; }
        internal int ValidPixelCount { get; private set; }
        internal string TypeLabel { get; set; }
        internal string DisplayLabel { get; set; }
        internal Color SrgbColor { get; set; }
        internal double? DeltaE { get; set; }
    }

    /// <summary>
    /// Immutable list of color results together with the settings they were computed with.
    /// </summary>
    internal sealed class ColorResultSnapshot
    {
        internal ColorResultSnapshot(Guid operationId, DocumentKind documentKind,
            long documentVersion, IList<ColorResultData> results,
            ColorCalculationSettingsSnapshot settings)
        {
            OperationId = operationId;
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            // The list is copied, but the ColorResultData elements are shared. Since their label,
            // color and DeltaE setters are open, changes made to an element are visible through
            // this snapshot too.
            Results = new ReadOnlyCollection<ColorResultData>(
                new List<ColorResultData>(results ?? new ColorResultData[0]));
            // Falls back to the shared Default settings when none are given, unlike
            // ColorCalculationRequestedEventArgs, which throws on null settings.
            Settings = settings ?? ColorCalculationSettingsSnapshot.Default;
        }
        internal Guid OperationId { get; private set; }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal IReadOnlyList<ColorResultData> Results { get; private set; }
        internal ColorCalculationSettingsSnapshot Settings { get; private set; }
    }

    /// <summary>
    /// Immutable status report for one running or finished operation. Its target document and
    /// version are nullable, so an operation need not be bound to a document.
    /// </summary>
    internal sealed class LumetraOperationStateData
    {
        internal LumetraOperationStateData(Guid operationId,
            LumetraOperationKind operationKind, LumetraOperationStatus status,
            DocumentKind? targetDocument, long? targetDocumentVersion,
            string message, int? progressPercent, bool canCancel)
        {
            OperationId = operationId;
            OperationKind = operationKind;
            Status = status;
            TargetDocument = targetDocument;
            TargetDocumentVersion = targetDocumentVersion;
            Message = message ?? string.Empty;
            // Clamps progress into 0–100 and keeps null as null. For example, 150 becomes 100, -5
            // becomes 0, and 42 stays 42.
            ProgressPercent = progressPercent.HasValue
                ? Math.Max(0, Math.Min(100, progressPercent.Value))
                : (int?)null;
            CanCancel = canCancel;
        }
        internal Guid OperationId { get; private set; }
        internal LumetraOperationKind OperationKind { get; private set; }
        internal LumetraOperationStatus Status { get; private set; }
        internal DocumentKind? TargetDocument { get; private set; }
        internal long? TargetDocumentVersion { get; private set; }
        internal string Message { get; private set; }
        internal int? ProgressPercent { get; private set; }
        internal bool CanCancel { get; private set; }
    }

    /// <summary>
    /// Immutable set of flags saying which command groups the UI may enable.
    /// </summary>
    internal sealed class LumetraInteractionState
    {
        internal LumetraInteractionState(bool allowFileCommands, bool allowDocumentTabs,
            bool allowViewportCommands, bool allowRoiCommands,
            bool allowAnalysisCommands, bool allowCancel)
        {
            AllowFileCommands = allowFileCommands;
            AllowDocumentTabs = allowDocumentTabs;
            AllowViewportCommands = allowViewportCommands;
            AllowRoiCommands = allowRoiCommands;
            AllowAnalysisCommands = allowAnalysisCommands;
            AllowCancel = allowCancel;
        }
        internal bool AllowFileCommands { get; private set; }
        internal bool AllowDocumentTabs { get; private set; }
        internal bool AllowViewportCommands { get; private set; }
        internal bool AllowRoiCommands { get; private set; }
        internal bool AllowAnalysisCommands { get; private set; }
        internal bool AllowCancel { get; private set; }
        /// <summary>
        /// Idle enables every command group except cancellation.
        /// </summary>
        internal static readonly LumetraInteractionState Idle = new LumetraInteractionState(
            true, true, true, true, true, false);
    }

    /// <summary>
    /// Carries only which document changed, with no version.
    /// </summary>
    internal sealed class DocumentChangedEventArgs : EventArgs
    {
        internal DocumentChangedEventArgs(DocumentKind documentKind) { DocumentKind = documentKind; }
        internal DocumentKind DocumentKind { get; private set; }
    }

    /// <summary>
    /// Left unsealed because several request classes below derive from it to inherit the document
    /// kind and version pair.
    /// </summary>
    internal class DocumentCommandEventArgs : EventArgs
    {
        internal DocumentCommandEventArgs(DocumentKind documentKind, long documentVersion)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
    }

    /// <summary>
    /// Pairs a ViewportCommand with the document and version it targets.
    /// </summary>
    internal sealed class ViewportCommandEventArgs : EventArgs
    {
        internal ViewportCommandEventArgs(DocumentKind documentKind, long documentVersion, ViewportCommand command)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            Command = command;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal ViewportCommand Command { get; private set; }
    }

    internal sealed class RoiToolChangedEventArgs : EventArgs
    {
        internal RoiToolChangedEventArgs(DocumentKind documentKind, long documentVersion, RoiToolKind tool)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            Tool = tool;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal RoiToolKind Tool { get; private set; }
    }

    /// <summary>
    /// Reports a finished ROI drawing gesture in image coordinates. The vertex list is copied, and
    /// null becomes empty.
    /// </summary>
    internal sealed class RoiGestureEventArgs : EventArgs
    {
        internal RoiGestureEventArgs(DocumentKind documentKind, long documentVersion,
            RoiToolKind tool, Rectangle imageBounds, IEnumerable<Point> vertices)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            Tool = tool;
            ImageBounds = imageBounds;
            Vertices = new ReadOnlyCollection<Point>(new List<Point>(vertices ?? new Point[0]));
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal RoiToolKind Tool { get; private set; }
        internal Rectangle ImageBounds { get; private set; }
        internal IReadOnlyList<Point> Vertices { get; private set; }
    }

    internal sealed class SelectionModeChangedEventArgs : EventArgs
    {
        internal SelectionModeChangedEventArgs(DocumentKind documentKind, long documentVersion, RoiSelectionMode selectionMode)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            SelectionMode = selectionMode;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal RoiSelectionMode SelectionMode { get; private set; }
    }

    /// <summary>
    /// Display change request. Settings are required, and the band indices default to -1 and the
    /// mode to Rgb when the caller omits them.
    /// </summary>
    internal sealed class DisplaySettingsChangedEventArgs : EventArgs
    {
        internal DisplaySettingsChangedEventArgs(DocumentKind documentKind,
            long documentVersion, DisplaySettingsSnapshot settings,
            int redBand = -1, int greenBand = -1, int blueBand = -1,
            LumetraDisplayMode displayMode = LumetraDisplayMode.Rgb,
            int singleBand = -1)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            // Throws before any property is assigned when settings are null.
            Settings = settings ?? throw new ArgumentNullException("settings");
            RedBand = redBand;
            GreenBand = greenBand;
            BlueBand = blueBand;
            DisplayMode = displayMode;
            SingleBand = singleBand;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal DisplaySettingsSnapshot Settings { get; private set; }
        internal int RedBand { get; private set; }
        internal int GreenBand { get; private set; }
        internal int BlueBand { get; private set; }
        internal LumetraDisplayMode DisplayMode { get; private set; }
        internal int SingleBand { get; private set; }
    }

    /// <summary>
    /// Carries raw viewport values with no clamping. For example, a rotation of 5 or a zoom of 100
    /// is passed on unchanged, and normalization happens only when a ViewportStateSnapshot is
    /// built.
    /// </summary>
    internal sealed class ViewportStateChangedEventArgs : EventArgs
    {
        internal ViewportStateChangedEventArgs(DocumentKind documentKind, long documentVersion,
            float zoomFactor, PointF panOffset, int rotationQuarterTurns)
        {
            DocumentKind = documentKind;
            DocumentVersion = documentVersion;
            ZoomFactor = zoomFactor;
            PanOffset = panOffset;
            RotationQuarterTurns = rotationQuarterTurns;
        }
        internal DocumentKind DocumentKind { get; private set; }
        internal long DocumentVersion { get; private set; }
        internal float ZoomFactor { get; private set; }
        internal PointF PanOffset { get; private set; }
        internal int RotationQuarterTurns { get; private set; }
    }

    /// <summary>
    /// Adds a ResetScope to the document kind and version inherited from DocumentCommandEventArgs.
    /// </summary>
    internal sealed class ResetRequestedEventArgs : DocumentCommandEventArgs
    {
        internal ResetRequestedEventArgs(DocumentKind documentKind, long documentVersion, ResetScope scope)
            : base(documentKind, documentVersion)
        {
            Scope = scope;
        }
        internal ResetScope Scope { get; private set; }
    }

    /// <summary>
    /// Carries no document kind or version, only which kind of reference file is requested.
    /// </summary>
    internal sealed class CalibrationReferenceFileRequestedEventArgs : EventArgs
    {
        internal CalibrationReferenceFileRequestedEventArgs(CalibrationReferenceFileKind fileKind) { FileKind = fileKind; }
        internal CalibrationReferenceFileKind FileKind { get; private set; }
    }

    /// <summary>
    /// Calibration request. ReferenceReflectance is stored unchecked, and a null output file name
    /// becomes string.Empty.
    /// </summary>
    internal sealed class CalibrationExecutionRequestedEventArgs : DocumentCommandEventArgs
    {
        internal CalibrationExecutionRequestedEventArgs(DocumentKind documentKind, long documentVersion,
            CalibrationReferenceMode mode, double referenceReflectance,
            string outputFileName, ReferenceSpectrum referenceSpectrum = null)
            : base(documentKind, documentVersion)
        {
            Mode = mode;
            ReferenceSpectrum = referenceSpectrum;
            ReferenceReflectance = referenceReflectance;
            OutputFileName = outputFileName ?? string.Empty;
        }
        internal CalibrationReferenceMode Mode { get; private set; }
        internal double ReferenceReflectance { get; private set; }

        /// <summary>
        /// 내장 표준 스펙트럼(다수 밴드 기준판 모드)입니다.
        /// 스펙트럼/RGB LUT/기준 파일 모드에서는 null입니다.
        /// </summary>
        internal ReferenceSpectrum ReferenceSpectrum { get; private set; }

        internal string OutputFileName { get; private set; }
    }

    /// <summary>
    /// Settings are mandatory here, and a null value throws ArgumentNullException.
    /// </summary>
    internal sealed class ColorCalculationRequestedEventArgs : DocumentCommandEventArgs
    {
        internal ColorCalculationRequestedEventArgs(DocumentKind documentKind, long documentVersion, ColorCalculationSettingsSnapshot settings)
            : base(documentKind, documentVersion)
        {
            Settings = settings ?? throw new ArgumentNullException("settings");
        }
        internal ColorCalculationSettingsSnapshot Settings { get; private set; }
    }

    /// <summary>
    /// A null index name becomes string.Empty rather than throwing.
    /// </summary>
    internal sealed class SpectralIndexCalculationRequestedEventArgs : DocumentCommandEventArgs
    {
        internal SpectralIndexCalculationRequestedEventArgs(DocumentKind documentKind, long documentVersion, string indexName)
            : base(documentKind, documentVersion)
        {
            IndexName = indexName ?? string.Empty;
        }

        internal string IndexName { get; private set; }
    }

    /// <summary>
    /// The request object is mandatory, and null throws ArgumentNullException.
    /// </summary>
    internal sealed class BandOperationCalculationRequestedEventArgs : DocumentCommandEventArgs
    {
        internal BandOperationCalculationRequestedEventArgs(DocumentKind documentKind,
            long documentVersion, LumetraBandOperationRequest request)
            : base(documentKind, documentVersion)
        {
            Request = request ?? throw new ArgumentNullException("request");
        }

        internal LumetraBandOperationRequest Request { get; private set; }
    }

    /// <summary>
    /// Same rule as the band-operation request: a null formula request throws.
    /// </summary>
    internal sealed class CustomFormulaCalculationRequestedEventArgs : DocumentCommandEventArgs
    {
        internal CustomFormulaCalculationRequestedEventArgs(DocumentKind documentKind,
            long documentVersion, LumetraCustomFormulaRequest request)
            : base(documentKind, documentVersion)
        {
            Request = request ?? throw new ArgumentNullException("request");
        }

        internal LumetraCustomFormulaRequest Request { get; private set; }
    }

    /// <summary>
    /// Class definitions are copied into a read-only list, and null becomes empty. The angle
    /// threshold is stored as given, in radians, with no range check.
    /// </summary>
    internal sealed class ClassificationCalculationRequestedEventArgs : DocumentCommandEventArgs
    {
        internal ClassificationCalculationRequestedEventArgs(DocumentKind documentKind, long documentVersion,
            IList<LumetraSamClassDefinition> classes, double maximumAngleRadians)
            : base(documentKind, documentVersion)
        {
            Classes = new ReadOnlyCollection<LumetraSamClassDefinition>(new List<LumetraSamClassDefinition>(classes ?? new LumetraSamClassDefinition[0]));
            MaximumAngleRadians = maximumAngleRadians;
        }
        internal IReadOnlyList<LumetraSamClassDefinition> Classes { get; private set; }
        internal double MaximumAngleRadians { get; private set; }
    }

    /// <summary>
    /// Null settings fall back to SpectralIndexStatisticsSettings.Default instead of throwing.
    /// </summary>
    internal sealed class SpectralIndexStatisticsSettingsChangedEventArgs : DocumentCommandEventArgs
    {
        internal SpectralIndexStatisticsSettingsChangedEventArgs(DocumentKind documentKind, long documentVersion, SpectralIndexStatisticsSettings settings)
            : base(documentKind, documentVersion)
        {
            Settings = settings ?? SpectralIndexStatisticsSettings.Default;
        }
        internal SpectralIndexStatisticsSettings Settings { get; private set; }
    }

    /// <summary>
    /// The reference ROI index and formula are stored without validation against the document's
    /// ROIs.
    /// </summary>
    internal sealed class ColorDifferenceSettingsChangedEventArgs : DocumentCommandEventArgs
    {
        internal ColorDifferenceSettingsChangedEventArgs(DocumentKind documentKind, long documentVersion, int referenceRoiIndex, ColorDifferenceFormulaKind formula)
            : base(documentKind, documentVersion)
        {
            ReferenceRoiIndex = referenceRoiIndex;
            Formula = formula;
        }
        internal int ReferenceRoiIndex { get; private set; }
        internal ColorDifferenceFormulaKind Formula { get; private set; }
    }

    /// <summary>
    /// Names which export the user asked for on the given document version.
    /// </summary>
    internal sealed class ExportRequestedEventArgs : DocumentCommandEventArgs
    {
        internal ExportRequestedEventArgs(DocumentKind documentKind, long documentVersion, ExportKind exportKind)
            : base(documentKind, documentVersion)
        {
            ExportKind = exportKind;
        }
        internal ExportKind ExportKind { get; private set; }
    }

    /// <summary>
    /// Immutable resource reading whose values are floored at zero but not capped. A CPU value of
    /// -3.5 becomes 0, while 150 stays 150.
    /// </summary>
    internal sealed class ResourceUsageSnapshot
    {
        internal ResourceUsageSnapshot(double cpuPercent, long workingSetBytes, long? availableMemoryBytes)
        {
            CpuPercent = Math.Max(0, cpuPercent);
            WorkingSetBytes = Math.Max(0, workingSetBytes);
            // A null available-memory value stays null, and a negative one becomes 0.
            AvailableMemoryBytes = availableMemoryBytes.HasValue ? Math.Max(0, availableMemoryBytes.Value) : (long?)null;
        }
        internal double CpuPercent { get; private set; }
        internal long WorkingSetBytes { get; private set; }
        internal long? AvailableMemoryBytes { get; private set; }
    }
}
