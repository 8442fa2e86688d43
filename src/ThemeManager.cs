using System.Windows;

namespace HDDAlert;

/// <summary>
/// Swaps the theme dictionary in the application's resources, so only one theme is applied at a
/// time.
/// </summary>
public static class ThemeManager
{
    private static ResourceDictionary? _appliedTheme;

    /// <summary>
    /// An unknown theme name throws, and the theme applied before stays in place.
    /// </summary>
    public static void LoadAndApplyTheme(string themeName)
    {
        var theme = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/HDDAlert;component/Themes/{themeName}.xaml", UriKind.Absolute)
        };
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        if (_appliedTheme != null)
        {
            dictionaries.Remove(_appliedTheme);
        }

        dictionaries.Add(theme);
        _appliedTheme = theme;
    }
}
