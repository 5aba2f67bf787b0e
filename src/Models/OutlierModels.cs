using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 外れ値レポート（検定結果の完全版）
    /// </summary>
    public class OutlierReport
    {
        /// <summary>点名</summary>
        public string PointName { get; set; }

        /// <summary>総観測数</summary>
        public int TotalObservations { get; set; }

        /// <summary>外れ値数</summary>
        public int OutlierCount { get; set; }

        /// <summary>外れ値率（％）</summary>
        public double OutlierRate => TotalObservations > 0 ? (double)OutlierCount / TotalObservations * 100 : 0;

        /// <summary>対象データの統計量（除外前）</summary>
        public StatisticalSummary Summary { get; set; }

        /// <summary>除外後の統計量</summary>
        public StatisticalSummary SummaryAfterRemoval { get; set; }

        /// <summary>検定手法（3σ、t検定等）</summary>
        public string TestMethod { get; set; }

        /// <summary>判定閾値</summary>
        public double TestThreshold { get; set; }

        /// <summary>検出された外れ値セッション</summary>
        public List<OutlierSession> DetectedOutliers { get; set; } = new List<OutlierSession>();
    }

    /// <summary>
    /// 個別外れ値セッションの詳細
    /// </summary>
    public class OutlierSession
    {
        /// <summary>セッション番号</summary>
        public int SessionNo { get; set; }

        /// <summary>緯度</summary>
        public double Lat { get; set; }

        /// <summary>経度</summary>
        public double Lon { get; set; }

        /// <summary>標高</summary>
        public double Height { get; set; }

        /// <summary>平均からの偏差（緯度）</summary>
        public double DeviationLat { get; set; }

        /// <summary>平均からの偏差（経度）</summary>
        public double DeviationLon { get; set; }

        /// <summary>平均からの偏差（高さ）</summary>
        public double DeviationHeight { get; set; }

        /// <summary>検定統計量</summary>
        public double TestStatistic { get; set; }

        /// <summary>判定閾値</summary>
        public double CriticalValue { get; set; }

        /// <summary>除外理由</summary>
        public string Reason { get; set; }

        /// <summary>外れ値のタイプ</summary>
        public OutlierType Type { get; set; }
    }

    /// <summary>
    /// 統計的要約情報
    /// </summary>
    public class StatisticalSummary
    {
        /// <summary>データ数</summary>
        public int Count { get; set; }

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

        /// <summary>最小緯度</summary>
        public double MinLat { get; set; }

        /// <summary>最大緯度</summary>
        public double MaxLat { get; set; }

        /// <summary>最小経度</summary>
        public double MinLon { get; set; }

        /// <summary>最大経度</summary>
        public double MaxLon { get; set; }

        /// <summary>最小高さ</summary>
        public double MinHeight { get; set; }

        /// <summary>最大高さ</summary>
        public double MaxHeight { get; set; }

        /// <summary>RMS（緯度）</summary>
        public double RmsLat { get; set; }

        /// <summary>RMS（経度）</summary>
        public double RmsLon { get; set; }

        /// <summary>RMS（高さ）</summary>
        public double RmsHeight { get; set; }

        /// <summary>水平RMS（緯度・経度）</summary>
        public double HorizontalRms { get; set; }

        /// <summary>総合RMS</summary>
        public double TotalRms { get; set; }

        /// <summary>垂直RMS（高さ）</summary>
        public double VerticalRms { get; set; }
    }
}
