/*
 * Runs a three-dimensional least-squares adjustment of a baseline network in earth-centred (ECEF)
 * coordinates. Execute validates the prepared graph and hands it to RunLeastSquares, which places
 * fixed and free points, then builds and solves the normal equations over several passes. It then
 * derives the standard deviations, converts the adjusted points to GRS80 latitude, longitude and
 * height, and records the baseline differences. BuildReport turns the filled result into text.
 * Every failure comes back as a result with IsSuccess false and a message, never as a thrown
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
public static class NetworkAdjustmentService
{
    /// <summary>
    /// GRS80 semi-major axis in metres, shared by both coordinate conversions.
    /// </summary>
    private const double A_GRS80 = 6378137.0;
    /// <summary>
    /// GRS80 first eccentricity squared, used in the prime-vertical radius and in the Z and
    /// latitude terms.
    /// </summary>
    private const double E2_GRS80 = 0.0066943800229;

    /// <summary>
    /// 3次元網平均計算実行
    /// </summary>
    public static NetworkAdjustmentResult Execute(PreparationReport preparation)
    {
        // The checks run from cheapest to deepest, and each returns its own message, so the caller
        // can tell which precondition failed.
        if (preparation == null || !preparation.IsReadyForAdjustment)
            return Fail("調整準備が完了していません");

        var graph = preparation.AdjustedGraph;
        if (graph == null || graph.Points.Count == 0)
            return Fail("調整用網図が空です");

        // Only the Fixed constraint type anchors the network, and without one the normal equations
        // would have no datum.
        if (!preparation.Constraints.Constraints.Any(c => c.Type == ConstraintType.Fixed))
            return Fail("固定点が設定されていません");

        // Any exception inside the solver becomes a failed result carrying the exception message.
        // This includes a duplicate free-point Id, on which ToDictionary throws.
        try
        {
            return RunLeastSquares(graph, preparation.Constraints);
        }
        catch (Exception ex)
        {
            return Fail($"計算中にエラーが発生しました: {ex.Message}");
        }
    }

    // ─── 最小二乗計算本体 ────────────────────────────────────────────────────

    private static NetworkAdjustmentResult RunLeastSquares(NetworkGraph graph, AdjustmentConstraints constraints)
    {
        var result = new NetworkAdjustmentResult();

        // ── 固定点 ECEF
        //    点に ECEF (X,Y,Z) があればそのまま使う。なければ Lat/Lon/Height から換算。
        var fixedEcef = new Dictionary<int, (double X, double Y, double Z)>();
        // Only the first constraint found for a point Id decides whether it is fixed. Points with
        // no constraint, or with another constraint type, are treated as free.
        foreach (var p in graph.Points)
        {
            var c = constraints.Constraints.FirstOrDefault(cc => cc.PointId == p.Id);
            if (c?.Type != ConstraintType.Fixed) continue;
            // A point whose X, Y and Z are all exactly zero is taken to have no ECEF values, so
            // its latitude, longitude and height are converted instead.
            if (p.X != 0 || p.Y != 0 || p.Z != 0)
                fixedEcef[p.Id] = (p.X, p.Y, p.Z);
            else
                fixedEcef[p.Id] = GeodeticToECEF(p.Lat, p.Lon, p.Height);
        }

        if (!fixedEcef.Any())
            return Fail("固定点の ECEF 座標が取得できませんでした");

        // Free points all start at this one position. A baseline between two free points therefore
        // starts with its whole observed difference as misclosure.
        var firstFixedXyz = fixedEcef.Values.First();

        var allPts = graph.Points.Select(p =>
        {
            var isFixed = constraints.Constraints
                .FirstOrDefault(cc => cc.PointId == p.Id)?.Type == ConstraintType.Fixed;

            (double X, double Y, double Z) ecef;
            // Fixed points keep their ECEF values through every pass because only free points
            // receive corrections.
            if (isFixed)
                ecef = fixedEcef[p.Id];
            else
                // 未固定点の初期値：第一固定点の位置を使用
                ecef = firstFixedXyz;

            return new WorkPoint
            {
                Id       = p.Id,
                Name     = p.Name ?? p.Id.ToString(),
                IsFixed  = isFixed,
                X        = ecef.X,
                X0       = ecef.X,   // 近似値（調整前）
                Y        = ecef.Y,
                Y0       = ecef.Y,
                Z        = ecef.Z,
                Z0       = ecef.Z,
            };
        }).ToList();

        var baselines = graph.Baselines;
        if (!baselines.Any()) return Fail("基線がありません");
        // Fixed points get no columns in A, so they act as constants in the model.
        var freePoints = allPts.Where(p => !p.IsFixed).ToList();
        int u = freePoints.Count * 3;                      // 未知数
        int n = baselines.Count * 3;                       // 観測数

        if (u == 0) return Fail("自由点がありません");
        // Each baseline gives three observations and each free point three unknowns. For example,
        // 4 baselines and 3 free points give n = 12, u = 9, and 3 degrees of freedom.
        if (n < u) return Fail($"観測数({n}) < 未知数({u})：冗長性がありません");

        result.ObservationCount = n;
        result.UnknownCount = u;
        result.DegreesOfFreedom = n - u;

        // Maps each free point Id to its first column in A. For example, the third free point uses
        // columns 6, 7 and 8 for X, Y and Z.
        var ptIndex = freePoints.Select((p, i) => (p.Id, Column: i * 3))
                               .ToDictionary(x => x.Id, x => x.Column);

        // ── 反復最小二乗
        //    近似座標を徐々に改善し、基線誤差 ΔX = B(純観測) - (X2 - X1) → 0 に収束させる
        double[,] finalN  = null;
        int iter = 0;

        // The computed difference is linear in the coordinates, so one solve already reaches the
        // least-squares position. The next pass then normally yields corrections below 1e-6 m and
        // stops. The pass limit is 20.
        for (iter = 1; iter <= 20; iter++)
        {
            // A and P depend only on the baselines and on which points are free. Only L changes
            // with the current approximations.
            var A = new double[n, u];
            var P = new double[n, n];
            var L = new double[n];

            for (int bi = 0; bi < baselines.Count; bi++)
            {
                var b = baselines[bi];
                int row = bi * 3;

                var fromPt = allPts.FirstOrDefault(p => p.Id == b.FromPointId);
                var toPt   = allPts.FirstOrDefault(p => p.Id == b.ToPointId);
                // A baseline whose end point is missing from the graph leaves its three rows of A,
                // P and L at zero, so it adds nothing to N. It is still counted in n and in the
                // degrees of freedom.
                if (fromPt == null || toPt == null) continue;

                // L = 観測 − 近似値  (基線誤差)
                L[row    ] = b.DX - (toPt.X - fromPt.X);
                L[row + 1] = b.DY - (toPt.Y - fromPt.Y);
                L[row + 2] = b.DZ - (toPt.Z - fromPt.Z);

                // Each baseline is modelled as to minus from. The to-point gets +1 and the
                // from-point gets −1 on the matching axis. When an end is fixed, its columns are
                // simply absent.
                if (ptIndex.TryGetValue(b.ToPointId, out int ci)) { A[row, ci] = 1; A[row + 1, ci + 1] = 1; A[row + 2, ci + 2] = 1; }
                if (ptIndex.TryGetValue(b.FromPointId, out int ri)) { A[row, ri] = -1; A[row + 1, ri + 1] = -1; A[row + 2, ri + 2] = -1; }

                // The weight block is the inverse of the baseline's 3×3 covariance. P is therefore
                // block diagonal, and there are no weights between different baselines.
                var inv = Invert3x3(b.Sxx, b.Sxy, b.Sxz, b.Syy, b.Syz, b.Szz);
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        P[row + i, row + j] = inv[i, j];
            }

            // 再構成済みの A と P で正規方程式
            var (N, Nl) = BuildNE(A, P, L, n, u);

            // Gauss works in place, so it gets copies. That leaves N intact for the inversion that
            // yields the cofactor matrix.
            var X = Gauss((double[,])N.Clone(), (double[])Nl.Clone());

            // 残差と単位分散
            finalN = InvM(N);
            // VTPV is taken at this pass's approximations and solution. The values kept after the
            // loop are those of the last pass. With zero degrees of freedom the variance is set to
            // 0, and so every sigma becomes 0.
            double VTPV = CalcVTPV(A, P, L, X, n, u);
            result.UnitWeightVariance = result.DegreesOfFreedom > 0
                ? VTPV / result.DegreesOfFreedom : 0;
            result.UnitWeightSigma = Math.Sqrt(Math.Max(0, result.UnitWeightVariance));

            // 改正量を近似値に加算
            double maxDx = 0;
            // Corrections are applied to the free points in place. allPts holds the same objects,
            // so the later output sees the updated coordinates.
            for (int i = 0; i < freePoints.Count; i++)
            {
                freePoints[i].X += X[i * 3];
                freePoints[i].Y += X[i * 3 + 1];
                freePoints[i].Z += X[i * 3 + 2];

                double dx = Math.Sqrt(X[i*3]*X[i*3]+X[i*3+1]*X[i*3+1]+X[i*3+2]*X[i*3+2]);
                if (dx > maxDx) maxDx = dx;
            }

            // 収束判定：改正量が十分小さくなったか
            if (maxDx < 1e-6 || iter == 20) break;
        }

        // The loop always ends through its break, so iter holds the pass that stopped, from 1 to
        // 20.
        result.IterationCount = iter;

        // 各未知点の標準偏差
        for (int i = 0; i < freePoints.Count; i++)
        {
            // Each sigma is σ₀ times the square root of the matching diagonal entry of N⁻¹.
            // Negative diagonals caused by rounding are clamped to 0.
            double varX = finalN != null ? finalN[i * 3, i * 3] : 0;
            double varY = finalN != null ? finalN[i * 3 + 1, i * 3 + 1] : 0;
            double varZ = finalN != null ? finalN[i * 3 + 2, i * 3 + 2] : 0;
            freePoints[i].SigmaX = result.UnitWeightSigma * Math.Sqrt(Math.Max(0, varX));
            freePoints[i].SigmaY = result.UnitWeightSigma * Math.Sqrt(Math.Max(0, varY));
            freePoints[i].SigmaZ = result.UnitWeightSigma * Math.Sqrt(Math.Max(0, varZ));
        }

        // ── 調整済み点データ（ECEF + 測地座標）
        foreach (var pt in allPts)
        {
            // Fixed points are converted as well, and their dX, dY and dZ are 0 because they were
            // never corrected.
            var (lat, lon, h) = ECEFToGeodetic(pt.X, pt.Y, pt.Z);
            result.Points.Add(new AdjustedPointResult
            {
                Id = pt.Id, Name = pt.Name, IsFixed = pt.IsFixed,
                X_Approx = pt.X0, Y_Approx = pt.Y0, Z_Approx = pt.Z0,
                dX = pt.X - pt.X0, dY = pt.Y - pt.Y0, dZ = pt.Z - pt.Z0,
                X_Adj = pt.X, Y_Adj = pt.Y, Z_Adj = pt.Z,
                SigmaX = pt.SigmaX, SigmaY = pt.SigmaY, SigmaZ = pt.SigmaZ,
                Lat_Adj = lat, Lon_Adj = lon, H_Adj = h,
            });
        }

        // ── 基線残差
        int residualNo = 1;
        // Numbering counts only baselines whose two ends exist, so the numbers stay consecutive
        // from 1.
        foreach (var b in baselines)
        {
            var fromPt = allPts.FirstOrDefault(p => p.Id == b.FromPointId);
            var toPt   = allPts.FirstOrDefault(p => p.Id == b.ToPointId);
            if (fromPt == null || toPt == null) continue;

            result.Residuals.Add(new NetAdjBaselineResidual
            {
                Id       = residualNo++,
                FromName = fromPt.Name,
                ToName   = toPt.Name,
                Obs_DX   = b.DX, Obs_DY = b.DY, Obs_DZ = b.DZ,
                Calc_DX  = toPt.X - fromPt.X,
                Calc_DY  = toPt.Y - fromPt.Y,
                Calc_DZ  = toPt.Z - fromPt.Z,
            });
        }

        // ReportText is built last because BuildReport reads every field set above.
        result.IsSuccess = true;
        result.ReportText = BuildReport(result);
        return result;
    }

    // ─── 報告書 ─────────────────────────────────────────────────────────────

    private static string BuildReport(NetworkAdjustmentResult r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("========================================");
        sb.AppendLine("  3次元網平均計算 計算結果");
        // The timestamp is the local time at which the report is generated, not the time of the
        // computation.
        sb.AppendLine($"  {System.DateTime.Now:yyyy年MM月dd日 HH:mm:ss}");
        sb.AppendLine("========================================");
        sb.AppendLine();
        sb.AppendLine("■ 3次元網平均計算（最小二乗法）");
        sb.AppendLine();
        sb.AppendLine("【統計量】");
        sb.AppendLine($"  観測数（基線数×3）  : {r.ObservationCount}");
        sb.AppendLine($"  未知数（自由点数×3）: {r.UnknownCount}");
        sb.AppendLine($"  自由度              : {r.DegreesOfFreedom}");
        sb.AppendLine($"  収束反復数          : {r.IterationCount}");
        sb.AppendLine($"  経験的単位分散 σ₀²  : {r.UnitWeightVariance:E6}");
        // The weights are inverse baseline covariances, so σ₀ has no unit.
        sb.AppendLine($"  単位重量標準偏差 σ₀ : {r.UnitWeightSigma:E6}");
        sb.AppendLine();

        sb.AppendLine("【ECEF 座標（近似値・改正量・調整値・標準偏差）】");
        sb.AppendLine($"  {"点名",-12} {"軸",2}  {"近似値(m)",15} {"改正量(m)",11} {"調整値(m)",15} {"σ(m)",9}");
        sb.AppendLine("  " + new string('-', 78));
        foreach (var pt in r.Points)
        {
            // A star marks a fixed point, and a full-width space keeps the name column aligned for
            // free points.
            string star = pt.IsFixed ? "★" : "　";
            sb.AppendLine($"  {star}{pt.Name,-11} X  {pt.X_Approx,15:F4} {pt.dX,11:F6} {pt.X_Adj,15:F4} {pt.SigmaX,9:F6}");
            sb.AppendLine($"  {""  ,12} Y  {pt.Y_Approx,15:F4} {pt.dY,11:F6} {pt.Y_Adj,15:F4} {pt.SigmaY,9:F6}");
            sb.AppendLine($"  {""  ,12} Z  {pt.Z_Approx,15:F4} {pt.dZ,11:F6} {pt.Z_Adj,15:F4} {pt.SigmaZ,9:F6}");
            sb.AppendLine();
        }

        sb.AppendLine("【測地座標（GRS80）】");
        sb.AppendLine($"  {"点名",-12} {"緯度(°)",18} {"経度(°)",18} {"楕円体高(m)",13} {"σ水平(m)",10} {"σ3D(m)",10}");
        sb.AppendLine("  " + new string('-', 80));
        foreach (var pt in r.Points)
        {
            string star = pt.IsFixed ? "★" : "　";
            sb.AppendLine($"  {star}{pt.Name,-11} {pt.Lat_Adj,18:F8} {pt.Lon_Adj,18:F8} {pt.H_Adj,13:F4} {pt.SigmaH,10:F6} {pt.Sigma3D,10:F6}");
        }
        sb.AppendLine();

        sb.AppendLine("【基線残差】");
        sb.AppendLine($"  {"No",3} {"自",-10} {"至",-10} {"obs_DX",12} {"calc_DX",12} {"v_DX",9} {"obs_DY",12} {"calc_DY",12} {"v_DY",9} {"‖v‖",9}");
        sb.AppendLine("  " + new string('-', 100));
        foreach (var b in r.Residuals)
        {
            sb.AppendLine($"  [{b.Id,2}] {b.FromName,-10} {b.ToName,-10}");
            sb.AppendLine($"       DX: {b.Obs_DX,12:F6} {b.Calc_DX,12:F6} {b.V_DX,9:F6}");
            sb.AppendLine($"       DY: {b.Obs_DY,12:F6} {b.Calc_DY,12:F6} {b.V_DY,9:F6}");
            sb.AppendLine($"       DZ: {b.Obs_DZ,12:F6} {b.Calc_DZ,12:F6} {b.V_DZ,9:F6}");
            sb.AppendLine($"       ‖v‖={b.ResidualNorm:F6} m  ({b.ResidualNorm*1000:F2} mm)");
            sb.AppendLine();
        }

        sb.AppendLine("========================================");
        sb.AppendLine("以上");
        return sb.ToString();
    }

    // ─── 数値計算 ────────────────────────────────────────────────────────────

    private static (double[,] N, double[] Nl) BuildNE(double[,] A, double[,] P, double[] L, int n, int u)
    {
        // n is the observation count (rows of A, size of P and L) and u is the unknown count, so N
        // is unknowns × unknowns.
        double[,] N  = new double[u, u];
        double[] Nl  = new double[u];
        double[,] AP = new double[n, u];

        // AP = P·A (n×u). N = Aᵀ·AP follows, then Nl = Aᵀ·(P·L). The loops are dense, so their
        // cost grows roughly as n²·u.
        for (int i = 0; i < n; i++)
            for (int j = 0; j < u; j++)
                for (int k = 0; k < n; k++) AP[i, j] += P[i, k] * A[k, j];

        for (int i = 0; i < u; i++)
            for (int j = 0; j < u; j++)
                for (int k = 0; k < n; k++) N[i, j] += A[k, i] * AP[k, j];

        double[] PL = new double[n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) PL[i] += P[i, j] * L[j];

        for (int i = 0; i < u; i++)
            for (int j = 0; j < n; j++) Nl[i] += A[j, i] * PL[j];

        return (N, Nl);
    }

    private static double CalcVTPV(double[,] A, double[,] P, double[] L, double[] X, int n, int u)
    {
        // V = A·X − L is the residual of the linearised system. The return value is the weighted
        // sum of squares VᵀPV.
        double[] V = new double[n];
        for (int i = 0; i < n; i++)
        {
            double ax = 0;
            for (int j = 0; j < u; j++) ax += A[i, j] * X[j];
            V[i] = ax - L[i];
        }
        double vtpv = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) vtpv += V[i] * P[i, j] * V[j];
        return vtpv;
    }

    /// <summary>3x3 対称行列の逆行列。正定値でない場合は対角化して代替。</summary>
    private static double[,] Invert3x3(double sxx, double sxy, double sxz,
                                       double syy, double syz, double szz)
    {
        // 正定値判定
        if (sxx > 0 && sxx * syy - sxy * sxy > 0)
        {
            // Reached only when the first two leading minors are positive. A positive determinant
            // as well means the matrix is positive definite, so the adjugate-over-determinant
            // inverse applies.
            double det = sxx * (syy * szz - syz * syz)
                       - sxy * (sxy * szz - syz * sxz)
                       + sxz * (sxy * syz - syy * sxz);
            if (det > 0)
            {
                // Symmetric adjugate divided by det. For example, sxx=4, syy=9, szz=1 with zero
                // covariances gives det=36 and a diagonal of 9/36=0.25, 4/36≈0.111 and 36/36=1.
                return new double[,]
                {
                    {  (syy*szz - syz*syz) / det, (sxz*syz - sxy*szz) / det, (sxy*syz - syy*sxz) / det },
                    {  (sxz*syz - sxy*szz) / det, (sxx*szz - sxz*sxz) / det, (sxy*sxz - sxx*syz) / det },
                    {  (sxy*syz - syy*sxz) / det, (sxy*sxz - sxx*syz) / det, (sxx*syy - sxy*sxy) / det },
                };
            }
        }
        // フォールバック: 対角成分のみ（SPD でない場合）
        var inv = new double[3, 3];
        // In the fallback, covariances are dropped and each variance is inverted on its own. A
        // variance at or below 1e-30 gets weight 1.0.
        inv[0, 0] = sxx > 1e-30 ? 1.0 / sxx : 1.0;
        inv[1, 1] = syy > 1e-30 ? 1.0 / syy : 1.0;
        inv[2, 2] = szz > 1e-30 ? 1.0 / szz : 1.0;
        return inv;
    }

    private static double[] Gauss(double[,] m, double[] r)
    {
        int n = r.Length;
        // Gauss–Jordan elimination with partial pivoting. It clears the pivot column in every
        // other row, so r ends up holding the solution with no back-substitution. Rows at and
        // below the pivot are already zero left of column i, so the swap starts at column i. A
        // pivot below 1e-25 leaves that column uneliminated and its r entry as it stands.
        for (int i = 0; i < n; i++)
        {
            int maxRow = i;
            for (int j = i + 1; j < n; j++)
                if (Math.Abs(m[j, i]) > Math.Abs(m[maxRow, i])) maxRow = j;

            for (int j = i; j < n; j++)
            {
                double tmp = m[i, j]; m[i, j] = m[maxRow, j]; m[maxRow, j] = tmp;
            }
            double dtmp = r[i]; r[i] = r[maxRow]; r[maxRow] = dtmp;

            double diag = m[i, i];
            if (Math.Abs(diag) < 1.0e-25) continue;
            for (int j = i; j < n; j++) m[i, j] /= diag;
            r[i] /= diag;

            for (int k = 0; k < n; k++)
            {
                if (k == i) continue;
                double f = m[k, i];
                for (int j = i; j < n; j++) m[k, j] -= f * m[i, j];
                r[k] -= f * r[i];
            }
        }
        return r;
    }

    private static double[,] InvM(double[,] src)
    {
        // Gauss–Jordan on a copy of src augmented by the identity. The row operations that turn
        // the copy into the identity turn the identity into the inverse. Rows are swapped across
        // all columns because the inverse side is full.
        int n = src.GetLength(0);
        var m = (double[,])src.Clone();
        var inv = new double[n, n];
        for (int i = 0; i < n; i++) inv[i, i] = 1.0;

        for (int i = 0; i < n; i++)
        {
            int maxRow = i;
            for (int j = i + 1; j < n; j++)
                if (Math.Abs(m[j, i]) > Math.Abs(m[maxRow, i])) maxRow = j;

            for (int j = 0; j < n; j++)
            {
                double t = m[i, j]; m[i, j] = m[maxRow, j]; m[maxRow, j] = t;
                t = inv[i, j]; inv[i, j] = inv[maxRow, j]; inv[maxRow, j] = t;
            }

            double diag = m[i, i];
            if (Math.Abs(diag) < 1.0e-25) continue;
            for (int j = 0; j < n; j++)
            {
                m[i, j] /= diag;
                inv[i, j] /= diag;
            }

            for (int j = 0; j < n; j++)
            {
                if (j == i) continue;
                double f = m[j, i];
                for (int k = 0; k < n; k++)
                {
                    m[j, k] -= f * m[i, k];
                    inv[j, k] -= f * inv[i, k];
                }
            }
        }
        return inv;
    }

    // ─── ECEF 変換 ──────────────────────────────────────────────────────────

    /// <summary>測地座標 → ECEF (X, Y, Z)</summary>
    public static (double X, double Y, double Z) GeodeticToECEF(double latDeg, double lonDeg, double height)
    {
        // Degrees become radians. N is the prime-vertical radius of curvature at this latitude.
        double lat = latDeg * Math.PI / 180.0;
        double lon = lonDeg * Math.PI / 180.0;
        double sinLat = Math.Sin(lat);
        // For example, latitude 0, longitude 0 and height 0 give N = a and the point (6378137, 0,
        // 0).
        double N = A_GRS80 / Math.Sqrt(1.0 - E2_GRS80 * sinLat * sinLat);
        return (
            (N + height) * Math.Cos(lat) * Math.Cos(lon),
            (N + height) * Math.Cos(lat) * Math.Sin(lon),
            (N * (1.0 - E2_GRS80) + height) * sinLat
        );
    }

    /// <summary>ECEF (X, Y, Z) → 測地座標 (反復計算)</summary>
    public static (double Lat, double Lon, double Height) ECEFToGeodetic(double X, double Y, double Z)
    {
        // Longitude comes straight from atan2 in degrees. Only latitude needs iteration, because N
        // depends on it.
        double lon = Math.Atan2(Y, X) * 180.0 / Math.PI;
        double p = Math.Sqrt(X * X + Y * Y);
        // The starting guess uses the surface relation tan φ ≈ Z / (p·(1−e²)), which is close
        // enough for the loop to settle quickly.
        double lat = Math.Atan2(Z, p * (1.0 - E2_GRS80)); // 初期値

        // Stops when latitude changes by less than 1e-12 rad, or after 10 updates.
        for (int iter = 0; iter < 10; iter++)
        {
            double sinLat = Math.Sin(lat);
            double N = A_GRS80 / Math.Sqrt(1.0 - E2_GRS80 * sinLat * sinLat);
            double newLat = Math.Atan2(Z + E2_GRS80 * N * sinLat, p);
            if (Math.Abs(newLat - lat) < 1.0e-12) { lat = newLat; break; }
            lat = newLat;
        }
        double sinLatF = Math.Sin(lat);
        double Nf = A_GRS80 / Math.Sqrt(1.0 - E2_GRS80 * sinLatF * sinLatF);
        // Height is p / cos φ − N. For (6378137, 0, 0), p = a, φ = 0 and N = a, which gives height
        // 0.
        return (lat * 180.0 / Math.PI, lon, p / Math.Cos(lat) - Nf);
    }

    /// <summary>
    /// Builds the failure result that Execute and RunLeastSquares return for every rejected case.
    /// </summary>
    private static NetworkAdjustmentResult Fail(string msg) =>
        new NetworkAdjustmentResult { IsSuccess = false, ErrorMessage = msg };

    // ─── 内部ワーク型 ────────────────────────────────────────────────────────

    private class WorkPoint
    {
        public int    Id;
        public string Name;
        public bool   IsFixed;
        /// <summary>
        /// X, Y and Z start equal to X0, Y0 and Z0 and receive the corrections of every pass. For
        /// fixed points they stay unchanged.
        /// </summary>
        public double X, Y, Z;      // ECEF 現在値 / 調整値
        /// <summary>
        /// Set once from the starting position and never changed, so the reported correction is
        /// adjusted minus starting value.
        /// </summary>
        public double X0, Y0, Z0;   // ECEF 近似値
        public double SigmaX, SigmaY, SigmaZ;
    }
}
}
