/*
 * Finds closed loops among the usable baselines of a network and reports the summed vector
 * misclosure of each loop with a tolerance. CheckAllLoops keeps enabled baselines with both end
 * nodes and builds an undirected name graph with BuildAdjacencyGraph. FindFundamentalLoops and
 * DfsLoop then list the simple cycles of up to six points. CalculateLoopClosure walks each cycle
 * and sums the baselines with their stored direction taken into account. The class keeps no state
 * between calls, and BaselineSnoopingResult is a separate record with a derived flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 決定論的ループ閉合計算クラス (Deterministic Loop Closure Checker)
    /// 基線の接続関係から自動的に環状(Loop)を検出し、
    /// 閉合差（ΔX, ΔY, ΔZ）と理論限界公差を算定する。
    /// </summary>
    public class LoopClosureChecker
    {
        /// <summary>
        /// 全ノード・基線からループを抽出し、閉合差を算定して返す。
        /// </summary>
        public List<LoopClosureResult> CheckAllLoops(IEnumerable<NetworkNode> nodes, IEnumerable<NetworkBaseline> baselines)
        {
            var results = new List<LoopClosureResult>();

            // 1. 有効かつ両端点のある基線のみを対象とする
            var activeBaselines = baselines
                .Where(b => b.IsEnabled && b.FromNode != null && b.ToNode != null)
                .ToList();

            // 2. 各ノードの隣接リストを構築
            var adjacencyGraph = BuildAdjacencyGraph(activeBaselines);

            // 3. 閉じたループをDFS(深さ優先探索)で抽出
            var rawCycles = FindFundamentalLoops(adjacencyGraph, activeBaselines);

            foreach (var loop in rawCycles)
            {
                var loopResult = CalculateLoopClosure(loop, activeBaselines);
                if (loopResult != null)
                {
                    results.Add(loopResult);
                }
            }

            return results;
        }

        /// <summary>
        /// Vertices are keyed by node name, so nodes sharing a name merge into one vertex; parallel
        /// baselines between the same pair become one edge, stored in both directions.
        /// </summary>
        private Dictionary<string, List<string>> BuildAdjacencyGraph(List<NetworkBaseline> baselines)
        {
            var graph = new Dictionary<string, List<string>>();

            foreach (var b in baselines)
            {
                string n1 = b.FromNode.Name;
                string n2 = b.ToNode.Name;

                if (!graph.ContainsKey(n1)) graph[n1] = new List<string>();
                if (!graph.ContainsKey(n2)) graph[n2] = new List<string>();

                if (!graph[n1].Contains(n2)) graph[n1].Add(n2);
                if (!graph[n2].Contains(n1)) graph[n2].Add(n1);
            }

            return graph;
        }

        /// <summary>
        /// グラフから、頂点数6以下のループを重複なく抽出する
        /// </summary>
        private List<List<string>> FindFundamentalLoops(Dictionary<string, List<string>> graph, List<NetworkBaseline> baselines)
        {
            // Holds one canonical key per cycle and is shared across all start nodes, so each
            // cycle is reported once.
            var visitedLoops = new HashSet<string>();
            var allRawLoops = new List<List<string>>();

            // 各ノードを開始点として探索
            foreach (var startNode in graph.Keys.ToList())
            {
                // Every node is a start point. The same cycle found from other starts or in the
                // other direction is caught by the sorted edge key.
                DfsLoop(graph, startNode, startNode, new List<string> { startNode }, visitedLoops, allRawLoops, 6);
            }

            return allRawLoops;
        }

        private void DfsLoop(Dictionary<string, List<string>> graph, string current, string start, List<string> path, HashSet<string> found, List<List<string>> results, int maxDepth)
        {
            // The limit of 6 caps the path at six nodes: a six-node path may still close back to
            // the start but is not extended further.
            if (path.Count > maxDepth) return;

            if (!graph.ContainsKey(current)) return;

            foreach (var next in graph[current])
            {
                if (next == start)
                {
                    // A closure with fewer than three nodes just goes back along the edge that was
                    // used (A-B-A), so it is ignored.
                    if (path.Count >= 3)
                    {
                        // 回帰ルート検出: 巡回の辺を正規化して重複除去（同じ点で辺の違うループは別）
                        string loopKey = string.Join(",", path.Select((n, i) => path[(i + 1) % path.Count] is var m && string.CompareOrdinal(n, m) < 0 ? n + "-" + m : m + "-" + n).OrderBy(x => x, StringComparer.Ordinal));
                        if (!found.Contains(loopKey))
                        {
                            found.Add(loopKey);
                            // A copy is stored because the path list keeps changing as the search
                            // backtracks.
                            results.Add(new List<string>(path));
                        }
                    }
                }
                else if (!path.Contains(next))
                {
                    path.Add(next);
                    DfsLoop(graph, next, start, path, found, results, maxDepth);
                    // Removing the node after the call restores the path for the next neighbour.
                    path.RemoveAt(path.Count - 1);
                }
            }
        }

        private LoopClosureResult CalculateLoopClosure(List<string> loop, List<NetworkBaseline> allBaselines)
        {
            if (loop.Count < 3) return null;

            double sumDX = 0.0, sumDY = 0.0, sumDZ = 0.0;
            double totalLengthM = 0.0;
            List<NetworkBaseline> reconstructedBaselines = new List<NetworkBaseline>();

            // ループの頂点を順番通りに辿り、向きの符号を合わせて閉合差を集計
            for (int i = 0; i < loop.Count; i++)
            {
                string from = loop[i];
                string to = loop[(i + 1) % loop.Count];

                // Takes the first baseline stored from→to; if several join the pair, only that one
                // counts, and the forward direction wins over the reverse.
                var b = allBaselines.FirstOrDefault(x => x.FromNode.Name == from && x.ToNode.Name == to);
                if (b != null)
                {
                    sumDX += b.DX;
                    sumDY += b.DY;
                    sumDZ += b.DZ;
                    totalLengthM += b.Length;
                    reconstructedBaselines.Add(b);
                }
                else
                {
                    // 逆行辿りの場合
                    var reverseB = allBaselines.FirstOrDefault(x => x.FromNode.Name == to && x.ToNode.Name == from);
                    if (reverseB != null)
                    {
                        // A baseline stored the other way is subtracted, so every leg is summed in
                        // the direction of travel and an error-free loop sums to zero.
                        sumDX -= reverseB.DX;
                        sumDY -= reverseB.DY;
                        sumDZ -= reverseB.DZ;
                        totalLengthM += reverseB.Length;
                        reconstructedBaselines.Add(reverseB);
                    }
                    else
                    {
                        // With neither direction present the loop yields null, and CheckAllLoops
                        // leaves it out of the results.
                        return null;
                    }
                }
            }

            int n = loop.Count;
            // Length is in metres, so dividing by 1000 gives km.
            double totalLengthKm = totalLengthM / 1000.0;

            // 理論限界公差（ループの点数nと総延長Lを用いる）
            // 閉合差 ≤ 20 * √(max(n, L))
            double tolerance = 20.0 * Math.Sqrt(Math.Max(n, totalLengthKm));

            return new LoopClosureResult
            {
                NodeNames = new List<string>(loop),
                Baselines = reconstructedBaselines,
                ClosureX = sumDX,
                ClosureY = sumDY,
                ClosureZ = sumDZ,
                ToleranceMm = tolerance,
                TotalLengthKm = totalLengthKm
            };
        }
    }

    /// <summary>
    /// IsFlagged is worked out from the two values on each read and is true only when the statistic
    /// strictly exceeds the critical value, so an equal value is not flagged.
    /// </summary>
    public class BaselineSnoopingResult
    {
        public int Id { get; set; }
        public string FromName { get; set; }
        public string ToName { get; set; }
        public double GroupStatistic { get; set; }
        public double CriticalValue { get; set; }
        public int Redundancy { get; set; }
        public bool IsFlagged => GroupStatistic > CriticalValue;
        public double TauDx { get; set; }
        public double TauDy { get; set; }
        public double TauDz { get; set; }
        public double TauCritical { get; set; }
    }
}
