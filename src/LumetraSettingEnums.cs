namespace Lumetra_workspace
{
    /// <summary>
    /// Only one reset scope exists; the event args still carry it so further scopes can be added.
    /// </summary>
    internal enum ResetScope
    {
        DataAndCharts
    }

    internal enum ColorObserverKind
    {
        Cie1931TwoDegree,
        Cie1964TenDegree
    }

    internal enum ColorIlluminantKind
    {
        D65,
        D50,
        A,
        C,
        E
    }

    internal enum ColorDisplayFormatKind
    {
        Lab,
        Lch,
        Yxy,
        Xyz
    }

    internal enum ColorDifferenceFormulaKind
    {
        Cie1976,
        Ciede2000,
        Cie94GraphicArts,
        Cie94Textiles,
        CmcTwoToOne,
        CmcOneToOne
    }

    public enum DisplayColorMapKind
    {
        Spectral,
        Viridis,
        Turbo,
        Grayscale
    }

    /// <summary>화면 표시 전용 스트레칭 방식.</summary>
    public enum DisplayStretchMode
    {
        MinMax,
        Percentile
    }

    /// <summary>
    /// ROI 형태의 공개 표현.
    /// </summary>
    public enum RoiType
    {
        /// <summary>점 ROI.</summary>
        Point,
        /// <summary>사각형 ROI.</summary>
        Rectangle,
        /// <summary>원 ROI.</summary>
        Circle,
        /// <summary>다각형 ROI.</summary>
        Polygon,
        /// <summary>선 ROI.</summary>
        Line,
        /// <summary>곡선 ROI.</summary>
        Curve
    }

    /// <summary>
    /// 반사율 기준 데이터의 출처 구분.
    /// </summary>
    public enum ReflectanceDataOrigin
    {
        Unknown,
        Lumetra,
        External
    }
}
