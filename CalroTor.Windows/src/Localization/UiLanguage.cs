/*
 * Maps the language code kept in Preferences ("zh-Hans" or "en") to the culture that dates and
 * numbers are formatted in, and tells whether the interface text is English.
 */
using System.Globalization;

namespace CalroTor.Windows.Localization;

internal static class UiLanguage
{
    public static bool IsEnglish(string language) => !language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    public static CultureInfo Culture(string language) => CultureInfo.GetCultureInfo(IsEnglish(language) ? "en-US" : "zh-CN");
}
