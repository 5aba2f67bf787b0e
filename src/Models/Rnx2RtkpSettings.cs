/*
 * Holds one set of rnx2rtkp analysis options with their defaults (static mode, L1+L2, 15° mask,
 * GPS+Galileo+QZSS). Rnx2RtkpConfigViewModel.Load fills its input fields from an instance, and its
 * Settings getter builds a new instance back. Options that view model does not edit therefore come
 * back at the defaults set here.
 */
using BaselineSolver.Enums;

namespace BaselineSolver.Models
{
    /// <summary>
    /// rnx2rtkp の解析設定。Rnx2RtkpConfBuilder が conf に、設定画面が JSON に書き出す。
    /// </summary>
    public class Rnx2RtkpSettings
    {
        /// <summary>pos1-posmode（0:single 1:dgps 2:kinematic 3:static ...）</summary>
        public int PosMode { get; set; } = 3;

        /// <summary>pos1-frequency（1:L1 2:L1+L2 ...）</summary>
        public int Frequency { get; set; } = 2;

        public double ElMask { get; set; } = 15.0;
        public NavSysFlags NavSys { get; set; } = NavSysFlags.GPS | NavSysFlags.GAL | NavSysFlags.QZS;
        public string ArMode { get; set; } = "fix-and-hold";
        public double ArThres { get; set; } = 3.0;
        public bool ArReset { get; set; }
        public string IonoOpt { get; set; } = "brdc";
        public string TropOpt { get; set; } = "saas";

        /// <summary>既定は基準局 RINEX ヘッダの座標を使う設定</summary>
        public BaseStationType BaseStationType { get; set; } = BaseStationType.BaseRtcm;
        public BasePosType BasePosType { get; set; } = BasePosType.Auto;
        /// <summary>
        /// The config view model fills these as latitude, longitude and ellipsoidal height, with
        /// BasePosType set to LLH, only when a fixed base position is entered.
        /// </summary>
        public double BasePos1 { get; set; }
        public double BasePos2 { get; set; }
        public double BasePos3 { get; set; }

        public string OutSolFormat { get; set; } = "llh";
        public string PcvFilePath { get; set; } = string.Empty;
        public string BaseAntType { get; set; } = string.Empty;
        public string BaseDome { get; set; } = string.Empty;
        public double BaseAntDeltaU { get; set; }
        public string RoverAntType { get; set; } = string.Empty;
        public string RoverDome { get; set; } = string.Empty;
        public double RoverAntDeltaU { get; set; }

        /// <summary>
        /// A shallow copy is enough here: every member is a value type or an immutable string, so
        /// the copy shares nothing mutable with the original.
        /// </summary>
        public Rnx2RtkpSettings Clone() => (Rnx2RtkpSettings)MemberwiseClone();
    }
}
