/*
 * Stores antenna phase-center calibrations in SQLite, reads them back and writes them out as ANTEX
 * text. Imports pass through parsers that produce AntexAntennaRecord lists. ImportRecordsAsync
 * then writes each antenna row, its per-frequency offsets, and its NOAZI and azimuth grids inside
 * one transaction. LookupAsync rebuilds an AntennaPcvData from the antennas, pco and pcv_noazi
 * tables, and the export methods call it once per antenna. Each operation opens a new connection
 * from the stored connection string, and InitializeAsync has to have run first so the tables
 * exist.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Text;

namespace BaselineSolver.Services.Pcv;

/// <summary>
/// SQLite-backed PCV store for antenna calibration data.
///
/// Schema is deliberately flat and denormalised enough to satisfy LookupPcv's
/// Dictionary&lt;string, Dictionary&lt;double,double&gt;&gt; shape without a JOIN per-frequency,
/// but normalised enough that a re-import of a newer IGS-format file won't duplicate
/// antennas.
/// </summary>
public class PcvDatabaseService
{
    /// <summary>
    /// Set once in the constructor and reused by every method, each of which opens a new connection
    /// with it.
    /// </summary>
    private readonly string _connectionString;

    public PcvDatabaseService(string dbPath)
    {
        // The path is placed into the connection string as given; with the default open mode,
        // Microsoft.Data.Sqlite creates the file on first open if it is missing.
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>Creates all tables if they don't exist. Safe to call on every launch.</summary>
    public async Task InitializeAsync()
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The UNIQUE key on antenna_type, dome_code and calib_model is what the ON CONFLICT upsert
        // in UpsertAntennaAsync targets. The child tables key their rows by antenna id plus
        // frequency, so a re-import can address one frequency at a time.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS antennas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    antenna_type   TEXT NOT NULL,
    dome_code      TEXT NOT NULL,
    calib_model    TEXT NOT NULL,
    source_format  TEXT NOT NULL,
    calib_method   TEXT,
    valid_from     TEXT,
    dazi           REAL,
    zen1           REAL,
    zen2           REAL,
    dzen           REAL,
    imported_at    TEXT NOT NULL,
    UNIQUE(antenna_type, dome_code, calib_model)
);

CREATE TABLE IF NOT EXISTS pco (
    antenna_id  INTEGER NOT NULL REFERENCES antennas(id) ON DELETE CASCADE,
    freq_code   TEXT NOT NULL,
    north_mm    REAL NOT NULL,
    east_mm     REAL NOT NULL,
    up_mm       REAL NOT NULL,
    PRIMARY KEY (antenna_id, freq_code)
);

CREATE TABLE IF NOT EXISTS pcv_noazi (
    antenna_id  INTEGER NOT NULL REFERENCES antennas(id) ON DELETE CASCADE,
    freq_code   TEXT NOT NULL,
    zenith_deg  REAL NOT NULL,
    pcv_mm      REAL NOT NULL,
    PRIMARY KEY (antenna_id, freq_code, zenith_deg)
);

CREATE TABLE IF NOT EXISTS pcv_azi (
    antenna_id   INTEGER NOT NULL REFERENCES antennas(id) ON DELETE CASCADE,
    freq_code    TEXT NOT NULL,
    azimuth_deg  REAL NOT NULL,
    zenith_deg   REAL NOT NULL,
    pcv_mm       REAL NOT NULL,
    PRIMARY KEY (antenna_id, freq_code, azimuth_deg, zenith_deg)
);

CREATE INDEX IF NOT EXISTS idx_antennas_type ON antennas(antenna_type);
";
        // All CREATE statements in the script run in this single call; the IF NOT EXISTS clauses
        // make repeated runs leave existing data untouched.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads a .JSIM file, converts it with JsimToAtxConverter, adapts the output with
    /// JsimAntexAdapter into per-frequency PCO records, and inserts everything.
    /// </summary>
    public async Task<int> ImportJsimaFileAsync(string jsimFilePath, string calibModel)
    {
        // Both steps run synchronously before any database work, so a parse failure here means
        // nothing is written.
        var jsimData = JsimToAtxConverter.ReadJsim(jsimFilePath);
        var records  = JsimAntexAdapter.Convert(jsimData, calibModel);
        // Rows from this path are tagged "JSIMA" in source_format, overwriting the tag of any
        // earlier import with the same key.
        return await ImportRecordsAsync(records, "JSIMA");
    }

    /// <summary>
    /// Parses a full ANTEX (.atx) file and inserts it.
    /// </summary>
    public async Task<int> ImportAntexFileAsync(string atxFilePath, string calibModel, string sourceFormat = "ANTEX")
    {
        // Callers can override the stored source_format tag; it defaults to "ANTEX".
        var records = AntexParser.Parse(atxFilePath, calibModel);
        return await ImportRecordsAsync(records, sourceFormat);
    }

    /// <summary>
    /// Imports converted ANTEX text that is already held in memory.
    /// </summary>
    public async Task<int> ImportConvertedJsimaAsync(TextReader convertedAntexText, string calibModel)
    {
        // Same parser as the file overload, reading from an already open reader; the rows get the
        // "JSIMA" tag.
        var records = AntexParser.Parse(convertedAntexText, calibModel);
        return await ImportRecordsAsync(records, "JSIMA");
    }

    /// <summary>
    /// All records share one transaction. If any command throws, the transaction is disposed
    /// without Commit and the whole batch is rolled back. The returned count is the number of
    /// records processed, so two records with the same key count twice, and the later one's values
    /// remain.
    /// </summary>
    private async Task<int> ImportRecordsAsync(List<AntexAntennaRecord> records, string sourceFormat)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();

        int count = 0;
        foreach (var rec in records)
        {
            // Yields the id of the new row or of the existing row that was updated, so the child
            // rows below attach to the same antenna id on re-import.
            long antennaId = await UpsertAntennaAsync(conn, tx, rec, sourceFormat);

            // Only the frequencies present in this record are touched. Rows stored earlier for
            // other frequency codes of the same antenna are kept.
            foreach (var (freqCode, freqData) in rec.Frequencies)
            {
                await UpsertPcoAsync(conn, tx, antennaId, freqCode, freqData);
                await ReplacePcvNoAziAsync(conn, tx, antennaId, freqCode, freqData);
                await ReplacePcvAziAsync(conn, tx, antennaId, freqCode, freqData);
            }
            count++;
        }

        // Nothing becomes visible to other connections until this commit.
        tx.Commit();
        return count;
    }

    /// <summary>
    /// On a key conflict the existing row is updated in place, which keeps its id and so the links
    /// from the child tables. The trailing SELECT makes the scalar result the id in both the insert
    /// and the update case.
    /// </summary>
    private static async Task<long> UpsertAntennaAsync(SqliteConnection conn, SqliteTransaction tx,
        AntexAntennaRecord rec, string sourceFormat)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO antennas
    (antenna_type, dome_code, calib_model, source_format, calib_method, valid_from, dazi, zen1, zen2, dzen, imported_at)
VALUES
    ($type, $dome, $model, $src, $method, $valid, $dazi, $zen1, $zen2, $dzen, $now)
ON CONFLICT(antenna_type, dome_code, calib_model) DO UPDATE SET
    source_format = excluded.source_format,
    calib_method  = excluded.calib_method,
    valid_from    = excluded.valid_from,
    dazi = excluded.dazi, zen1 = excluded.zen1, zen2 = excluded.zen2, dzen = excluded.dzen,
    imported_at = excluded.imported_at;
SELECT id FROM antennas WHERE antenna_type = $type AND dome_code = $dome AND calib_model = $model;";
        cmd.Parameters.AddWithValue("$type", rec.AntennaType);
        cmd.Parameters.AddWithValue("$dome", rec.DomeCode);
        cmd.Parameters.AddWithValue("$model", rec.CalibModel);
        cmd.Parameters.AddWithValue("$src", sourceFormat);
        // A null calibration method or validity date is stored as SQL NULL; both columns allow it.
        cmd.Parameters.AddWithValue("$method", (object?)rec.CalibMethod ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$valid", (object?)rec.ValidFrom ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dazi", rec.Dazi);
        cmd.Parameters.AddWithValue("$zen1", rec.Zen1);
        cmd.Parameters.AddWithValue("$zen2", rec.Zen2);
        cmd.Parameters.AddWithValue("$dzen", rec.Dzen);
        // Round-trip "O" format in UTC, giving sortable ISO 8601 text for imported_at.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));

        // The SELECT matches exactly one row because of the UNIQUE key.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Upserts on the (antenna_id, freq_code) primary key, so a re-import overwrites the three
    /// offsets for that frequency instead of failing.
    /// </summary>
    private static async Task UpsertPcoAsync(SqliteConnection conn, SqliteTransaction tx,
        long antennaId, string freqCode, AntexFrequencyData data)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO pco (antenna_id, freq_code, north_mm, east_mm, up_mm)
VALUES ($id, $freq, $n, $e, $u)
ON CONFLICT(antenna_id, freq_code) DO UPDATE SET
    north_mm = excluded.north_mm, east_mm = excluded.east_mm, up_mm = excluded.up_mm;";
        cmd.Parameters.AddWithValue("$id", antennaId);
        cmd.Parameters.AddWithValue("$freq", freqCode);
        cmd.Parameters.AddWithValue("$n", data.NorthMm);
        cmd.Parameters.AddWithValue("$e", data.EastMm);
        cmd.Parameters.AddWithValue("$u", data.UpMm);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task ReplacePcvNoAziAsync(SqliteConnection conn, SqliteTransaction tx,
        long antennaId, string freqCode, AntexFrequencyData data)
    {
        // Delete-then-insert handles both new imports and re-imports of newer file versions.
        using var del = conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM pcv_noazi WHERE antenna_id = $id AND freq_code = $freq;";
        del.Parameters.AddWithValue("$id", antennaId);
        del.Parameters.AddWithValue("$freq", freqCode);
        await del.ExecuteNonQueryAsync();

        // One row per zenith/value pair; if the data has two pairs with the same zenith, the
        // primary key makes the insert fail and the import rolls back.
        foreach (var (zen, pcv) in data.NoAziPcv)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO pcv_noazi (antenna_id, freq_code, zenith_deg, pcv_mm)
                                     VALUES ($id, $freq, $zen, $pcv);";
            cmd.Parameters.AddWithValue("$id", antennaId);
            cmd.Parameters.AddWithValue("$freq", freqCode);
            cmd.Parameters.AddWithValue("$zen", zen);
            cmd.Parameters.AddWithValue("$pcv", pcv);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private static async Task ReplacePcvAziAsync(SqliteConnection conn, SqliteTransaction tx,
        long antennaId, string freqCode, AntexFrequencyData data)
    {
        // The delete comes first, so a re-import whose data has no azimuth grid also removes the
        // azimuth rows stored by an earlier import.
        using var del = conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM pcv_azi WHERE antenna_id = $id AND freq_code = $freq;";
        del.Parameters.AddWithValue("$id", antennaId);
        del.Parameters.AddWithValue("$freq", freqCode);
        await del.ExecuteNonQueryAsync();
        // Returning here is only safe because the delete above has already run.
        if (data.AziPcv.Count == 0) return; // no azimuth grid

        // The grid is nested azimuth → zenith → value; each leaf becomes one row keyed by all four
        // columns.
        foreach (var (azimuth, zenithMap) in data.AziPcv)
        {
            foreach (var (zen, pcv) in zenithMap)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO pcv_azi (antenna_id, freq_code, azimuth_deg, zenith_deg, pcv_mm)
                                         VALUES ($id, $freq, $azi, $zen, $pcv);";
                cmd.Parameters.AddWithValue("$id", antennaId);
                cmd.Parameters.AddWithValue("$freq", freqCode);
                cmd.Parameters.AddWithValue("$azi", azimuth);
                cmd.Parameters.AddWithValue("$zen", zen);
                cmd.Parameters.AddWithValue("$pcv", pcv);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Exports all antennas of the given calibration model as an ANTEX (.atx) file.
    /// </summary>
    public async Task<int> ExportFullAtxAsync(string calibModel, string outputPath)
    {
        // Exports every antenna stored under this model, routed through the subset exporter.
        var antennaKeys = await GetAllAntennaKeysAsync(calibModel);
        return await ExportAtxSubsetAsync(antennaKeys, calibModel, outputPath);
    }

    /// <summary>
    /// Lists the (type, dome) keys for one calibration model, in whatever order SQLite returns
    /// them.
    /// </summary>
    private async Task<List<(string AntennaType, string DomeCode)>> GetAllAntennaKeysAsync(string calibModel)
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT antenna_type, dome_code FROM antennas WHERE calib_model = $model;";
        cmd.Parameters.AddWithValue("$model", calibModel);

        var results = new List<(string, string)>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            results.Add((r.GetString(0), r.GetString(1)));
        return results;
    }

    /// <summary>
    /// Writes a minimal ANTEX 1.4 file containing the requested antennas, from
    /// whatever is in the database.
    /// </summary>
    public async Task<int> ExportAtxSubsetAsync(IEnumerable<(string AntennaType, string DomeCode)> antennaKeys,
        string calibModel, string outputPath)
    {
        // The output begins with a version line and an END OF HEADER line, and no other header
        // records.
        var sb = new StringBuilder();
        sb.AppendLine("     1.4            A                        ANTEX VERSION / SYSREF");
        sb.AppendLine("                                                            END OF HEADER");

        int written = 0;
        // Distinct drops repeated keys, so each antenna block is written at most once.
        foreach (var (type, dome) in antennaKeys.Distinct())
        {
            var data = await LookupAsync(type, dome, calibModel);
            // Keys without a stored antenna under this model are skipped and not counted.
            if (data is null) continue;
            AppendAntennaBlock(sb, data);
            written++;
        }

        // The full path always has a directory, also for a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".");
        // Encoding.ASCII replaces any non-ASCII character with '?'.
        await File.WriteAllTextAsync(outputPath, sb.ToString(), Encoding.ASCII);
        // The count is the number of antenna blocks written, not the number of keys requested.
        return written;
    }

    /// <summary>
    /// Writes one antenna block in the ANTEX fixed layout: 60 columns of data, then the record
    /// label. Only the header lines, the offsets and the NOAZI rows are written.
    /// </summary>
    private static void AppendAntennaBlock(StringBuilder sb, AntennaPcvData data)
    {
        // Type is padded to 20 and dome to 5, then the line to 60, so "START OF ANTENNA" begins at
        // column 61.
        string typeDome = (data.AntennaType.PadRight(20) + data.DomeCode.PadRight(5)).PadRight(60);
        sb.AppendLine($"{typeDome}START OF ANTENNA");
        // Type is left-aligned in 16 columns and dome right-aligned in 4; padding never truncates.
        sb.AppendLine($"{data.AntennaType,-16}{data.DomeCode,4}".PadRight(60) + "TYPE / SERIAL NO");
        // Invariant culture keeps the decimal point a dot under any locale; for example 80 prints
        // as "  80.0" in its 6-column field.
        sb.AppendLine(CultureInfo.InvariantCulture, $"{data.Zen1,6:F1}{data.Zen2,6:F1}{data.Dzen,6:F1}{"".PadRight(42)}ZEN1 / ZEN2 / DZEN");
        sb.AppendLine(CultureInfo.InvariantCulture, $"{data.Dazi,6:F1}{"".PadRight(54)}DAZI");

        // One frequency block per PCO entry. NOAZI data for a frequency with no PCO row is not
        // exported.
        foreach (var (freqCode, (north, east, up)) in data.Pco)
        {
            // Frequency codes are written after three spaces and padded to 60 columns, so the
            // label starts at column 61.
            sb.AppendLine($"   {freqCode}".PadRight(60) + "START OF FREQUENCY");
            // Each offset is 10 wide with two decimals, so 1.234 becomes "      1.23".
            sb.AppendLine(CultureInfo.InvariantCulture, $"{north,10:F2}{east,10:F2}{up,10:F2}{"".PadRight(30)}NORTH / EAST / UP");

            // NOAZI row: values in ascending zenith order.
            sb.Append("   NOAZI");
            if (data.NoAziPcv.TryGetValue(freqCode, out var zenMap))
            {
                // Each value is 8 wide; a map {5: -0.12, 0: 0.0} prints as "    0.00   -0.12"
                // after sorting.
                foreach (var z in zenMap.Keys.OrderBy(z => z))
                    sb.Append(CultureInfo.InvariantCulture, $"{zenMap[z],8:F2}");
            }
            // If the frequency has no NOAZI data the line is "   NOAZI" and nothing else.
            sb.AppendLine();

            sb.AppendLine($"   {freqCode}".PadRight(60) + "END OF FREQUENCY");
        }

        // A 60-space prefix puts the label at column 61, like the other records.
        sb.AppendLine($"{"".PadRight(60)}END OF ANTENNA");
    }

    // ── Query API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns everything needed to construct a PcvTable (or any other PCV consumer)
    /// for a given antenna type + dome, in the exact Dictionary shape LookupPcv already uses.
    /// </summary>
    public async Task<AntennaPcvData?> LookupAsync(string antennaType, string domeCode, string calibModel = "igs20")
    {
        // The antenna row, its offsets and its NOAZI values are read with three queries on one
        // connection. Azimuth-dependent rows are not read.
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();

        long? antennaId = null;
        // These defaults only matter if the reader stops before assigning; a missing row returns
        // null first.
        string sourceFormat = "";
        double dazi = 0, zen1 = 0, zen2 = 0, dzen = 0;

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT id, source_format, dazi, zen1, zen2, dzen FROM antennas
                                     WHERE antenna_type = $type AND dome_code = $dome AND calib_model = $model;";
            cmd.Parameters.AddWithValue("$type", antennaType);
            cmd.Parameters.AddWithValue("$dome", domeCode);
            cmd.Parameters.AddWithValue("$model", calibModel);
            using var r = await cmd.ExecuteReaderAsync();
            // No row for this type, dome and model gives null, which the exporter treats as a
            // skip.
            if (!await r.ReadAsync()) return null;
            antennaId = r.GetInt64(0);
            sourceFormat = r.GetString(1);
            dazi = r.GetDouble(2);
            zen1 = r.GetDouble(3);
            zen2 = r.GetDouble(4);
            dzen = r.GetDouble(5);
        }

        var result = new AntennaPcvData
        {
            AntennaType = antennaType,
            DomeCode = domeCode,
            CalibModel = calibModel,
            SourceFormat = sourceFormat,
            Dazi = dazi, Zen1 = zen1, Zen2 = zen2, Dzen = dzen,
        };

        // Each reader is disposed at the end of its using block before the next command runs on
        // the same connection.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT freq_code, north_mm, east_mm, up_mm FROM pco WHERE antenna_id = $id;";
            cmd.Parameters.AddWithValue("$id", antennaId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Pco[r.GetString(0)] = (r.GetDouble(1), r.GetDouble(2), r.GetDouble(3));
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT freq_code, zenith_deg, pcv_mm FROM pcv_noazi WHERE antenna_id = $id;";
            cmd.Parameters.AddWithValue("$id", antennaId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var freq = r.GetString(0);
                // The inner zenith map is created on the first row seen for each frequency.
                if (!result.NoAziPcv.TryGetValue(freq, out var inner))
                    result.NoAziPcv[freq] = inner = new Dictionary<double, double>();
                inner[r.GetDouble(1)] = r.GetDouble(2);
            }
        }

        return result;
    }

    /// <summary>Antenna-type search backing the UI autocomplete box.</summary>
    public async Task<List<string>> SearchAntennaTypesAsync(string queryText, string calibModel = "igs20")
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT DISTINCT antenna_type FROM antennas
                                 WHERE calib_model = $model AND antenna_type LIKE $q
                                 ORDER BY antenna_type LIMIT 50;";
        cmd.Parameters.AddWithValue("$model", calibModel);
        cmd.Parameters.AddWithValue("$q", $"%{queryText}%");

        var results = new List<string>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            results.Add(r.GetString(0));
        return results;
    }

    /// <summary>
    /// Counts antenna rows per calibration model; models with no antennas do not appear.
    /// </summary>
    public async Task<Dictionary<string, int>> GetImportSummaryAsync()
    {
        using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT calib_model, COUNT(*) FROM antennas GROUP BY calib_model;";
        var summary = new Dictionary<string, int>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            summary[r.GetString(0)] = r.GetInt32(1);
        return summary;
    }
}

/// <summary>
/// PCV data for one antenna in the shape LoadBestPcvTable/LookupPcv consumes — Dictionary&lt;string,
/// (N,E,U)&gt; and Dictionary&lt;string, Dictionary&lt;double,double&gt;&gt;.
/// </summary>
public class AntennaPcvData
{
    public string AntennaType { get; set; } = "";
    public string DomeCode { get; set; } = "";
    public string CalibModel { get; set; } = "";
    public string SourceFormat { get; set; } = "";
    public double Dazi { get; set; }
    public double Zen1 { get; set; }
    public double Zen2 { get; set; }
    public double Dzen { get; set; }
    /// <summary>
    /// Phase-center offsets in millimetres, keyed by frequency code.
    /// </summary>
    public Dictionary<string, (double North, double East, double Up)> Pco { get; } = new();
    /// <summary>
    /// Frequency code → zenith angle in degrees → correction in millimetres.
    /// </summary>
    public Dictionary<string, Dictionary<double, double>> NoAziPcv { get; } = new();

    /// <summary>
    /// Linear interpolation of the NOAZI correction for the given frequency code,
    /// clamped to the first and last zenith values.
    /// </summary>
    public double InterpolatePcv(string freqCode, double zenithDeg)
    {
        // A missing frequency or an empty table gives 0.0 instead of an error.
        if (!NoAziPcv.TryGetValue(freqCode, out var table) || table.Count == 0) return 0.0;

        // Keys are sorted on every call, because dictionary order says nothing about zenith order.
        var zeniths = table.Keys.OrderBy(z => z).ToList();
        // Values outside the table are clamped: for a table spanning 0–90, zenith −3 returns the
        // 0° value and 95 returns the 90° value.
        if (zenithDeg <= zeniths[0]) return table[zeniths[0]];
        if (zenithDeg >= zeniths[^1]) return table[zeniths[^1]];

        for (int i = 0; i < zeniths.Count - 1; i++)
        {
            double z1 = zeniths[i], z2 = zeniths[i + 1];
            if (zenithDeg >= z1 && zenithDeg <= z2)
            {
                // Example: with {0: 0.0, 5: -1.0} and zenith 2, frac = 0.4 and the result is 0.0 +
                // 0.4 × (−1.0) = −0.4.
                double frac = (zenithDeg - z1) / (z2 - z1);
                double v1 = table[z1], v2 = table[z2];
                return v1 + frac * (v2 - v1);
            }
        }
        // Reached only when no comparison above holds, as for a NaN zenith, which then yields 0.0.
        return 0.0;
    }
}
