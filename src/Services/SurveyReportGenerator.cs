/*
 * Turns multi-session GNSS processing output into a survey report model, then renders that model
 * as a fixed-layout Japanese text document. Two builders fill the same SurveyReport shape: one
 * from per-point session averages, one from a least-squares network adjustment. Both sort points
 * by name, number them in that order, and add plane rectangular coordinates and geoid-based
 * elevations through CoordinateConverter and GeoidCorrection, writing failures into the point's
 * Remarks instead of throwing. ExportToText reads only the finished report, so output from either
 * builder can be passed to it. The class is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 成果簿SurveyReport生成ユーティリティ（UI非依存）
    /// MultiSessionResult + MultiPointAverageResult → SurveyReport 変換
    /// </summary>
    public static class SurveyReportGenerator
    {
        /// <summary>
        /// 多セッション処理結果から成果簿データを生成
        /// </summary>
        public static SurveyReport CreateSurveyReport(
            MultiSessionResult multiSessionResult,
            MultiPointAverageResult averageResult,
            string projectName,
            string surveyArea,
            bool includePlaneCoordinates = true,
            bool includeElevation = true)
        {
            // Header fields come straight from the inputs. SurveyDate is the time of generation,
            // not of observation, and the precision averages are copied from averageResult rather
            // than recomputed from the points built below.
            var report = new SurveyReport
            {
                ProjectName          = projectName,
                SurveyArea           = surveyArea,
                SurveyPurpose        = "基準点測量",
                SurveyDate           = DateTime.Now,
                SessionCount         = multiSessionResult.Sessions.Count,
                AverageHorizontalPrecision = averageResult.AverageHorizontalPrecision,
                AverageVerticalPrecision   = averageResult.AverageVerticalPrecision,
            };

            // 成果値から座標系（平面直角座標系）を推定して Notes に記載
            if (averageResult.Points.Any())
            {
                // The zone in Notes is estimated from whichever point comes first in
                // averageResult.Points in its given order, not in name order, so other points can
                // still get a different zone in their own conversion below; with no points, Notes
                // stays unset.
                var firstAvg = averageResult.Points.First();
                int estimatedZone = CoordinateConverter.EstimateZoneNumber(
                    firstAvg.MeanLat, firstAvg.MeanLon);
                report.Notes = $"平面直角座標系：{CoordinateConverter.GetZoneName(estimatedZone)}\n" +
                               $"（自動推定）\n\n" +
                               $"ジオイド高：国土地理院「ジオイド2024 日本とその周辺」を使用";
            }

            int pointNo = 1;
            // Point numbers follow the name-sorted order, so names given as B then A become A =
            // No.1 and B = No.2.
            foreach (var avgPoint in averageResult.Points.OrderBy(p => p.PointName))
            {
                // Values are copied one-to-one from the averaged point, and only the grade is
                // mapped to display text. A point is accepted for any grade other than Poor, and
                // ObservationDate is the generation time.
                var reportPoint = new SurveyReportPoint
                {
                    PointNo                  = $"No.{pointNo}",
                    PointName                = avgPoint.PointName,
                    Latitude                 = avgPoint.MeanLat,
                    Longitude                = avgPoint.MeanLon,
                    EllipsoidHeight          = avgPoint.MeanHeight,
                    HorizontalPrecision      = avgPoint.HorizontalPrecision,
                    VerticalPrecision        = avgPoint.VerticalPrecision,
                    SessionCount             = avgPoint.TotalSessionCount,
                    StdDevLat                = avgPoint.StdDevLat,
                    StdDevLon                = avgPoint.StdDevLon,
                    StdDevHeight             = avgPoint.StdDevHeight,
                    ConfidenceIntervalLat    = avgPoint.ConfidenceIntervalLat,
                    ConfidenceIntervalLon    = avgPoint.ConfidenceIntervalLon,
                    ConfidenceIntervalHeight = avgPoint.ConfidenceIntervalHeight,
                    QualityGrade             = GetQualityGradeString(avgPoint.QualityGrade),
                    IsAccepted               = avgPoint.QualityGrade != QualityGrade.Poor,
                    ObservationDate          = DateTime.Now,
                };

                // 平面直角座標変換
                if (includePlaneCoordinates)
                {
                    try
                    {
                        // The zone is estimated per point, so each point is projected in the zone
                        // its own position falls in. CoordinateSystemNo, X and Y are written only
                        // after both calls succeed, so they are either all set or all unset.
                        int zone = CoordinateConverter.EstimateZoneNumber(
                            reportPoint.Latitude, reportPoint.Longitude);
                        var (x, y) = CoordinateConverter.ConvertToPlaneRectangular(
                            reportPoint.Latitude, reportPoint.Longitude, zone);
                        reportPoint.CoordinateSystemNo = zone;
                        reportPoint.X = x;
                        reportPoint.Y = y;
                    }
                    catch (Exception ex)
                    {
                        // Remarks is assigned here rather than appended; a later geoid message is
                        // appended after this text.
                        reportPoint.Remarks = $"平面直角座標変換エラー: {ex.Message}";
                    }
                }

                // 標高計算（ジオイド補正）
                if (includeElevation)
                {
                    try
                    {
                        // A null result means no geoid value at this position. Elevation is then
                        // left unset, and the elevation table in ExportToText skips the point.
                        var geoidHeightNullable = GeoidCorrection.CalculateGeoidHeight(
                            reportPoint.Latitude, reportPoint.Longitude);

                        if (geoidHeightNullable.HasValue)
                        {
                            double geoidHeight = geoidHeightNullable.Value;
                            reportPoint.GeoidHeight = geoidHeight;
                            reportPoint.GeoidModel  = "ジオイド2024 日本とその周辺";
                            // Orthometric height is ellipsoid height minus geoid height: h =
                            // 45.123 m and N = 36.789 m give H = 8.334 m.
                            reportPoint.Elevation   = reportPoint.EllipsoidHeight - geoidHeight;
                        }
                        else
                        {
                            // Appending to a null Remarks yields just this text with its leading
                            // space, because string concatenation treats null as empty.
                            reportPoint.Remarks += " ジオイド高計算不可（範囲外の可能性）";
                        }
                    }
                    catch (Exception ex)
                    {
                        reportPoint.Remarks += $" 標高計算エラー: {ex.Message}";
                    }
                }

                // Fix率（観測値から）
                if (multiSessionResult.PointStats.ContainsKey(avgPoint.PointName))
                {
                    // PointStats is keyed by point name. A point with no entry or no observations
                    // keeps the default FixRate; otherwise FixRate is the plain mean over
                    // observations, each counting once.
                    var stats = multiSessionResult.PointStats[avgPoint.PointName];
                    if (stats.Observations.Any())
                    {
                        reportPoint.FixRate = stats.Observations.Average(o => o.FixRate);
                    }
                }

                report.Points.Add(reportPoint);
                pointNo++;
            }

            // 最大精度値を設定
            if (report.Points.Any())
            {
                // The maximum is the largest, that is the poorest, precision value among the
                // points; with no points both maxima keep their defaults.
                report.MaxHorizontalPrecision = report.Points.Max(p => p.HorizontalPrecision);
                report.MaxVerticalPrecision   = report.Points.Max(p => p.VerticalPrecision);
            }

            return report;
        }

        /// <summary>
        /// 成果簿をテキスト形式でエクスポート
        /// </summary>
        public static string ExportToText(SurveyReport report)
        {
            // The report is written top to bottom as one string: header, equipment, quality
            // summary, a per-point tree, then tables. The plane-coordinate and elevation tables
            // appear only when at least one point has X or Elevation respectively.
            var sb = new StringBuilder();

            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                  公共測量成果簿");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();
            sb.AppendLine($"事業名　　　：{report.ProjectName}");
            sb.AppendLine($"測量地域　　：{report.SurveyArea}");
            sb.AppendLine($"測量目的　　：{report.SurveyPurpose}");
            sb.AppendLine($"測量方法　　：{report.SurveyMethod}");
            sb.AppendLine($"実施日　　　：{report.SurveyDate:yyyy年MM月dd日}");
            // A null contractor, surveyor or equipment field prints a placeholder instead of an
            // empty value.
            sb.AppendLine($"受注者　　　：{report.Contractor ?? "（未入力）"}");
            sb.AppendLine($"作業者　　　：{report.Surveyor ?? "（未入力）"}");
            sb.AppendLine();
            sb.AppendLine("【作業規程】");
            sb.AppendLine($"準拠規程　　：{report.WorkStandard}");
            sb.AppendLine($"精度区分　　：{report.AccuracyClass}");
            sb.AppendLine($"測地基準系　：{report.GeodeticDatum}");
            sb.AppendLine();

            // The equipment block is left out entirely when no receiver is named, even if an
            // antenna is set.
            if (!string.IsNullOrEmpty(report.GnssReceiver))
            {
                sb.AppendLine("【使用機器】");
                sb.AppendLine($"GNSS受信機　：{report.GnssReceiver}");
                sb.AppendLine($"　S/N　　　　：{report.ReceiverSerialNo ?? "（未入力）"}");
                sb.AppendLine($"アンテナ　　：{report.Antenna ?? "（未入力）"}");
                sb.AppendLine($"　S/N　　　　：{report.AntennaSerialNo ?? "（未入力）"}");
                sb.AppendLine();
            }

            sb.AppendLine("【精度管理】");
            sb.AppendLine($"セッション数　　　　：{report.SessionCount}");
            sb.AppendLine($"観測点数　　　　　　：{report.Points.Count}");
            // Precisions print in millimetres with two decimals, the unit both builders store them
            // in.
            sb.AppendLine($"平均水平精度　　　　：{report.AverageHorizontalPrecision:F2} mm");
            sb.AppendLine($"平均垂直精度　　　　：{report.AverageVerticalPrecision:F2} mm");
            sb.AppendLine($"最大水平精度　　　　：{report.MaxHorizontalPrecision:F2} mm");
            sb.AppendLine($"最大垂直精度　　　　：{report.MaxVerticalPrecision:F2} mm");
            // The accepted count uses IsAccepted exactly as set by whichever builder produced the
            // report.
            int acceptedCount = report.Points.Count(p => p.IsAccepted);
            sb.AppendLine($"合格点数　　　　　　：{acceptedCount} / {report.Points.Count}");
            sb.AppendLine();

            // 観測成果（詳細）
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                    観測成果一覧");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();

            foreach (var pt in report.Points)
            {
                sb.AppendLine($"■ {pt.PointNo} {pt.PointName}");
                sb.AppendLine($"├─ 緯度（B）　　：{FormatLatitude(pt.Latitude)}");
                sb.AppendLine($"├─ 経度（L）　　：{FormatLongitude(pt.Longitude)}");
                sb.AppendLine($"├─ 楕円体高（h）：{pt.EllipsoidHeight:F4} m");

                // Plane coordinates print only when zone, X and Y are all present, which both
                // builders ensure after a successful conversion.
                if (pt.CoordinateSystemNo.HasValue && pt.X.HasValue && pt.Y.HasValue)
                {
                    sb.AppendLine($"├─ 座標系　　　　：{CoordinateConverter.GetZoneName(pt.CoordinateSystemNo.Value)}");
                    sb.AppendLine($"├─ X座標　　　　：{pt.X.Value:F3} m");
                    sb.AppendLine($"├─ Y座標　　　　：{pt.Y.Value:F3} m");
                }

                if (pt.Elevation.HasValue && pt.GeoidHeight.HasValue)
                {
                    sb.AppendLine($"├─ ジオイド高（N）：{pt.GeoidHeight.Value:F3} m");
                    sb.AppendLine($"├─ 標高（H）　　：{pt.Elevation.Value:F3} m");
                    // The formula line repeats the subtraction so it can be checked by hand. Each
                    // value is rounded to three decimals on its own, so the printed difference can
                    // differ from a recomputation by one in the last digit.
                    sb.AppendLine($"│  （計算式：h - N = {pt.EllipsoidHeight:F3} - {pt.GeoidHeight.Value:F3} = {pt.Elevation.Value:F3}）");
                }

                sb.AppendLine($"├─ 水平精度　　　：{pt.HorizontalPrecision:F2} mm");
                sb.AppendLine($"├─ 垂直精度　　　：{pt.VerticalPrecision:F2} mm");
                sb.AppendLine($"├─ セッション数　：{pt.SessionCount}");
                sb.AppendLine($"├─ Fix率　　　　：{pt.FixRate:F1} %");
                sb.AppendLine($"├─ 品質等級　　　：{pt.QualityGrade}");
                sb.AppendLine($"└─ 判定　　　　　：{(pt.IsAccepted ? "合格" : "不合格")}");
                // Remarks prints only when non-empty, indented under the point's tree.
                if (!string.IsNullOrEmpty(pt.Remarks))
                {
                    sb.AppendLine($"   備考：{pt.Remarks}");
                }
                sb.AppendLine();
            }

            // 詳細成果表（テーブル形式）
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("              詳細成果表（測地座標）");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();
            sb.AppendLine("点名　　　　緯度（度）　　　経度（度）　　　楕円体高(m)　水平精度(mm)　垂直精度(mm)　判定");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────");

            foreach (var pt in report.Points)
            {
                // Alignment specifiers pad the fields: the negative width left-aligns the name in
                // 12 characters, and positive widths right-align the numbers. Full-width
                // characters count as one character each toward these widths.
                sb.AppendLine($"{pt.PointName,-12}{pt.Latitude,14:F9}  {pt.Longitude,14:F9}  {pt.EllipsoidHeight,10:F4}  {pt.HorizontalPrecision,10:F2}  {pt.VerticalPrecision,10:F2}  {(pt.IsAccepted ? "合格" : "不合格"),6}");
            }
            sb.AppendLine();

            // 平面直角座標（X,Y）
            if (report.Points.Any(p => p.X.HasValue))
            {
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine("            詳細成果表（平面直角座標）");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine();
                sb.AppendLine("点名　　　　座標系　　X座標(m)　　　Y座標(m)　　　標高(m)　　水平精度(mm)　判定");
                sb.AppendLine("─────────────────────────────────────────────────────────────────────");

                // Only points with X are listed. A missing zone prints a placeholder, and a
                // missing elevation prints a dash.
                foreach (var pt in report.Points.Where(p => p.X.HasValue))
                {
                    string zone = pt.CoordinateSystemNo.HasValue ? CoordinateConverter.GetZoneName(pt.CoordinateSystemNo.Value) : "未設定";
                    sb.AppendLine($"{pt.PointName,-12}{zone,-10}{pt.X.Value,12:F3}  {pt.Y.Value,12:F3}  {(pt.Elevation.HasValue ? pt.Elevation.Value.ToString("F3") : "-"),10}  {pt.HorizontalPrecision,12:F2}  {(pt.IsAccepted ? "合格" : "不合格"),6}");
                }
                sb.AppendLine();
            }

            // 標高表
            if (report.Points.Any(p => p.Elevation.HasValue))
            {
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine("                    標高成果表");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine();
                sb.AppendLine("点名　　　　楕円体高(m)　ジオイド高(m)　標高(m)　　垂直精度(mm)　備考");
                sb.AppendLine("─────────────────────────────────────────────────────────────────");

                foreach (var pt in report.Points.Where(p => p.Elevation.HasValue))
                {
                    // GeoidModel fills the last column; both builders set it together with
                    // Elevation, so points from either builder show the model name here.
                    sb.AppendLine($"{pt.PointName,-12}{pt.EllipsoidHeight,11:F4}  {(pt.GeoidHeight.HasValue ? pt.GeoidHeight.Value.ToString("F3") : "-"),12}  {pt.Elevation.Value,9:F3}  {pt.VerticalPrecision,12:F2}  {pt.GeoidModel}");
                }
                sb.AppendLine();
            }

            // 標準偏差と信頼区間
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                  標準偏差・信頼区間");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();
            sb.AppendLine("点名　　　　緯度σ(秒)　経度σ(秒)　高さσ(mm)　95%CI_B(秒)　95%CI_L(秒)　95%CI_h(mm)");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────");

            foreach (var pt in report.Points)
            {
                // Convert StdDev from degrees to arcsec for display
                double stdLatSec  = pt.StdDevLat * 3600;
                // Standard deviations are held in degrees for latitude and longitude and in metres
                // for height. Multiplying by 3600 and 1000 gives arc-seconds and millimetres, e.g.
                // 4.49e-8° × 3600 ≈ 0.000162″.
                double stdLonSec  = pt.StdDevLon * 3600;
                double stdHeightMm = pt.StdDevHeight * 1000;

                // Convert CI from degrees/m to arcsec/mm for display
                double ciLatSec  = pt.ConfidenceIntervalLat * 3600;
                // Confidence intervals get the same scaling as the standard deviations.
                double ciLonSec  = pt.ConfidenceIntervalLon * 3600;
                double ciHeightMm = pt.ConfidenceIntervalHeight * 1000;

                sb.AppendLine($"{pt.PointName,-12}{stdLatSec,10:F4}  {stdLonSec,10:F4}  {stdHeightMm,9:F2}  {ciLatSec,12:F4}  {ciLonSec,12:F4}  {ciHeightMm,11:F2}");
            }
            sb.AppendLine();

            sb.AppendLine("【備考】");
            // Notes from either builder print verbatim, including their embedded line breaks.
            if (!string.IsNullOrEmpty(report.Notes))
            {
                sb.AppendLine(report.Notes);
            }
            sb.AppendLine();
            sb.AppendLine("※ ジオイド高は国土地理院「ジオイド2024 日本とその周辺」を使用。");
            sb.AppendLine("※ 標高 = 楕円体高 - ジオイド高");
            sb.AppendLine();
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            // This timestamp is taken at export time and can differ from the SurveyDate recorded
            // when the report was built.
            sb.AppendLine($"作成日時：{DateTime.Now:yyyy年MM月dd日 HH時mm分}");
            sb.AppendLine($"作成ソフト：NormeTro Sigma (RTK/VRS 基線解析・平均計算システム)");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

            return sb.ToString();
        }

        /// <summary>
        /// 緯度を度分秒形式に変換
        /// </summary>
        private static string FormatLatitude(double degrees)
        {
            // Splits decimal degrees into degrees, minutes and seconds by truncation: 35.123456
            // gives 35 degrees, minutes 7.40736 → 7, seconds 0.40736 × 60 = 24.4416, printed as
            // 35°07′24.441600″.
            int deg = (int)degrees;
            double minNumeric = (degrees - deg) * 60;
            int min = (int)minNumeric;
            double sec = (minNumeric - min) * 60;
            return $"{deg}°{min:D2}′{sec:F6}″";
        }

        /// <summary>
        /// 経度を度分秒形式に変換
        /// </summary>
        private static string FormatLongitude(double degrees)
        {
            // Same truncating split as FormatLatitude; a longitude above 99 degrees simply prints
            // three degree digits.
            int deg = (int)degrees;
            double minNumeric = (degrees - deg) * 60;
            int min = (int)minNumeric;
            double sec = (minNumeric - min) * 60;
            return $"{deg}°{min:D2}′{sec:F6}″";
        }

        /// <summary>
        /// 品質等級をString化
        /// </summary>
        private static string GetQualityGradeString(QualityGrade grade)
        {
            // Any enum value not listed maps to the unknown label.
            return grade switch
            {
                QualityGrade.Excellent => "優秀",
                QualityGrade.Good      => "良好",
                QualityGrade.Fair      => "許容",
                QualityGrade.Poor      => "要再観測",
                _                      => "不明"
            };
        }

        /// <summary>
        /// NetworkAdjustmentResultから成果簿データを生成（網平均法の結果を使用）
        /// </summary>
        public static SurveyReport CreateSurveyReportFromNetworkAdj(
            MultiSessionResult multiSessionResult,
            NetworkAdjustmentResult adjResult,
            string projectName,
            string surveyArea)
        {
            // Notes records the adjustment's unit-weight sigma in exponential form with three
            // decimals, the degrees of freedom and the iteration count. Unlike the averaging
            // builder it names no zone, because zones are estimated per point below.
            var report = new SurveyReport
            {
                ProjectName   = projectName,
                SurveyArea    = surveyArea,
                SurveyPurpose = "基準点測量",
                SurveyDate    = DateTime.Now,
                SessionCount  = multiSessionResult.Sessions.Count,
                Notes         = $"座標値は3次元網平均計算（最小二乗法）により決定。\n" +
                                $"σ₀={adjResult.UnitWeightSigma:E3}  " +
                                $"自由度={adjResult.DegreesOfFreedom}  " +
                                $"反復{adjResult.IterationCount}回\n\n" +
                                $"平面直角座標系：（自動推定）\n" +
                                $"ジオイド高：国土地理院「ジオイド2024 日本とその周辺」を使用"
            };

            int pointNo = 1;
            // Points are sorted by name, and this set keeps only the first entry seen for each
            // name. OrderBy is stable, so that entry is the first in adjResult.Points' original
            // order. Later duplicates are skipped without using up a point number.
            var processed = new HashSet<string>();

            foreach (var adjPt in adjResult.Points.OrderBy(p => p.Name))
            {
                if (processed.Contains(adjPt.Name)) continue;
                processed.Add(adjPt.Name);

                bool isFixed = adjPt.IsFixed;
                // Sigmas arrive in metres and are scaled to millimetres. SigmaH alone decides the
                // grade and acceptance below.
                double horizPrec = adjPt.SigmaH * 1000.0;  // m → mm
                double vertPrec  = adjPt.SigmaZ * 1000.0;

                // 非固定点で sigma≈0 かつ観測値がある場合は精度を 0 とする
                if (!isFixed && horizPrec < 1e-6 &&
                    multiSessionResult.PointStats.TryGetValue(adjPt.Name, out var stats2) &&
                    stats2.Observations.Any())
                {
                    // For a free point whose horizontal precision is below 1e-6 mm and that has
                    // observations in PointStats, both precisions become exactly 0, including the
                    // vertical one even when SigmaZ is larger.
                    horizPrec = 0.0;
                    vertPrec  = 0.0;
                }

                // 標準偏差を度・メートルに変換（CI計算用）
                double latRad  = adjPt.Lat_Adj * Math.PI / 180.0;
                // Metre sigmas become degrees through a metres-per-degree figure, scaled by
                // cos(latitude) for longitude. The cosine is clamped to 1e-6 so the division stays
                // finite near the poles. At 35° the cosine is about 0.819, so a SigmaX of 0.005 m
                // becomes 0.005 / 91,190 ≈ 5.48e-8 degrees.
                double metersPerDegLat = 111319.0;
                double metersPerDegLon = 111319.0 * Math.Max(Math.Cos(latRad), 1e-6);
                // SigmaY is used as the north component and SigmaX as the east component.
                double stdDevLat   = adjPt.SigmaY / metersPerDegLat;   // degrees
                double stdDevLon   = adjPt.SigmaX / metersPerDegLon;   // degrees
                double stdDevHeight = adjPt.SigmaZ;                    // metres
                // Each 95% half-width is 1.96 times the standard deviation, matching the 95%CI
                // columns that ExportToText prints.
                double ciLat  = stdDevLat  * 1.96;
                double ciLon  = stdDevLon  * 1.96;
                double ciHeight = stdDevHeight * 1.96;

                // Grades follow horizontal precision in mm: fixed points first, then at most 5 is
                // "優秀", at most 10 "良好", at most 20 "許容", otherwise "要再観測". So 7.3 mm grades "良好"
                // and is accepted, while 20.1 mm is rejected. Fixed points are accepted whatever
                // their sigma.
                var reportPoint = new SurveyReportPoint
                {
                    PointNo                  = $"No.{pointNo}",
                    PointName                = adjPt.Name,
                    Latitude                 = adjPt.Lat_Adj,
                    Longitude                = adjPt.Lon_Adj,
                    EllipsoidHeight          = adjPt.H_Adj,
                    HorizontalPrecision      = horizPrec,
                    VerticalPrecision        = vertPrec,
                    IsAccepted               = isFixed || horizPrec <= 20.0,
                    ObservationDate          = DateTime.Now,
                    QualityGrade             = isFixed ? "固定点" :
                                               horizPrec <= 5.0 ? "優秀" :
                                               horizPrec <= 10.0 ? "良好" :
                                               horizPrec <= 20.0 ? "許容" : "要再観測",
                    Remarks                  = isFixed ? "網平均計算固定点" : null,
                    StdDevLat                = stdDevLat,
                    StdDevLon                = stdDevLon,
                    StdDevHeight             = stdDevHeight,
                    ConfidenceIntervalLat    = ciLat,
                    ConfidenceIntervalLon    = ciLon,
                    ConfidenceIntervalHeight = ciHeight,
                };

                // PointStats から Fix 率などを補完
                if (multiSessionResult.PointStats.TryGetValue(adjPt.Name, out var stats) &&
                    stats.Observations.Any())
                {
                    // Here SessionCount is the number of observations for the point. A point
                    // without PointStats keeps the default FixRate and SessionCount.
                    reportPoint.FixRate = stats.Observations.Average(o => o.FixRate);
                    reportPoint.SessionCount = stats.Observations.Count;
                }

                // 平面直角座標変換
                try
                {
                    // Unlike the averaging builder, conversion and geoid steps always run here.
                    // Errors are appended to Remarks, which for fixed points already holds the
                    // fixed-point note.
                    int zone = CoordinateConverter.EstimateZoneNumber(
                        reportPoint.Latitude, reportPoint.Longitude);
                    var (x, y) = CoordinateConverter.ConvertToPlaneRectangular(
                        reportPoint.Latitude, reportPoint.Longitude, zone);
                    reportPoint.CoordinateSystemNo = zone;
                    reportPoint.X = x;
                    reportPoint.Y = y;
                }
                catch (Exception ex)
                {
                    reportPoint.Remarks += $" 平面直角座標変換エラー: {ex.Message}";
                }

                // ジオイド補正による標高計算
                try
                {
                    // When no geoid value is returned, elevation is left unset and no remark is
                    // added.
                    var geoidH = GeoidCorrection.CalculateGeoidHeight(
                        reportPoint.Latitude, reportPoint.Longitude);
                    if (geoidH.HasValue)
                    {
                        reportPoint.GeoidHeight = geoidH.Value;
                        reportPoint.GeoidModel  = "ジオイド2024 日本とその周辺";
                        reportPoint.Elevation   = reportPoint.EllipsoidHeight - geoidH.Value;
                    }
                }
                catch (Exception ex)
                {
                    reportPoint.Remarks += $" 標高計算エラー: {ex.Message}";
                }

                report.Points.Add(reportPoint);
                // pointNo advances only when a point is added, so the numbers have no gaps.
                pointNo++;
            }

            // 平均・最大水平精度の算出
            var nonFixedPoints = report.Points.Where(p => p.QualityGrade != "固定点").ToList();
            // Fixed points are recognized by the grade text set above, so changing that label
            // changes this filter. If every point is fixed, all points are used; with no points,
            // the summary keeps its defaults.
            if (nonFixedPoints.Any())
            {
                report.AverageHorizontalPrecision = nonFixedPoints.Average(p => p.HorizontalPrecision);
                report.AverageVerticalPrecision   = nonFixedPoints.Average(p => p.VerticalPrecision);
                report.MaxHorizontalPrecision     = nonFixedPoints.Max(p => p.HorizontalPrecision);
                report.MaxVerticalPrecision       = nonFixedPoints.Max(p => p.VerticalPrecision);
            }
            else if (report.Points.Any())
            {
                report.AverageHorizontalPrecision = report.Points.Average(p => p.HorizontalPrecision);
                report.AverageVerticalPrecision   = report.Points.Average(p => p.VerticalPrecision);
                report.MaxHorizontalPrecision     = report.Points.Max(p => p.HorizontalPrecision);
                report.MaxVerticalPrecision       = report.Points.Max(p => p.VerticalPrecision);
            }

            // The returned report has the same shape as the averaging builder's, so ExportToText
            // handles both. Fields not set here keep whatever SurveyReport initializes them to.
            return report;
        }
    }
}
