/*
 * Keeps every settings field as the raw text or check state bound to the dialog, and converts in
 * both directions. Load formats a Rnx2RtkpSettings into these strings with invariant culture. The
 * Settings getter parses them into a fresh object each time it is read and throws FormatException
 * on an unreadable number, so the dialog reads it inside a try block. A round trip keeps the
 * position mode, frequency, mask, systems, ambiguity and atmosphere options and the base position;
 * all other settings fields come back at their defaults.
 */
using System.Globalization;
using BaselineSolver.Enums;
using BaselineSolver.Models;

namespace BaselineSolver.ViewModels
{
    /// <summary>
    /// rnx2rtkp 設定画面の入力値（文字列のまま保持）と、それを変換した Rnx2RtkpSettings。
    /// 基準局座標（緯度・経度・楕円体高）が入っていれば座標既知の固定基準局、
    /// 空なら基準局 RINEX ヘッダの座標を使う（RTCM/VRS）。
    /// </summary>
    public class Rnx2RtkpConfigViewModel
    {
        /// <summary>
        /// The array index equals the numeric pos1-posmode value, so "static" at index 3 maps to 3;
        /// reordering the entries would change the saved mode.
        /// </summary>
        private static readonly string[] PosModes = { "single", "dgps", "kinematic", "static", "movingbase", "fixed" };

        public string PosMode { get; set; } = "static";
        public string Frequency { get; set; } = "2";
        public string ElMask { get; set; } = "15";
        public bool UseGPS { get; set; } = true;
        public bool UseGLO { get; set; }
        public bool UseGAL { get; set; } = true;
        public bool UseQZS { get; set; } = true;
        public bool UseBDS { get; set; }
        public string ArMode { get; set; } = "fix-and-hold";
        public string ArThres { get; set; } = "3.0";
        public bool ArReset { get; set; }
        public string IonoOpt { get; set; } = "brdc";
        public string TropOpt { get; set; } = "saas";
        public string BasePos1 { get; set; } = "";
        public string BasePos2 { get; set; } = "";
        public string BasePos3 { get; set; } = "";

        public IReadOnlyList<string> PosModeOptions => PosModes;

        /// <summary>保存済みの設定で入力欄を埋める。</summary>
        public void Load(Rnx2RtkpSettings s)
        {
            // A mode number outside the table is shown as its digits, so it can still round-trip
            // through Settings.
            PosMode = s.PosMode >= 0 && s.PosMode < PosModes.Length ? PosModes[s.PosMode] : s.PosMode.ToString();
            Frequency = s.Frequency.ToString();
            ElMask = s.ElMask.ToString(CultureInfo.InvariantCulture);
            UseGPS = s.NavSys.HasFlag(NavSysFlags.GPS);
            UseGLO = s.NavSys.HasFlag(NavSysFlags.GLO);
            UseGAL = s.NavSys.HasFlag(NavSysFlags.GAL);
            UseQZS = s.NavSys.HasFlag(NavSysFlags.QZS);
            UseBDS = s.NavSys.HasFlag(NavSysFlags.BDS);
            ArMode = s.ArMode;
            ArThres = s.ArThres.ToString(CultureInfo.InvariantCulture);
            ArReset = s.ArReset;
            IonoOpt = s.IonoOpt;
            TropOpt = s.TropOpt;
            // Coordinates appear only for a fixed base; leaving the boxes empty is what selects
            // the RINEX-header position when converting back.
            bool fixedBase = s.BaseStationType == BaseStationType.PrivateFixed;
            BasePos1 = fixedBase ? s.BasePos1.ToString(CultureInfo.InvariantCulture) : "";
            BasePos2 = fixedBase ? s.BasePos2.ToString(CultureInfo.InvariantCulture) : "";
            BasePos3 = fixedBase ? s.BasePos3.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>入力値を設定に変換する。数値として読めない入力は FormatException。</summary>
        public Rnx2RtkpSettings Settings
        {
            get
            {
                // Case and surrounding spaces are ignored for mode names. For example, " Static "
                // gives 3, while "7" is not found and is then parsed as the number 7.
                int posMode = Array.IndexOf(PosModes, PosMode.Trim().ToLowerInvariant());
                var s = new Rnx2RtkpSettings
                {
                    PosMode = posMode >= 0 ? posMode : int.Parse(PosMode, CultureInfo.InvariantCulture),
                    Frequency = int.Parse(Frequency, CultureInfo.InvariantCulture),
                    ElMask = double.Parse(ElMask, CultureInfo.InvariantCulture),
                    NavSys = (UseGPS ? NavSysFlags.GPS : 0) | (UseGLO ? NavSysFlags.GLO : 0) |
                             (UseGAL ? NavSysFlags.GAL : 0) | (UseQZS ? NavSysFlags.QZS : 0) |
                             (UseBDS ? NavSysFlags.BDS : 0),
                    ArMode = ArMode,
                    ArThres = double.Parse(ArThres, CultureInfo.InvariantCulture),
                    ArReset = ArReset,
                    IonoOpt = IonoOpt,
                    TropOpt = TropOpt
                };
                // A single non-blank box switches to a fixed base, and all three boxes are then
                // parsed. For example, filling only latitude passes an empty string to
                // double.Parse, which throws FormatException.
                if (!string.IsNullOrWhiteSpace(BasePos1 + BasePos2 + BasePos3))
                {
                    s.BaseStationType = BaseStationType.PrivateFixed;
                    s.BasePosType = BasePosType.LLH;
                    s.BasePos1 = double.Parse(BasePos1, CultureInfo.InvariantCulture);
                    s.BasePos2 = double.Parse(BasePos2, CultureInfo.InvariantCulture);
                    s.BasePos3 = double.Parse(BasePos3, CultureInfo.InvariantCulture);
                }
                return s;
            }
        }
    }
}
