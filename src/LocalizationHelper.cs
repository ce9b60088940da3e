/*
 * Lets XAML set an element's Language from a culture name string. It does this through an attached
 * property whose change callback turns the string into an XmlLanguage.
 */
using System.Windows;
using System.Windows.Markup;

namespace MassLynxSampleMonitor;

/// <summary>
/// Attached property Language="zh-CN": sets the element's Language to that culture.
/// </summary>
public static class LocalizationHelper
{
    public static readonly DependencyProperty LanguageProperty = DependencyProperty.RegisterAttached(
        "Language", typeof(string), typeof(LocalizationHelper), new PropertyMetadata(null, OnLanguageChanged));

    public static string GetLanguage(DependencyObject element) => (string)element.GetValue(LanguageProperty);

    public static void SetLanguage(DependencyObject element, string value) => element.SetValue(LanguageProperty, value);

    private static void OnLanguageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only FrameworkElements given a string are changed. Clearing the value to null, or
        // attaching it to other objects, leaves Language as it was.
        if (d is FrameworkElement element && e.NewValue is string culture)
            element.Language = XmlLanguage.GetLanguage(culture);
    }
}
