namespace BaselineSolver.Models
{
    /// <summary>
    /// 測位エポックの品質フィルタ。ratio 閾値 → 位置ジャンプ → 移動平均からの kσ の順に
    /// 不良エポックを除外する。位置は PositionDataPoint の CoordX/CoordY（m）と Height で比べる。
    /// </summary>
    public class QualityFilter
    {
        private readonly FilterSettings _settings;

        public QualityFilter(FilterSettings settings)
        {
            _settings = settings;
        }

        public FilterResult ApplyFilter(List<PositionDataPoint> data)
        {
            // OriginalData is the input list itself. The stages mark the input points in place, so
            // afterwards it also holds the rejected points, flagged invalid.
            var result = new FilterResult { OriginalData = data, TotalPoints = data.Count, Settings = _settings };

            // The ratio test covers every epoch, including ones already invalid on entry. The
            // later stages look only at epochs that are still valid.
            foreach (var p in data.Where(p => p.Ratio < _settings.MinRatioThreshold))
                Reject(p, $"ratio {p.Ratio:F1} < {_settings.MinRatioThreshold:F1}", () => result.RejectedByRatio++);

            if (_settings.EnableJumpDetection)
            {
                PositionDataPoint? prev = null;
                foreach (var p in data.Where(p => p.IsValid))
                {
                    if (prev != null)
                    {
                        p.DeltaX = p.CoordX - prev.CoordX;
                        p.DeltaY = p.CoordY - prev.CoordY;
                        p.DeltaZ = p.Height - prev.Height;
                        p.Distance = Math.Sqrt(p.DeltaX * p.DeltaX + p.DeltaY * p.DeltaY + p.DeltaZ * p.DeltaZ);
                        if (p.Distance > _settings.JumpThresholdMeters)
                        {
                            Reject(p, $"ジャンプ {p.Distance:F3} m", () => result.RejectedByJump++);
                            continue; // 次のエポックは直前の有効エポックと比べる
                        }
                    }
                    prev = p;
                }
            }

            var valid = data.Where(p => p.IsValid).ToList();
            if (_settings.Enable3SigmaFilter && valid.Count >= _settings.MinValidDataCount)
            {
                // All residuals come from the same list before any 3σ rejection, so rejecting an
                // epoch here doesn't shift other epochs' windows.
                var residuals = valid.Select((p, i) => Residual(valid, i)).ToList();
                // This is an RMS about zero, not a spread about the mean. If every residual is 0,
                // sigma is 0 and no epoch is rejected, because the test is strict.
                double sigma(Func<(double X, double Y, double H), double> c) =>
                    Math.Sqrt(residuals.Average(r => c(r) * c(r)));
                double sx = sigma(r => r.X), sy = sigma(r => r.Y), sh = sigma(r => r.H);
                double k = _settings.SigmaMultiplier;
                for (int i = 0; i < valid.Count; i++)
                {
                    var r = residuals[i];
                    // One component beyond k·σ is enough to reject the epoch.
                    if (Math.Abs(r.X) > k * sx || Math.Abs(r.Y) > k * sy || Math.Abs(r.H) > k * sh)
                        Reject(valid[i], $"{k:F1}σ 超過", () => result.RejectedBy3Sigma++);
                }
            }

            result.FilteredData = data.Where(p => p.IsValid).ToList();
            result.ValidPoints = result.FilteredData.Count;
            return result;
        }

        /// <summary>中心移動平均（窓 MovingAverageWindow、自身を含む）からの偏差</summary>
        private (double X, double Y, double H) Residual(List<PositionDataPoint> valid, int i)
        {
            // A window of 5 gives half = 2, i.e. five epochs. An even window of 4 also gives half
            // = 2, and a window of 0 or 1 gives half = 0, so every residual is then 0.
            int half = Math.Max(1, _settings.MovingAverageWindow) / 2;
            // Near the start the window is cut short rather than shifted: i = 0 with half = 2
            // takes epochs 0..2. At the end, Take just returns fewer.
            var window = valid.Skip(Math.Max(0, i - half)).Take(2 * half + 1 - Math.Max(0, half - i)).ToList();
            return (valid[i].CoordX - window.Average(p => p.CoordX),
                    valid[i].CoordY - window.Average(p => p.CoordY),
                    valid[i].Height - window.Average(p => p.Height));
        }

        private static void Reject(PositionDataPoint p, string reason, Action count)
        {
            p.IsValid = false;
            p.RejectReasons.Add(reason);
            count();
        }
    }
}
