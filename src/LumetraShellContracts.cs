/*
 * Declares the view-side contract of the shell: the view raises events for user requests and
 * edits, and the holder of the view pushes document, viewport, ROI, result, operation, interaction
 * and resource snapshots back through the Set methods. Data therefore travels outward only as
 * event arguments and inward only as Set calls. ViewportCommand lists the discrete viewport
 * actions, including rotation and panning.
 */
using System;
using System.Collections.Generic;

namespace Lumetra_workspace
{
    internal enum ViewportCommand
    {
        RotateClockwise,
        ZoomIn,
        ZoomOut,
        Fit,
        ActualSize,
        Pan
    }

    internal interface ILumetraShellView
    {
        /// <summary>
        /// Events typed as plain EventHandler carry no payload beyond the sender; the other events
        /// carry a dedicated argument object.
        /// </summary>
        event EventHandler? OpenRequested;
        event EventHandler<DocumentCommandEventArgs>? SaveRequested;
        event EventHandler<DocumentChangedEventArgs>? ActiveDocumentChanged;
        event EventHandler<ViewportCommandEventArgs>? ViewportCommandRequested;
        event EventHandler<ViewportStateChangedEventArgs>? ViewportStateChanged;
        event EventHandler<RoiToolChangedEventArgs>? RoiToolChanged;
        event EventHandler<RoiGestureEventArgs>? RoiGestureCompleted;
        event EventHandler<SelectionModeChangedEventArgs>? SelectionModeChanged;
        event EventHandler<ResetRequestedEventArgs>? ResetRequested;
        event EventHandler<DisplaySettingsChangedEventArgs>? DisplaySettingsChanged;
        event EventHandler<CalibrationReferenceFileRequestedEventArgs>? CalibrationReferenceFileRequested;
        event EventHandler<CalibrationExecutionRequestedEventArgs>? CalibrationRequested;
        event EventHandler<ColorCalculationRequestedEventArgs>? ColorCalculationRequested;
        event EventHandler<SpectralIndexCalculationRequestedEventArgs>? SpectralIndexCalculationRequested;
        event EventHandler<SpectralIndexStatisticsSettingsChangedEventArgs>? SpectralIndexStatisticsSettingsChanged;
        event EventHandler<ColorDifferenceSettingsChangedEventArgs>? ColorDifferenceSettingsChanged;
        event EventHandler<ExportRequestedEventArgs>? ExportRequested;
        event EventHandler? PerformanceSettingsRequested;
        event EventHandler? AboutRequested;
        event EventHandler? CancelRequested;

        /// <summary>
        /// SetActiveDocument switches only by kind, whereas SetDocument receives a full snapshot
        /// and SetRois names its target kind explicitly, so an ROI list can be addressed to any
        /// DocumentKind.
        /// </summary>
        void SetActiveDocument(DocumentKind documentKind);
        void SetDocument(ImageDocumentSnapshot document);
        void SetViewportState(ViewportStateSnapshot viewportState);
        void SetRois(DocumentKind documentKind, IReadOnlyList<RoiDisplayData> rois);
        void SetSpectrum(SpectrumResultSnapshot spectrum);
        void SetColorResults(ColorResultSnapshot colorResults);
        /// <summary>
        /// Operation state, interaction state and resource usage are pushed separately, so each can
        /// be updated without resending the document or results.
        /// </summary>
        void SetOperationState(LumetraOperationStateData operationState);
        void SetInteractionState(LumetraInteractionState interactionState);
        void SetResourceUsage(ResourceUsageSnapshot resourceUsage);
    }
}
