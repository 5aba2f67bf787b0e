/*
 * Stages GNSS observation data for a session under a temp folder owned by each instance, writing
 * every point to project/{pointName}/rover.obs and rover.nav. Raw receiver logs become RINEX by
 * running convbin with a -r format chosen from the source type, plus header options from any
 * sidecar metadata and an optional time window; RINEX inputs are copied byte for byte. The
 * constructor creates the folder, the Prepare methods fill it point by point, SessionRootDir is
 * handed on, and Dispose deletes the whole tree, so staged files are usable only until disposal.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// GNSS生ファイル → RINEX変換サービス（convbin使用）
/// ポイントごとに convbin の -r フォーマットを指定して変換する
/// セッション中の一時ファイルを管理し、セッション終了時に全て削除する
/// </summary>
public class UbxConversionService : IDisposable
{
    private readonly string _convbinPath;
    private readonly string _sessionRootDir;

    /// <summary>convbin がステージングしたプロジェクトフォルダのルート（RunSolveAsync に渡す）</summary>
    public string SessionRootDir => _sessionRootDir;

    public UbxConversionService()
    {
        // convbin is expected beside the application in ExternalTools/RTKLIB; if it is absent,
        // Process.Start throws when a conversion runs.
        _convbinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "ExternalTools", "RTKLIB", "convbin.exe");
        // The name joins a local timestamp with the first 8 hex digits of a GUID, so services
        // created within the same second still get separate folders.
        _sessionRootDir = Path.Combine(Path.GetTempPath(), "NormeTroSigma",
            $"ubx_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(_sessionRootDir);
    }

    /// <summary>
    /// PointDataSourceType から convbin の -r オプション値を返す
    /// </summary>
    public static string? GetConvbinFormat(PointDataSourceType sourceType) => sourceType switch
    {
        PointDataSourceType.Ubx        => "ubx",
        PointDataSourceType.NovAtel    => "nov",
        PointDataSourceType.Trimble    => "rt17",
        PointDataSourceType.Septentrio => "sbf",
        PointDataSourceType.Javad      => "javad",
        PointDataSourceType.Rinex      => null,   // 変換不要
        _                              => "ubx"
    };

    /// <summary>
    /// フォーマット種別から表示名を返す
    /// </summary>
    public static string GetFormatDisplayName(PointDataSourceType sourceType) => sourceType switch
    {
        PointDataSourceType.Ubx        => "u-blox UBX",
        PointDataSourceType.NovAtel    => "NovAtel OEM",
        PointDataSourceType.Trimble    => "Trimble RT-17",
        PointDataSourceType.Septentrio => "Septentrio SBF",
        PointDataSourceType.Javad      => "Javad GREIS",
        PointDataSourceType.Rinex      => "RINEX（変換不要）",
        _                              => "不明"
    };

    /// <summary>
    /// ポイントの生ファイルをRINEXに変換してセッション一時ディレクトリにステージングする
    /// project/{pointName}/rover.obs, rover.nav を作成する
    /// </summary>
    /// <param name="rawFilePath">生ファイルパス（u-blox .ubx, NovAtel .oem, 等）</param>
    /// <param name="pointName">収集点名（フォルダ名として使用）</param>
    /// <param name="sourceType">フォーマット種別（デフォルト UBX）</param>
    public async Task PreparePointAsync(
        string rawFilePath,
        string pointName,
        PointDataSourceType sourceType = PointDataSourceType.Ubx,
        string? startTime = null,
        string? endTime   = null,
        CancellationToken ct = default)
    {
        // Rinex maps to a null format, which becomes an exception pointing to
        // PreparePointFromRinexAsync; enum values not listed fall back to ubx.
        var format = GetConvbinFormat(sourceType)
            ?? throw new InvalidOperationException(
                $"{GetFormatDisplayName(sourceType)} は変換不要です。PreparePointFromRinexAsync を使用してください。");
        var displayName = GetFormatDisplayName(sourceType);

        if (!File.Exists(rawFilePath))
            throw new FileNotFoundException($"{displayName}ファイルが見つかりません: {rawFilePath}");

        // convbin の出力先ディレクトリ（project\UBLOX001\ など）
        var pointDir = Path.Combine(_sessionRootDir, "project", pointName);
        Directory.CreateDirectory(pointDir);

        var obsOut = Path.Combine(pointDir, "rover.obs");
        var navOut = Path.Combine(pointDir, "rover.nav");

        // The sidecar is looked up from the raw file path and turned into extra convbin header
        // options.
        var sidecar = ObservationMetadata.TryLoadSidecar(rawFilePath);
        var headerArgs = ConvbinHeaderArgBuilder.BuildHeaderArgs(sidecar);

        // -ts/-te: 接続データ時刻範囲でクリップ
        var timeArgs = BuildTimeRangeArgs(startTime, endTime);

        // -r フォーマット: バイナリ変換
        var args = $"-r {format}{headerArgs}{timeArgs} -o \"{obsOut}\" -n \"{navOut}\" \"{rawFilePath}\"";
        // The input path goes last and every path is quoted, so folders containing spaces survive
        // argument splitting.
        await RunConvbinAsync(args, rawFilePath, ct);

        // A zero exit code is not enough on its own: the obs file must also exist, or the
        // conversion counts as failed.
        if (!File.Exists(obsOut))
            throw new InvalidOperationException(
                $"obs変換失敗: {Path.GetFileName(rawFilePath)}（{displayName}） → rover.obs が生成されませんでした");

        // nav が未生成の場合（エフェメリス情報なし）は空の nav ファイルを作成する
        if (!File.Exists(navOut))
        {
            // The stub is a two-line RINEX 3.04 GPS navigation header, with its labels starting at
            // column 61, and it contains no records.
            await File.WriteAllTextAsync(navOut,
                "     3.04           N: GNSS NAV DATA    G (GPS)             RINEX VERSION / TYPE\n" +
                "                                                             END OF HEADER\n", ct);
        }
    }

    private static string BuildTimeRangeArgs(string? startTime, string? endTime)
    {
        var sb = new StringBuilder();
        // A blank or unparsable time adds no option and leaves that end of the range open; a
        // parsed value is written as -ts yyyy/MM/dd HH:mm:ss with a leading space so it can be
        // appended directly.
        if (!string.IsNullOrWhiteSpace(startTime) &&
            DateTime.TryParse(startTime, CultureInfo.InvariantCulture,
                              DateTimeStyles.None, out var ts))
            sb.Append($" -ts {ts:yyyy/MM/dd HH:mm:ss}");

        if (!string.IsNullOrWhiteSpace(endTime) &&
            DateTime.TryParse(endTime, CultureInfo.InvariantCulture,
                              DateTimeStyles.None, out var te))
            sb.Append($" -te {te:yyyy/MM/dd HH:mm:ss}");

        return sb.ToString();
    }

    /// <summary>
    /// RINEXファイルを直接ステージングする（RINEXインポートモード用）
    /// convbin不要。OBS・NAV ファイルをそのままコピーして project/{pointName}/ に配置する
    /// </summary>
    public async Task PreparePointFromRinexAsync(
        string rinexObsPath,
        string rinexNavPath,
        string pointName,
        CancellationToken ct = default)
    {
        if (!File.Exists(rinexObsPath))
            throw new FileNotFoundException($"RINEX観測ファイルが見つかりません: {rinexObsPath}");
        if (!File.Exists(rinexNavPath))
            throw new FileNotFoundException($"RINEX航法ファイルが見つかりません: {rinexNavPath}");

        var pointDir = Path.Combine(_sessionRootDir, "project", pointName);
        Directory.CreateDirectory(pointDir);

        var obsOut = Path.Combine(pointDir, "rover.obs");
        var navOut = Path.Combine(pointDir, "rover.nav");

        // File.Create truncates any existing rover.obs, so staging the same point name again
        // replaces its files.
        using (var src = File.OpenRead(rinexObsPath))
        using (var dst = File.Create(obsOut))
        {
            await src.CopyToAsync(dst, ct);
        }

        using (var src = File.OpenRead(rinexNavPath))
        using (var dst = File.Create(navOut))
        {
            await src.CopyToAsync(dst, ct);
        }
    }

    private async Task RunConvbinAsync(string args, string srcFile, CancellationToken ct)
    {
        // Runs convbin without a shell or window, from convbin's own folder.
        var psi = new ProcessStartInfo
        {
            FileName               = _convbinPath,
            Arguments              = args,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            WorkingDirectory       = Path.GetDirectoryName(_convbinPath)!
        };

        using var proc = new Process { StartInfo = psi };
        // Both streams are redirected and drained asynchronously so convbin cannot stall on a full
        // pipe; stdout is discarded and stderr is kept for the error message.
        var sbErr = new StringBuilder();
        proc.OutputDataReceived += (_, e) => { };  // 標準出力は使わない
        proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };

        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Cancellation stops the wait and kills the converter process.
        try { await proc.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); throw; }

        // A non-zero exit code throws with everything convbin wrote to stderr.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"convbin失敗 [{Path.GetFileName(srcFile)}]\n{sbErr}");
    }

    public void Dispose()
    {
        // Deletes the folder recursively and swallows any error, so Dispose does not throw;
        // afterwards SessionRootDir names a folder that no longer exists.
        try { if (Directory.Exists(_sessionRootDir)) Directory.Delete(_sessionRootDir, true); }
        catch { /* best effort */ }
    }
}
