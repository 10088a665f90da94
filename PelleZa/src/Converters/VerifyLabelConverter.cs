/*
 * Picks the localized verify/unverify button label from a bool, looking the localization service
 * up on each call and falling back to English text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PelleZa.Services.Localization;

namespace PelleZa.Converters
{
    /// <summary>
    /// Gives the Discover admin panel's verify/unverify button its label: "verify" for
    /// an unverified server and "unverify" for an already-verified one.
    /// </summary>
    public class VerifyLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than true, including null or a non-bool, counts as not verified and
            // gets the "Verify" label.
            bool isVerified = value is bool b && b;

            if (Application.Current is App { ServiceProvider: { } sp }
                && sp.GetService(typeof(ILocalizationService)) is ILocalizationService loc)
            {
                string key = isVerified ? "Discover_Admin_Unverify" : "Discover_Admin_Verify";
                string translated = loc.GetString(key);
                // A blank result, or the key echoed back, counts as untranslated and drops to the
                // English fallback.
                if (!string.IsNullOrWhiteSpace(translated) && translated != key)
                {
                    return translated;
                }
            }

            // Pre-localization fallback.
            return isVerified ? "Unverify" : "Verify";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
