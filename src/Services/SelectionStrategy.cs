/*
 * Declares two enums: five baseline selection strategies, and five baseline quality levels from
 * Excellent down to Abnormal.
 */
namespace BaselineSolver.Services
{
    /// <summary>基線選択の戦略</summary>
    public enum SelectionStrategy
    {
        MinimumSpanningTree,
        QualityBased,
        RedundancyBased,
        Hybrid,
        AllBaselines
    }

    /// <summary>基線の品質区分</summary>
    public enum QualityLevel
    {
        Excellent,
        Good,
        Fair,
        Poor,
        Abnormal
    }
}
