#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Analysis;

/// <summary>
/// Aggregate statistics about the GNSS ambiguity resolution status for a
/// loaded baseline pos file.
/// </summary>
/// <param name="TotalEpochs"> Total number of epochs. </param>
/// <param name="FixEpochs"> Number of epochs with Q = 1 (integer ambiguities fixed). </param>
/// <param name="FloatEpochs"> Number of epochs with Q = 2 (float solution - ambiguities not fixed). </param>
/// <param name="FixRate"> Fraction of epochs that are in FIX state (0..1). </param>
/// <param name="MeanRatio"> Mean of the ambiguity validation ratio across all epochs. </param>
/// <param name="MinRatioAtFix"> Smallest ratio value observed during FIX epochs (= worst-case confidence). </param>
public record AmbiguityStatistics(
    int    TotalEpochs,
    int    FixEpochs,
    int    FloatEpochs,
    double FixRate,
    double MeanRatio,
    double MinRatioAtFix)
{
    /// <summary>
    /// Computes statistics from a list of solution epochs.
    /// </summary>
    public static AmbiguityStatistics Compute(IReadOnlyList<PosStatRecord> records)
    {
        // An empty list returns all zeros here, since Average on an empty sequence would throw and
        // the fix rate would divide by zero.
        if(records.Count == 0)
            return new AmbiguityStatistics(0, 0, 0, 0, 0, 0);

        // Only Q values 1 and 2 are counted, so any other quality code adds to TotalEpochs without
        // adding to either count. FixRate is therefore fixed epochs over all epochs, e.g. 80 fixed
        // out of 100 gives 0.8.
        var fixRecords   = records.Where(r => r.Q == 1).ToList();
        var floatRecords = records.Where(r => r.Q == 2).ToList();

        // MeanRatio averages over every epoch, float ones included. MinRatioAtFix falls back to
        // 0.0 when nothing fixed.
        return new AmbiguityStatistics(
            TotalEpochs:   records.Count,
            FixEpochs:     fixRecords.Count,
            FloatEpochs:   floatRecords.Count,
            FixRate:       (double)fixRecords.Count / records.Count,
            MeanRatio:     records.Average(r => r.Ratio),
            MinRatioAtFix: fixRecords.Count > 0 ? fixRecords.Min(r => r.Ratio) : 0.0);
    }
}
