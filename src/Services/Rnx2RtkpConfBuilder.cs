/*
 * Turns a settings object into the text of an rnx2rtkp option file, with one key=value line per
 * option and blank lines between groups. Numbers are written with the invariant culture, so
 * decimals always use a point whatever the machine's locale. The base position lines depend on
 * both the base station type and the coordinate type. Antenna and PCV lines appear only for values
 * that are set.
 */
using BaselineSolver.Models;
using BaselineSolver.Enums;
using System.Globalization;
using System.Text;

namespace BaselineSolver.Services
{
    public static class Rnx2RtkpConfBuilder
    {
        public static string Build(Rnx2RtkpSettings s)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"pos1-posmode     ={s.PosMode}");
            sb.AppendLine($"pos1-frequency   ={s.Frequency}");
            // The elevation mask is written with one decimal, e.g. 15 becomes "15.0".
            sb.AppendLine($"pos1-elmask      ={s.ElMask.ToString("F1", CultureInfo.InvariantCulture)}");
            sb.AppendLine();
            // The enum is written as its numeric value, not its name.
            sb.AppendLine($"pos1-navsys      ={(int)s.NavSys}");
            sb.AppendLine();
            sb.AppendLine($"pos2-armode      ={s.ArMode}");
            sb.AppendLine($"pos2-arthres     ={s.ArThres.ToString("F2", CultureInfo.InvariantCulture)}");
            // The key is arlockcnt, and its value comes from ArReset.
            sb.AppendLine($"pos2-arlockcnt   ={s.ArReset}");
            sb.AppendLine();
            sb.AppendLine($"pos1-ionoopt     ={s.IonoOpt}");
            sb.AppendLine($"pos1-tropopt     ={s.TropOpt}");
            sb.AppendLine();

            // Base station types other than the three listed cases add no ant2-postype line and no
            // coordinates.
            switch (s.BaseStationType)
            {
                case BaseStationType.PrivateFixed:
                    string postype = s.BasePosType == BasePosType.LLH ? "llh" : "xyz";
                    sb.AppendLine($"ant2-postype     ={postype}");
                    // Geographic positions get nine decimals for the two angles and five for the
                    // height; XYZ gets four decimals on each axis.
                    if (s.BasePosType == BasePosType.LLH)
                    {
                        sb.AppendLine($"ant2-pos1        ={s.BasePos1.ToString("F9", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos2        ={s.BasePos2.ToString("F9", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos3        ={s.BasePos3.ToString("F5", CultureInfo.InvariantCulture)}");
                    }
                    else
                    {
                        sb.AppendLine($"ant2-pos1        ={s.BasePos1.ToString("F4", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos2        ={s.BasePos2.ToString("F4", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos3        ={s.BasePos3.ToString("F4", CultureInfo.InvariantCulture)}");
                    }
                    break;
                case BaseStationType.BaseRtcm:
                case BaseStationType.RoverRtcm:
                    // With rinexhead, rnx2rtkp takes the base position from the base RINEX header,
                    // so no coordinates are written.
                    sb.AppendLine("ant2-postype     =rinexhead");
                    break;
            }
            sb.AppendLine();
            sb.AppendLine($"out-solformat    ={s.OutSolFormat}");
            sb.AppendLine("out-height       =ellipsoidal");
            sb.AppendLine("out-geoid        =internal");
            sb.AppendLine("out-outhead      =on");
            sb.AppendLine("out-nmeaintv1    =0.0");
            // Residuals per satellite go to <output>.stat ($SAT lines), read for the quality charts.
            sb.AppendLine("out-outstat      =residual");
            sb.AppendLine();

            // Receiver antennas (ant1 = rover, ant2 = base) and their PCV file, when given.
            // pos1-posopt2 makes rnx2rtkp apply the receiver PCV as well as the offsets.
            if (!string.IsNullOrWhiteSpace(s.PcvFilePath))
            {
                sb.AppendLine($"file-rcvantfile  ={s.PcvFilePath}");
                sb.AppendLine("pos1-posopt2     =on");
            }
            if (!string.IsNullOrWhiteSpace(s.RoverAntType))
            {
                // TrimEnd drops the space left when the dome is empty: type "ABC" with dome ""
                // gives "ABC", and with dome "NONE" gives "ABC NONE".
                sb.AppendLine($"ant1-anttype     ={s.RoverAntType} {s.RoverDome}".TrimEnd());
                // The vertical offset is written only together with an antenna type.
                sb.AppendLine($"ant1-antdelu     ={s.RoverAntDeltaU.ToString("F4", CultureInfo.InvariantCulture)}");
            }
            if (!string.IsNullOrWhiteSpace(s.BaseAntType))
            {
                sb.AppendLine($"ant2-anttype     ={s.BaseAntType} {s.BaseDome}".TrimEnd());
                sb.AppendLine($"ant2-antdelu     ={s.BaseAntDeltaU.ToString("F4", CultureInfo.InvariantCulture)}");
            }
            sb.AppendLine();
            // Sets the code-to-carrier error ratio to 100 on both frequencies.
            sb.AppendLine("stats-eratio1    =100");
            sb.AppendLine("stats-eratio2    =100");
            sb.AppendLine();

            return sb.ToString();
        }
    }
}
