using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Services
{
    /// <summary>
    /// GNSS解析業務規程に基づくPDFレポート用のデータモデル
    /// </summary>
    public class GnssReportData
    {
        // ========== 表紙情報 ==========
        public string ProjectName { get; set; } = "";       // 作業名
        public string AreaName { get; set; } = "";          // 作業地区名
        public string PlanOrg { get; set; } = "";           // 計画機関
        public string WorkOrg { get; set; } = "";           // 作業機関
        public string Inspector { get; set; } = "";         // 検査者
        public string Purpose { get; set; } = "";           // 作業の目的
        public string Period { get; set; } = "";            // 作業期間
        public string WorkVolume { get; set; } = "";        // 作業量
        public string ChiefEngineer { get; set; } = "";     // 主任技術者
        public string Operator { get; set; } = "";          // 作業者
        public string ObsDate { get; set; } = "";           // 観測実施期間
        public string AdjDate { get; set; } = "";           // 解析実施期間
        public string GeodesyResult { get; set; } = "測地成果2024";  // 利用測地成果
        public string GeoidModel { get; set; } = "ジオイド2024 日本とその周辺";  // ジオイドモデル
        public string CoordSys { get; set; } = "Ⅱ";          // 座標系番号

        // ========== 観測結果 ==========
        public string Grade { get; set; } = "3級";            // 等級
        public string ReceiverModel { get; set; } = "";      // 受信機型式
        public string ReceiverSN { get; set; } = "";         // 受信機製造番号
        public string AntennaModel { get; set; } = "";       // アンテナ型式
        /// <summary>
        /// Taken from the session count of the multi-session result in both builder paths.
        /// </summary>
        public int SessionCount { get; set; }                // 観測セッション総数
        /// <summary>
        /// Computed on each read from the non-fixed points only, converting metres to millimetres;
        /// with no such points it is 0. For example, SigmaH values of 0.004 and 0.007 give 7.
        /// </summary>
        public double SigmaH_Max_mm => Points.Where(p => !p.IsFixed).Select(p => p.SigmaH * 1000.0).DefaultIfEmpty(0).Max();  // 最大水平標準偏差 (mm)
        public string ScaleFactor { get; set; } = "";         // 縮尺係数

        // ========== 解析方法 ==========
        public string Software { get; set; } = "NormeTro Sigma";
        public double Sigma0 { get; set; }                   // 単位重み標準偏差
        /// <summary>
        /// The builder never changes this limit, so it stays 20 unless a caller sets it.
        /// </summary>
        public double Sigma0Limit { get; set; } = 20;        // 単位重み標準偏差の限界値
        public int DegreesOfFreedom { get; set; }            // 自由度
        public int ObservationCount { get; set; }            // 観測数
        public int UnknownCount { get; set; }                // 未知数
        public int BaselineCount { get; set; }               // 基線数

        // ========== 基線解析 ==========
        public List<GnssPointData> Points { get; set; } = new();
        public List<GnssBaselineData> Baselines { get; set; } = new();
    }

    /// <summary>
    /// 成果点データ
    /// </summary>
    public class GnssPointData
    {
        public string Name { get; set; } = "";               // 点名
        /// <summary>
        /// Location, Sigma3D and Remarks are not set by the builder and remain at their defaults.
        /// </summary>
        public string Location { get; set; } = "";           // 位置
        public bool IsFixed { get; set; }                    // 既知点
        public double Lat { get; set; }                      // 緯度 (度)
        public double Lon { get; set; }                      // 経度 (度)
        public double EllipsoidalH { get; set; }             // 楕円体高 (m)
        public double GeoidH { get; set; }                   // ジオイド高 (m)
        public double X { get; set; }                        // 平面直角座標 X (m)
        public double Y { get; set; }                        // 平面直角座標 Y (m)
        /// <summary>
        /// In the statistical path this is the millimetre horizontal precision divided by 1000, so
        /// 12 mm is stored as 0.012.
        /// </summary>
        public double SigmaH { get; set; }                   // 水平標準偏差 (m)
        public double Sigma3D { get; set; }                  // 3次元標準偏差 (m)
        public double SigmaX { get; set; }                   // X方向標準偏差 (m)
        public double SigmaY { get; set; }                   // Y方向標準偏差 (m)
        public double SigmaHeight { get; set; }              // 高さ標準偏差 (m)
        public string Remarks { get; set; } = "";            // 備考
    }

    /// <summary>
    /// 基線データ
    /// </summary>
    public class GnssBaselineData
    {
        public string FromName { get; set; } = "";           // 始点
        public string ToName { get; set; } = "";             // 終点
        public double DX { get; set; }                       // ΔX (m)
        public double DY { get; set; }                       // ΔY (m)
        public double DZ { get; set; }                       // ΔZ (m)
        public double Length { get; set; }                   // 基線長 (m)
        /// <summary>
        /// ResidualNorm is not set by the builder; only the per-axis residuals are filled.
        /// </summary>
        public double ResidualNorm { get; set; }             // 較差
        public double FixRate { get; set; }                  // FIX率 (%)
        public double SigmaDX { get; set; }                  // σΔX (m)
        public double SigmaDY { get; set; }                  // σΔY (m)
        public double SigmaDZ { get; set; }                  // σΔZ (m)
        public double ResidualVX { get; set; }               // VX
        public double ResidualVY { get; set; }               // VY
        public double ResidualVZ { get; set; }               // VZ
    }
}
