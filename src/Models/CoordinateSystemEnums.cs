#nullable enable

namespace BaselineSolver.Models;

/// <summary>
/// Source format of the observation/solution data.
/// </summary>
public enum PointDataSourceType
{
    /// <summary> u-blox UBX binary format. </summary>
    Ubx,

    /// <summary> RINEX observation file. </summary>
    Rinex,

    /// <summary> NovAtel receiver data. </summary>
    NovAtel,

    /// <summary> Trimble receiver data. </summary>
    Trimble,

    /// <summary> Septentrio receiver data. </summary>
    Septentrio,

    /// <summary> JAVAD receiver data. </summary>
    Javad
}

/// <summary>
/// Satellite constellation identifier.
/// </summary>
public enum SatelliteSystem
{
    /// <summary>
    /// This enum mirrors SkyPlotSatelliteSystem name for name. The two are separate types, so any
    /// conversion between them has to map each member.
    /// </summary>
    GPS,
    GLONASS,
    Galileo,
    BeiDou,
    QZSS,
    SBAS,
    Unknown
}

/// <summary>
/// GNSS ambiguity resolution status for a baseline epoch.
/// </summary>
public enum AmbiguityStatus
{
    /// <summary> No GNSS ambiguity data available. </summary>
    None,

    /// <summary> Float solution - ambiguities not resolved. </summary>
    Float,

    /// <summary> Fixed solution - integer ambiguities resolved. </summary>
    Fix
}

/// <summary>
/// Qualitative baseline quality.
/// </summary>
public enum BaselineQuality
{
    /// <summary> High confidence. </summary>
    Excellent,

    /// <summary> Acceptable for most applications. </summary>
    Good,

    /// <summary> Marginal. </summary>
    Acceptable,

    /// <summary> Low confidence. </summary>
    Poor,

    /// <summary> Fixed solution with no grade given. </summary>
    Fixed
}
