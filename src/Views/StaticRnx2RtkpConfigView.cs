using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver.Views
{
    /// <summary>
    /// スタティック観測（セッション解析）用の rnx2rtkp 設定。画面は Rnx2RtkpConfigView と同じで、
    /// 保存済みの設定を表示し、OK で Rnx2RtkpSettingsService に保存する（解析実行時に読み込まれる）。
    /// </summary>
    public class StaticRnx2RtkpConfigView : Rnx2RtkpConfigView
    {
        public StaticRnx2RtkpConfigView() : base(Rnx2RtkpSettingsService.Load())
        {
            Title = "スタティック観測 解析設定";
        }

        protected override void Accept(Rnx2RtkpSettings settings) => Rnx2RtkpSettingsService.Save(settings);
    }
}
