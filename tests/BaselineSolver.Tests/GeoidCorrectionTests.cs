using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>Geoid height and semi-dynamic correction from small parameter files in the GSI layouts.</summary>
public class GeoidCorrectionTests
{
    private static readonly string Dir = GeoidParameterDownloader.GetParameterDirectoryPath();

    private static void WriteFiles()
    {
        Directory.CreateDirectory(Dir);
        // South 35°, west 139°, 0.5° × 0.5°, 3 rows (south → north) × 3 columns (west → east); 999 = no data
        File.WriteAllText(Path.Combine(Dir, "geoid.txt"),
            "  35.00000 139.00000 0.500000 0.500000    3    3 1 test\n" +
            " 36.0000 36.5000 37.0000\n 37.0000 37.5000 999.0000\n 38.0000 38.5000 39.0000\n");
        // Nodes at the south-west corners of four second-level meshes around 35°N 139°E
        File.WriteAllText(Path.Combine(Dir, "semidyna.txt"),
            "JGD2011 - test epoch\nMeshCode dB(sec)  dL(sec) dH(m)\n" +
            "52394000   1.00000  -0.10000   0.0100\n52394100   2.00000  -0.20000   0.0200\n" +
            "52395000   3.00000  -0.30000   0.0300\n52395100   5.00000  -0.50000   0.0500\n");
    }

    [Fact]
    public void GeoidHeightAndElevationAreInterpolatedInsideTheGrid()
    {
        WriteFiles();
        Assert.True(GeoidCorrection.LoadParameters());
        Assert.True(GeoidCorrection.IsParametersLoaded());

        // Centre of the south-west cell: mean of 36.0, 36.5, 37.0, 37.5
        Assert.Equal(36.75, GeoidCorrection.CalculateGeoidHeight(35.25, 139.25)!.Value, 9);
        // ty = 0.2, tx = 0.6: 0.8·(0.4·36 + 0.6·36.5) + 0.2·(0.4·37 + 0.6·37.5)
        Assert.Equal(36.5, GeoidCorrection.CalculateGeoidHeight(35.1, 139.3)!.Value, 9);
        // Elevation = ellipsoidal height − geoid height − antenna height
        Assert.Equal(100.0 - 36.75 - 1.5, GeoidCorrection.CalculateElevation(35.25, 139.25, 100.0, 1.5)!.Value, 9);

        Assert.Null(GeoidCorrection.CalculateGeoidHeight(34.9, 139.25));   // south of the grid
        Assert.Null(GeoidCorrection.CalculateGeoidHeight(35.75, 139.75));  // a corner has no data
        Assert.Null(GeoidCorrection.CalculateElevation(34.9, 139.25, 100.0, 1.5));
    }

    [Fact]
    public void CrustDeformationIsInterpolatedBetweenMeshNodes()
    {
        WriteFiles();
        Assert.True(GeoidCorrection.LoadParameters());

        // 0.75′ north (ty = 0.15) and 2.25′ east (tx = 0.3) of the 35°N 139°E node:
        // 0.85·(0.7·1 + 0.3·2) + 0.15·(0.7·3 + 0.3·5) = 1.645
        var (dLat, dLon, dH) = GeoidCorrection.GetCrustDeformation(35.0125, 139.0375);
        Assert.Equal(1.645, dLat!.Value, 9);
        Assert.Equal(-0.1645, dLon!.Value, 9);
        Assert.Equal(0.01645, dH!.Value, 9);

        var outside = GeoidCorrection.GetCrustDeformation(34.9, 139.05);
        Assert.Null(outside.dLat);
        Assert.Null(outside.dH);
    }

    [Fact]
    public void MissingFilesFailToLoad()
    {
        WriteFiles();
        File.Delete(Path.Combine(Dir, "semidyna.txt"));
        Assert.False(GeoidCorrection.LoadParameters());
        Assert.False(GeoidCorrection.IsParametersLoaded());
        Directory.Delete(Dir, true);
        Assert.False(GeoidCorrection.LoadParameters());
        Assert.Null(GeoidCorrection.CalculateGeoidHeight(35.25, 139.25));
    }
}
