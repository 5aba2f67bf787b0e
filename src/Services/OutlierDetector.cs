/*
 * Flags outlying repeated coordinate observations of one point and reports statistics before and
 * after removing them. DetectOutliers first summarises all observations. It then runs either a
 * Grubbs test on latitude, longitude and height separately, or a fixed multiple-of-SD test, and
 * finally summarises the observations left unflagged. Both tests set IsOutlier and OutlierReason
 * on the same observation objects held in the caller's PointStatistics, and the final filter reads
 * those flags, so the caller's data is changed in place. All statistics use the population
 * standard deviation; the Grubbs path rescales it to the sample one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 外れ値検出ユーティリティクラス（Grubbs検定・簡易STD法対応）
    /// </summary>
    public class OutlierDetector
    {
        /// <summary>Grubbs検定の臨界値テーブル（0.05の有意水準に基づく）</summary>
        private static readonly Dictionary<int, double> GrubbsCriticalValues = new()
        {
            { 3, 1.155 },  { 4, 1.481 },  { 5, 1.715 },  { 6, 1.887 },  { 7, 2.020 },
            { 8, 2.126 },  { 9, 2.215 },  { 10, 2.290 }, { 11, 2.355 }, { 12, 2.412 },
            { 13, 2.462 }, { 14, 2.507 }, { 15, 2.549 }, { 16, 2.585 }, { 17, 2.620 },
            { 18, 2.651 }, { 19, 2.681 }, { 20, 2.709 }, { 25, 2.822 }, { 30, 2.908 }
        };

        /// <summary>
        /// 指定した観測点統計に対して外れ値を検出
        /// </summary>
        public static OutlierReport DetectOutliers(
            PointStatistics stats, 
            double threshold = 2.5,
            bool useGrubbsTest = true)
        {
            // The threshold is recorded on the report for both methods, but only the
            // standard-deviation test uses it; the Grubbs test takes its limit from the table.
            var report = new OutlierReport
            {
                PointName = stats.PointName,
                TotalObservations = stats.Observations.Count,
                TestMethod = useGrubbsTest ? "Grubbs" : "Standard Deviation",
                TestThreshold = threshold
            };

            // With fewer than three observations no test runs. Summary and SummaryAfterRemoval
            // become the same object, and OutlierCount is not set here.
            if (stats.Observations.Count < 3)
            {
                report.Summary = CreateSummary(stats.Observations);
                report.SummaryAfterRemoval = report.Summary;
                return report;
            }

            // 外れ値検出前の統計を計算
            report.Summary = CreateSummary(stats.Observations);

            // 各座標単位での外れ値検出
            if (useGrubbsTest)
            {
                DetectOutliersGrubbs(stats, report);
            }
            else
            {
                DetectOutliersStdDev(stats, report, threshold);
            }

            // 除外後の統計を計算
            var remainingObs = stats.Observations.Where(o => !o.IsOutlier).ToList();
            // The filter relies on the tests having set IsOutlier on the shared observation
            // objects. Observations already flagged before this call are excluded too.
            report.SummaryAfterRemoval = CreateSummary(remainingObs);
            // OutlierCount counts report entries, one per flagged session, so in the Grubbs path a
            // session that fails on several components counts once.
            report.OutlierCount = report.DetectedOutliers.Count;

            return report;
        }

        /// <summary>
        /// Grubbs検定による外れ値検出
        /// </summary>
        private static void DetectOutliersGrubbs(PointStatistics stats, OutlierReport report)
        {
            // All three components are tested on the full list, so an observation flagged for
            // latitude still takes part in the longitude and height tests.
            var observations = new List<CoordinateObservation>(stats.Observations);

            // The limit is taken once, for the full observation count, and reused for all three
            // components.
            double criticalValue = GetGrubbsCriticalValue(observations.Count);

            // 緯度の外れ値検出
            DetectOutliersForComponent(observations, 
                o => o.Lat, 
                "緯度",
                criticalValue, 
                report,
                OutlierType.LatitudeOutlier);

            // 経度の外れ値検出
            DetectOutliersForComponent(observations, 
                o => o.Lon, 
                "経度",
                criticalValue, 
                report,
                OutlierType.LongitudeOutlier);

            // 高さの外れ値検出
            DetectOutliersForComponent(observations, 
                o => o.Height, 
                "高さ",
                criticalValue, 
                report,
                OutlierType.HeightOutlier);
        }

        /// <summary>
        /// 各座標単位でのGrubbs検定実行
        /// </summary>
        private static void DetectOutliersForComponent(
            List<CoordinateObservation> observations,
            System.Func<CoordinateObservation, double> selector,
            string componentName,
            double criticalValue,
            OutlierReport report,
            OutlierType type)
        {
            // Each call tests only the single observation farthest from the mean, so each
            // component flags at most one observation.
            var values = observations.Select(selector).ToList();
            double mean = values.Average();
            // Grubbs' critical values are for the sample SD (÷ n−1), so the population SD is scaled to it.
            double stdDev = CalculateStdDev(values, mean) * Math.Sqrt(values.Count / (values.Count - 1.0));

            // Spread below 1e-10 means all values are equal and nothing can be an outlier;
            // returning here also avoids dividing by zero below.
            if (stdDev < 1e-10) return; // データのばらつきがない

            // The strictly greater comparison keeps the first of equally distant values. The index
            // cannot stay -1 past the guard above, because a nonzero spread means some value
            // differs from the mean.
            double maxDeviation = 0;
            int maxDeviationIndex = -1;

            for (int i = 0; i < values.Count; i++)
            {
                double deviation = Math.Abs(values[i] - mean);
                if (deviation > maxDeviation)
                {
                    maxDeviation = deviation;
                    maxDeviationIndex = i;
                }
            }

            // The deviation is divided by the sample standard deviation (dividing by n−1). For
            // example, a mean of 10, a deviation of 3 and an SD of 1.2 give 2.5.
            double testStatistic = maxDeviation / stdDev;

            // Example: with 5 observations the limit is 1.715, so a statistic of 1.79 flags the
            // observation and 1.70 does not.
            if (testStatistic > criticalValue)
            {
                var outlierObs = observations[maxDeviationIndex];
                
                // 同じセッションが複数の座標で外れ値として検出される可能性があるため、
                // 既に追加されたセッションか確認してマージする
                var existingOutlier = report.DetectedOutliers.FirstOrDefault(o => o.SessionNo == outlierObs.SessionNo);
                // A match means an earlier component flagged the same session. Only Type and
                // Reason change; the stored deviation, test statistic, critical value and the
                // observation's OutlierReason stay those of the first component.
                if (existingOutlier != null)
                {
                    existingOutlier.Type = OutlierType.MultipleOutlier;
                    existingOutlier.Reason += $"; {componentName}外れ値";
                }
                else
                {
                    // Setting IsOutlier on the shared observation object is what removes it from
                    // SummaryAfterRemoval.
                    outlierObs.IsOutlier = true;
                    outlierObs.OutlierReason = $"{componentName}が外れ値（Grubbs検定）";

                    // Only the deviation of the tested component is filled, as the absolute
                    // distance from the mean; the other two stay 0.
                    report.DetectedOutliers.Add(new OutlierSession
                    {
                        SessionNo = outlierObs.SessionNo,
                        Lat = outlierObs.Lat,
                        Lon = outlierObs.Lon,
                        Height = outlierObs.Height,
                        DeviationLat = type == OutlierType.LatitudeOutlier ? maxDeviation : 0,
                        DeviationLon = type == OutlierType.LongitudeOutlier ? maxDeviation : 0,
                        DeviationHeight = type == OutlierType.HeightOutlier ? maxDeviation : 0,
                        TestStatistic = testStatistic,
                        CriticalValue = criticalValue,
                        Reason = $"{componentName}: Grubbs統計量 {testStatistic:F3} > {criticalValue:F3}",
                        Type = type
                    });
                }
            }
        }

        /// <summary>
        /// 標準偏差法による外れ値検出
        /// </summary>
        private static void DetectOutliersStdDev(PointStatistics stats, OutlierReport report, double stdMultiplier)
        {
            // Means and population SDs are computed once per component, and every observation is
            // compared with them in one pass, so several observations can be flagged. With the
            // population SD, no value can lie more than (n−1)/√n SDs from the mean: about 2.475
            // for 8 observations and 2.667 for 9. The default multiplier of 2.5 can therefore flag
            // nothing with fewer than 9 observations.
            var observations = new List<CoordinateObservation>(stats.Observations);
            
            double meanLat = observations.Average(o => o.Lat);
            double meanLon = observations.Average(o => o.Lon);
            double meanHeight = observations.Average(o => o.Height);

            double stdLat = CalculateStdDev(observations.Select(o => o.Lat), meanLat);
            double stdLon = CalculateStdDev(observations.Select(o => o.Lon), meanLon);
            double stdHeight = CalculateStdDev(observations.Select(o => o.Height), meanHeight);

            foreach (var obs in observations)
            {
                bool isOutlier = false;
                var reasons = new List<string>();
                // The type starts as latitude and is replaced only when a later component fails.
                // Example: latitude and height failing give two reasons by the height check, so
                // the type becomes MultipleOutlier; longitude alone gives LongitudeOutlier;
                // latitude alone keeps the initial value.
                var outlierType = OutlierType.LatitudeOutlier;

                // Each deviation is measured in population SDs. For example, a latitude 0.00003°
                // from the mean with an SD of 0.00001° gives 3.00σ and fails a 2.5 multiplier.
                double latDev = Math.Abs(obs.Lat - meanLat) / stdLat;
                if (latDev > stdMultiplier)
                {
                    isOutlier = true;
                    reasons.Add($"緯度: {latDev:F2}σ");
                }

                double lonDev = Math.Abs(obs.Lon - meanLon) / stdLon;
                if (lonDev > stdMultiplier)
                {
                    isOutlier = true;
                    reasons.Add($"経度: {lonDev:F2}σ");
                    outlierType = isOutlier && reasons.Count > 1 ? OutlierType.MultipleOutlier : OutlierType.LongitudeOutlier;
                }

                double heightDev = Math.Abs(obs.Height - meanHeight) / stdHeight;
                if (heightDev > stdMultiplier)
                {
                    isOutlier = true;
                    reasons.Add($"高さ: {heightDev:F2}σ");
                    outlierType = isOutlier && reasons.Count > 1 ? OutlierType.MultipleOutlier : OutlierType.HeightOutlier;
                }

                if (isOutlier)
                {
                    obs.IsOutlier = true;
                    obs.OutlierReason = string.Join(", ", reasons);

                    // Deviations here are signed (observation minus mean), unlike the absolute
                    // value stored by the Grubbs path. TestStatistic is the largest of the three σ
                    // ratios, not necessarily one that failed alone.
                    report.DetectedOutliers.Add(new OutlierSession
                    {
                        SessionNo = obs.SessionNo,
                        Lat = obs.Lat,
                        Lon = obs.Lon,
                        Height = obs.Height,
                        DeviationLat = obs.Lat - meanLat,
                        DeviationLon = obs.Lon - meanLon,
                        DeviationHeight = obs.Height - meanHeight,
                        TestStatistic = Math.Max(latDev, Math.Max(lonDev, heightDev)),
                        CriticalValue = stdMultiplier,
                        Reason = string.Join(", ", reasons),
                        Type = outlierType
                    });
                }
            }
        }

        /// <summary>
        /// Grubbs検定の臨界値を取得
        /// </summary>
        private static double GetGrubbsCriticalValue(int n)
        {
            // Table sizes return their value directly. Sizes below 3 take the value for 3, and
            // sizes above 30 take the value for 30.
            if (GrubbsCriticalValues.ContainsKey(n))
                return GrubbsCriticalValues[n];

            if (n < 3) return 1.155;
            if (n > 30) return 2.908;

            // テーブルにない場合は補間
            var keys = GrubbsCriticalValues.Keys.OrderBy(k => k).ToList();
            // For n between 3 and 30 that is not in the table (21–24 or 26–29), both neighbouring
            // keys exist. A result of 0 is what LastOrDefault and FirstOrDefault return when no
            // key matches, which the two checks below handle.
            int lower = keys.LastOrDefault(k => k < n);
            int upper = keys.FirstOrDefault(k => k > n);

            if (lower == 0) return GrubbsCriticalValues[upper];
            if (upper == 0) return GrubbsCriticalValues[lower];

            // 線形補間
            double ratio = (double)(n - lower) / (upper - lower);
            // Example: n = 22 lies 2 of 5 steps from 20 to 25, so a ratio of 0.4 gives 2.709 + 0.4
            // × (2.822 − 2.709) = 2.7542.
            return GrubbsCriticalValues[lower] + ratio * (GrubbsCriticalValues[upper] - GrubbsCriticalValues[lower]);
        }

        /// <summary>
        /// 統計情報を作成
        /// </summary>
        private static StatisticalSummary CreateSummary(List<CoordinateObservation> observations)
        {
            // An empty list returns a default summary, since Average, Min and Max throw on an
            // empty sequence.
            if (!observations.Any())
                return new StatisticalSummary();

            var latValues = observations.Select(o => o.Lat).ToList();
            var lonValues = observations.Select(o => o.Lon).ToList();
            var heightValues = observations.Select(o => o.Height).ToList();

            double meanLat = latValues.Average();
            double meanLon = lonValues.Average();
            double meanHeight = heightValues.Average();

            // Every field describes the list passed in, so the same method serves both the full
            // set and the set left after removal.
            return new StatisticalSummary
            {
                Count = observations.Count,
                MeanLat = meanLat,
                MeanLon = meanLon,
                MeanHeight = meanHeight,
                StdDevLat = CalculateStdDev(latValues, meanLat),
                StdDevLon = CalculateStdDev(lonValues, meanLon),
                StdDevHeight = CalculateStdDev(heightValues, meanHeight),
                MinLat = latValues.Min(),
                MaxLat = latValues.Max(),
                MinLon = lonValues.Min(),
                MaxLon = lonValues.Max(),
                MinHeight = heightValues.Min(),
                MaxHeight = heightValues.Max(),
                RmsLat = CalculateRms(latValues, meanLat),
                RmsLon = CalculateRms(lonValues, meanLon),
                RmsHeight = CalculateRms(heightValues, meanHeight)
            };
        }

        /// <summary>
        /// 標準偏差を計算
        /// </summary>
        private static double CalculateStdDev(IEnumerable<double> values, double mean)
        {
            // Population SD: the mean of squared deviations, divided by n rather than n−1.
            // Example: 1, 2, 3 with mean 2 give √(2/3) ≈ 0.8165. Callers must pass a non-empty
            // sequence, or Average throws.
            return Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2)));
        }

        /// <summary>
        /// RMSを計算
        /// </summary>
        private static double CalculateRms(IEnumerable<double> values, double mean)
        {
            // Deviations are taken from the given mean, not from zero, so this returns the same
            // value as CalculateStdDev for the same inputs.
            return Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2)));
        }
    }
}
