/*
 * Computes dilution-of-precision values from satellite elevation and azimuth, either for one epoch
 * or for a time series. Calculate builds the geometry matrix, forms HᵀH, inverts it by
 * Gauss-Jordan elimination and takes square roots of sums of the inverse's diagonal.
 * CalculateSeries groups records by epoch, picks one record per satellite, filters them and passes
 * each epoch to Calculate. Failures come back as DopResult.Invalid carrying the satellite count.
 */
using BaselineSolver.Analysis;

namespace BaselineSolver.Services;

/// <summary>
/// 幾何配置行列 H（n×4：[-cosE·sinAz, -cosE·cosAz, -sinE, 1]）から
/// GDOP/PDOP/HDOP/VDOP/TDOP を算出するサービス。
/// </summary>
public sealed class DopCalculationService
{
    /// <summary>
    /// usedSatellites = 測位に使用した衛星（仰角マスク除外後、1衛星1レコード）。
    /// </summary>
    public DopResult Calculate(DateTime timestamp,
        IReadOnlyList<SatStatRecord> usedSatellites)
    {
        int n = usedSatellites.Count;
        // Four unknowns, three for position and one for the clock, need at least four satellites;
        // the count is kept in the invalid result so callers can tell this case apart from a
        // singular geometry.
        if (n < 4) return DopResult.Invalid(timestamp, n);

        var H = new double[n, 4];
        for (int i = 0; i < n; i++)
        {
            double el = usedSatellites[i].Elevation * Math.PI / 180.0;
            double az = usedSatellites[i].Azimuth * Math.PI / 180.0;
            double cosElev = Math.Cos(el);
            H[i, 0] = -cosElev * Math.Sin(az);
            H[i, 1] = -cosElev * Math.Cos(az);
            H[i, 2] = -Math.Sin(el);
            H[i, 3] = 1.0;
        }

        var N = Multiply_HtH(H, n);
        // This point is reached only with four or more satellites, so an invalid result from here
        // always has a SatelliteCount of at least 4.
        if (!TryInvert4x4(N, out var V))
            return DopResult.Invalid(timestamp, n);

        double qN = V[0, 0], qE = V[1, 1], qU = V[2, 2], qT = V[3, 3];

        // The diagonal follows the column order of H: the first two entries are horizontal, the
        // third is vertical and the fourth is the clock. GDOP sums all four entries and PDOP sums
        // the first three.
        return new DopResult
        {
            Epoch = timestamp,
            Gdop = SafeSqrt(qN + qE + qU + qT),
            Pdop = SafeSqrt(qN + qE + qU),
            Hdop = SafeSqrt(qN + qE),
            Vdop = SafeSqrt(qU),
            Tdop = SafeSqrt(qT),
            SatelliteCount = n,
            IsInvalid = false
        };
    }

    /// <summary>
    /// エポックごとの DOP。各エポックで衛星ごとに周波数の最小のレコードを1つ取り、
    /// 仰角マスク以上（validOnly なら有効なものだけ）で計算する。
    /// </summary>
    public IEnumerable<DopResult> CalculateSeries(
        IEnumerable<SatStatRecord> records, double maskAngleDeg, bool validOnly)
    {
        foreach (var epoch in records.GroupBy(r => r.Epoch).OrderBy(g => g.Key))
        {
            // The lowest-Freq record is picked before the validity and mask filter is applied, so
            // a satellite whose lowest-frequency record fails that filter is dropped even if
            // another of its frequencies would pass.
            var used = epoch.GroupBy(r => r.SatId)
                .Select(g => g.OrderBy(r => r.Freq).First())
                .Where(r => (!validOnly || r.Valid) && r.Elevation >= maskAngleDeg)
                .ToList();
            yield return Calculate(epoch.Key, used);
        }
    }

    /// <summary>
    /// Zero or negative variances produced by rounding yield 0 instead of NaN.
    /// </summary>
    private static double SafeSqrt(double v) => v > 0 ? Math.Sqrt(v) : 0.0;

    private static double[,] Multiply_HtH(double[,] h, int n)
    {
        var r = new double[4, 4];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double sum = 0;
                for (int k = 0; k < n; k++)
                    sum += h[k, i] * h[k, j];
                r[i, j] = sum;
            }
        return r;
    }

    /// <summary>4×4 行列の逆行列（掃き出し法）。特異なら false。</summary>
    private static bool TryInvert4x4(double[,] m, out double[,] inv)
    {
        // Elimination works on a copy, so the caller's matrix is left unchanged.
        var a = (double[,])m.Clone();
        inv = new double[4, 4];
        for (int i = 0; i < 4; i++) inv[i, i] = 1.0;

        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            double max = Math.Abs(a[col, col]);
            for (int r = col + 1; r < 4; r++)
                if (Math.Abs(a[r, col]) > max) { max = Math.Abs(a[r, col]); pivot = r; }
            // A column with no pivot above 1e-12 means HᵀH is singular, for example when every
            // satellite has the same azimuth and elevation and all rows of H are identical. In
            // that case inv holds partial values and is ignored by the caller.
            if (max < 1e-12) return false;
            if (pivot != col) { SwapRows(a, col, pivot, 4); SwapRows(inv, col, pivot, 4); }

            double d = a[col, col];
            for (int j = 0; j < 4; j++) { a[col, j] /= d; inv[col, j] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = a[r, col];
                if (f == 0) continue;
                for (int j = 0; j < 4; j++)
                {
                    a[r, j] -= f * a[col, j];
                    inv[r, j] -= f * inv[col, j];
                }
            }
        }
        return true;
    }

    private static void SwapRows(double[,] m, int r1, int r2, int nDim)
    {
        for (int c = 0; c < nDim; c++)
        {
            double tmp = m[r1, c]; m[r1, c] = m[r2, c]; m[r2, c] = tmp;
        }
    }
}
