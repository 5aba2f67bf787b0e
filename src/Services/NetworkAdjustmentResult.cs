namespace BaselineSolver.Services;

/// <summary>
/// 調整済み3次元座標の結果を表すクラス
/// </summary>
public class AdjustedPointResult
{
    /// <summary>点ID</summary>
    public int Id { get; set; }

    /// <summary>点名</summary>
    public string Name { get; set; }

    /// <summary>固定点かどうか</summary>
    public bool IsFixed { get; set; }

    /// <summary>近似X座標（ECEF、m）</summary>
    public double X_Approx { get; set; }

    /// <summary>近似Y座標（ECEF、m）</summary>
    public double Y_Approx { get; set; }

    /// <summary>近似Z座標（ECEF、m）</summary>
    public double Z_Approx { get; set; }

    /// <summary>X座標の補正量（m）</summary>
    public double dX { get; set; }

    /// <summary>Y座標の補正量（m）</summary>
    public double dY { get; set; }

    /// <summary>Z座標の補正量（m）</summary>
    public double dZ { get; set; }

    /// <summary>調整後X座標（ECEF、m）</summary>
    public double X_Adj { get; set; }

    /// <summary>調整後Y座標（ECEF、m）</summary>
    public double Y_Adj { get; set; }

    /// <summary>調整後Z座標（ECEF、m）</summary>
    public double Z_Adj { get; set; }

    /// <summary>X座標の標準偏差（m）</summary>
    public double SigmaX { get; set; }

    /// <summary>Y座標の標準偏差（m）</summary>
    public double SigmaY { get; set; }

    /// <summary>Z座標の標準偏差（m）</summary>
    public double SigmaZ { get; set; }

    /// <summary>調整後緯度（度）</summary>
    public double Lat_Adj { get; set; }

    /// <summary>調整後経度（度）</summary>
    public double Lon_Adj { get; set; }

    /// <summary>調整後楕円体高（m）</summary>
    public double H_Adj { get; set; }

    /// <summary>投影座標X（m）</summary>
    public double PlaneX { get; set; }

    /// <summary>投影座標Y（m）</summary>
    public double PlaneY { get; set; }

    /// <summary>水平方向の標準偏差（m）</summary>
    public double SigmaH => Math.Sqrt(SigmaX * SigmaX + SigmaY * SigmaY);

    /// <summary>3次元の標準偏差（m）</summary>
    public double Sigma3D => Math.Sqrt(SigmaX * SigmaX + SigmaY * SigmaY + SigmaZ * SigmaZ);
}

/// <summary>
/// 基線ベクトルの残差を表すクラス
/// </summary>
public class NetAdjBaselineResidual
{
    /// <summary>基線ID</summary>
    public int Id { get; set; }

    /// <summary>基線開始点の名称</summary>
    public string FromName { get; set; }

    /// <summary>基線終了点の名称</summary>
    public string ToName { get; set; }

    /// <summary>観測されたX成分（m）</summary>
    public double Obs_DX { get; set; }

    /// <summary>観測されたY成分（m）</summary>
    public double Obs_DY { get; set; }

    /// <summary>観測されたZ成分（m）</summary>
    public double Obs_DZ { get; set; }

    /// <summary>計算されたX成分（m）</summary>
    public double Calc_DX { get; set; }

    /// <summary>計算されたY成分（m）</summary>
    public double Calc_DY { get; set; }

    /// <summary>計算されたZ成分（m）</summary>
    public double Calc_DZ { get; set; }

    /// <summary>X成分の残差（m）= Obs_DX - Calc_DX</summary>
    public double V_DX => Obs_DX - Calc_DX;

    /// <summary>Y成分の残差（m）= Obs_DY - Calc_DY</summary>
    public double V_DY => Obs_DY - Calc_DY;

    /// <summary>Z成分の残差（m）= Obs_DZ - Calc_DZ</summary>
    public double V_DZ => Obs_DZ - Calc_DZ;

    /// <summary>残差ベクトルのノルム（m）= sqrt(V_DX² + V_DY² + V_DZ²)</summary>
    public double ResidualNorm => Math.Sqrt(V_DX * V_DX + V_DY * V_DY + V_DZ * V_DZ);
}

/// <summary>
/// 網平均計算（3次元ネットワーク調整計算）の結果を表すクラス
/// </summary>
public class NetworkAdjustmentResult
{
    /// <summary>計算成功かどうか</summary>
    public bool IsSuccess { get; set; }

    /// <summary>エラーメッセージ（失敗時のみ）</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>観測値の標準偏差（単位重量標準偏差、m）</summary>
    public double UnitWeightSigma { get; set; }

    /// <summary>観測値の分散（単位重量分散、m²）</summary>
    public double UnitWeightVariance { get; set; }

    /// <summary>自由度 = 観測値数(3×基線数) - 未知数(3×未知点数)</summary>
    public int DegreesOfFreedom { get; set; }

    /// <summary>観測値数 = 3 × 基線数</summary>
    public int ObservationCount { get; set; }

    /// <summary>未知数 = 3 × 未知点数</summary>
    public int UnknownCount { get; set; }

    /// <summary>反復回数</summary>
    public int IterationCount { get; set; }

    /// <summary>全点の調整結果リスト</summary>
    public List<AdjustedPointResult> Points { get; set; } = new();

    /// <summary>各基線の残差リスト</summary>
    public List<NetAdjBaselineResidual> Residuals { get; set; } = new();

    /// <summary>報告文字列</summary>
    public string? ReportText { get; set; }
}
