/*
 * Maps Rhino's language setting to one of two plugin cultures. Any English identifier collapses to
 * neutral "en" and every other language to "ja". ApplyToCurrentThread installs that culture as the
 * thread's UI culture so resource lookups follow Rhino.
 */
using System;
using System.Globalization;
using System.Threading;
using Rhino;
using Rhino.ApplicationSettings;

namespace LorleLix.Common.Localization;

/// <summary>
/// Resolves and applies Rhino's UI language to plugin resource formatting.
/// </summary>
internal static class RhinoLocale
{
    internal static CultureInfo Current
    {
        get
        {
            var name = new CultureInfo(AppearanceSettings.LanguageIdentifier).Name;
            // The prefix test catches every English variant, such as en-US or en-GB.
            if (name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                return new CultureInfo("en");
            }

            return new CultureInfo("ja");
        }
    }

    internal static void ApplyToCurrentThread()
    {
        Thread.CurrentThread.CurrentUICulture = Current;
    }
}
