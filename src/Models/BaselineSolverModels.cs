/*
 * Builds and checks the per-point constraint set for a baseline adjustment. The two factory
 * methods copy every point of a NetworkGraph into a CoordinateConstraint, mark the chosen points
 * as fixed on all three axes and the rest as free, then recount. AddFixedPoint and AddKnownPoint
 * change an existing entry in place and recount as well. Validate and CalculateDegreesOfFreedom
 * read only the cached counts, so UpdateStatistics has to run after any direct edit of
 * Constraints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 点の座標拘束設定
    /// </summary>
    public class CoordinateConstraint
    {
        /// <summary>点情報</summary>
        public int PointId { get; set; }
        /// <summary>
        /// Copied from the graph point's name; Validate uses it to name the point in its warnings.
        /// </summary>
        public string PointName { get; set; }

        /// <summary>拘束タイプ</summary>
        public ConstraintType Type { get; set; }

        /// <summary>固定座標値（XYZ）</summary>
        public double? FixedX { get; set; }
        public double? FixedY { get; set; }
        public double? FixedZ { get; set; }

        /// <summary>固定座標値（緯度経度高さ）</summary>
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public double? Height { get; set; }

        /// <summary>既知点の標準偏差（準拠点の場合）</summary>
        public double? SigmaX { get; set; }
        public double? SigmaY { get; set; }
        public double? SigmaZ { get; set; }

        /// <summary>拘束の有効化（方向別）</summary>
        public bool ConstrainX { get; set; }
        public bool ConstrainY { get; set; }
        public bool ConstrainZ { get; set; }

        /// <summary>完全拘束かどうか</summary>
        public bool IsFullyConstrained => ConstrainX && ConstrainY && ConstrainZ;

        /// <summary>部分拘束かどうか</summary>
        public bool IsPartiallyConstrained => ConstrainX || ConstrainY || ConstrainZ;
    }

    /// <summary>
    /// 基線調整の拘束設定
    /// </summary>
    public class AdjustmentConstraints
    {
        /// <summary>調整モード</summary>
        public AdjustmentMode Mode { get; set; }

        /// <summary>点ごとの拘束設定リスト</summary>
        public List<CoordinateConstraint> Constraints { get; set; } = new List<CoordinateConstraint>();

        /// <summary>スケールを推定に含めるか</summary>
        public bool EstimateScale { get; set; }

        /// <summary>回転を推定に含めるか</summary>
        public bool EstimateRotation { get; set; }

        /// <summary>鉛直線偏差を推定に含めるか</summary>
        public bool EstimateDeflection { get; set; }

        /// <summary>拘束点の総数</summary>
        public int TotalPoints { get; set; }

        /// <summary>固定点数</summary>
        public int FixedPoints { get; set; }

        /// <summary>自由点数</summary>
        public int FreePoints { get; set; }

        /// <summary>半拘束点数</summary>
        public int PartiallyConstrainedPoints { get; set; }

        /// <summary>自由度</summary>
        public int Redundancy { get; set; }

        /// <summary>
        /// ネットワークグラフから拘束条件を作成
        /// </summary>
        public static AdjustmentConstraints FromNetworkGraph(NetworkGraph graph, int fixedPointId, AdjustmentMode mode = AdjustmentMode.OnePointFixed)
        {
            // All three estimation flags start false, and neither factory turns them on.
            var constraints = new AdjustmentConstraints
            {
                Mode = mode,
                EstimateScale = false,
                EstimateRotation = false,
                EstimateDeflection = false
            };

            // One constraint is made per graph point, in the graph's order, so Constraints mirrors
            // graph.Points one to one.
            foreach (var point in graph.Points)
            {
                // The point's current ECEF and geodetic values become the defaults for every
                // point, free ones included, so entries built here always have FixedX, FixedY and
                // FixedZ set.
                var constraint = new CoordinateConstraint
                {
                    PointId = point.Id,
                    PointName = point.Name,
                    // 現在の座標値をデフォルトとして設定
                    FixedX = point.X,
                    FixedY = point.Y,
                    FixedZ = point.Z,
                    Lat = point.Lat,
                    Lon = point.Lon,
                    Height = point.Height
                };

                // If fixedPointId matches no point, every entry ends up Free, and Validate then
                // reports that there is no fixed point.
                if (point.Id == fixedPointId)
                {
                    constraint.Type = ConstraintType.Fixed;
                    constraint.ConstrainX = true;
                    constraint.ConstrainY = true;
                    constraint.ConstrainZ = true;
                }
                else
                {
                    // Free points are explicitly unconstrained on all axes, so
                    // IsPartiallyConstrained is false for them.
                    constraint.Type = ConstraintType.Free;
                    constraint.ConstrainX = false;
                    constraint.ConstrainY = false;
                    constraint.ConstrainZ = false;
                }

                constraints.Constraints.Add(constraint);
            }

            // The counts must be refreshed before returning, because Validate and
            // CalculateDegreesOfFreedom read the cached values rather than the list.
            constraints.UpdateStatistics();
            return constraints;
        }

        /// <summary>
        /// 複数点固定の拘束条件を作成
        /// </summary>
        public static AdjustmentConstraints FromMultipleFixedPoints(NetworkGraph graph, List<int> fixedPointIds)
        {
            // Mode is always MultiPointFixed here, whatever the number of ids passed.
            var constraints = new AdjustmentConstraints
            {
                Mode = AdjustmentMode.MultiPointFixed,
                EstimateScale = false,
                EstimateRotation = false,
                EstimateDeflection = false
            };

            foreach (var point in graph.Points)
            {
                var constraint = new CoordinateConstraint
                {
                    PointId = point.Id,
                    PointName = point.Name,
                    FixedX = point.X,
                    FixedY = point.Y,
                    FixedZ = point.Z,
                    Lat = point.Lat,
                    Lon = point.Lon,
                    Height = point.Height
                };

                // An empty list leaves every point Free. Ids that are not in the graph are
                // ignored, and repeated ids have no extra effect.
                if (fixedPointIds.Contains(point.Id))
                {
                    constraint.Type = ConstraintType.Fixed;
                    constraint.ConstrainX = true;
                    constraint.ConstrainY = true;
                    constraint.ConstrainZ = true;
                }
                else
                {
                    constraint.Type = ConstraintType.Free;
                    constraint.ConstrainX = false;
                    constraint.ConstrainY = false;
                    constraint.ConstrainZ = false;
                }

                constraints.Constraints.Add(constraint);
            }

            // Recounts for the same reason as the single-point factory.
            constraints.UpdateStatistics();
            return constraints;
        }

        /// <summary>
        /// 統計情報を更新
        /// </summary>
        public void UpdateStatistics()
        {
            // KnownPoint entries count toward TotalPoints but toward neither FixedPoints nor
            // FreePoints. For example, one Fixed, one KnownPoint and three Free entries give Total
            // 5, Fixed 1 and Free 3.
            TotalPoints = Constraints.Count;
            FixedPoints = Constraints.Count(c => c.Type == ConstraintType.Fixed);
            FreePoints = Constraints.Count(c => c.Type == ConstraintType.Free);
            // Only entries constrained on one or two axes count here. Entries built by the
            // factories are all-or-nothing, so this is 0 unless an entry's axis flags are edited
            // directly.
            PartiallyConstrainedPoints = Constraints.Count(c => c.IsPartiallyConstrained && !c.IsFullyConstrained);
        }

        /// <summary>
        /// 自由度を計算
        /// </summary>
        public int CalculateDegreesOfFreedom(int observationCount)
        {
            // Only free points add unknowns, three each. For example, 4 free points give 12
            // parameters, and 18 observations then give 6.
            int freeParameters = FreePoints * 3; // X, Y, Z(h) の3パラメータ
            // The result is not clamped, so it goes negative when there are fewer observations
            // than unknowns.
            return observationCount - freeParameters;
        }

        /// <summary>
        /// 固定点を追加
        /// </summary>
        public void AddFixedPoint(int pointId, double x, double y, double z)
        {
            // Only the first entry with this id is changed. An unknown id changes nothing, but the
            // statistics are still recomputed.
            var constraint = Constraints.FirstOrDefault(c => c.PointId == pointId);
            if (constraint != null)
            {
                constraint.Type = ConstraintType.Fixed;
                constraint.FixedX = x;
                constraint.FixedY = y;
                constraint.FixedZ = z;
                constraint.ConstrainX = true;
                constraint.ConstrainY = true;
                constraint.ConstrainZ = true;
            }
            // Recounting moves the point from FreePoints to FixedPoints if it was free before.
            UpdateStatistics();
        }

        /// <summary>
        /// 準拠点を追加
        /// </summary>
        public void AddKnownPoint(int pointId, double x, double y, double z,
            double sigmaX, double sigmaY, double sigmaZ)
        {
            // Same lookup rule as AddFixedPoint: only the first match is changed, and an unknown
            // id is a no-op.
            var constraint = Constraints.FirstOrDefault(c => c.PointId == pointId);
            if (constraint != null)
            {
                // A known point is constrained on all axes and keeps its sigmas, but it leaves
                // both the Fixed and the Free counts after the recount.
                constraint.Type = ConstraintType.KnownPoint;
                constraint.FixedX = x;
                constraint.FixedY = y;
                constraint.FixedZ = z;
                constraint.SigmaX = sigmaX;
                constraint.SigmaY = sigmaY;
                constraint.SigmaZ = sigmaZ;
                constraint.ConstrainX = true;
                constraint.ConstrainY = true;
                constraint.ConstrainZ = true;
            }
            // Keeps the counts consistent with the new type.
            UpdateStatistics();
        }

        /// <summary>
        /// 拘束設定を検証
        /// </summary>
        public ValidationResult Validate()
        {
            // IsValid starts true and is set false only by errors. Warnings alone never change it.
            var result = new ValidationResult();

            // 最低1点は固定点が必要
            if (FixedPoints == 0)
            {
                // A set whose only anchors are KnownPoint entries also ends up here, because
                // FixedPoints counts only the Fixed type.
                result.IsValid = false;
                result.Errors.Add("少なくとも1点を固定点として設定する必要があります");
            }

            // 全点が固定の場合も問題
            if (FreePoints == 0)
            {
                // Both checks can fire together. For example, an empty constraint list produces
                // both errors.
                result.IsValid = false;
                result.Errors.Add("全ての点が固定されています。調整対象の自由点が必要です");
            }

            // 固定座標が未設定の場合
            foreach (var c in Constraints.Where(c => c.Type == ConstraintType.Fixed || c.Type == ConstraintType.KnownPoint))
            {
                // Any missing axis value triggers a single warning for that point.
                if (!c.FixedX.HasValue || !c.FixedY.HasValue || !c.FixedZ.HasValue)
                {
                    result.Warnings.Add($"点 {c.PointName} の固定座標が未設定です");
                }
            }

            // The caller must check IsValid and the Errors list; this method does not throw.
            return result;
        }
    }

    /// <summary>
    /// 検証結果
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Starts valid, so a result with no errors added reports success.
        /// </summary>
        public bool IsValid { get; set; } = true;
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Derived from Warnings on each read, so it stays in step with the list.
        /// </summary>
        public bool HasWarnings => Warnings.Count > 0;
    }
}
