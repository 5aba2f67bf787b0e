/*
 * Finds the closed loops of a baseline network, computes each loop's closure error from the
 * baseline vectors, and marks which baselines are redundant. DetectAllLoops runs a depth-first
 * search from every point over the graph's adjacency list. It normalizes each cycle so that the
 * same cycle found from another start point, or walked the other way, gives one key, and builds a
 * NetworkLoop for each new key. IdentifyRedundantBaselines builds a shortest-first spanning tree
 * with UnionFind, flags every baseline outside the tree, and writes the count back to the graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// 環検出・冗長性分析・閉合差計算サービス
/// </summary>
public static class NetworkAnalyzer
{
    /// <summary>
    /// Caps the search path, so each detected loop has between 3 and this many points.
    /// </summary>
    private const int MAX_LOOP_POINTS = 8;
    /// <summary>
    /// Caps the number of loops returned. It is checked before each start point and after each
    /// added loop, so the list never exceeds it, though the search from the current start point
    /// still runs to the end first.
    /// </summary>
    private const int MAX_LOOPS = 200;

    /// <summary>
    /// DFS による全サイクル検出
    /// </summary>
    public static List<NetworkLoop> DetectAllLoops(NetworkGraph graph)
    {
        if (graph == null || graph.Points == null || graph.Baselines == null)
            return new List<NetworkLoop>();

        var loops = new List<NetworkLoop>();
        // Keys are normalized point sequences joined with hyphens; for example, the cycles 3,1,2
        // and 2,1,3 both give the key 1-2-3.
        var seenLoops = new HashSet<string>();  // 重複検出防止
        var adjList = graph.GetAdjacencyList();

        foreach (var point in graph.Points)
        {
            if (loops.Count >= MAX_LOOPS) break;

            // Each start point gets a fresh path and visited set; the recursion adds and removes
            // its own entries, so both are empty again on return.
            var foundLoops = FindLoopsFromPoint(adjList, point.Id, new List<int>(), new HashSet<int>());
            
            foreach (var cycle in foundLoops)
            {
                // A cycle is reported once for every start point on it and once for each
                // direction, so normalizing is what removes the repeats.
                var normalized = NormalizeLoop(cycle);
                string key = string.Join("-", normalized);
                
                if (!seenLoops.Contains(key))
                {
                    seenLoops.Add(key);
                    var loop = CreateNetworkLoop(graph, normalized);
                    loops.Add(loop);
                    if (loops.Count >= MAX_LOOPS) break;
                }
            }
        }

        return loops;
    }

    /// <summary>
    /// 指定点からのサイクル検出（再帰 DFS）
    /// </summary>
    private static List<List<int>> FindLoopsFromPoint(
        Dictionary<int, List<int>> adjList,
        int startId,
        List<int> path,
        HashSet<int> visited)
    {
        var loops = new List<List<int>>();

        // Stops before adding a point once the path already holds MAX_LOOP_POINTS points.
        if (path.Count >= MAX_LOOP_POINTS)
            return loops;

        path.Add(startId);
        visited.Add(startId);

        // A point with no adjacency entry is a dead end; the push is undone so the caller's shared
        // path and visited set stay consistent.
        if (!adjList.TryGetValue(startId, out var neighbors))
        {
            path.RemoveAt(path.Count - 1);
            visited.Remove(startId);
            return loops;
        }

        foreach (var neighbor in neighbors)
        {
            // サイクル検出: 出発点に戻った（3点以上）
            if (path.Count >= 3 && neighbor == path[0])
            {
                // A copy is stored because path keeps changing as the search backtracks.
                loops.Add(new List<int>(path));
                continue;
            }

            // 訪問済みはスキップ
            if (visited.Contains(neighbor))
                continue;

            // 再帰的に探索
            var subLoops = FindLoopsFromPoint(adjList, neighbor, path, visited);
            loops.AddRange(subLoops);
        }

        // Backtracks by removing this point, so other branches may pass through it.
        path.RemoveAt(path.Count - 1);
        visited.Remove(startId);
        return loops;
    }

    /// <summary>
    /// ループを正規化（最小IDから開始、重複除去）
    /// </summary>
    private static List<int> NormalizeLoop(List<int> loop)
    {
        if (loop.Count == 0) return loop;

        // Rotates so the smallest id comes first; the search never repeats a point within a path,
        // so IndexOf finds its only occurrence.
        int minId = loop.Min();
        int minIndex = loop.IndexOf(minId);

        var rotated = new List<int>(loop.Count);
        for (int i = 0; i < loop.Count; i++)
        {
            rotated.Add(loop[(minIndex + i) % loop.Count]);
        }

        var reversed = new List<int>(rotated);
        // Reverses everything after the first element, which gives the same cycle walked the other
        // way from the same start.
        reversed.Reverse(1, reversed.Count - 1);

        // Keeps whichever direction is lexicographically smaller; e.g. 3,1,2 rotates to 1,2,3 with
        // reverse 1,3,2, and since 2 < 3 the rotation is kept.
        for (int i = 0; i < rotated.Count; i++)
        {
            if (rotated[i] < reversed[i]) return rotated;
            if (rotated[i] > reversed[i]) return reversed;
        }
        return rotated;
    }

    /// <summary>
    /// Walks consecutive point pairs and wraps from the last point back to the first.
    /// </summary>
    private static NetworkLoop CreateNetworkLoop(NetworkGraph graph, List<int> pointIds)
    {
        var loop = new NetworkLoop
        {
            PointIds = new List<int>(pointIds),
            BaselineIds = new List<int>()
        };

        double closureErrorX = 0, closureErrorY = 0, closureErrorZ = 0, totalLength = 0;

        for (int i = 0; i < pointIds.Count; i++)
        {
            int fromId = pointIds[i];
            int toId = pointIds[(i + 1) % pointIds.Count];

            // Uses the first baseline between the pair in either stored direction; a pair with no
            // baseline adds nothing to the sums or to BaselineIds.
            var baseline = graph.Baselines.FirstOrDefault(b =>
                (b.FromPointId == fromId && b.ToPointId == toId) ||
                (b.FromPointId == toId && b.ToPointId == fromId));

            if (baseline != null)
            {
                loop.BaselineIds.Add(baseline.Id);
                // A baseline stored against the walking direction is subtracted; e.g. walking 2 to
                // 3 over a baseline stored 3 to 2 adds -DX. Around a closed loop the sums are
                // ideally zero, so what remains is the misclosure.
                int direction = baseline.FromPointId == fromId ? 1 : -1;
                closureErrorX += direction * baseline.DX;
                closureErrorY += direction * baseline.DY;
                closureErrorZ += direction * baseline.DZ;
                totalLength += baseline.Length;
            }
        }

        loop.ClosureErrorX = closureErrorX;
        loop.ClosureErrorY = closureErrorY;
        loop.ClosureErrorZ = closureErrorZ;
        loop.ClosureErrorTotal = Math.Sqrt(closureErrorX * closureErrorX + 
                                           closureErrorY * closureErrorY + 
                                           closureErrorZ * closureErrorZ);
        loop.TotalLength = totalLength;
        // Misclosure per unit length; e.g. 0.01 over a total length of 200 gives 5e-5, which
        // passes the 1e-4 limit. Loops of near-zero length get 0 and so count as acceptable.
        loop.RelativeError = totalLength > 0.001 ? loop.ClosureErrorTotal / totalLength : 0;
        loop.IsAcceptable = loop.RelativeError < 0.0001;

        return loop;
    }

    /// <summary>
    /// 冗長辺の特定（全域木 / Union-Find 方式）
    /// </summary>
    public static void IdentifyRedundantBaselines(NetworkGraph graph)
    {
        if (graph == null || graph.Baselines == null || graph.Points == null) return;

        // Reset all to non-redundant first
        foreach (var b in graph.Baselines)
        {
            b.IsRedundant = false;
        }

        // Returning here leaves every flag cleared, but RedundantBaselines is not updated on this
        // path.
        if (graph.Baselines.Count == 0 || graph.Points.Count == 0) return;

        // 全域木 (Spanning Tree) の辺をベースラインとして使用し、残りを冗長と判定
        var mstBaselines = BuildMinimumSpanningTree(graph);
        var mstBaselineSet = new HashSet<int>(mstBaselines.Select(b => b.Id));

        foreach (var b in graph.Baselines)
        {
            // A baseline outside the tree joins points the tree already connects, so it is marked
            // redundant.
            b.IsRedundant = !mstBaselineSet.Contains(b.Id);
        }

        graph.RedundantBaselines = graph.Baselines.Count(b => b.IsRedundant);
    }

    private static List<Baseline> BuildMinimumSpanningTree(NetworkGraph graph)
    {
        // The structure is sized by the largest point id, so ids index its arrays directly.
        var maxPointId = graph.Points.Max(p => p.Id);
        var uf = new UnionFind(maxPointId + 1);
        var mstEdges = new List<Baseline>();

        // 長さの短いベースラインから優先的に使用してマクロな骨格を構成する
        foreach (var baseline in graph.Baselines.OrderBy(b => b.Length))
        {
            int p1 = baseline.FromPointId;
            int p2 = baseline.ToPointId;

            // A baseline whose ends lie in separate components joins the tree; one whose ends are
            // already joined is skipped. OrderBy is stable, so baselines of equal length keep
            // their input order.
            if (uf.Find(p1) != uf.Find(p2))
            {
                mstEdges.Add(baseline);
                uf.Union(p1, p2);
            }
        }

        return mstEdges;
    }
}

/// <summary>
/// Union-Find データ構造（冗長辺の特定用）
/// </summary>
public class UnionFind
{
    /// <summary>
    /// Parent index of each element; an element that is its own parent is a root.
    /// </summary>
    private readonly int[] _parent;
    /// <summary>
    /// Upper bound on tree height, used to keep trees shallow when joining.
    /// </summary>
    private readonly int[] _rank;

    public UnionFind(int size)
    {
        _parent = new int[size];
        _rank = new int[size];
        for (int i = 0; i < size; i++)
        {
            _parent[i] = i;
        }
    }

    public int Find(int x)
    {
        // Out-of-range values come back unchanged and act as their own root.
        if (x < 0 || x >= _parent.Length) return x;
        
        if (_parent[x] != x)
        {
            _parent[x] = Find(_parent[x]); // 経路圧縮
        }
        return _parent[x];
    }

    public void Union(int x, int y)
    {
        // Out-of-range values leave every set unchanged.
        if (x < 0 || y < 0 || x >= _parent.Length || y >= _parent.Length) return;

        int rootX = Find(x);
        int rootY = Find(y);

        if (rootX == rootY) return;

        // ランクによる結合
        if (_rank[rootX] < _rank[rootY])
        {
            // The shallower tree goes under the deeper root, so the height does not grow.
            _parent[rootX] = rootY;
        }
        else if (_rank[rootX] > _rank[rootY])
        {
            _parent[rootY] = rootX;
        }
        else
        {
            // With equal ranks the joined tree becomes one level taller, so the new root's rank
            // rises by one.
            _parent[rootY] = rootX;
            _rank[rootX]++;
        }
    }
}
