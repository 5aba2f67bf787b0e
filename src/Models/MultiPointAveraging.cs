using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 平均計算の結果
    /// </summary>
    public class AverageResult
    {
        /// <summary>点名</summary>
        public string PointName { get; set; }

        /// <summary>平均緯度</summary>
        public double MeanLat { get; set; }

        /// <summary>平均経度</summary>
        public double MeanLon { get; set; }

        /// <summary>平均楕円体高</summary>
        public double MeanHeight { get; set; }

        /// <summary>緯度標準偏差</summary>
        public double StdDevLat { get; set; }

        /// <summary>経度標準偏差</summary>
        public double StdDevLon { get; set; }

        /// <summary>高さ標準偏差</summary>
        public double StdDevHeight { get; set; }

        /// <summary>緯度標準誤差 (SE = σ/√n)</summary>
        public double StdErrorLat { get; set; }

        /// <summary>経度標準誤差</summary>
        public double StdErrorLon { get; set; }

        /// <summary>高さ標準誤差</summary>
        public double StdErrorHeight { get; set; }

        /// <summary>緯度95%信頼区間半幅 (t × SE)</summary>
        public double ConfidenceIntervalLat { get; set; }

        /// <summary>経度95%信頼区間半幅</summary>
        public double ConfidenceIntervalLon { get; set; }

        /// <summary>高さ95%信頼区間半幅</summary>
        public double ConfidenceIntervalHeight { get; set; }

        /// <summary>水平精度 (HRMS × 1.96)</summary>
        public double HorizontalPrecision { get; set; }

        /// <summary>垂直精度 (VRMS × 1.96)</summary>
        public double VerticalPrecision { get; set; }

        /// <summary>解析セッション数 (FIX率閾値以上)</summary>
        public int ValidSessionCount { get; set; }

        /// <summary>総セッション数</summary>
        public int TotalSessionCount { get; set; }

        /// <summary>除外したセッションID</summary>
        public List<int> ExcludedSessionIds { get; set; } = new List<int>();

        /// <summary>座標系</summary>
        public string CoordinateSystem { get; set; } = "WGS84";

        /// <summary>ジオイドモデル</summary>
        public string GeoidModel { get; set; } = "GSI2024";

        /// <summary>品質評価</summary>
        public QualityGrade QualityGrade { get; set; }

        /// <summary>品質コメント</summary>
        public string QualityComment { get; set; }
    }

    /// <summary>
    /// 複数点平均計算の結果
    /// </summary>

    public class MultiPointAverageResult
    {
        /// <summary>総点数</summary>
        public int TotalPoints { get; set; }

        /// <summary>優点数</summary>
        public int ExcellentCount { get; set; }

        /// <summary>良点数</summary>
        public int GoodCount { get; set; }

        /// <summary>可点数</summary>
        public int FairCount { get; set; }

        /// <summary>不可点数</summary>
        public int PoorCount { get; set; }

        /// <summary>平均水平精度</summary>
        public double AverageHorizontalPrecision { get; set; }

        /// <summary>平均垂直精度</summary>
        public double AverageVerticalPrecision { get; set; }

        /// <summary>解析結果リスト</summary>
        public List<AverageResult> Points { get; set; } = new List<AverageResult>();

        /// <summary>処理日時</summary>
        public string ProcessDate { get; set; }

        /// <summary>処理者</summary>
        public string ProcessedBy { get; set; } = "NormeTro Sigma";

        /// <summary>備考</summary>
        public string Notes { get; set; }
    }
}
