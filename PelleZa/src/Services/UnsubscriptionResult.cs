/*
 * Plain data holder for an unsubscription outcome: two flags, a Steamworks result code and an
 * error message.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace PelleZa.Services
{
    public class UnsubscriptionResult
    {
        public bool Success { get; set; }
        public bool WasNotSubscribed { get; set; }
        public SteamworksNative.EResult SteamResult { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
