using BaselineSolver.Models;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>The epoch filter that the main window's analysis runs on every .pos file.</summary>
public class QualityFilterTests
{
    private static List<PositionDataPoint> Epochs(int n, Func<int, (double Ratio, double Dx)> f) =>
        Enumerable.Range(0, n).Select(i =>
        {
            var (ratio, dx) = f(i);
            return new PositionDataPoint { Index = i, Ratio = ratio, CoordX = dx + 0.001 * (i % 3), CoordY = 0.001 * (i % 2), Height = 50 };
        }).ToList();

    [Fact]
    public void GoodEpochsAllPass()
    {
        var result = new QualityFilter(new FilterSettings()).ApplyFilter(Epochs(30, _ => (20.0, 0)));
        Assert.Equal(30, result.ValidPoints);
        Assert.Equal(30, result.FilteredData.Count);
        Assert.Equal(100.0, result.ValidationRate);
    }

    [Fact]
    public void LowRatioAndJumpsAreRejected()
    {
        // Epoch 5 has a low ratio, epoch 10 jumps 20 cm and back.
        var data = Epochs(30, i => (i == 5 ? 1.5 : 20.0, i == 10 ? 0.2 : 0));
        var result = new QualityFilter(new FilterSettings()).ApplyFilter(data);

        Assert.Equal(1, result.RejectedByRatio);
        Assert.Equal(1, result.RejectedByJump);
        Assert.False(data[5].IsValid);
        Assert.False(data[10].IsValid);
        Assert.True(data[11].IsValid);      // compared with the last valid epoch, not the jump
        Assert.Equal(28, result.ValidPoints);
        Assert.Single(data[10].RejectReasons);
    }

    [Fact]
    public void SlowDriftBelowTheJumpLimitIsCaughtBySigma()
    {
        // 3 cm steps pass the 5 cm jump test; the epoch 3 cm off its neighbours stands out in kσ.
        var data = Epochs(40, i => (20.0, i == 20 ? 0.03 : 0));
        var result = new QualityFilter(new FilterSettings()).ApplyFilter(data);
        Assert.Equal(0, result.RejectedByJump);
        Assert.Equal(1, result.RejectedBy3Sigma);
        Assert.False(data[20].IsValid);

        var off = new QualityFilter(new FilterSettings { Enable3SigmaFilter = false, EnableJumpDetection = false })
            .ApplyFilter(Epochs(40, i => (20.0, i == 20 ? 0.5 : 0)));
        Assert.Equal(40, off.ValidPoints);
    }
}
