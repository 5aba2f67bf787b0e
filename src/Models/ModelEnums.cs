namespace BaselineSolver.Models
{
    /// <summary>点の拘束種別</summary>
    public enum ConstraintType
    {
        Fixed,
        Free,
        KnownPoint
    }

    /// <summary>網平均の固定方式</summary>
    public enum AdjustmentMode
    {
        OnePointFixed,
        MultiPointFixed
    }

    /// <summary>平均結果の品質評価</summary>
    public enum QualityGrade
    {
        /// <summary>
        /// Members are declared from best to worst, so the underlying values run from 0 (Excellent)
        /// to 3 (Poor). Reordering them changes any stored or compared values.
        /// </summary>
        Excellent,
        Good,
        Fair,
        Poor
    }

    /// <summary>外れ値の成分</summary>
    public enum OutlierType
    {
        LatitudeOutlier,
        LongitudeOutlier,
        HeightOutlier,
        MultipleOutlier
    }

    /// <summary>固定点座標の出所</summary>
    public enum CoordinateSource
    {
        PosFile,
        KnownPoint
    }
}
