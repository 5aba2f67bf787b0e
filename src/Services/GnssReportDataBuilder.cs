/*
 * Builds a GnssReportData for the PDF report from solver results plus the cover details in
 * GnssReportInputInfo. Both entry points start from CreateBase, set the session count, then add
 * one point row per result point, sorted by name. Each point's latitude and longitude are
 * converted to plane-rectangular X/Y, and its geoid height is looked up. Only the
 * network-adjustment path fills the adjustment statistics and baseline rows.
 */
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 解析結果からGnssReportDataを生成するビルダー
    /// </summary>
    public static class GnssReportDataBuilder
    {
        /// <summary>統計学的解析（複数セッション平均）から生成</summary>
        public static GnssReportData FromStatistical(
            MultiSessionResult multiSessionResult,
            MultiPointAverageResult averageResult,
            GnssReportInputInfo info)
        {
            // On this path Sigma0, DegreesOfFreedom and BaselineCount are never set, so they stay
            // 0, and Baselines stays empty.
            var data = CreateBase(info);
            data.SessionCount = multiSessionResult.Sessions.Count;

            // 点データ
            foreach (var p in averageResult.Points.OrderBy(p => p.PointName))
            {
                // The zone is estimated separately for each point from its own mean position, so
                // one report can mix zones; it is not taken from the CoordSys string copied from
                // info.
                int zone = CoordinateConverter.EstimateZoneNumber(p.MeanLat, p.MeanLon);
                var (x, y) = CoordinateConverter.ConvertToPlaneRectangular(p.MeanLat, p.MeanLon, zone);
                // When no geoid height is returned (null), 0 is stored and the point is still
                // added.
                double geoidH = GeoidCorrection.CalculateGeoidHeight(p.MeanLat, p.MeanLon) ?? 0;

                // IsFixed is always false here, so every point counts toward SigmaH_Max_mm, and
                // SigmaX, SigmaY and Sigma3D stay 0. For example, a HorizontalPrecision of 12
                // becomes SigmaH 0.012, which the report maximum turns back into 12.
                data.Points.Add(new GnssPointData
                {
                    Name = p.PointName,
                    IsFixed = false,
                    Lat = p.MeanLat,
                    Lon = p.MeanLon,
                    EllipsoidalH = p.MeanHeight,
                    GeoidH = geoidH,
                    X = x,
                    Y = y,
                    SigmaH = p.HorizontalPrecision / 1000.0,  // mm → m
                    SigmaHeight = p.VerticalPrecision / 1000.0,
                });
            }

            return data;
        }

        /// <summary>基線ベクトル網平均化から生成</summary>
        public static GnssReportData FromNetworkAdjustment(
            MultiSessionResult multiSessionResult,
            NetworkAdjustmentResult adjResult,
            GnssReportInputInfo info)
        {
            var data = CreateBase(info);
            data.SessionCount = multiSessionResult.Sessions.Count;

            // 網平均の統計量
            data.Sigma0 = adjResult.UnitWeightSigma;
            data.DegreesOfFreedom = adjResult.DegreesOfFreedom;
            data.ObservationCount = adjResult.ObservationCount;
            data.UnknownCount = adjResult.UnknownCount;
            // A null residual list counts as 0, the same fallback the baseline loop uses, so
            // BaselineCount always equals the number of Baselines rows.
            data.BaselineCount = adjResult.Residuals?.Count ?? 0;

            // 点データ
            foreach (var p in adjResult.Points.OrderBy(p => p.Name))
            {
                int zone = CoordinateConverter.EstimateZoneNumber(p.Lat_Adj, p.Lon_Adj);
                var (x, y) = CoordinateConverter.ConvertToPlaneRectangular(p.Lat_Adj, p.Lon_Adj, zone);
                double geoidH = GeoidCorrection.CalculateGeoidHeight(p.Lat_Adj, p.Lon_Adj) ?? 0;

                // The sigmas are copied without the division by 1000 that the statistical path
                // applies, and SigmaZ fills SigmaHeight.
                data.Points.Add(new GnssPointData
                {
                    Name = p.Name,
                    IsFixed = p.IsFixed,
                    Lat = p.Lat_Adj,
                    Lon = p.Lon_Adj,
                    EllipsoidalH = p.H_Adj,
                    GeoidH = geoidH,
                    X = x,
                    Y = y,
                    SigmaH = p.SigmaH,
                    SigmaX = p.SigmaX,
                    SigmaY = p.SigmaY,
                    SigmaHeight = p.SigmaZ,
                });
            }

            // 基線データ
            foreach (var r in adjResult.Residuals ?? new List<NetAdjBaselineResidual>())
            {
                // Each row carries only its end names and residuals; DX, DY, DZ, Length, FixRate
                // and the σ fields stay 0.
                data.Baselines.Add(new GnssBaselineData
                {
                    FromName = r.FromName,
                    ToName = r.ToName,
                    ResidualVX = r.V_DX,
                    ResidualVY = r.V_DY,
                    ResidualVZ = r.V_DZ,
                });
            }

            return data;
        }

        /// <summary>
        /// Purpose, WorkVolume, ObsDate and the receiver fields stay empty. An empty Grade or
        /// CoordSys falls back to 3級 or Ⅱ here, which the loader alone does not do because it
        /// replaces only null.
        /// </summary>
        private static GnssReportData CreateBase(GnssReportInputInfo info)
        {
            return new GnssReportData
            {
                ProjectName = info.ProjectName,
                AreaName = info.AreaName,
                PlanOrg = info.PlanOrg,
                WorkOrg = info.WorkOrg,
                Inspector = info.Inspector,
                ChiefEngineer = info.ChiefEngineer,
                Operator = info.Operator,
                Period = info.Period,
                AdjDate = info.AdjDate,
                Grade = string.IsNullOrEmpty(info.Grade) ? "3級" : info.Grade,
                CoordSys = string.IsNullOrEmpty(info.CoordSys) ? "Ⅱ" : info.CoordSys,
                Software = "NormeTro Sigma",
                GeodesyResult = "測地成果2024",
                GeoidModel = "ジオイド2024 日本とその周辺",
            };
        }
    }
}
