/*
 * Declares a disposable contract for asynchronously fetching Steam mod details by workshop ID,
 * either in a batch or singly, with optional cancellation.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;

namespace PelleZa.Sources
{
	public interface ISteamSource : IDisposable
	{
		/// <summary>
		/// The result type is nullable, so callers must check for null before using it.
		/// </summary>
		Task<SteamData?> QueryModDetailsAsync(IEnumerable<long> workshopIds, CancellationToken cancellationToken = default);
		Task<SteamData?> QueryModDetailsAsync(long workshopId, CancellationToken cancellationToken = default);
	}
}
