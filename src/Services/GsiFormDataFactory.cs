/*
 * Builds the GSI-style report form (GsiFormData) from solver results, letting an optional
 * gnss_report_input.json next to the executable override or replace the report's own values.
 * FromSurveyReport loads that JSON once and then fills, in a fixed sequence, the header and period
 * fields, quality texts, the point table, accuracy rows, new-point sigmas, quality items, the
 * adjustment summary and the baseline table. For each table it picks exactly one source by
 * priority: JSON structured data first, then adjustment or preparation results, then per-session
 * results. The new-point sigmas and the JSON accuracy row read form.SurveyPoints, so the point
 * table must be filled before them. ParseD and GetStr turn JSON strings into values that tolerate
 * absence, giving NaN or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 解析結果からGSI様式入力データを生成するファクトリクラス
    /// gnss_report_input.json があればその内容を優先して使用する
    /// </summary>
    public static class GsiFormDataFactory
    {
        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        private static readonly string JsonFileName = "gnss_report_input.json";

        /// <summary>
        /// gnss_report_input.json を読み込んで返す。
        /// </summary>
        public static GnssReportJson? LoadJson()
        {
            // A missing file returns null; every later json?.X ?? report.Y then falls back to the
            // report value.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, JsonFileName);
            if (!File.Exists(path)) return null;
            // Any read or deserialization exception also yields null, so a malformed file behaves
            // like an absent one.
            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // Case-insensitive matching lets JSON keys differ in casing from the
                // GnssReportJson property names.
                return JsonSerializer.Deserialize<GnssReportJson>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// SurveyReportからGsiFormDataを生成
        /// </summary>
        public static GsiFormData FromSurveyReport(
            SurveyReport report,
            PreparationReport? prepReport = null,
            NetworkAdjustmentResult? adjResult = null,
            MultiSessionResult? multiSession = null,
            List<SessionResult>? sessionResults = null)
        {
            // The file is re-read on every call, so edits take effect without a restart.
            var json = LoadJson();
            // The ?? operator only tests for null, so an empty string in the JSON still wins over
            // the report value. Contractor feeds two fields and Surveyor feeds three when the JSON
            // is silent.
            var form = new GsiFormData
            {
                WorkName      = json?.ProjectName ?? report.ProjectName,
                AreaName      = json?.AreaName    ?? report.SurveyArea,
                PlanOrg       = json?.PlanOrg     ?? report.Contractor,
                WorkOrg       = json?.WorkOrg     ?? report.Contractor,
                Surveyor      = json?.Operator    ?? report.Surveyor,
                ChiefEngineer = json?.ChiefEngineer ?? report.Surveyor,
                Inspector     = json?.Inspector   ?? report.Surveyor,
                Purpose       = "基準点測量"
            };

            // json からプロジェクト情報を補完
            form.Period      = json?.Period     ?? report.SurveyDate.ToString("yyyy年MM月dd日");
            // Without AdjDate the creation date is today's local date.
            form.CreateDate  = json?.AdjDate    ?? DateTime.Now.ToString("yyyy年MM月dd日");
            // This is only a provisional ObsDate: a proj_start range below replaces it, and
            // session times replace that, so session results win when present.
            form.ObsDate     = json?.Period     ?? report.SurveyDate.ToString("yyyy年MM月dd日");

            // These values are constants and do not depend on any input.
            form.GeodeticSystem = "測地成果2011";
            form.GeoidModel     = "日本のジオイド2024";
            form.GeoidVersion   = "1";
            form.Grade          = json?.Grade      ?? "４級基準点";
            form.ProductName    = json?.ProjectName ?? report.ProjectName;
            form.ReceiverModel  = report.GnssReceiver;
            form.ReceiverSerial = report.ReceiverSerialNo;
            form.AntennaModel   = report.Antenna;
            form.AntennaSerial  = report.AntennaSerialNo;
            form.ElevMask       = "15°";

            form.Quality_Pos           = "水平位置精度 ≦ 0.020m";
            form.QualityMethod_Pos     = "網平均計算による標準偏差";
            // Averages are printed with two decimals, e.g. 8.126 becomes "8.13 mm".
            form.QualityResult_Pos     = $"{report.AverageHorizontalPrecision:F2} mm";
            form.Quality_Theme         = "垂直位置精度 ≦ 0.020m";
            form.QualityMethod_Theme   = "網平均計算による標準偏差";
            form.QualityResult_Theme   = $"{report.AverageVerticalPrecision:F2} mm";

            // json から proj 情報で上書き
            if (json?.Proj is { } proj)
            {
                // GetStr returns null for a missing key; the property must be a JSON string or
                // null, because JsonElement.GetString throws for numbers or objects, and that
                // exception is not caught here.
                form.WorkVolume = GetStr(proj, "proj_area");
                var start = GetStr(proj, "proj_start");
                // If proj_end is absent the range ends empty, e.g. "R6.4.1 ～ ".
                if (start != null && !string.IsNullOrEmpty(start))
                    form.ObsDate = $"{start} ～ {GetStr(proj, "proj_end")}";
            }

            // MultiSession から観測情報を補完
            if (multiSession != null)
            {
                // JSON baselines can overwrite this later with their own session count.
                form.SessionInfo = $"{multiSession.TotalSessions} セッション";
                // This is filled only when proj_area gave nothing; it counts points whose
                // QualityGrade is not "固定点".
                if (string.IsNullOrEmpty(form.WorkVolume))
                    form.WorkVolume = $"新点 {report.Points.Count(p => p.QualityGrade != "固定点")} 点";
            }

            // SessionResultsから観測期間を計算
            if (sessionResults != null && sessionResults.Any())
            {
                // The list is taken in its given order, not sorted, so the period assumes
                // chronological sessions; DateTime.MinValue marks an unset time.
                var first = sessionResults.First();
                var last  = sessionResults.Last();
                if (first.StartTime != DateTime.MinValue)
                    form.ObsDate = $"{first.StartTime:yyyy年MM月dd日} ～ {last.EndTime:yyyy年MM月dd日}";
                // This averages durations over sessions with both times set, e.g. 2 h and 3 h give
                // "2.5 h（平均）"; with none valid, DefaultIfEmpty yields "0.0 h（平均）" instead of
                // Average throwing.
                form.ObsTime = sessionResults
                    .Where(s => s.StartTime != DateTime.MinValue && s.EndTime != DateTime.MinValue)
                    .Select(s => (s.EndTime - s.StartTime).TotalHours)
                    .DefaultIfEmpty(0)
                    .Average()
                    .ToString("F1") + " h（平均）";
            }

            // ── 点成果表: json.structured.points を優先 ───────────────
            if (json?.Structured?.Points?.Any() == true)
            {
                // A non-empty JSON point list fully replaces report.Points for the point table.
                foreach (var p in json.Structured.Points)
                {
                    // Missing or unparsable fields become NaN rather than failing the whole point.
                    var lat    = ParseD(p.Lat);
                    var lon    = ParseD(p.Lon);
                    var h      = ParseD(p.H);
                    var x      = ParseD(p.X);
                    var y      = ParseD(p.Y);
                    var sx     = ParseD(p.Sx);
                    var sh     = ParseD(p.Sh);

                    // ジオイド高を計算し、標高を求める
                    double? geoidH = null, elev = null;
                    try
                    {
                        // A NaN position or any exception from the geoid lookup leaves both geoid
                        // height and elevation null; otherwise elevation = H − N, e.g. 45.300 −
                        // 36.800 = 8.500.
                        geoidH = GeoidCorrection.CalculateGeoidHeight(lat, lon);
                        if (geoidH.HasValue)
                            elev = h - geoidH.Value;  // ★ Elev = H - N
                    }
                    catch { }

                    // 座標系番号 + 平面直角座標: json の座標系を優先
                    var csName = json.CoordSys;
                    // The zone is estimated from position only when the JSON names no coordinate
                    // system and latitude and longitude both parsed.
                    if (string.IsNullOrEmpty(csName) && !double.IsNaN(lat) && !double.IsNaN(lon))
                    {
                        try
                        {
                            int csNo = CoordinateConverter.EstimateZoneNumber(lat, lon);
                            csName = CoordinateConverter.GetZoneName(csNo);
                            // 座標値が未保存の場合は計算で補完
                            if (double.IsNaN(x) || double.IsNaN(y))
                            {
                                // If either plane coordinate is missing, both are replaced by the
                                // computed pair, so X and Y come from one source.
                                var xy = CoordinateConverter.ConvertToPlaneRectangular(lat, lon, csNo);
                                x = xy.x;
                                y = xy.y;
                            }
                        }
                        catch { }
                    }

                    // NaN plane coordinates become null. Kind "既知点" forces that grade, otherwise
                    // the JSON grade or "４級". Sigmas are scaled by 1/1000, e.g. 12 → 0.012,
                    // matching the 0.020 allowances below; NaN stays NaN.
                    form.SurveyPoints.Add(new GsiSurveyPoint
                    {
                        PointName     = p.Name ?? "",
                        Grade         = p.Kind == "既知点" ? "既知点" : (p.Grade ?? "４級"),
                        Latitude      = lat,
                        Longitude     = lon,
                        EllipsoidHeight = h,   // ★ 表高 H をそのまま使用
                        PlaneX        = double.IsNaN(x) ? null : x,
                        PlaneY        = double.IsNaN(y) ? null : y,
                        CoordSystem   = csName,
                        GeoidHeight   = geoidH,
                        Elevation     = elev,  // ★ Elev = H - N
                        BenchmarkType = "金属標",
                        SigmaH        = sx / 1000,
                        SigmaV        = sh / 1000,
                        Location      = p.Loc,
                        Remarks       = p.Note
                    });
                }
            }
            else
            {
                // フォールバック: 従来の SurveyReport.Points を使用
                foreach (var pt in report.Points)
                {
                    // PointNo and FixRate are only available on this path; JSON points leave them
                    // at their defaults.
                    var gsiPt = new GsiSurveyPoint
                    {
                        PointName       = pt.PointName,
                        PointNo         = pt.PointNo,
                        Grade           = pt.QualityGrade == "固定点" ? "既知点" : "４級",
                        Latitude        = pt.Latitude,
                        Longitude       = pt.Longitude,
                        EllipsoidHeight = pt.EllipsoidHeight,
                        PlaneX          = pt.X,
                        PlaneY          = pt.Y,
                        CoordSystem     = pt.CoordinateSystemNo.HasValue
                            ? CoordinateConverter.GetZoneName(pt.CoordinateSystemNo.Value)
                            : null,
                        GeoidHeight     = pt.GeoidHeight,
                        Elevation       = pt.Elevation,
                        BenchmarkType   = "金属標",
                        SigmaH          = pt.HorizontalPrecision / 1000,
                        SigmaV          = pt.VerticalPrecision / 1000,
                        FixRate         = pt.FixRate,
                        Remarks         = pt.Remarks,
                    };

                    // 各セッション観測値の平均で Fix率 を上書き
                    if (multiSession != null &&
                        multiSession.PointStats.TryGetValue(pt.PointName, out var stats) &&
                        stats.Observations.Any())
                    {
                        // The per-session mean, matched by point name, replaces the report's Fix
                        // rate only when observations exist for that point.
                        gsiPt.FixRate = stats.Observations.Average(o => o.FixRate);
                    }

                    form.SurveyPoints.Add(gsiPt);
                }
            }

            // 精度管理表
            // 路線別1行
            if (json?.Structured?.Net != null)
            {
                // 新形式: json.structured.net.sigma0 が最優先
                var net = json.Structured.Net!;
                // This is a single route row joining every form point name with "・"; route length
                // and side count are left unset on this path.
                form.AccuracyRows.Add(new AccuracyRow
                {
                    RouteNo     = "1",
                    PointNo     = string.Join("・", form.SurveyPoints.Select(p => p.PointName)),
                    SigmaUnit   = net.Sigma0 ?? "-",
                    AllowRange  = "3.0",
                    Remarks     = net.Result ?? "-"
                });
            }
            else if (adjResult != null)
            {
                // Names come from report.Points here, not form.SurveyPoints. Route length is the
                // sum of adjusted baseline lengths, e.g. 120.4 + 85.3 → "205.7 m"; without a graph
                // both fields show "-".
                form.AccuracyRows.Add(new AccuracyRow
                {
                    RouteNo = "1",
                    PointNo = string.Join("・", report.Points.Select(p => p.PointName)),
                    RouteLength = prepReport?.AdjustedGraph?.Baselines != null
                        ? $"{prepReport.AdjustedGraph.Baselines.Sum(b => b.Length):F1} m" : "-",
                    SideCount   = prepReport?.AdjustedGraph?.Baselines?.Count.ToString() ?? "-",
                    SigmaUnit   = adjResult.UnitWeightSigma.ToString("F6"),
                    AllowRange  = "3.0",
                    Remarks     = adjResult.IsSuccess ? "収束" : "未収束"
                });
            }
            else if (sessionResults != null && sessionResults.Any())
            {
                // This writes one row per session, listing that session's file names; no sigma is
                // available, so it shows "-".
                foreach (var sess in sessionResults)
                {
                    form.AccuracyRows.Add(new AccuracyRow
                    {
                        RouteNo    = sess.SessionNo.ToString(),
                        PointNo    = string.Join("・", sess.Results.Select(r => r.FileName)),
                        SigmaUnit  = "-",
                        AllowRange = "3.0",
                        Remarks    = sess.IsValid ? "正常" : (sess.ErrorMessage ?? "エラー")
                    });
                }
            }

            // 新点基線誤差
            foreach (var pt in form.SurveyPoints.Where(p => p.Grade != "既知点"))
            {
                // Every point not graded "既知点" is listed, whichever source filled the point table.
                form.NewPointSigmas.Add(new NewPointSigma
                {
                    PointNo    = pt.PointName,
                    SigmaH     = pt.SigmaH,
                    AllowH     = "0.020",
                    SigmaV     = pt.SigmaV,
                    AllowV     = "0.020"
                });
            }

            // 計算処理結果表: json.structured.net から表示
            var netResult = json?.Structured?.Net?.Result ?? "合格";
            // Precision passes at 20 mm or less inclusive, so 20.00 passes and 20.01 fails. The χ²
            // verdict defaults to "合格" without JSON net data. Completeness always counts
            // report.Points, even when the JSON supplied the point table.
            form.QualityItems.AddRange(new[]
            {
                new QualityItem
                {
                    Element     = "位置正確度",
                    Requirement = "水平位置精度 ≦ 0.020m",
                    Method      = "網平均計算による標準偏差",
                    Result      = $"{report.AverageHorizontalPrecision:F2} mm\u3000{(report.AverageHorizontalPrecision <= 20 ? "合格" : "不合格")}"
                },
                new QualityItem
                {
                    Element     = "高さ正確度",
                    Requirement = "垂直位置精度 ≦ 0.020m",
                    Method      = "網平均計算による標準偏差",
                    Result      = $"{report.AverageVerticalPrecision:F2} mm\u3000{(report.AverageVerticalPrecision <= 20 ? "合格" : "不合格")}"
                },
                new QualityItem
                {
                    Element     = "χ²検定",
                    Requirement = json?.Structured?.Net?.Chi2Lim != null ? $"χ²≦ {json.Structured.Net.Chi2Lim}" : "-",
                    Method      = "χ²検定（95%信頼区間）",
                    Result      = $"χ²={json?.Structured?.Net?.Chi2 ?? "-"}\u3000{netResult}"
                },
                new QualityItem
                {
                    Element     = "完全性",
                    Requirement = $"全観測点 {report.Points.Count} 点",
                    Method      = "成果品目録との照合",
                    Result      = $"{report.Points.Count(p => p.IsAccepted)} 点合格"
                }
            });

            // 調整計算結果サマリー
            if (json?.Structured?.Net != null)
            {
                // Degrees of freedom and sigma come from JSON strings through ParseD; a missing
                // degrees of freedom is recorded as 0. The JSON gives no iteration count, so it is
                // recorded as 0.
                var net = json.Structured.Net!;
                double f = ParseD(net.F);
                // Converged is true only for the exact string "合格"; the cast truncates, e.g.
                // "12.7" gives 12.
                form.AdjustmentSummary = new AdjSummary
                {
                    SigmaUnit        = ParseD(net.Sigma0),
                    DegreesOfFreedom = double.IsNaN(f) ? 0 : (int)f,
                    Iterations       = 0,
                    Converged        = net.Result == "合格",
                };
            }
            else if (adjResult != null)
            {
                // When neither source exists, AdjustmentSummary keeps whatever GsiFormData
                // initializes it to.
                form.AdjustmentSummary = new AdjSummary
                {
                    SigmaUnit        = adjResult.UnitWeightSigma,
                    DegreesOfFreedom = adjResult.DegreesOfFreedom,
                    Iterations       = adjResult.IterationCount,
                    Converged        = adjResult.IsSuccess
                };
            }

            // 基線測定結果表: json.structured.baselines から表示
            if (json?.Structured?.Baselines?.Any() == true)
            {
                // JSON baselines carry no Fix rate, so each row records 100.
                foreach (var bl in json.Structured.Baselines)
                {
                    form.BaselineResults.Add(new BaselineRow
                    {
                        FromPoint = bl.From ?? "",
                        ToPoint   = bl.To   ?? "",
                        DX        = ParseD(bl.DX),
                        DY        = ParseD(bl.DY),
                        DZ        = ParseD(bl.DZ),
                        Length    = ParseD(bl.Dist),
                        FixRate   = 100,
                    });
                }
                // The count ignores empty session labels, e.g. "1", "1", "2", "" gives "2 セッション".
                form.SessionInfo = $"{json.Structured.Baselines.Select(b => b.Ses).Distinct().Where(s => !string.IsNullOrEmpty(s)).Count()} セッション";
            }
            else if (prepReport?.AdjustedGraph?.Baselines != null)
            {
                var graph = prepReport.AdjustedGraph;
                foreach (var bl in graph.Baselines)
                {
                    // Points are matched by Id; an unmatched endpoint shows its numeric Id instead
                    // of a name.
                    var fromPt = graph.Points.FirstOrDefault(p => p.Id == bl.FromPointId);
                    var toPt   = graph.Points.FirstOrDefault(p => p.Id == bl.ToPointId);
                    form.BaselineResults.Add(new BaselineRow
                    {
                        FromPoint = fromPt?.Name ?? bl.FromPointId.ToString(),
                        ToPoint   = toPt?.Name   ?? bl.ToPointId.ToString(),
                        DX        = bl.DX,
                        DY        = bl.DY,
                        DZ        = bl.DZ,
                        Length    = bl.Length,
                        FixRate   = bl.FixRate
                    });
                }
            }
            else if (sessionResults != null && sessionResults.Any())
            {
                foreach (var sess in sessionResults)
                {
                    var results = sess.Results;
                    // Consecutive file pairs form rows, so n results give n − 1 rows, and sessions
                    // with zero or one result give none.
                    for (int i = 0; i < results.Count - 1; i++)
                    {
                        // This uses the current culture, unlike ParseD; a failed parse leaves the
                        // rate at 0.
                        double.TryParse(results[i].FixRate, out double fr);
                        form.BaselineResults.Add(new BaselineRow
                        {
                            FromPoint = results[i].FileName,
                            ToPoint   = results[i + 1].FileName,
                            FixRate   = fr
                        });
                    }
                }
            }

            return form;
        }

        /// <summary>
        /// Uses invariant culture and NumberStyles.Float, so "1.5e3" gives 1500, while "1,234" (no
        /// thousands flag) and blank or null input give NaN.
        /// </summary>
        private static double ParseD(string? s) =>
            string.IsNullOrWhiteSpace(s) ? double.NaN :
            double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

        /// <summary>
        /// Returns null when the key is absent, and the string value when the property is a JSON
        /// string.
        /// </summary>
        private static string? GetStr(JsonElement el, string key) =>
            el.TryGetProperty(key, out var v) ? v.GetString() : null;
    }
}
