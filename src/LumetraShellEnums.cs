namespace Lumetra_workspace
{
    /// <summary>
    /// Internal tool selection; mirrors the public RoiType members one for one, plus None (no
    /// shape: the whole bounding box), kept last because tool names are saved in training files.
    /// </summary>
    internal enum RoiToolKind
    {
        Point,
        Rectangle,
        Circle,
        Polygon,
        Line,
        Curve,
        None
    }

    internal enum RoiSelectionMode
    {
        Single,
        Multiple
    }

    /// <summary>
    /// A document kind identifies one of the workspace's image views; ROI lists are kept per kind.
    /// </summary>
    internal enum DocumentKind
    {
        Original,
        Reflectance,
        Analysis,
        Classification
    }

    /// <summary>
    /// ClearDark is its own reference kind, separate from Dark.
    /// </summary>
    internal enum CalibrationReferenceFileKind
    {
        Dark,
        ClearDark,
        White
    }

    /// <summary>
    /// 캘리브레이션의 측정 위치당 기준값 방식.
    /// </summary>
    public enum CalibrationReferenceMode
    {
        WhiteRoi,
        WhiteFileLineScan,
        WhiteRoiLineScan,
        WhiteFilePerPixel
    }

    internal enum ExportKind
    {
        Image,
        SpectrumCsv,
        SpectrumChart,
        LabChart,
        ChromaticityChart,
        ColorCsv,
        ColorExcel,
        SpectralIndexImage,
        SpectralIndexStatisticsChart,
        SpectralIndexStatisticsExcel,
        ClassificationStatisticsCsv,
        ClassificationSpectrumCsv,
        ClassificationTrainingExport,
        ClassificationTrainingImport,
        ClassificationImage,
        SpectralIndexEnvi,
        ClassificationEnvi
    }

    /// <summary>
    /// The divisor that maps stored reflectance to the 0-1 range is 1, 100 or 10000 respectively.
    /// </summary>
    internal enum ReflectanceScaleKind
    {
        ZeroToOne,
        ZeroToOneHundred,
        ZeroToTenThousand
    }
}
