/*
 * Converts an ellipsoidal height at a given latitude and longitude into an elevation, using a
 * geoid height taken from GeoidCorrection, and shows both values along with the arithmetic.
 * Parameters are loaded on the first calculation that finds them absent. A successful calculation
 * stores its results and input text in fields, and the copy button builds its clipboard text from
 * those fields rather than from the current text boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Services;

namespace BaselineSolver.Views;

/// <summary>
/// 楕円体高〜標高変換ダイアログ
/// 
/// 計算式: 標高 = 楕円体高 - ジオイド高 - アンテナ高
/// </summary>
public partial class ElevationCalculatorDialog : Window
{
    /// <summary>
    /// Both are assigned by each calculation attempt, and the copy handler needs both to be
    /// non-null.
    /// </summary>
    private double? calculatedElevation;
    private double? calculatedGeoidHeight;
    // The input text of the last successful calculation, copied with its results.
    private string calculatedInput = "";

    public ElevationCalculatorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 初期値付きコンストラクタ
    /// </summary>
    public ElevationCalculatorDialog(double latitude, double longitude, double ellipsoidHeight, double antennaHeight = 0)
        : this()
    {
        // Angles get nine decimals, ellipsoidal height four and antenna height three; both these
        // formats and TryParse in the calculate handler use the current culture.
        TxtLatitude.Text = latitude.ToString("F9");
        TxtLongitude.Text = longitude.ToString("F9");
        TxtEllipsoidHeight.Text = ellipsoidHeight.ToString("F4");
        TxtAntennaHeight.Text = antennaHeight.ToString("F3");
    }

    private void BtnCalculate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 1. 入力検証
            if (!double.TryParse(TxtLatitude.Text, out double latitude))
            {
                MessageBox.Show("緯度が正しく入力されていません", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtLatitude.Focus();
                return;
            }

            if (!double.TryParse(TxtLongitude.Text, out double longitude))
            {
                MessageBox.Show("経度が正しく入力されていません", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtLongitude.Focus();
                return;
            }

            if (!double.TryParse(TxtEllipsoidHeight.Text, out double ellipsoidHeight))
            {
                MessageBox.Show("楕円体高が正しく入力されていません", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtEllipsoidHeight.Focus();
                return;
            }

            if (!double.TryParse(TxtAntennaHeight.Text, out double antennaHeight))
            {
                MessageBox.Show("アンテナ高が正しく入力されていません", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtAntennaHeight.Focus();
                return;
            }

            // 2. パラメータロード確認
            if (!GeoidCorrection.IsParametersLoaded())
            {
                if (!GeoidCorrection.LoadParameters())
                {
                    MessageBox.Show(
                        "パラメータファイルの読み込みに失敗しました。\n\n" +
                        "geoid.txt と semidyna.txt が以下のフォルダに存在することを確認してください：\n" +
                        GeoidParameterDownloader.GetParameterDirectoryPath(),
                        "エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
            }

            // 3. ジオイド高を計算
            calculatedGeoidHeight = GeoidCorrection.CalculateGeoidHeight(latitude, longitude);

            // A null geoid height stops here, leaving the earlier results on screen but making the
            // copy handler refuse.
            if (!calculatedGeoidHeight.HasValue)
            {
                MessageBox.Show(
                    "ジオイド高の計算ができませんでした。\n\n" +
                    "指定された緯度・経度がパラメータファイルの範囲外の可能性があります。",
                    "計算エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 4. 標高を計算
            calculatedElevation = GeoidCorrection.CalculateElevation(
                latitude, longitude, ellipsoidHeight, antennaHeight);

            if (!calculatedElevation.HasValue)
            {
                MessageBox.Show("標高の計算に失敗しました", "計算エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 5. 結果を表示
            calculatedInput =
                $"緯度：{TxtLatitude.Text}°\n" +
                $"経度：{TxtLongitude.Text}°\n" +
                $"楕円体高：{TxtEllipsoidHeight.Text} m\n" +
                $"アンテナ高：{TxtAntennaHeight.Text} m\n";
            TxtGeoidHeight.Text = $"{calculatedGeoidHeight.Value:F3} m";
            TxtElevation.Text = $"{calculatedElevation.Value:F3} m";
            // Shows the inputs beside the returned elevation, for example "45.000 - 36.500 - 1.500
            // = 7.000 m".
            TxtFormula.Text = $"{ellipsoidHeight:F3} - {calculatedGeoidHeight.Value:F3} - {antennaHeight:F3} = {calculatedElevation.Value:F3} m";

            BtnCopyResult.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Catches exceptions thrown by the GeoidCorrection calls during parsing, loading or
            // calculating.
            MessageBox.Show($"計算エラー:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnCopyResult_Click(object sender, RoutedEventArgs e)
    {
        // The copy button stays enabled after a later failed calculation, so this check is what
        // blocks copying results that are missing.
        if (!calculatedElevation.HasValue || !calculatedGeoidHeight.HasValue)
        {
            MessageBox.Show("計算結果がありません", "情報",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The inputs are those of the calculation, so edits made after it are not paired with
            // its results.
            string result =
                calculatedInput +
                $"───────────────\n" +
                $"ジオイド高：{calculatedGeoidHeight.Value:F3} m\n" +
                $"標高：{calculatedElevation.Value:F3} m";

            // Clipboard.SetText can throw when another process holds the clipboard, which the
            // catch below reports.
            Clipboard.SetText(result);
            MessageBox.Show("計算結果をクリップボードにコピーしました", "完了",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"コピーエラー:\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
