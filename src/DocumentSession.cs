/*
 * Gathers everything one open document owns: its source and result loaders, rendered bitmaps,
 * per-view states, display settings, RGB band choices, colorimetry results and file paths. The
 * fields are plain mutable members shared by whatever code drives the session, so nothing here
 * enforces which fields go together. Dispose is the single release point: it closes the memory
 * maps of the loaders it knows about, disposes the bitmaps, and resets the analysis and
 * classification results. A small helper class groups the colorimetry results, their ROIs and a
 * reference index, so each image kind keeps its own set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lumetra_workspace
{
    internal sealed class LumetraDocumentSession : IDisposable
    {
        /// <summary>
        /// Pre-filled with one state for each of the four document kinds, so GetState succeeds for
        /// these kinds without any setup.
        /// </summary>
        internal readonly Dictionary<DocumentKind, DocumentViewState> Views = new Dictionary<DocumentKind, DocumentViewState>
        {
            { DocumentKind.Original, new DocumentViewState(DocumentKind.Original) },
            { DocumentKind.Reflectance, new DocumentViewState(DocumentKind.Reflectance) },
            { DocumentKind.Analysis, new DocumentViewState(DocumentKind.Analysis) },
            { DocumentKind.Classification, new DocumentViewState(DocumentKind.Classification) }
        };
        /// <summary>
        /// The four loaders below have their memory maps closed in Dispose.
        /// </summary>
        internal EnviLoader OriginalLoader;
        internal EnviLoader CalibratedLoader;
        internal EnviLoader DarkLoader;
        internal EnviLoader WhiteLoader;
        internal Bitmap OriginalImage;
        internal Bitmap CalibratedImage;
        internal Bitmap AnalysisSourceImage;
        internal Bitmap AnalysisImage;
        internal EnviLoader AnalysisResultLoader;
        internal string AnalysisResultHeaderPath;
        internal string AnalysisResultDataPath;
        internal LumetraSpectralIndexResult AnalysisIndexResult;
        internal LumetraSpectralIndexStatisticsResult AnalysisIndexStatistics;
        /// <summary>
        /// Starts at Default, and Dispose sets it back to Default rather than null, so readers can
        /// use it without a null check.
        /// </summary>
        internal SpectralIndexStatisticsSettings AnalysisIndexStatisticsSettings = SpectralIndexStatisticsSettings.Default;
        internal EnviLoader AnalysisIndexSource;
        internal string AnalysisIndexSourceDescription;
        /// <summary>
        /// Dispose clears this together with SpectralIndexWavelengthUnitOverride.
        /// </summary>
        internal EnviLoader SpectralIndexWavelengthUnitOverrideSource;
        internal string SpectralIndexWavelengthUnitOverride;
        internal Bitmap ClassificationImage;
        internal EnviLoader ClassificationResultLoader;
        internal string ClassificationResultHeaderPath;
        internal string ClassificationResultDataPath;
        internal LumetraLoadedResultKind ClassificationLoadedResultKind;
        internal Bitmap ClassificationSourceImage;
        internal DocumentKind ClassificationSourceKind;
        internal long ClassificationSourceVersion;
        internal LumetraSamClassificationResult ClassificationResult;
        /// <summary>
        /// This list is filled in the same order as ColorResultRois, so an index refers to the same
        /// entry in both.
        /// </summary>
        internal readonly List<ColorimetryCalculator.Result> ColorResults = new List<ColorimetryCalculator.Result>();
        internal readonly List<RoiItem> ColorResultRois = new List<RoiItem>();
        internal readonly ColorCoordinateState OriginalColorState = new ColorCoordinateState();
        internal readonly ColorCoordinateState CalibratedColorState = new ColorCoordinateState();
        internal readonly ColorCoordinateState AnalysisColorState = new ColorCoordinateState();
        /// <summary>
        /// Uses -1, the same value ColorCoordinateState.Clear sets, for the state with no reference
        /// entry.
        /// </summary>
        internal int ColorReferenceIndex = -1;
        internal readonly DisplaySettings OriginalDisplay = new DisplaySettings();
        internal readonly DisplaySettings CalibratedDisplay = new DisplaySettings();
        internal readonly DisplaySettings AnalysisDisplay = new DisplaySettings();
        internal readonly DisplaySettings ClassificationDisplay = new DisplaySettings();
        internal int OriginalRedBand;
        internal int OriginalGreenBand;
        internal int OriginalBlueBand;
        internal int CalibratedRedBand;
        internal int CalibratedGreenBand;
        internal int CalibratedBlueBand;
        internal string OriginalHeaderPath;
        internal string OriginalDataPath;
        internal string CalibratedHeaderPath;
        internal string CalibratedDataPath;

        /// <summary>
        /// Reads the dictionary indexer directly, so a kind that is not one of the four pre-filled
        /// keys throws KeyNotFoundException.
        /// </summary>
        internal DocumentViewState GetState(DocumentKind kind) { return Views[kind]; }

        /// <summary>
        /// Each release step is null-guarded, so it is fine to dispose a session that only loaded
        /// some of its data. Loader and bitmap fields keep their references after this runs, so the
        /// session should not be used once disposed.
        /// </summary>
        public void Dispose()
        {
            if (OriginalLoader != null) OriginalLoader.CloseMemoryMap();
            if (CalibratedLoader != null) CalibratedLoader.CloseMemoryMap();
            if (AnalysisResultLoader != null) AnalysisResultLoader.CloseMemoryMap();
            if (ClassificationResultLoader != null) ClassificationResultLoader.CloseMemoryMap();
            if (DarkLoader != null) DarkLoader.CloseMemoryMap();
            if (WhiteLoader != null) WhiteLoader.CloseMemoryMap();
            if (OriginalImage != null) OriginalImage.Dispose();
            if (CalibratedImage != null) CalibratedImage.Dispose();
            if (AnalysisSourceImage != null) AnalysisSourceImage.Dispose();
            if (AnalysisImage != null) AnalysisImage.Dispose();
            if (ClassificationImage != null) ClassificationImage.Dispose();
            if (ClassificationSourceImage != null) ClassificationSourceImage.Dispose();
            // Only references are dropped for these results and sources; no close or dispose call
            // is made on them here.
            AnalysisIndexResult = null;
            AnalysisIndexStatistics = null;
            AnalysisIndexStatisticsSettings = SpectralIndexStatisticsSettings.Default;
            AnalysisIndexSource = null;
            AnalysisIndexSourceDescription = null;
            SpectralIndexWavelengthUnitOverrideSource = null;
            SpectralIndexWavelengthUnitOverride = null;
            ClassificationResult = null;
        }
    }

    /// <summary>
    /// Per-image colorimetry state: results and their ROIs are held in parallel lists, and
    /// ReferenceIndex points into them, with -1 meaning nothing is selected.
    /// </summary>
    internal sealed class ColorCoordinateState
    {
        internal readonly List<ColorimetryCalculator.Result> Results = new List<ColorimetryCalculator.Result>();
        internal readonly List<RoiItem> Rois = new List<RoiItem>();
        internal int ReferenceIndex = -1;

        /// <summary>
        /// Empties both lists and resets the index together, so the index never points past the
        /// now-empty lists.
        /// </summary>
        internal void Clear()
        {
            Results.Clear();
            Rois.Clear();
            ReferenceIndex = -1;
        }
    }
}
