/*
 * Converts a bound category string to its family brush for one-way WPF bindings; a non-string
 * value is passed on as null and gets the transparent brush.
 */
using System.Globalization;
using System.Windows.Data;

namespace MidiRevoicer;

/// <summary>カテゴリ名をそのカテゴリの色に変換するコンバータ。</summary>
public sealed class CategoryBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => FamilyColors.GetBrush(value as string);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
