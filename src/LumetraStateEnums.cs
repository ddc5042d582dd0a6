/*
 * Groups the license, operation, display and band-operation enums. No member has an explicit
 * value, so each takes its zero-based position, and reordering members changes those numbers.
 */
namespace Lumetra_workspace
{
    /// <summary>
    /// Missing comes first, so a default-initialized status reads as Missing.
    /// </summary>
    internal enum LumetraLicenseStatus
    {
        Missing,
        Valid,
        GracePeriod,
        Expired,
        InvalidSignature,
        WrongProduct,
        WrongMachine,
        UnsupportedVersion,
        TamperedState
    }

    internal enum LumetraLicenseType
    {
        Trial,
        Commercial,
        PartnerEvaluation
    }

    /// <summary>
    /// None is value zero, so a default operation kind means no operation.
    /// </summary>
    internal enum LumetraOperationKind
    {
        None,
        OpenDocument,
        SaveDocument,
        RenderDisplay,
        CalculateRoiSpectrum,
        CalibrateReflectance,
        CalculateColorCoordinates,
        CalculateSpectralIndex,
        CalculateClassification,
        Export
    }

    /// <summary>
    /// Idle is value zero and is the default status.
    /// </summary>
    internal enum LumetraOperationStatus
    {
        Idle,
        Running,
        Cancelling,
        Completed,
        Cancelled,
        Failed
    }

    internal enum LumetraDisplayMode
    {
        Rgb,
        SingleBand
    }

    internal enum LumetraBandOperationKind
    {
        Difference,
        Ratio,
        NormalizedDifference,
        Average,
        CenterContrast,
        GroupNormalizedDifference
    }

    internal enum LumetraLoadedResultKind
    {
        None,
        SpectralIndex,
        Classification,
        SamRuleImage,
        SamMinimumAngle
    }
}
