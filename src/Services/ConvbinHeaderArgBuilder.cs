using System.Text;
using System.Globalization;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// Converts ObservationMetadata to convbin.exe command-line arguments.
/// </summary>
public static class ConvbinHeaderArgBuilder
{
    /// <summary>
    /// Builds the header argument portion of the convbin.exe command line.
    /// </summary>
    /// <param name="meta">Observation metadata extracted from RINEX OBS header.</param>
    /// <returns>Argument string like: -hm "ABCD" -hr "ABCD/REC/1.0" ...</returns>
    public static string BuildHeaderArgs(ObservationMetadata meta)
    {
        // Null metadata gives no header arguments at all rather than throwing.
        if (meta is null) return string.Empty;
        var args = new StringBuilder();
        
        if (!string.IsNullOrWhiteSpace(meta.MarkerName))
            args.Append($" -hm \"{Sanitize(meta.MarkerName)}\"");
            
        if (!string.IsNullOrWhiteSpace(meta.ReceiverName) || !string.IsNullOrWhiteSpace(meta.ReceiverSerial))
            args.Append($" -hr \"{Sanitize(meta.ReceiverSerial)}/{Sanitize(meta.ReceiverName)}/1.0\"");
            
        if (!string.IsNullOrWhiteSpace(meta.AntennaName) || !string.IsNullOrWhiteSpace(meta.AntennaSerial))
            args.Append($" -ha \"{Sanitize(meta.AntennaSerial)}/{Sanitize(meta.AntennaName)}\"");
            
        // Always written, even when the height is 0; the invariant culture keeps a dot as the
        // decimal separator.
        args.Append($" -hd \"{meta.AntennaHeight.ToString(CultureInfo.InvariantCulture)}/0/0\"");
        
        // A zero or negative interval omits -ti.
        if (meta.DataInterval > 0)
            args.Append($" -ti {meta.DataInterval.ToString(CultureInfo.InvariantCulture)}");
            
        return args.ToString();
    }

    /// <summary>
    /// Double quotes are stripped so a value cannot close the quoted argument early.
    /// </summary>
    private static string Sanitize(string? value)
        => value?.Replace("\"", string.Empty) ?? string.Empty;
}
