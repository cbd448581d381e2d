using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace CruiseControlMigrationUI.Converters;

/// <summary>
/// Shows the element for statuses 1, 13 and 14. Null or non-int values collapse it, and ConvertBack
/// throws.
/// </summary>
public class MigrationStatusActiveVisibility : IValueConverter
{
    object IValueConverter.Convert(object value, Type targetType, object parameter, string language)
    {
        if (value == null) return Visibility.Collapsed;
        if (value is int)
        {
            switch ((int)value)
            {
                case 1:
                case 13:
                case 14:
                    return Visibility.Visible;

                default:
                    return Visibility.Collapsed;
            }
        }

        return Visibility.Collapsed;
    }

    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
