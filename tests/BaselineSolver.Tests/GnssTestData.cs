/*
 * Simulates GNSS data for a 24-satellite constellation on circular orbits. Ecef places each
 * receiver, and SatPos gives the orbit model that WriteObs turns into code and phase observations
 * epoch by epoch. WriteNav writes ephemerides for the same Start and Toe whose Keplerian solution
 * reduces to SatPos. As a result, the ranges in the observation files agree with what a solver
 * recomputes from the navigation file. Tool links an RTKLIB executable from PATH into the app's
 * tool folder.
 */
using System.Globalization;
using System.Text;

namespace BaselineSolver.Tests;

/// <summary>
/// Test data: RINEX 3 observation and GPS navigation files for receivers at known positions,
/// computed from a circular-orbit constellation (ranges with Earth rotation, Saastamoinen
/// troposphere and night-time Klobuchar ionosphere, as RTKLIB models them), so rnx2rtkp can solve
/// the baseline. Also finds RTKLIB on the PATH and links it where the program looks for it.
/// </summary>
internal static class GnssTestData
{
    /// <summary>
    /// GPS broadcast-model values for Earth's gravitational parameter (m³/s²), Earth's rotation
    /// rate (rad/s) and the speed of light (m/s).
    /// </summary>
    private const double Mu = 3.986005e14, OmegaE = 7.2921151467e-5, C = 299792458.0;
    private const double F1 = 1575.42e6, F2 = 1227.60e6;
    private static readonly DateTime GpsEpoch = new(1980, 1, 6);
    /// <summary>First epoch: 2024-01-07 16:40:00 GPST (night in Japan, so the ionosphere is flat).</summary>
    public static readonly DateTime Start = new(2024, 1, 7, 16, 40, 0);

    public static string Tool(string name)
    {
        // PATH is split on ':', and the first directory holding the named file wins; if none does,
        // the test stops with an install hint.
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException($"{name} is not on the PATH (apt-get install rtklib)");
        // The program runs <app folder>/ExternalTools/RTKLIB/<name>.exe
        var dir = Path.Combine(AppContext.BaseDirectory, "ExternalTools", "RTKLIB");
        Directory.CreateDirectory(dir);
        var link = Path.Combine(dir, name + ".exe");
        // An existing link is kept, so repeated calls reuse it. It carries .exe because that is
        // the file name the program opens.
        if (!File.Exists(link)) File.CreateSymbolicLink(link, found);
        return link;
    }

    public static (double X, double Y, double Z) Ecef(double latDeg, double lonDeg, double h)
    {
        const double a = 6378137.0, f = 1 / 298.257223563, e2 = 2 * f - f * f;
        double lat = latDeg * Math.PI / 180, lon = lonDeg * Math.PI / 180;
        double n = a / Math.Sqrt(1 - e2 * Math.Sin(lat) * Math.Sin(lat));
        return ((n + h) * Math.Cos(lat) * Math.Cos(lon), (n + h) * Math.Cos(lat) * Math.Sin(lon),
                (n * (1 - e2) + h) * Math.Sin(lat));
    }

    private record Sat(int Prn, double Omega0, double M0);

    /// <summary>
    /// The plane index i / 4 gives six orbital planes 60° apart, and i % 4 spaces four satellites
    /// 90° apart within a plane, with each plane phased a further 0.26 rad. For example, PRN 6 (i =
    /// 5) has Omega0 = π/3 and M0 = π/2 + 0.26.
    /// </summary>
    private static readonly Sat[] Sats = Enumerable.Range(0, 24)
        .Select(i => new Sat(i + 1, (i / 4) * Math.PI / 3, (i % 4) * Math.PI / 2 + (i / 4) * 0.26)).ToArray();
    private const double SqrtA = 5153.65, Incl = 55.0 * Math.PI / 180;

    private static double Tow(DateTime t) => (t - GpsEpoch).TotalSeconds % (7 * 86400);
    private static double Toe => Tow(Start);

    private static (double X, double Y, double Z) SatPos(Sat s, double tow)
    {
        // With zero eccentricity the mean anomaly equals the argument of latitude, so u grows at
        // the mean motion √(μ/a³) from M0 at Toe.
        double a = SqrtA * SqrtA, tk = tow - Toe;
        double u = s.M0 + Math.Sqrt(Mu / (a * a * a)) * tk;
        // Gives the node longitude in the Earth-fixed frame. Omega0 counts from the week start, so
        // Earth's rotation over both Toe and tk is taken off; this is the broadcast formula with a
        // zero node rate.
        double o = s.Omega0 - OmegaE * tk - OmegaE * Toe;
        double x = a * Math.Cos(u), y = a * Math.Sin(u);
        return (x * Math.Cos(o) - y * Math.Cos(Incl) * Math.Sin(o),
                x * Math.Sin(o) + y * Math.Cos(Incl) * Math.Cos(o), y * Math.Sin(Incl));
    }

    /// <summary>Writes obs files for each receiver (name, lat, lon, h) and one nav file; returns the paths.</summary>
    public static (Dictionary<string, string> Obs, string Nav) Write(string dir,
        IEnumerable<(string Name, double Lat, double Lon, double H)> receivers, int epochs = 120)
    {
        Directory.CreateDirectory(dir);
        var obs = new Dictionary<string, string>();
        foreach (var r in receivers)
            obs[r.Name] = WriteObs(Path.Combine(dir, r.Name + ".obs"), r.Name, r.Lat, r.Lon, r.H, epochs);
        var nav = Path.Combine(dir, "gps.nav");
        WriteNav(nav);
        return (obs, nav);
    }

    private static string Hdr(string content, string label) => content.PadRight(60) + label + "\n";

    private static string WriteObs(string path, string name, double lat, double lon, double h, int epochs)
    {
        var ci = CultureInfo.InvariantCulture;
        var rr = Ecef(lat, lon, h);
        var sb = new StringBuilder();
        sb.Append(Hdr("     3.04           OBSERVATION DATA    G", "RINEX VERSION / TYPE"));
        sb.Append(Hdr(name, "MARKER NAME"));
        sb.Append(Hdr(string.Format(ci, "{0,14:F4}{1,14:F4}{2,14:F4}", rr.X, rr.Y, rr.Z), "APPROX POSITION XYZ"));
        sb.Append(Hdr(string.Format(ci, "{0,14:F4}{1,14:F4}{2,14:F4}", 0.0, 0.0, 0.0), "ANTENNA: DELTA H/E/N"));
        sb.Append(Hdr("G    4 C1C L1C C2W L2W", "SYS / # / OBS TYPES"));
        sb.Append(Hdr("     1.000", "INTERVAL"));
        sb.Append(Hdr(string.Format(ci, "{0,6}{1,6}{2,6}{3,6}{4,6}{5,13:F7}     GPS", Start.Year, Start.Month, Start.Day,
            Start.Hour, Start.Minute, 0.0), "TIME OF FIRST OBS"));
        sb.Append(Hdr("", "END OF HEADER"));

        double latR = lat * Math.PI / 180, lonR = lon * Math.PI / 180;
        for (int k = 0; k < epochs; k++)
        {
            var t = Start.AddSeconds(k);
            double tow = Tow(t);
            var lines = new List<string>();
            foreach (var s in Sats)
            {
                double rho = 0;
                (double X, double Y, double Z) rs = default;
                // Light-time iteration: the satellite is placed at transmit time tow − rho/C and
                // rho is recomputed, starting from zero. The added term corrects for Earth's
                // rotation while the signal travels (the Sagnac effect).
                for (int it = 0; it < 5; it++)
                {
                    rs = SatPos(s, tow - rho / C);
                    rho = Math.Sqrt(Sq(rs.X - rr.X) + Sq(rs.Y - rr.Y) + Sq(rs.Z - rr.Z))
                          + OmegaE * (rs.X * rr.Y - rs.Y * rr.X) / C;
                }
                var (e, n, u) = Enu(rs.X - rr.X, rs.Y - rr.Y, rs.Z - rr.Z, latR, lonR);
                double el = Math.Asin(u / Math.Sqrt(e * e + n * n + u * u)), az = Math.Atan2(e, n);
                // Satellites below 15° elevation are dropped from the epoch, so the satellite
                // count varies between epochs.
                if (el < 15 * Math.PI / 180) continue;
                double trop = Troposphere(latR, h, el), iono = Ionosphere(el);
                // The ionospheric delay scales with 1/f², so L2 carries (F1/F2)² ≈ 1.647 times the
                // L1 delay.
                double iono2 = iono * Sq(F1 / F2);
                // These are per-satellite integer ambiguities: PRN 3 gets 3007 L1 and 2703 L2
                // cycles. The values depend only on the PRN, so they are identical for every
                // receiver and epoch.
                double n1 = 1000 * s.Prn + 7, n2 = 900 * s.Prn + 3;
                // Code is delayed by +iono while phase is advanced by −iono. Phases are in cycles
                // (range × f / C plus the ambiguity), and no clock term is added to either.
                lines.Add(string.Format(ci, "G{0:D2}{1,14:F3}  {2,14:F3}  {3,14:F3}  {4,14:F3}  ", s.Prn,
                    rho + trop + iono, (rho + trop - iono) * F1 / C + n1,
                    rho + trop + iono2, (rho + trop - iono2) * F2 / C + n2));
            }
            sb.Append(string.Format(ci, "> {0:yyyy MM dd HH mm} {1,10:F7}  0{2,3}\n", t, t.Second + 0.0, lines.Count));
            foreach (var l in lines) sb.Append(l.TrimEnd()).Append('\n');
        }
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    private static void WriteNav(string path)
    {
        var ci = CultureInfo.InvariantCulture;
        string D(double v) => v.ToString("0.000000000000E+00", ci).PadLeft(19);
        int week = (int)((Start - GpsEpoch).TotalDays / 7);
        var sb = new StringBuilder();
        sb.Append(Hdr("     3.04           N: GNSS NAV DATA    G: GPS", "RINEX VERSION / TYPE"));
        sb.Append(Hdr("", "END OF HEADER"));
        foreach (var s in Sats)
        {
            // Each record gives PRN, time of clock, then zero clock bias, drift and drift rate;
            // the seven lines after it fill the broadcast-orbit slots.
            sb.Append($"G{s.Prn:D2} {Start:yyyy MM dd HH mm ss}{D(0)}{D(0)}{D(0)}\n");
            // Slots follow the RINEX order: IODE, Crs, Δn, M0; Cuc, e, Cus, √A; toe, Cic, Ω0, Cis;
            // i0, Crc, ω, Ω̇. Zero e, ω, Ω̇ and harmonic terms reduce the model to SatPos.
            sb.Append("    " + D(1) + D(0) + D(0) + D(s.M0) + "\n");
            sb.Append("    " + D(0) + D(0) + D(0) + D(SqrtA) + "\n");
            sb.Append("    " + D(Toe) + D(0) + D(s.Omega0) + D(0) + "\n");
            sb.Append("    " + D(Incl) + D(0) + D(0) + D(0) + "\n");
            // These lines hold IDOT 0, L2 codes 1, the GPS week and L2 P flag 0, then accuracy 2,
            // health 0, TGD 0 and IODC 1. The last line holds the transmission time and a fit
            // interval of 4.
            sb.Append("    " + D(0) + D(1) + D(week) + D(0) + "\n");
            sb.Append("    " + D(2) + D(0) + D(0) + D(1) + "\n");
            sb.Append("    " + D(Toe) + D(4) + "\n");
        }
        File.WriteAllText(path, sb.ToString());
    }

    private static double Sq(double v) => v * v;

    private static (double E, double N, double U) Enu(double dx, double dy, double dz, double lat, double lon) =>
        (-Math.Sin(lon) * dx + Math.Cos(lon) * dy,
         -Math.Sin(lat) * Math.Cos(lon) * dx - Math.Sin(lat) * Math.Sin(lon) * dy + Math.Cos(lat) * dz,
         Math.Cos(lat) * Math.Cos(lon) * dx + Math.Cos(lat) * Math.Sin(lon) * dy + Math.Sin(lat) * dz);

    /// <summary>Saastamoinen model with 70 % humidity, standard atmosphere at height h.</summary>
    private static double Troposphere(double lat, double h, double el)
    {
        double pres = 1013.25 * Math.Pow(1 - 2.2557e-5 * h, 5.2568);
        double temp = 15.0 - 6.5e-3 * h + 273.16;
        double e = 6.108 * 0.7 * Math.Exp((17.15 * temp - 4684.0) / (temp - 38.45));
        double z = Math.PI / 2 - el;
        return 0.0022768 * pres / (1 - 0.00266 * Math.Cos(2 * lat) - 0.00028 * h / 1e3) / Math.Cos(z)
             + 0.002277 * (1255.0 / temp + 0.05) * e / Math.Cos(z);
    }

    /// <summary>Klobuchar at night: the constant 5 ns term times the slant factor.</summary>
    private static double Ionosphere(double el) => C * (1 + 16 * Math.Pow(0.53 - el / Math.PI, 3)) * 5e-9;
}
