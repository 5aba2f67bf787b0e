/*
 * Plain data holders for the fields of a survey report: header strings, result-table and quality
 * strings, receiver and observation settings, and lists of accuracy rows, new-point sigmas, survey
 * points and baselines. No type here has behaviour, since every member is an auto-property. The
 * list properties start as empty lists, so callers can add to them without a null check.
 * AdjustmentSummary and the string properties of GsiFormData start as null.
 */
namespace BaselineSolver.Services
{
    public class GsiFormData
    {
        // ---- 業務ヘッダー情報 ----
        public string WorkName { get; set; }
        public string AreaName { get; set; }
        public string PlanOrg { get; set; }
        public string WorkOrg { get; set; }
        public string Purpose { get; set; }
        public string Period { get; set; }
        public string WorkVolume { get; set; }
        public string ChiefEngineer { get; set; }
        public string Inspector { get; set; }
        public string Surveyor { get; set; }
        public string ObsDate { get; set; }
        public string CreateDate { get; set; }

        // ---- 成果の表情報 ----
        public string GeodeticSystem { get; set; }
        public string GeoidModel { get; set; }
        public string GeoidVersion { get; set; }
        public string Grade { get; set; }
        public string ProductName { get; set; }
        public string License { get; set; }

        // ---- 成果の品質 ----
        public string Quality_Excess { get; set; }
        public string QualityMethod_Excess { get; set; }
        public string QualityResult_Excess { get; set; }
        public string Quality_Omission { get; set; }
        public string QualityMethod_Omission { get; set; }
        public string QualityResult_Omission { get; set; }
        public string Quality_Pos { get; set; }
        public string QualityMethod_Pos { get; set; }
        public string QualityResult_Pos { get; set; }
        public string Quality_Theme { get; set; }
        public string QualityMethod_Theme { get; set; }
        public string QualityResult_Theme { get; set; }

        /// <summary>
        /// Starts as an empty list, not null; it is separate from the flat Quality_* strings above,
        /// and nothing here keeps the two in step.
        /// </summary>
        public System.Collections.Generic.List<QualityItem> QualityItems { get; set; } = new System.Collections.Generic.List<QualityItem>();

        // ---- 受信機情報 ----
        public string ReceiverModel { get; set; }
        public string ReceiverSerial { get; set; }
        public string AntennaModel { get; set; }
        public string AntennaSerial { get; set; }

        // ---- 観測日程情報 ----
        public string SessionInfo { get; set; }
        public string ObsTime { get; set; }
        public string SamplingInterval { get; set; }
        public string ElevMask { get; set; }
        public string RemeasureRate { get; set; }

        // ---- 正確度管理表 ----
        public System.Collections.Generic.List<AccuracyRow> AccuracyRows { get; set; } = new System.Collections.Generic.List<AccuracyRow>();

        // ---- 新点情報 ----
        public System.Collections.Generic.List<NewPointSigma> NewPointSigmas { get; set; } = new System.Collections.Generic.List<NewPointSigma>();
        /// <summary>
        /// Unlike the list properties this is not initialised, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public AdjSummary AdjustmentSummary { get; set; }

        // ---- 成果ファイル形式 ----
        public System.Collections.Generic.List<GsiSurveyPoint> SurveyPoints { get; set; } = new System.Collections.Generic.List<GsiSurveyPoint>();
        public System.Collections.Generic.List<BaselineRow> BaselineResults { get; set; } = new System.Collections.Generic.List<BaselineRow>();
    }

    /// <summary>
    /// Every column is held as text and defaults to an empty string, so numeric columns keep
    /// whatever formatting the producer gave them.
    /// </summary>
    public class AccuracyRow
    {
        public string RouteNo { get; set; } = "";
        public string PointNo { get; set; } = "";
        public string RouteLength { get; set; } = "";
        public string InteriorAngle { get; set; } = "";
        public string SideCount { get; set; } = "";
        public string CheckCalc { get; set; } = "";
        public string Eccentricity { get; set; } = "";
        public string RemeasureCount { get; set; } = "";
        public string SigmaUnit { get; set; } = "";
        public string AllowRange { get; set; } = "";
        public string Remarks { get; set; } = "";
    }

    /// <summary>
    /// The two sigmas are numbers, while the allowances and closures are text that defaults to
    /// empty strings.
    /// </summary>
    public class NewPointSigma
    {
        public string PointNo { get; set; } = "";
        public double SigmaH { get; set; }
        public double SigmaV { get; set; }
        public string AllowH { get; set; } = "";
        public string AllowV { get; set; } = "";
        public string ClosureH { get; set; } = "";
        public string ClosureV { get; set; } = "";
    }

    /// <summary>
    /// Latitude, longitude and ellipsoid height are plain doubles that read 0 when unset, while
    /// plane coordinates, geoid height and elevation are nullable so that a missing value can be
    /// told apart from zero.
    /// </summary>
    public class GsiSurveyPoint
    {
        /// <summary>
        /// PointNo has no default and may be null, whereas PointName starts as an empty string.
        /// </summary>
        public string PointNo { get; set; }
        public string PointName { get; set; } = "";
        public string Grade { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double EllipsoidHeight { get; set; }
        public double? PlaneX { get; set; }
        public double? PlaneY { get; set; }
        public string CoordSystem { get; set; }
        public double? GeoidHeight { get; set; }
        public double? Elevation { get; set; }
        public string PillarLength { get; set; }
        public string BenchmarkType { get; set; }
        public string MarkerNo { get; set; }
        public double SigmaH { get; set; }
        public double SigmaV { get; set; }
        public double FixRate { get; set; }
        public string Location { get; set; }
        public string MapName { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// Length and FixRate are stored as given; nothing here derives Length from DX, DY and DZ.
    /// </summary>
    public class BaselineRow
    {
        public string FromPoint { get; set; } = "";
        public string ToPoint { get; set; } = "";
        public double DX { get; set; }
        public double DY { get; set; }
        public double DZ { get; set; }
        public double Length { get; set; }
        public double FixRate { get; set; }
    }

    /// <summary>
    /// Plain record of an adjustment run; nothing here checks that Converged agrees with Iterations
    /// or DegreesOfFreedom.
    /// </summary>
    public class AdjSummary
    {
        public double SigmaUnit { get; set; }
        public int DegreesOfFreedom { get; set; }
        public int Iterations { get; set; }
        public bool Converged { get; set; }
    }

    /// <summary>
    /// One row of the quality table, with all four fields defaulting to empty strings.
    /// </summary>
    public class QualityItem
    {
        public string Element { get; set; } = "";
        public string Requirement { get; set; } = "";
        public string Method { get; set; } = "";
        public string Result { get; set; } = "";
    }
}
