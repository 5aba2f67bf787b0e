namespace BaselineSolver
{
    /// <summary>
    /// メイン画面の状態（rnx2rtkp 設定の有無と解析の進行）
    /// </summary>
    public enum AppState
    {
        /// <summary>
        /// As the first member, NotConfigured is the enum's default value of 0.
        /// </summary>
        NotConfigured,
        Ready,
        Running,
        Completed,
        Error
    }
}
