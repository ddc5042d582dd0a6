/*
 * Builds the side, image and result panels and relays their user actions outward as workspace
 * events. Most requests are stamped with a document kind and a version number so listeners can
 * tell which image snapshot they refer to. The workspace keeps the latest snapshot for each
 * document kind, and that store supplies the version for requests raised by the result and side
 * panels. Calls in the other direction push new state down to the matching panel. Some of them
 * reach the side panel or result panel only when they concern the active document. ActiveDocument
 * starts as Original, and versions read as 0 until a snapshot for that kind has been stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Owns the three panels for its whole life. Callers add the controls from SidePanel,
    /// ImagePanel and ResultPanel to a form and talk to the workspace only through its methods and
    /// events.
    /// </summary>
    internal sealed class LumetraWorkspace
    {
        /// <summary>
        /// Holds at most one snapshot per document kind, the most recent one given to SetDocument.
        /// ClearDocument removes the entry. CurrentVersion and the side panel refresh read from it.
        /// </summary>
        private readonly Dictionary<DocumentKind, ImageDocumentSnapshot> documents =
            new Dictionary<DocumentKind, ImageDocumentSnapshot>();

        /// <summary>
        /// The typed fields let the workspace call panel-specific methods. The Control-typed
        /// properties set in the constructor expose the same instances for layout.
        /// </summary>
        private readonly LumetraSidePanel sidePanel;
        private readonly LumetraImagePanel imagePanel;
        private readonly LumetraResultPanel resultPanel;

        /// <summary>
        /// Each panel is created, subscribed to and then published through its property.
        /// ActiveDocument is set first so that any handler reading it gets a defined value.
        /// </summary>
        internal LumetraWorkspace()
        {
            // No snapshot is stored yet, so requests stamped from here carry version 0 until
            // SetDocument supplies one.
            ActiveDocument = DocumentKind.Original;

            sidePanel = new LumetraSidePanel();
            SidePanel = sidePanel;

            imagePanel = new LumetraImagePanel();
            // Selecting a document in the image panel stores the new kind and refreshes the side
            // panel before the outward event is raised. Listeners therefore already see the new
            // ActiveDocument. On this path the result panel is not told about the change.
            imagePanel.ActiveDocumentRequested += delegate(DocumentKind kind)
            {
                ActiveDocument = kind;
                RefreshActiveDocumentInformation();
                // The delegate is copied to a local before the null test. A subscriber removed
                // between the test and the call then cannot cause a null invocation. Every relay
                // below follows the same pattern.
                Action<DocumentKind> handler = ActiveDocumentRequested;
                if (handler != null) handler(kind);
            };
            // Viewport, pointer and ROI events pass through the kind and version given by the
            // image panel itself, not the ones in the workspace store.
            imagePanel.ViewportCommandRequested +=
                delegate(DocumentKind kind, long version, ViewportCommand command)
                {
                    Action<DocumentKind, long, ViewportCommand> handler =
                        ViewportCommandRequested;
                    if (handler != null)
                        handler(
                            kind,
                            version,
                            command);
                };
            // Zoom, pan and rotation are forwarded unchanged. The workspace keeps no viewport
            // state of its own, and SetViewportState later pushes the resulting state back down.
            imagePanel.ViewportStateChanged +=
                delegate(DocumentKind kind, long version, float zoom, PointF pan, int rotation)
                {
                    Action<DocumentKind, long, float, PointF, int> handler =
                        ViewportStateChanged;
                    if (handler != null)
                        handler(
                            kind,
                            version,
                            zoom,
                            pan,
                            rotation);
                };
            imagePanel.PointerImageChanged +=
                delegate(DocumentKind kind, long version, Point? point)
                {
                    Action<DocumentKind, long, Point?> handler =
                        PointerImageChanged;
                    if (handler != null)
                        handler(
                            kind,
                            version,
                            point);
                };
            // The gesture is forwarded with both its bounding rectangle and its vertex list, so
            // the listener can use whichever fits the tool kind.
            imagePanel.RoiGestureRequested +=
                delegate(
                    DocumentKind kind,
                    long version,
                    RoiToolKind tool,
                    Rectangle bounds,
                    IReadOnlyList<Point> vertices)
                {
                    Action<DocumentKind, long, RoiToolKind, Rectangle, IReadOnlyList<Point>> handler =
                        RoiGestureRequested;
                    if (handler != null)
                        handler(
                            kind,
                            version,
                            tool,
                            bounds,
                            vertices);
                };
            ImagePanel = imagePanel;

            resultPanel = new LumetraResultPanel();
            // Result panel requests do not name a document. The workspace stamps the
            // ActiveDocument at the time of the request and its stored version, which is 0 if that
            // kind has no snapshot.
            resultPanel.ColorCalculationRequested += delegate(ColorCalculationSettingsSnapshot settings)
            {
                Action<DocumentKind, long, ColorCalculationSettingsSnapshot> handler =
                    ColorCalculationRequested;
                if (handler != null)
                    handler(
                        ActiveDocument,
                        CurrentVersion(ActiveDocument),
                        settings);
            };
            // The reference index and formula are forwarded unchanged, with the active document
            // and its stored version.
            resultPanel.ColorDifferenceSettingsChanged +=
                delegate(int referenceIndex, ColorDifferenceFormulaKind formula)
                {
                    Action<DocumentKind, long, int, ColorDifferenceFormulaKind> handler =
                        ColorDifferenceSettingsChanged;
                    if (handler != null)
                        handler(
                            ActiveDocument,
                            CurrentVersion(ActiveDocument),
                            referenceIndex,
                            formula);
                };
            // The index is identified only by name. The active document and its stored version are
            // added here.
            resultPanel.SpectralIndexCalculationRequested +=
                delegate(string indexName)
                {
                    Action<DocumentKind, long, string> handler =
                        SpectralIndexCalculationRequested;
                    if (handler != null)
                        handler(
                            ActiveDocument,
                            CurrentVersion(ActiveDocument),
                            indexName);
                };
            resultPanel.BandOperationCalculationRequested +=
                delegate(LumetraBandOperationRequest request)
                {
                    Action<DocumentKind, long, LumetraBandOperationRequest> handler =
                        BandOperationCalculationRequested;
                    if (handler != null)
                        handler(
                            ActiveDocument,
                            CurrentVersion(ActiveDocument),
                            request);
                };
            resultPanel.CustomFormulaCalculationRequested +=
                delegate(LumetraCustomFormulaRequest request)
                {
                    Action<DocumentKind, long, LumetraCustomFormulaRequest> handler =
                        CustomFormulaCalculationRequested;
                    if (handler != null)
                        handler(
                            ActiveDocument,
                            CurrentVersion(ActiveDocument),
                            request);
                };
            // Unlike the other result panel requests, classification uses the source document and
            // version held by the result panel. A switch of the active document after the source
            // was chosen therefore does not change which image gets classified.
            resultPanel.ClassificationRequested +=
                delegate(IList<LumetraSamClassDefinition> classes, double angle)
                {
                    Action<DocumentKind, long, IList<LumetraSamClassDefinition>, double> handler =
                        ClassificationRequested;
                    if (handler != null)
                        handler(
                            resultPanel.ClassificationSourceDocument,
                            resultPanel.ClassificationSourceVersion,
                            classes,
                            angle);
                };
            // The training mode toggle carries the result panel's own document and version
            // together with the class identity, name and colour. Nothing is taken from
            // ActiveDocument here.
            resultPanel.ClassificationTrainingModeChanged +=
                delegate(bool active, DocumentKind document, long version, Guid classId, string name, Color color)
                {
                    Action<bool, DocumentKind, long, Guid, string, Color> handler =
                        ClassificationTrainingModeChanged;
                    if (handler != null)
                        handler(
                            active,
                            document,
                            version,
                            classId,
                            name,
                            color);
                };
            // Forwards the document and version chosen by the result panel, not the active ones.
            resultPanel.ClassificationInputDocumentRequested +=
                delegate(DocumentKind document, long version)
                {
                    Action<DocumentKind, long> handler =
                        ClassificationInputDocumentRequested;
                    if (handler != null)
                        handler(
                            document,
                            version);
                };
            // Class and ROI removals are keyed by Guid alone and carry no document or version.
            resultPanel.ClassificationClassRemoved +=
                delegate(Guid classId)
                {
                    Action<Guid> handler =
                        ClassificationClassRemoved;
                    if (handler != null)
                        handler(classId);
                };
            resultPanel.ClassificationTrainingRoiRemoved +=
                delegate(Guid classId, Guid roiId)
                {
                    Action<Guid, Guid> handler =
                        ClassificationTrainingRoiRemoved;
                    if (handler != null)
                        handler(
                            classId,
                            roiId);
                };
            // Class selection stays inside the workspace: the name goes straight to the image
            // panel and no outward event is raised.
            resultPanel.ClassificationClassSelectionChanged +=
                delegate(string name)
                {
                    imagePanel.SetClassificationSelectedClass(name);
                };
            // Statistics settings changes are stamped with the active document so listeners can
            // recompute for the image currently shown.
            resultPanel.SpectralIndexStatisticsSettingsChanged +=
                delegate(SpectralIndexStatisticsSettings settings)
                {
                    Action<DocumentKind, long, SpectralIndexStatisticsSettings> handler =
                        SpectralIndexStatisticsSettingsChanged;
                    if (handler != null)
                        handler(
                            ActiveDocument,
                            CurrentVersion(ActiveDocument),
                            settings);
                };

            // Exports are stamped with the active document and version. The listener can then
            // fetch the matching control through GetChartExportControl or
            // GetActiveImageExportControl.
            resultPanel.ExportRequested += delegate(ExportKind exportKind)
            {
                Action<DocumentKind, long, ExportKind> handler =
                    ExportRequested;
                if (handler != null)
                    handler(
                        ActiveDocument,
                        CurrentVersion(ActiveDocument),
                        exportKind);
            };
            ResultPanel = resultPanel;

            // The three band indices, display settings, mode and single band index are forwarded
            // in the order the side panel gives them, after the active document and version.
            sidePanel.DisplaySettingsRequested += delegate(int red, int green, int blue, DisplaySettingsSnapshot settings, LumetraDisplayMode mode, int singleBand)
            {
                Action<DocumentKind, long, int, int, int, DisplaySettingsSnapshot, LumetraDisplayMode, int> handler =
                    DisplaySettingsRequested;
                if (handler != null)
                    handler(ActiveDocument, CurrentVersion(ActiveDocument), red, green, blue, settings, mode, singleBand);
            };
            // The flag passed by the side panel is forwarded unchanged, after the active document
            // and version.
            sidePanel.RgbPresetRequested += delegate(bool headerRgb)
            {
                Action<DocumentKind, long, bool> handler =
                    RgbPresetRequested;
                if (handler != null)
                    handler(ActiveDocument, CurrentVersion(ActiveDocument), headerRgb);
            };
            sidePanel.SingleBandRequested += delegate(bool enabled, int band)
            {
                Action<DocumentKind, long, bool, int> handler =
                    SingleBandRequested;
                if (handler != null)
                    handler(ActiveDocument, CurrentVersion(ActiveDocument), enabled, band);
            };
            // Calibration file, white ROI and mode events carry no document or version. Only the
            // final CalibrationRequested is stamped.
            sidePanel.CalibrationReferenceFileRequested += delegate(CalibrationReferenceFileKind kind)
            {
                Action<CalibrationReferenceFileKind> handler =
                    CalibrationReferenceFileRequested;
                if (handler != null)
                    handler(kind);
            };
            sidePanel.CalibrationWhiteRoiSelectionRequested += delegate
            {
                Action handler = CalibrationWhiteRoiSelectionRequested;
                if (handler != null) handler();
            };
            sidePanel.CalibrationModeChanged += delegate(CalibrationReferenceMode mode)
            {
                Action<CalibrationReferenceMode> handler =
                    CalibrationModeChanged;
                if (handler != null)
                    handler(mode);
            };
            // The calibration request is stamped with the active document and its stored version,
            // followed by the side panel's mode, reflectance, output name and spectrum.
            sidePanel.CalibrationRequested += delegate(
                CalibrationReferenceMode mode,
                double reflectance,
                string outputName,
                ReferenceSpectrum spectrum)
            {
                Action<DocumentKind, long, CalibrationReferenceMode, double, string, ReferenceSpectrum> handler =
                    CalibrationRequested;
                if (handler != null)
                    handler(
                        ActiveDocument,
                        CurrentVersion(ActiveDocument),
                        mode,
                        reflectance,
                        outputName,
                        spectrum);
            };
        }

        /// <summary>
        /// These three properties are assigned once in the constructor and refer to the same
        /// instances as the private panel fields.
        /// </summary>
        internal Control SidePanel { get; private set; }

        internal Control ImagePanel { get; private set; }

        internal Control ResultPanel { get; private set; }

        /// <summary>
        /// Changed only by SetActiveDocument and by the image panel's document request. It is never
        /// cleared, even when ClearDocument removes the active kind.
        /// </summary>
        internal DocumentKind ActiveDocument { get; private set; }

        /// <summary>
        /// Every event below is raised synchronously from inside the matching panel handler in the
        /// constructor. Where a version parameter is present, it directly follows the DocumentKind.
        /// </summary>
        internal event Action<DocumentKind> ActiveDocumentRequested;

        internal event Action<DocumentKind, long, ViewportCommand>
            ViewportCommandRequested;

        internal event Action<DocumentKind, long, float, PointF, int>
            ViewportStateChanged;
        internal event Action<DocumentKind, long, Point?>
            PointerImageChanged;

        internal event Action<DocumentKind, long, RoiToolKind, Rectangle, IReadOnlyList<Point>>
            RoiGestureRequested;

        internal event Action<DocumentKind, long, int, int, int, DisplaySettingsSnapshot, LumetraDisplayMode, int> DisplaySettingsRequested;

        internal event Action<DocumentKind, long, bool> RgbPresetRequested;
        internal event Action<DocumentKind, long, bool, int> SingleBandRequested;
        internal event Action<CalibrationReferenceFileKind> CalibrationReferenceFileRequested;
        internal event Action CalibrationWhiteRoiSelectionRequested;
        internal event Action<CalibrationReferenceMode> CalibrationModeChanged;

        internal event Action<DocumentKind, long, CalibrationReferenceMode, double, string, ReferenceSpectrum> CalibrationRequested;

        internal event Action<DocumentKind, long, ColorCalculationSettingsSnapshot> ColorCalculationRequested;
        internal event Action<DocumentKind, long, int, ColorDifferenceFormulaKind> ColorDifferenceSettingsChanged;
        internal event Action<DocumentKind, long, string> SpectralIndexCalculationRequested;
        internal event Action<DocumentKind, long, LumetraBandOperationRequest> BandOperationCalculationRequested;
        internal event Action<DocumentKind, long, LumetraCustomFormulaRequest> CustomFormulaCalculationRequested;
        internal event Action<DocumentKind, long, IList<LumetraSamClassDefinition>, double> ClassificationRequested;
        internal event Action<bool, DocumentKind, long, Guid, string, Color> ClassificationTrainingModeChanged;
        internal event Action<DocumentKind, long> ClassificationInputDocumentRequested;
        internal event Action<Guid> ClassificationClassRemoved;
        internal event Action<Guid, Guid> ClassificationTrainingRoiRemoved;
        internal event Action<DocumentKind, long, SpectralIndexStatisticsSettings>
            SpectralIndexStatisticsSettingsChanged;

        internal event Action<DocumentKind, long, ExportKind> ExportRequested;

        /// <summary>
        /// Shows or hides all three panels together so they cannot drift out of step.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            SidePanel.Visible = visible;
            ImagePanel.Visible = visible;
            ResultPanel.Visible = visible;
        }

        /// <summary>
        /// Stores the kind first, then informs the image and result panels. The result panel gets
        /// the stored snapshot only if one exists. Otherwise it keeps whatever it last received,
        /// while the side panel is set to null by the refresh.
        /// </summary>
        internal void SetActiveDocument(DocumentKind documentKind)
        {
            ActiveDocument = documentKind;
            imagePanel.SetActiveDocument(documentKind);
            resultPanel.SetActiveDocument(documentKind);
            ImageDocumentSnapshot document;
            if (documents.TryGetValue(documentKind, out document))
                resultPanel.SetDocument(document);
            RefreshActiveDocumentInformation();
        }

        /// <summary>
        /// A null snapshot is ignored. Any other replaces the stored entry for its kind, so a later
        /// CurrentVersion returns its version. The image and result panels receive snapshots for
        /// every kind, while the side panel is only updated for the active kind.
        /// </summary>
        internal void SetDocument(ImageDocumentSnapshot document)
        {
            if (document == null) return;
            documents[document.DocumentKind] = document;
            if (document.DocumentKind == ActiveDocument)
                sidePanel.SetDocument(document);
            imagePanel.SetDocument(document);
            resultPanel.SetDocument(document);
            if (document.DocumentKind == ActiveDocument)
                RefreshActiveDocumentInformation();
        }

        /// <summary>
        /// The bitmap goes straight to the image panel and is not recorded in the snapshot store,
        /// so it does not change CurrentVersion.
        /// </summary>
        internal void SetImage(DocumentKind kind, Bitmap image)
        {
            imagePanel.SetImage(kind, image);
        }

        /// <summary>
        /// Removing the entry makes CurrentVersion return 0 for this kind again. The band operation
        /// bands and side panel are cleared only when the active kind is cleared, and
        /// ActiveDocument itself stays unchanged.
        /// </summary>
        internal void ClearDocument(DocumentKind kind)
        {
            documents.Remove(kind);
            imagePanel.ClearDocument(kind);
            resultPanel.Clear(kind);
            if (kind == ActiveDocument)
            {
                resultPanel.ClearBandOperationBands();
                sidePanel.SetDocument(null);
            }
        }

        /// <summary>
        /// Passes the viewport state down to the image panel; the workspace keeps no copy of it.
        /// </summary>
        internal void SetViewportState(ViewportStateSnapshot viewportState)
        {
            imagePanel.SetViewportState(viewportState);
        }

        /// <summary>
        /// The pointer readout passes its version through to the image panel unchanged.
        /// </summary>
        internal void SetPointerReadout(DocumentKind kind, long version, Point? point, string valueText)
        {
            imagePanel.SetPointerReadout(kind, version, point, valueText);
        }

        /// <summary>
        /// Every kind's ROIs go to the image panel. Only Analysis ROIs also reach the spectral
        /// index view, as a fresh list, so later changes to the caller's list are not seen there. A
        /// null list becomes an empty one.
        /// </summary>
        internal void SetRois(DocumentKind documentKind, IReadOnlyList<RoiDisplayData> rois)
        {
            imagePanel.SetRois(documentKind, rois);
            if (documentKind == DocumentKind.Analysis)
            {
                resultPanel.SetSpectralIndexRois(rois == null
                    ? new List<RoiDisplayData>()
                    : new List<RoiDisplayData>(rois));
            }
        }

        /// <summary>
        /// The spectrum goes only to the result panel.
        /// </summary>
        internal void SetSpectrum(SpectrumResultSnapshot spectrum)
        {
            resultPanel.SetSpectrum(spectrum);
        }

        /// <summary>
        /// Reads the spectrum currently held by the result panel's classification view.
        /// </summary>
        internal SpectrumResultSnapshot GetClassificationSpectrum()
        {
            return resultPanel.GetClassificationSpectrum();
        }

        /// <summary>
        /// The training ROI is stored by the result panel under its class and ROI ids, with the
        /// spectrum and valid pixel count supplied by the caller.
        /// </summary>
        internal void AddClassificationTrainingRoi(
            Guid classId,
            Guid roiId,
            SpectrumSeriesData spectrum,
            int validPixels,
            RoiDisplayData roi)
        {
            resultPanel.AddClassificationTrainingRoi(
                classId,
                roiId,
                spectrum,
                validPixels,
                roi);
        }

        /// <summary>
        /// Reports the result panel's training state; the workspace stores none of its own.
        /// </summary>
        internal bool HasClassificationTrainingData
        {
            get { return resultPanel.HasClassificationTrainingData; }
        }

        /// <summary>
        /// The result panel builds the file from its current training set, given the samples and
        /// lines passed in.
        /// </summary>
        internal LumetraClassificationTrainingFile CreateClassificationTrainingFile(
            int samples,
            int lines)
        {
            return resultPanel.CreateClassificationTrainingFile(
                samples,
                lines);
        }

        /// <summary>
        /// Hands the whole imported class list to the result panel in one call.
        /// </summary>
        internal void ReplaceClassificationTrainingSet(
            IList<LumetraClassificationTrainingImportClass> imported)
        {
            resultPanel.ReplaceClassificationTrainingSet(imported);
        }

        /// <summary>
        /// The classification result goes to the result panel here. Its side-by-side comparison is
        /// shown separately through SetClassificationComparison.
        /// </summary>
        internal void SetClassificationResult(
            LumetraSamClassificationResult result)
        {
            resultPanel.SetClassificationResult(result);
        }

        /// <summary>
        /// The comparison is drawn by the image panel from the result, the source bitmap and the
        /// training ROIs.
        /// </summary>
        internal void SetClassificationComparison(
            LumetraSamClassificationResult result,
            Bitmap sourceImage,
            IReadOnlyList<RoiDisplayData> trainingRois)
        {
            imagePanel.SetClassificationComparison(
                result,
                sourceImage,
                trainingRois);
        }

        /// <summary>
        /// Colour results go only to the result panel.
        /// </summary>
        internal void SetColorResults(ColorResultSnapshot colorResults)
        {
            resultPanel.SetColorResults(colorResults);
        }

        /// <summary>
        /// Returns the result panel control used for the given export kind.
        /// </summary>
        internal Control GetChartExportControl(ExportKind kind)
        {
            return resultPanel.GetChartExportControl(kind);
        }

        /// <summary>
        /// Returns the image panel's current viewport control rather than the whole image panel.
        /// </summary>
        internal Control GetActiveImageExportControl()
        {
            return imagePanel.GetActiveViewport();
        }

        /// <summary>
        /// Delegates the capture to the image panel's active viewport.
        /// </summary>
        internal Bitmap CaptureActiveImageWithOverlays()
        {
            return imagePanel.CaptureActiveViewportWithOverlays();
        }

        /// <summary>
        /// A null state is ignored. Otherwise the same state object goes to all three panels, in
        /// the order side, image, result.
        /// </summary>
        internal void SetInteractionState(LumetraInteractionState state)
        {
            if (state == null) return;
            sidePanel.SetInteractionState(state);
            imagePanel.SetInteractionState(state);
            resultPanel.SetInteractionState(state);
        }

        /// <summary>
        /// Status text is keyed by index name and shown in the result panel.
        /// </summary>
        internal void SetSpectralIndexStatus(string indexName, string status)
        {
            resultPanel.SetSpectralIndexStatus(indexName, status);
        }

        /// <summary>
        /// Status text is keyed by result name.
        /// </summary>
        internal void SetBandOperationStatus(string resultName, string status)
        {
            resultPanel.SetBandOperationStatus(resultName, status);
        }

        /// <summary>
        /// The custom formula status has no key, so each call replaces the previous text.
        /// </summary>
        internal void SetCustomFormulaStatus(string status)
        {
            resultPanel.SetCustomFormulaStatus(status);
        }

        /// <summary>
        /// The index name and source description go to the result panel's statistics view.
        /// </summary>
        internal void SetSpectralIndexStatisticsContext(string indexName, string sourceDescription)
        {
            resultPanel.SetSpectralIndexStatisticsContext(indexName, sourceDescription);
        }

        /// <summary>
        /// The ROI list is passed as given, without the copy that SetRois makes.
        /// </summary>
        internal void SetSpectralIndexStatistics(LumetraSpectralIndexStatisticsResult result, IList<RoiDisplayData> rois)
        {
            resultPanel.SetSpectralIndexStatistics(result, rois);
        }

        /// <summary>
        /// Both preview toggles affect only the side panel.
        /// </summary>
        internal void SetSingleBandPreviewEnabled(bool enabled)
        {
            sidePanel.SetSingleBandPreviewEnabled(enabled);
        }

        /// <summary>
        /// Passes the flag to the side panel; neither panel is told anything else.
        /// </summary>
        internal void SetDisplayPreviewEnabled(bool enabled)
        {
            sidePanel.SetDisplayPreviewEnabled(enabled);
        }

        /// <summary>
        /// Tool and pan mode are set per document kind in the image panel only.
        /// </summary>
        internal void SetTool(DocumentKind kind, RoiToolKind tool, bool panMode)
        {
            imagePanel.SetTool(kind, tool, panMode);
        }

        /// <summary>
        /// Applies the command to the given kind's viewport without raising
        /// ViewportCommandRequested again.
        /// </summary>
        internal void ApplyViewportCommand(DocumentKind kind, ViewportCommand command)
        {
            imagePanel.ApplyViewportCommand(kind, command);
        }

        /// <summary>
        /// The image panel receives the display settings for any kind. Band indices, mode and
        /// single band go only to the side panel, and only for the active kind, so the side panel
        /// never shows another document's controls.
        /// </summary>
        internal void SetDisplayState(DocumentKind kind, int redBand, int greenBand, int blueBand, DisplaySettingsSnapshot settings, LumetraDisplayMode mode, int singleBand)
        {
            imagePanel.SetDisplaySettings(kind, settings);
            if (kind == ActiveDocument)
                sidePanel.SetDisplayState(redBand, greenBand, blueBand, settings, mode, singleBand);
        }

        /// <summary>
        /// The header goes only to the side panel.
        /// </summary>
        internal void SetReflectanceImageHeader(EnviHeader header)
        {
            sidePanel.SetReflectanceImageHeader(header);
        }

        /// <summary>
        /// Only the dark and white availability flags reach the side panel.
        /// </summary>
        internal void SetCalibrationReferenceState(bool hasDark, bool hasWhite)
        {
            sidePanel.SetCalibrationReferenceState(hasDark, hasWhite);
        }

        /// <summary>
        /// The side panel's white ROI display is driven by these three values.
        /// </summary>
        internal void SetCalibrationWhiteRoiState(bool hasRoi, Rectangle roi, bool selecting)
        {
            sidePanel.SetCalibrationWhiteRoiState(hasRoi, roi, selecting);
        }

        /// <summary>
        /// A null rectangle is passed on as is to the image panel for that kind.
        /// </summary>
        internal void SetCalibrationRoi(DocumentKind kind,
            Rectangle? roi)
        {
            imagePanel.SetCalibrationRoi(kind, roi);
        }

        /// <summary>
        /// Turns ROI picking on or off in the image panel for the given kind.
        /// </summary>
        internal void SetCalibrationRoiSelectionMode(DocumentKind kind,
            bool active)
        {
            imagePanel.SetCalibrationRoiSelectionMode(kind, active);
        }

        /// <summary>
        /// Returns the stored snapshot's version, or 0 when none is stored. For example, after
        /// SetDocument with an Original snapshot at version 3 it returns 3, and after
        /// ClearDocument(Original) it returns 0 again.
        /// </summary>
        internal long CurrentVersion(DocumentKind kind)
        {
            ImageDocumentSnapshot document;
            return documents.TryGetValue(kind, out document)
                ? document.Version
                : 0;
        }

        /// <summary>
        /// Shows the active snapshot in the side panel, or null when none is stored, so the side
        /// panel never keeps data from a different document.
        /// </summary>
        private void RefreshActiveDocumentInformation()
        {
            ImageDocumentSnapshot document;
            if (!documents.TryGetValue(ActiveDocument, out document))
            {
                sidePanel.SetDocument(null);
                return;
            }
            sidePanel.SetDocument(document);
        }
    }
}
