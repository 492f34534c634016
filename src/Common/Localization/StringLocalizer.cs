/*
 * Sets the Rhino-derived UI culture, then replaces each {Key} token of letters and digits with
 * that culture's resource string, leaving unknown keys unchanged.
 */
using System.Text.RegularExpressions;

namespace LorleLix.Common.Localization;

internal static class StringLocalizer
{
    public static string Localize(string value)
    {
        RhinoLocale.ApplyToCurrentThread();
        return Regex.Replace(value, "{([A-Za-z0-9]+)}", match =>
        {
            var key = match.Groups[1];
            return Resources.Strings.ResourceManager.GetString(key.Value) ?? match.Value;
        });
    }
}
