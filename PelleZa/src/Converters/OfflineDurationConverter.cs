/*
 * Turns a server's last-answer timestamp into an offline warning for a binding. It returns nothing
 * when the server answered within the last hour. When the answer is older, a phrase such as "2
 * days 5 hours" goes inside a localized sentence. When no usable time is given, a generic sentence
 * is returned. Every text goes through Loc, which falls back to built-in English, and Hours and
 * Days pick singular or plural wording through Unit.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PelleZa.Services.Localization;

namespace PelleZa.Converters
{
    public class OfflineDurationConverter : IValueConverter
    {
        /// <summary>
        /// Up to this many whole days the phrase is exact (days plus leftover hours); beyond it
        /// only the day count is shown, prefixed with "more than".
        /// </summary>
        private const int DaysBeforeApproximating = 5;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is null when there is no App or service provider, and every lookup below then
            // uses its fallback text.
            ILocalizationService? loc = (Application.Current as App)?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;

            DateTime? lastUpdate = value switch
            {
                DateTime dt => dt,
                _ => null
            };

            string? durationPhrase = null;
            // A non-DateTime value or default(DateTime) builds no phrase and ends at the generic
            // message.
            if (lastUpdate is { } t && t != default)
            {
                // ToUniversalTime treats an Unspecified Kind as local time. A timestamp in the
                // future gives negative hours, so no phrase is built and the empty result below
                // follows.
                TimeSpan offline = DateTime.UtcNow - t.ToUniversalTime();
                double hours = offline.TotalHours;

                if (hours >= 1)
                {
                    if (hours < 24)
                    {
                        durationPhrase = Hours(loc, (int)Math.Floor(hours));
                    }
                    else
                    {
                        int wholeDays = (int)Math.Floor(offline.TotalDays);
                        // Example: 6 days 3 hours offline gives wholeDays 6, which exceeds 5, so
                        // the text reads "more than 6 days". Exactly 5 days stays exact.
                        if (wholeDays > DaysBeforeApproximating)
                        {
                            durationPhrase = string.Format(
                                Loc(loc, "ServerList_OfflineWarning_MoreThanDays_Format", "more than {0}"),
                                Days(loc, wholeDays));
                        }
                        else
                        {
                            // Example: 53.4 hours gives wholeDays 2 and remainingHours 53 - 48 =
                            // 5, so the text is "2 days 5 hours". 48.2 hours drops the hour part
                            // and shows "2 days".
                            int remainingHours = (int)Math.Floor(hours) - (wholeDays * 24);
                            durationPhrase = remainingHours == 0
                                ? Days(loc, wholeDays)
                                : $"{Days(loc, wholeDays)} {Hours(loc, remainingHours)}";
                        }
                    }
                }
            }

            if (durationPhrase == null && lastUpdate is { } u && u != default)
            {
                // Answered within the last hour — reachable, so no warning needed.
                return string.Empty;
            }

            if (durationPhrase != null)
            {
                return string.Format(
                    Loc(loc, "ServerList_OfflineWarning_Format",
                        "This server hasn't answered in {0}. It may be down for maintenance, or gone for good — we keep checking and show it live the moment it's back."),
                    durationPhrase);
            }

            return Loc(loc, "ServerList_OfflineWarning_Generic",
                "This server hasn't answered in a while. It may be down for maintenance, or gone for good — we keep checking and show it live the moment it's back.");
        }

        // Unit strings live under Common_Unit_* (not ServerList_OfflineWarning_*).
        private static string Unit(ILocalizationService? loc, int n, string singularKey, string pluralKey, string fallbackSingular, string fallbackPlural)
        {
            // Only n == 1 takes the singular key, so 0 and every other count use the plural; the
            // count fills {0} in whichever text is chosen.
            string key = n == 1 ? singularKey : pluralKey;
            string fallback = n == 1 ? fallbackSingular : fallbackPlural;
            return string.Format(Loc(loc, key, fallback), n);
        }

        private static string Hours(ILocalizationService? loc, int n)
            => Unit(loc, n, "Common_Unit_Hour", "Common_Unit_Hours", "{0} hour", "{0} hours");

        private static string Days(ILocalizationService? loc, int n)
            => Unit(loc, n, "Common_Unit_Day", "Common_Unit_Days", "{0} day", "{0} days");

        private static string Loc(ILocalizationService? loc, string key, string fallback)
        {
            string? translated = loc?.GetString(key);
            // A blank translation, or one equal to the key itself, counts as missing and the
            // fallback is used.
            return !string.IsNullOrWhiteSpace(translated) && translated != key ? translated : fallback;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
