/*
 * Maps an integer temperature to a red, yellow or green brush for WPF bindings. It uses the
 * thresholds from Settings, or the TemperatureThresholds defaults when Settings is unset.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

public class TemperatureToBackgroundConverter : IValueConverter
{
    public UnifiedSettings? Settings { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // Non-int values, including null or a boxed double, give UnsetValue so the binding
            // falls back to its own default.
            if (value is not int temperature)
            {
                return DependencyProperty.UnsetValue;
            }

            var defaults = new TemperatureThresholds();
            var critical = defaults.Critical;
            var warning = defaults.Warning;

            if (Settings != null)
            {
                critical = Settings.TemperatureThresholds.Critical;
                warning = Settings.TemperatureThresholds.Warning;
            }

            // Both thresholds are inclusive: with Critical 55 and Warning 45, 55 is red, 45 is
            // yellow and 44 is green.
            if (temperature >= critical)
            {
                return Brushes.Red;
            }

            return temperature >= warning ? Brushes.Yellow : Brushes.Green;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error converting temperature to a background color.");
            return DependencyProperty.UnsetValue;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("Converting a background color back to a temperature is not supported.");
    }
}
