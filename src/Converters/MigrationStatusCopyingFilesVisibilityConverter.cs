/*
 * Maps an int migration status bound from XAML to a Visibility: visible for the three listed
 * statuses, collapsed for everything else.
 */
using CruiseControlMigrationUI.Enums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace CruiseControlMigrationUI.Converters;

/// <summary>
/// Shows the element for StepFour, StepOne and BackingUpLocalState. Null or non-int values collapse
/// it, and ConvertBack throws.
/// </summary>
public class MigrationStatusCopyingFilesVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The explicit implementation keeps Convert and ConvertBack off the class's public surface, so
    /// callers reach them only through IValueConverter.
    /// </summary>
    object IValueConverter.Convert(object value, Type targetType, object parameter, string language)
    {
        if (value == null) return Visibility.Collapsed;
        // Boxed values of any other type, such as a long or a string holding a number, fall
        // through to Collapsed instead of being converted.
        if (value is int)
        {
            switch ((int)value)
            {
                case MigrationStatus.StepFour:
                case MigrationStatus.StepOne:
                case MigrationStatus.BackingUpLocalState:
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
