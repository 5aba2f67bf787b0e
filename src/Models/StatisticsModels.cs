/*
 * Holds per-session coordinate observations, per-point statistics, the coordinate choice for fixed
 * points, and the summary of a multi-session run. In FixedPointSetting, the Effective properties
 * return the surveyed known values when Source is KnownPoint and the analysed position values
 * otherwise. They are recomputed on every read, so changing Source takes effect at once.
 * ObservationTime and ProcessedTime default to the moment the object is created, unless they are
 * overwritten.
 */
using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 座標観測データ（1点のセッション解析結果）
    /// </summary>
    public class CoordinateObservation
    {
        /// <summary>セッション番号</summary>
        public int SessionNo { get; set; }

        /// <summary>緯度（度）</summary>
        public double Lat { get; set; }

        /// <summary>経度（度）</summary>
        public double Lon { get; set; }

        /// <summary>楕円体高（m）</summary>
        public double Height { get; set; }

        /// <summary>FIX率（%）</summary>
        public double FixRate { get; set; }

        /// <summary>有効データかどうか</summary>
        public bool IsValid { get; set; } = true;

        /// <summary>外れ値かどうか</summary>
        public bool IsOutlier { get; set; }

        /// <summary>外れ値理由</summary>
        public string OutlierReason { get; set; } = string.Empty;

        /// <summary>Z-score（標準得点）</summary>
        public double ZScore { get; set; }

        /// <summary>平均からの偏差</summary>
        public double DeviationFromMean { get; set; }

        /// <summary>観測日時</summary>
        public DateTime ObservationTime { get; set; } = DateTime.Now;

        /// <summary>標準偏差 N</summary>
        public double SdN { get; set; }

        /// <summary>標準偏差 E</summary>
        public double SdE { get; set; }

        /// <summary>標準偏差 U</summary>
        public double SdU { get; set; }
    }

    /// <summary>
    /// 点ごとの詳細統計情報
    /// </summary>
    public class PointStatistics
    {
        /// <summary>点名</summary>
        public string PointName { get; set; } = string.Empty;

        /// <summary>観測値リスト</summary>
        public List<CoordinateObservation> Observations { get; set; } = new List<CoordinateObservation>();

        /// <summary>総観測数</summary>
        public int TotalObservationCount { get; set; }

        /// <summary>有効観測数</summary>
        public int ValidObservationCount { get; set; }

        /// <summary>平均緯度</summary>
        public double MeanLat { get; set; }

        /// <summary>平均経度</summary>
        public double MeanLon { get; set; }

        /// <summary>平均高さ</summary>
        public double MeanHeight { get; set; }

        /// <summary>緯度標準偏差</summary>
        public double StdDevLat { get; set; }

        /// <summary>経度標準偏差</summary>
        public double StdDevLon { get; set; }

        /// <summary>高さ標準偏差</summary>
        public double StdDevHeight { get; set; }

        /// <summary>緯度RMS</summary>
        public double RmsLat { get; set; }

        /// <summary>経度RMS</summary>
        public double RmsLon { get; set; }

        /// <summary>高さRMS</summary>
        public double RmsHeight { get; set; }

        /// <summary>アンテナ高</summary>
        public double AntennaHeight { get; set; }
    }

    /// <summary>
    /// 固定点の座標設定
    /// </summary>
    public class FixedPointSetting
    {
        /// <summary>解析点番号</summary>
        public int PointNo { get; set; }

        /// <summary>点名</summary>
        public string PointName { get; set; }

        /// <summary>使用する座標のタイプ</summary>
        public CoordinateSource Source { get; set; }

        /// <summary>解析結果による緯度</summary>
        public double PosLat { get; set; }

        /// <summary>解析結果による経度</summary>
        public double PosLon { get; set; }

        /// <summary>解析結果による高さ</summary>
        public double PosHeight { get; set; }

        /// <summary>既知点の緯度（測量成果）</summary>
        public double KnownLat { get; set; }

        /// <summary>既知点の経度</summary>
        public double KnownLon { get; set; }

        /// <summary>既知点の高さ</summary>
        public double KnownHeight { get; set; }

        /// <summary>既知点の水平精度（95% e.g., 10mm = 0.010）</summary>
        public double KnownSdH { get; set; } = 0.010;

        /// <summary>既知点の高さ精度</summary>
        public double KnownSdV { get; set; } = 0.015;

        /// <summary>適用される座標（優先度を考慮）</summary>
        public double EffectiveLat
        {
            // Computed on every read, with no cached copy, so it follows later changes to Source,
            // KnownLat or PosLat.
            get
            {
                // Any Source value other than KnownPoint falls back to the analysed position. For
                // example, with KnownLat 35.1, PosLat 35.2 and Source set to KnownPoint, the
                // result is 35.1.
                return Source == CoordinateSource.KnownPoint ? KnownLat : PosLat;
            }
        }

        /// <summary>
        /// Follows the same Source test as EffectiveLat, so latitude and longitude always come from
        /// the same source.
        /// </summary>
        public double EffectiveLon
        {
            get
            {
                // Picks KnownLon only for KnownPoint and PosLon for any other Source.
                return Source == CoordinateSource.KnownPoint ? KnownLon : PosLon;
            }
        }

        /// <summary>
        /// Also keyed on the one Source value, so all three coordinates switch together and are
        /// never mixed between known and analysed values.
        /// </summary>
        public double EffectiveHeight
        {
            get
            {
                // For example, with KnownHeight 40.0, PosHeight 40.3 and a Source other than
                // KnownPoint, the result is 40.3.
                return Source == CoordinateSource.KnownPoint ? KnownHeight : PosHeight;
            }
        }
    }

    /// <summary>
    /// 多セッション解析結果（全セッションの処理結果）
    /// </summary>
    public class MultiSessionResult
    {
        /// <summary>検出された全セッション</summary>
        public List<SessionResult> Sessions { get; set; } = new List<SessionResult>();

        /// <summary>総セッション数</summary>
        public int TotalSessions { get; set; }

        /// <summary>有効データを持つセッション数</summary>
        public int ValidSessions { get; set; }

        /// <summary>点ごとの統計情報</summary>
        public Dictionary<string, PointStatistics> PointStats { get; set; } = new Dictionary<string, PointStatistics>();

        /// <summary>平均FIX率</summary>
        public double AverageFixRate { get; set; }

        /// <summary>処理完了時刻</summary>
        public DateTime ProcessedTime { get; set; } = DateTime.Now;
    }
}
