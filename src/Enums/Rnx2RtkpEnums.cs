namespace BaselineSolver.Enums
{
    /// <summary>
    /// 基準局の種別。Base・PrivateFixed・Fixed は座標既知の固定基準局という一つの設定を指す
    /// （conf には ant2-pos1..3 として基準局座標が書かれる）。
    /// </summary>
    public enum BaseStationType
    {
        Base,
        PrivateFixed = Base,
        Fixed = Base,
        BaseRtcm,
        RoverRtcm
    }

    /// <summary>
    /// 基準局座標の形式
    /// </summary>
    public enum BasePosType
    {
        LLH,
        XYZ,
        Auto
    }

    /// <summary>
    /// 使用衛星系。値は rnx2rtkp の pos1-navsys のビット値。
    /// </summary>
    [Flags]
    public enum NavSysFlags
    {
        GPS = 1,
        GLO = 4,
        GAL = 8,
        QZS = 16,
        BDS = 32
    }
}
