/*
 * Holds the data of a GNSS baseline network. Survey points carry geodetic, ECEF and display
 * coordinates with their precisions, baselines carry ECEF component differences with covariances,
 * and loops carry closure errors. NetworkGraph owns the three lists together with counters. Its
 * redundancy formulas use the TotalPoints and TotalBaselines properties rather than the list
 * sizes, so those counts must be set first. It can also build an undirected neighbour map from the
 * baselines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 基準点（測量点）
    /// </summary>
    public class SurveyPoint
    {
        /// <summary>点ID（整数）</summary>
        public int Id { get; set; }

        /// <summary>点名</summary>
        public string Name { get; set; }

        /// <summary>緯度（度）</summary>
        public double Lat { get; set; }

        /// <summary>経度（度）</summary>
        public double Lon { get; set; }

        /// <summary>楕円体高（m）</summary>
        public double Height { get; set; }

        /// <summary>標準偏差 N</summary>
        public double SdN { get; set; } = 0.02;

        /// <summary>標準偏差 E</summary>
        public double SdE { get; set; } = 0.02;

        /// <summary>標準偏差 U</summary>
        public double SdU { get; set; } = 0.03;

        /// <summary>固定点であるかどうか</summary>
        public bool IsFixed { get; set; }

        /// <summary>地図上の表示座標（Xメートル単位）</summary>
        public double DisplayX { get; set; }

        /// <summary>地図上の表示座標（Yメートル単位）</summary>
        public double DisplayY { get; set; }

        /// <summary>ECEF X座標（メートル）</summary>
        public double X { get; set; }

        /// <summary>ECEF Y座標（メートル）</summary>
        public double Y { get; set; }

        /// <summary>ECEF Z座標（メートル）</summary>
        public double Z { get; set; }

        /// <summary>共分散 NE</summary>
        public double SdNE { get; set; }

        /// <summary>共分散 EU</summary>
        public double SdEU { get; set; }

        /// <summary>共分散 UN</summary>
        public double SdUN { get; set; }
    }

    /// <summary>
    /// 基線（2点間のベクトル）
    /// </summary>
    public class Baseline
    {
        /// <summary>基線ID</summary>
        public int Id { get; set; }

        /// <summary>始点ID</summary>
        public int FromPointId { get; set; }

        /// <summary>終点ID</summary>
        public int ToPointId { get; set; }

        /// <summary>
        /// ΔX成分（メートル）
        /// </summary>
        public double DX { get; set; }

        /// <summary>
        /// ΔY成分（メートル）
        /// </summary>
        public double DY { get; set; }

        /// <summary>
        /// ΔZ成分（メートル）
        /// </summary>
        public double DZ { get; set; }

        /// <summary>共分散 XX</summary>
        public double Sxx { get; set; }

        /// <summary>共分散 YY</summary>
        public double Syy { get; set; }

        /// <summary>共分散 ZZ</summary>
        public double Szz { get; set; }

        /// <summary>共分散 XY</summary>
        public double Sxy { get; set; }

        /// <summary>共分散 XZ</summary>
        public double Sxz { get; set; }

        /// <summary>共分散 YZ</summary>
        public double Syz { get; set; }

        /// <summary>基線長（メートル）</summary>
        public double Length { get; set; }

        /// <summary>FIX率（%）</summary>
        public double FixRate { get; set; }

        /// <summary>選択状態（チェックボックス）</summary>
        public bool IsSelected { get; set; } = true;

        /// <summary>冗長基線かどうか</summary>
        public bool IsRedundant { get; set; }
    }

    /// <summary>
    /// 閉合環
    /// </summary>
    public class NetworkLoop
    {
        /// <summary>環を構成する点ID列</summary>
        public List<int> PointIds { get; set; } = new List<int>();

        /// <summary>環を構成する基線ID列</summary>
        public List<int> BaselineIds { get; set; } = new List<int>();

        /// <summary>環の閉合誤差ベクトル</summary>
        public double ClosureErrorX { get; set; }
        public double ClosureErrorY { get; set; }
        public double ClosureErrorZ { get; set; }
        /// <summary>
        /// Total closure and the X, Y, Z components are stored separately, and nothing in this
        /// class derives one from the others.
        /// </summary>
        public double ClosureErrorTotal { get; set; }

        /// <summary>環の総距離（メートル）</summary>
        public double TotalLength { get; set; }

        /// <summary>閉合誤差対長さの比</summary>
        public double RelativeError { get; set; }

        /// <summary>許容範囲内かどうか</summary>
        public bool IsAcceptable { get; set; }
    }

    /// <summary>
    /// 基線網（点・基線・閉合環と統計情報）
    /// </summary>
    public class NetworkGraph
    {
        /// <summary>点リスト</summary>
        public List<SurveyPoint> Points { get; set; } = new List<SurveyPoint>();

        /// <summary>基線リスト</summary>
        public List<Baseline> Baselines { get; set; } = new List<Baseline>();

        /// <summary>閉合環リスト</summary>
        public List<NetworkLoop> Loops { get; set; } = new List<NetworkLoop>();

        /// <summary>点数</summary>
        public int TotalPoints { get; set; }

        /// <summary>固定点数</summary>
        public int FixedPoints { get; set; }

        /// <summary>基線数</summary>
        public int TotalBaselines { get; set; }

        /// <summary>独立基線数 = 点数 - 1</summary>
        public int IndependentBaselines { get; set; }

        /// <summary>冗長基線数 = 基線数 - 独立基線数</summary>
        public int RedundantBaselines { get; set; }

        /// <summary>冗長度</summary>
        public int Redundancy { get; set; }

        /// <summary>
        /// 独立基線数を計算（N = n - 1）
        /// </summary>
        public int CalculateIndependentBaselines()
        {
            // Uses the stored TotalPoints rather than Points.Count. Zero points give 0 instead of
            // -1. For example, 6 points give 5 independent baselines.
            return Math.Max(0, TotalPoints - 1);
        }

        /// <summary>
        /// 冗長度を計算（r = m - (n-1)）
        /// </summary>
        public int CalculateRedundancy()
        {
            // Reuses the same n - 1 rule, so it shares the dependence on TotalPoints being set.
            int independentBaselines = CalculateIndependentBaselines();
            // For example, 6 points and 8 baselines give 8 - 5 = 3. A network with fewer baselines
            // than n - 1 gives 0 rather than a negative value.
            return Math.Max(0, TotalBaselines - independentBaselines);
        }

        /// <summary>
        /// 隣接リストを取得
        /// </summary>
        public Dictionary<int, List<int>> GetAdjacencyList()
        {
            var adjacencyList = new Dictionary<int, List<int>>();

            // Each point gets an entry, even a point with no baselines, so a lookup by any listed
            // point id finds at least an empty list.
            foreach (var point in Points)
            {
                // With duplicate point ids, the later point replaces the earlier empty list. This
                // happens before any neighbours are added, so nothing is lost.
                adjacencyList[point.Id] = new List<int>();
            }

            // Each baseline is added in both directions, making the map undirected. IsSelected and
            // IsRedundant are not checked, so every baseline counts, and a repeated baseline adds
            // the neighbour twice.
            foreach (var baseline in Baselines)
            {
                // An endpoint that is not in Points is skipped. If only one end is known, only
                // that end's list gets the neighbour.
                if (adjacencyList.ContainsKey(baseline.FromPointId))
                {
                    adjacencyList[baseline.FromPointId].Add(baseline.ToPointId);
                }

                // This mirrors the forward direction, so a well-formed baseline appears in the
                // lists of both of its endpoints.
                if (adjacencyList.ContainsKey(baseline.ToPointId))
                {
                    adjacencyList[baseline.ToPointId].Add(baseline.FromPointId);
                }
            }

            // Keys are point ids, and values are neighbour ids in baseline order.
            return adjacencyList;
        }
    }
}
