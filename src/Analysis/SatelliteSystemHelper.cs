#nullable enable

namespace BaselineSolver.Analysis;

/// <summary>
/// GNSS constellation for skyplot and Gantt rendering.
/// </summary>
public enum SkyPlotSatelliteSystem
{
    /// <summary>
    /// Keep members in step with Models.SatelliteSystem, which lists the same names, if either enum
    /// changes.
    /// </summary>
    GPS,
    GLONASS,
    Galileo,
    BeiDou,
    QZSS,
    SBAS,
    Unknown
}

/// <summary>Utility to infer the satellite system from a satellite ID string.</summary>
public static class SatelliteSystemHelper
{
    /// <summary>
    /// Infers the satellite system from its ID string prefix:
    /// G=GPS, R=GLONASS, E=Galileo, C=BeiDou, J=QZSS, S=SBAS.
    /// </summary>
    public static SkyPlotSatelliteSystem SystemFromSatId(string satId)
    {
        // A null or empty ID maps to Unknown instead of throwing on the index below.
        if(string.IsNullOrEmpty(satId)) return SkyPlotSatelliteSystem.Unknown;
        // Only the first character is checked and the match is case-sensitive, so "g01" is Unknown
        // and "G" alone is GPS.
        return satId[0] switch
        {
            'G' => SkyPlotSatelliteSystem.GPS,
            'R' => SkyPlotSatelliteSystem.GLONASS,
            'E' => SkyPlotSatelliteSystem.Galileo,
            'C' => SkyPlotSatelliteSystem.BeiDou,
            'J' => SkyPlotSatelliteSystem.QZSS,
            'S' => SkyPlotSatelliteSystem.SBAS,
            _   => SkyPlotSatelliteSystem.Unknown
        };
    }
}
