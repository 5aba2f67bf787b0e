/*
 * Chooses which baselines of a survey network to keep, and which to reject, under one of several
 * strategies. SelectBaselines picks the strategy. Every strategy except the quality filter and the
 * keep-all mode starts from a spanning tree that BuildMSTByQuality builds with union-find,
 * preferring high Fix rates. The redundancy and hybrid strategies then add extra baselines that
 * WillFormLoop confirms close a loop. Each strategy fills a SelectionResult the same way: the
 * rejected baselines are the ones not in the selected list, and the counts and average Fix rate
 * are derived from the two lists.
 */
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// 選択結果（除外用）
/// </summary>
public class SelectionResult
{
    /// <summary>
    /// 使用戦略
    /// </summary>
    public SelectionStrategy Strategy { get; set; }

    /// <summary>
    /// 選択された基線
    /// </summary>
    public List<Baseline> SelectedBaselines { get; set; } = new();

    /// <summary>
    /// 除外された基線
    /// </summary>
    public List<Baseline> RejectedBaselines { get; set; } = new();

    /// <summary>
    /// 全基線数
    /// </summary>
    public int TotalBaselines { get; set; }

    /// <summary>
    /// 選択基線数
    /// </summary>
    public int SelectedCount { get; set; }

    /// <summary>
    /// 除外基線数
    /// </summary>
    public int RejectedCount { get; set; }

    /// <summary>
    /// 平均Fix率（選択後）
    /// </summary>
    public double AverageFixRate { get; set; }

    /// <summary>
    /// ループ数（選択後）
    /// </summary>
    public int LoopCount { get; set; }

    /// <summary>
    /// 選択理由
    /// </summary>
    public string? SelectionReason { get; set; }
}

/// <summary>
/// 基線選択除外最適化サービス
/// </summary>
public class BaselineSelectionOptimizer
{
    /// <summary>
    /// 基線を選択・除外
    /// </summary>
    public static SelectionResult SelectBaselines(
        NetworkGraph graph,
        List<BaselineQualityResult> qualityResults,
        SelectionStrategy strategy)
    {
        // Enum values not listed here fall back to the spanning-tree strategy.
        return strategy switch
        {
            SelectionStrategy.MinimumSpanningTree => SelectMinimumSpanningTree(graph),
            SelectionStrategy.QualityBased => SelectByQuality(graph, qualityResults),
            SelectionStrategy.RedundancyBased => SelectWithRedundancy(graph, qualityResults),
            SelectionStrategy.Hybrid => SelectHybrid(graph, qualityResults),
            SelectionStrategy.AllBaselines => SelectAllBaselines(graph),
            _ => SelectMinimumSpanningTree(graph)
        };
    }

    /// <summary>
    /// 最小全域木戦略
    /// </summary>
    private static SelectionResult SelectMinimumSpanningTree(NetworkGraph graph)
    {
        var result = new SelectionResult
        {
            Strategy = SelectionStrategy.MinimumSpanningTree,
            TotalBaselines = graph.Baselines.Count
        };

        // Kruskal法で品質基準の全域木を構築
        var mst = BuildMSTByQuality(graph);
        result.SelectedBaselines = mst;
        // Rejected baselines are found by membership in the tree list, so selected and rejected
        // together account for every baseline in the graph.
        result.RejectedBaselines = graph.Baselines.Where(b => !mst.Contains(b)).ToList();

        result.SelectedCount = result.SelectedBaselines.Count;
        result.RejectedCount = result.RejectedBaselines.Count;
        // An empty selection reports an average of 0, because Average throws on an empty sequence.
        result.AverageFixRate = result.SelectedBaselines.Any()
            ? result.SelectedBaselines.Average(b => b.FixRate)
            : 0;
        result.SelectionReason = "最小全域木による独立基線の選択";

        return result;
    }

    /// <summary>
    /// 品質ベース戦略
    /// </summary>
    private static SelectionResult SelectByQuality(
        NetworkGraph graph,
        List<BaselineQualityResult> qualityResults)
    {
        var result = new SelectionResult
        {
            Strategy = SelectionStrategy.QualityBased,
            TotalBaselines = graph.Baselines.Count
        };

        // 異常基線を除外
        var abnormalIds = qualityResults.Where(q => q.IsAbnormal).Select(q => q.BaselineId).ToHashSet();

        // Only baselines flagged abnormal are removed, so a baseline with no quality result is
        // kept.
        result.RejectedBaselines = graph.Baselines.Where(b => abnormalIds.Contains(b.Id)).ToList();
        result.SelectedBaselines = graph.Baselines.Where(b => !abnormalIds.Contains(b.Id)).ToList();
        result.SelectedCount = result.SelectedBaselines.Count;
        result.RejectedCount = result.RejectedBaselines.Count;
        result.AverageFixRate = result.SelectedBaselines.Any() 
            ? result.SelectedBaselines.Average(b => b.FixRate) 
            : 0;
        result.SelectionReason = $"異常基線 {result.RejectedCount} 本を除外";

        return result;
    }

    /// <summary>
    /// 冗長度確保戦略
    /// </summary>
    private static SelectionResult SelectWithRedundancy(
        NetworkGraph graph,
        List<BaselineQualityResult> qualityResults)
    {
        var result = new SelectionResult
        {
            Strategy = SelectionStrategy.RedundancyBased,
            TotalBaselines = graph.Baselines.Count
        };

        // 最小全域木から開始
        var mst = BuildMSTByQuality(graph);
        var selected = new List<Baseline>(mst);

        // Fix率が高い追加基線を探す
        var qualityMap = qualityResults.ToDictionary(q => q.BaselineId);
        // Baselines with no quality result, or flagged abnormal, never become redundancy
        // candidates; the rest are ordered by Fix rate, highest first.
        var candidates = graph.Baselines
            .Where(b => !selected.Contains(b))
            .Where(b => qualityMap.ContainsKey(b.Id) && !qualityMap[b.Id].IsAbnormal)
            .OrderByDescending(b => b.FixRate)
            .ToList();

        // ループを形成する基線を追加（最大3本まで）
        CountPointConnections(selected);

        // Only the three best candidates are examined, so at most three baselines are added even
        // if later candidates would also close a loop.
        foreach (var candidate in candidates.Take(Math.Min(3, candidates.Count)))
        {
            // A candidate is added only when its endpoints are already joined through the
            // selection, so every addition creates a closed loop.
            if (WillFormLoop(selected, candidate))
            {
                selected.Add(candidate);
            }
        }

        result.SelectedBaselines = selected;
        result.RejectedBaselines = graph.Baselines.Where(b => !selected.Contains(b)).ToList();
        result.SelectedCount = result.SelectedBaselines.Count;
        result.RejectedCount = result.RejectedBaselines.Count;
        result.AverageFixRate = result.SelectedBaselines.Any()
            ? result.SelectedBaselines.Average(b => b.FixRate)
            : 0;
        // SelectedCount minus the tree size equals the number of redundant baselines actually
        // added.
        result.SelectionReason = $"冗長度を確保（{result.SelectedCount - mst.Count} 本の冗長基線を追加）";

        return result;
    }

    /// <summary>
    /// ハイブリッド戦略
    /// </summary>
    private static SelectionResult SelectHybrid(
        NetworkGraph graph,
        List<BaselineQualityResult> qualityResults)
    {
        var result = new SelectionResult
        {
            Strategy = SelectionStrategy.Hybrid,
            TotalBaselines = graph.Baselines.Count
        };

        var qualityMap = qualityResults.ToDictionary(q => q.BaselineId);

        // 異常を除外
        var abnormalIds = qualityResults.Where(q => q.IsAbnormal).Select(q => q.BaselineId).ToHashSet();
        var candidates = graph.Baselines.Where(b => !abnormalIds.Contains(b.Id)).ToList();

        // 高品質MSTを構築
        var mst = BuildMSTByQuality(new NetworkGraph 
        { 
            Points = graph.Points, 
            Baselines = candidates 
        });
        var selected = new List<Baseline>(mst);

        // 冗長基線を追加
        var extras = candidates
            .Where(b => !selected.Contains(b))
            .Where(b => qualityMap[b.Id].QualityLevel is QualityLevel.Excellent or QualityLevel.Good)
            .OrderByDescending(b => b.FixRate)
            .ToList();

        // 点数の50%程度までに
        int targetExtras = Math.Max(1, (graph.Points.Count - 1) / 2);
        int addedCount = 0;

        foreach (var extra in extras)
        {
            if (addedCount >= targetExtras) break;
            // WillFormLoop rebuilds its union-find from the current list on each call, so
            // baselines added earlier in this loop count toward later checks.
            if (WillFormLoop(selected, extra))
            {
                selected.Add(extra);
                addedCount++;
            }
        }

        result.SelectedBaselines = selected;
        result.RejectedBaselines = graph.Baselines.Where(b => !selected.Contains(b)).ToList();
        result.SelectedCount = result.SelectedBaselines.Count;
        result.RejectedCount = result.RejectedBaselines.Count;
        result.AverageFixRate = result.SelectedBaselines.Any() 
            ? result.SelectedBaselines.Average(b => b.FixRate) 
            : 0;
        // The abnormal count comes from the quality results, not from the graph, and RejectedCount
        // also includes baselines left out of the tree, so the two figures can differ.
        result.SelectionReason = $"異常基線 {abnormalIds.Count} 本除外、" +
            $"高品質冗長基線 {addedCount} 本追加";

        return result;
    }

    /// <summary>
    /// 全基線選択（往復観測モード）
    /// </summary>
    private static SelectionResult SelectAllBaselines(NetworkGraph graph)
    {
        // The selected list is a new list, so later changes to it do not alter graph.Baselines.
        return new SelectionResult
        {
            Strategy = SelectionStrategy.AllBaselines,
            TotalBaselines = graph.Baselines.Count,
            SelectedBaselines = new List<Baseline>(graph.Baselines),
            RejectedBaselines = new List<Baseline>(),
            SelectedCount = graph.Baselines.Count,
            RejectedCount = 0,
            AverageFixRate = graph.Baselines.Any() ? graph.Baselines.Average(b => b.FixRate) : 0,
            SelectionReason = "全基線使用（往復観測モード）"
        };
    }

    /// <summary>
    /// 品質ベースのMST構築
    /// </summary>
    private static List<Baseline> BuildMSTByQuality(NetworkGraph graph)
    {
        var selected = new List<Baseline>();
        // Max throws when the graph has no points.
        var uf = new UnionFind(graph.Points.Max(p => p.Id) + 1);

        // Fix率が高い順にソート
        var sorted = graph.Baselines
            .OrderByDescending(b => b.FixRate)
            .ThenBy(b => b.Length)
            .ToList();

        foreach (var baseline in sorted)
        {
            // Example: A(1-2, 95%), then C(1-3, 90%, shorter), then B(2-3, 90%). A joins 1 and 2,
            // C joins 1 and 3, and B is skipped because 2 and 3 are already connected.
            if (uf.Find(baseline.FromPointId) != uf.Find(baseline.ToPointId))
            {
                selected.Add(baseline);
                uf.Union(baseline.FromPointId, baseline.ToPointId);
            }
        }

        // A disconnected graph yields one tree per connected part rather than a single tree.
        return selected;
    }

    /// <summary>
    /// 点ごとの接続数をカウント
    /// </summary>
    private static Dictionary<int, int> CountPointConnections(List<Baseline> baselines)
    {
        // Each baseline adds one to the count of both of its endpoints, so a point's value is its
        // number of incident baselines in the list.
        var counts = new Dictionary<int, int>();
        foreach (var b in baselines)
        {
            if (!counts.ContainsKey(b.FromPointId)) counts[b.FromPointId] = 0;
            if (!counts.ContainsKey(b.ToPointId)) counts[b.ToPointId] = 0;
            counts[b.FromPointId]++;
            counts[b.ToPointId]++;
        }
        return counts;
    }

    /// <summary>
    /// 新しい辺を追加するとループが形成されるか判定
    /// </summary>
    private static bool WillFormLoop(List<Baseline> existing, Baseline newBaseline)
    {
        // Sized from the largest point id of these baselines, like BuildMSTByQuality.
        var uf = new UnionFind(existing.Append(newBaseline).Max(b => Math.Max(b.FromPointId, b.ToPointId)) + 1);
        // Only the existing baselines are merged; the new baseline is left out so its endpoints
        // can be tested.
        foreach (var b in existing)
        {
            uf.Union(b.FromPointId, b.ToPointId);
        }
        // True means the endpoints are already connected, so adding the baseline would close a
        // loop.
        return uf.Find(newBaseline.FromPointId) == uf.Find(newBaseline.ToPointId);
    }
}
