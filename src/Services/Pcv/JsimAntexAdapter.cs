/*
 * Builds AntexAntennaRecord objects from jsim antennas in the same shape that AntexParser
 * produces, so both sources can be handled as one type. Each antenna gets its L1 offset and PCV
 * under G01, and its L2 data under G02 only when that data is not all zero. Every PCV value is
 * stored as NOAZI, keyed by zenith angle on a fixed 5-degree grid.
 */
namespace BaselineSolver.Services.Pcv;

/// <summary>
/// jsim.INI（国土地理院 JSI モデル）から産出された JsimAntenna を AntexAntennaRecord に変換する。
///
/// jsim の PCV は方位角依存なし（NOAZI）として ZEN 0 deg から 5 度刻みで格納する。
/// </summary>
public static class JsimAntexAdapter
{
    private const double Zen1 = 0.0;
    private const double Zen2 = 90.0;
    private const double Dzen = 5.0;

    public static List<AntexAntennaRecord> Convert(
        IEnumerable<JsimToAtxConverter.JsimAntenna> jsimAntennas,
        string calibModel)
    {
        var result = new List<AntexAntennaRecord>();
        foreach (var ja in jsimAntennas)
        {
            var rec = new AntexAntennaRecord
            {
                AntennaType = ja.AntType,
                DomeCode    = string.IsNullOrWhiteSpace(ja.DomeCode) ? "NONE" : ja.DomeCode,
                CalibModel  = calibModel,
                CalibMethod = "JSIMA",
                ValidFrom   = "",
                Dazi        = 0.0,
                Zen1        = Zen1,
                Zen2        = Zen2,
                Dzen        = Dzen,
            };

            var g01 = new AntexFrequencyData
            {
                NorthMm = ja.L1OffsetN,
                EastMm  = ja.L1OffsetE,
                UpMm    = ja.L1OffsetU,
            };
            FillNoAziFromJsim(g01.NoAziPcv, ja.L1Pcv);
            rec.Frequencies["G01"] = g01;

            // G02 is added only when the L2 up offset is non-zero or some L2 PCV value exceeds
            // 1e-6 in magnitude; north and east offsets alone do not add it.
            if (ja.L2OffsetU != 0.0 || HasNonZero(ja.L2Pcv))
            {
                var g02 = new AntexFrequencyData
                {
                    NorthMm = ja.L2OffsetN,
                    EastMm  = ja.L2OffsetE,
                    UpMm    = ja.L2OffsetU,
                };
                FillNoAziFromJsim(g02.NoAziPcv, ja.L2Pcv);
                rec.Frequencies["G02"] = g02;
            }

            result.Add(rec);
        }
        return result;
    }

    private static void FillNoAziFromJsim(Dictionary<double, double> noAziPcv, double[]? elevationOrderedPcv)
    {
        if (elevationOrderedPcv is null) return;
        // Index i maps to zenith 5 × i degrees, e.g. index 18 becomes 90.0; a null array leaves
        // the dictionary empty.
        for (int i = 0; i < elevationOrderedPcv.Length; i++)
            noAziPcv[Zen1 + i * Dzen] = elevationOrderedPcv[i];
    }

    private static bool HasNonZero(double[]? arr)
    {
        if (arr is null) return false;
        foreach (var v in arr)
            if (Math.Abs(v) > 1e-6) return true;
        return false;
    }
}
