using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using OxyPlot;
using OxyPlot.SkiaSharp;

namespace BaselineSolver.Converters;

/// <summary>
/// OxyPlot の PlotModel を PNG に描画して画像として表示する（OxyPlot.SkiaSharp の書き出しを使う）。
/// </summary>
public class PlotModelToImageConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not PlotModel model) return null;
        using var stream = new MemoryStream();
        // The image is always 600×320 pixels, whatever the size of the target control.
        new PngExporter { Width = 600, Height = 320 }.Export(model, stream);
        // The stream is rewound so the decoder reads the PNG from its first byte.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // A frozen bitmap can be used from threads other than the one that created it.
        image.Freeze();
        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
