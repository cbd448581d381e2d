using CruiseControlMigrationUI.Enums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace CruiseControlMigrationUI.Converters;

/// <summary>
/// Shows the element only when the status is Error. Null or non-int values collapse it, and the
/// binding is one way only.
/// </summary>
public class MigrationErrorVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string? language)
    {
        if (value == null) return Visibility.Collapsed;
        if (value is int)
        {
            switch ((int)value)
            {
                case MigrationStatus.Error:
                    return Visibility.Visible;
                default:
                    return Visibility.Collapsed;
            }
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
