using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests;

public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        var m = new MultiSessionResult();
        var avg = MultiSessionAnalyzer.CalculateAverage(m, 50);
        Assert.Equal(0, avg.TotalPoints);
        var conf = Rnx2RtkpConfBuilder.Build(new Rnx2RtkpSettings());
        Assert.Contains("pos1-posmode", conf);
    }
}
