/*
 * Reads the launcher's current log file and posts it as a multipart form to a fixed collector
 * endpoint. SubmitCurrentLogAsync reads the whole file first, then builds the form from the
 * install ID, secret, assembly version and OS name. Status codes and exceptions become
 * LogSubmitResult values instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using PelleZa.Shared.Application.Security;

namespace PelleZa.Services;

/// <summary>
/// Uploads the client's current log file to the log collector together with
/// the install ID, the client secret, the app version and the platform.
/// </summary>
public sealed class LogSubmissionService
{
	private const string Endpoint = "https://logs.example/api/v2/app/logs";
	private readonly IHttpClientFactory _httpClientFactory;

	private readonly SecureSecretProvider _secretProvider;
	private readonly ClientInstallIdProvider _installIdProvider;
	private readonly ILogger<LogSubmissionService> _logger;

	public LogSubmissionService(
		IHttpClientFactory httpClientFactory,
		SecureSecretProvider secretProvider,
		ClientInstallIdProvider installIdProvider,
		ILogger<LogSubmissionService> logger)
	{
		_httpClientFactory = httpClientFactory;
		_secretProvider = secretProvider;
		_installIdProvider = installIdProvider;
		_logger = logger;
	}

	/// <summary>Returns the install ID (sent as the <c>iid</c> field).</summary>
	public string GetInstallId()
	{
		// Any failure from the provider yields an empty string, so submission still goes ahead
		// with an empty iid field.
		try { return _installIdProvider.GetInstallIdHashHex(); } catch { return string.Empty; }
	}

	private static string LogFilePath
	{
		get
		{
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"MineVo",
				"PelleZa",
				"logs",
				"welvaren.log");
		}
	}

	/// <summary>
	/// Uploads the current log file to the collector and returns the outcome.
	/// </summary>
	public async Task<LogSubmitResult> SubmitCurrentLogAsync()
	{
		// Two separate try blocks keep read failures and send failures apart in the log. Both
		// return Failed.
		byte[] data;
		try
		{
			var path = LogFilePath;
			if (!File.Exists(path))
			{
				return LogSubmitResult.NoLog;
			}

			// FileShare.ReadWrite keeps the open from failing while another handle still has the
			// log open for writing.
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			using var ms = new MemoryStream();
			await fs.CopyToAsync(ms).ConfigureAwait(false);
			// The whole file is buffered in memory, so the upload is a snapshot taken at read
			// time.
			data = ms.ToArray();

			if (data.Length == 0)
			{
				return LogSubmitResult.NoLog;
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not read the client log for submission");
			return LogSubmitResult.Failed;
		}

		try
		{
			// A null secret is sent as an empty field rather than omitting the part.
			var clientSecret = _secretProvider.GetClientSecret() ?? string.Empty;
			var installId = GetInstallId();

			var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
			// Anything that is neither Windows nor Linux reports "other".
			var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" : "other";

			// Disposing the form content also disposes every part added to it, including logPart
			// below.
			using var content = new MultipartFormDataContent
			{
				{ new StringContent(installId), "iid" },
				{ new StringContent(clientSecret), "client_secret" },
				{ new StringContent(version), "version" },
				{ new StringContent(platform), "platform" }
			};

			var logPart = new ByteArrayContent(data);
			logPart.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
			content.Add(logPart, "log", "welvaren.log");

			// Timeout is set on a freshly created client before its first request. A timeout
			// surfaces as an exception and ends as Failed in the catch below.
			var http = _httpClientFactory.CreateClient();
			http.Timeout = TimeSpan.FromSeconds(30);

			using var response = await http.PostAsync(Endpoint, content).ConfigureAwait(false);

			if (response.IsSuccessStatusCode)
			{
				return LogSubmitResult.Success;
			}

			// 401 and 403 both map to NotEnabled. Only 429 maps to RateLimited, and every other
			// non-2xx status is logged by number.
			if (response.StatusCode == HttpStatusCode.Forbidden ||
				response.StatusCode == HttpStatusCode.Unauthorized)
			{
				return LogSubmitResult.NotEnabled;
			}

			if (response.StatusCode == HttpStatusCode.TooManyRequests)
			{
				return LogSubmitResult.RateLimited;
			}

			_logger.LogWarning("Log submission failed: HTTP {Status}", (int)response.StatusCode);
			return LogSubmitResult.Failed;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Log submission request failed");
			return LogSubmitResult.Failed;
		}
	}
}
