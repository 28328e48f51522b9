/*
 * String helpers for adding query parameters, translating resource keys with the localization
 * service captured when the class loads, and escaping text for JavaScript string literals.
 */
using EPiServer.Framework.Localization;
using EPiServer.Web;
using System;
using System.Web;

namespace EPiServer.LiveMonitor.Helpers
{
    public static class StringExtensions
    {
        private static readonly LocalizationService _localizationService = LocalizationService.Current;

        public static string AddQueryString(this string url, string name, string value)
        {
            return UriUtil.AddQueryString(url, name, value);
        }

        public static string Translate(this string resourceKey, params object[] args)
        {
            // Using the key as its fallback means a missing translation shows the key itself.
            return Translate(resourceKey, resourceKey, args);
        }

        public static string Translate(this string resourceKey, string fallback, params object[] args)
        {
            // Without arguments the text is returned unformatted, so literal braces in it are
            // never parsed as placeholders.
            if (args == null || args.Length == 0)
            {
                return _localizationService.GetString(resourceKey, fallback);
            }

            string str = _localizationService.GetString(resourceKey, fallback);
            // Fills {0}, {1} and so on from args. Malformed placeholders in the translated text
            // make string.Format throw FormatException.
            return string.Format(str, args);
        }

        public static string EscapeJSONSpecialCharacters(this string value)
        {
            // Escapes quotes, backslashes and control characters so the value can sit inside a
            // JavaScript string literal.
            return HttpUtility.JavaScriptStringEncode(value);
        }
    }
}
