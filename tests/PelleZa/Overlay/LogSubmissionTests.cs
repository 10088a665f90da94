/*
 * Checks log submission with the local data folder redirected to a fresh temp directory. With no
 * log file the service reports NoLog and sends nothing. Once a log exists, it posts the log to a
 * handler that answers every request with 403 Forbidden, and the service turns that into
 * NotEnabled. The fake handler is also the HTTP client factory, so every client the service
 * creates goes through it, and it records each request's address and body.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Services;
using PelleZa.Shared.Application.Security;
using Xunit;

namespace Tests.PelleZa.Overlay;

/// <summary>Tests that point the local application data folder (XDG_DATA_HOME) at a temp folder; run alone.</summary>
[CollectionDefinition(nameof(LocalAppData), DisableParallelization = true)]
public class LocalAppData
{
    /// <summary>
    /// Creates a new temp directory, points XDG_DATA_HOME at it for the whole process, and returns
    /// the folder under it where the tests write their app data. Because the variable is
    /// process-wide, the classes in this collection have parallel runs turned off.
    /// </summary>
    public static string UseFresh()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return Path.Combine(home, "MineVo", "PelleZa");
    }
}

[Collection(nameof(LocalAppData))]
public class LogSubmissionTests
{
    /// <summary>Answers every upload as the collector does for a client it hasn't enabled, keeping what was sent.</summary>
    private sealed class RefusingCollector : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<(Uri Uri, string Body)> Uploads = [];

        /// <summary>
        /// disposeHandler false keeps this shared handler, and its Uploads list, alive when the
        /// service disposes a client.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uploads.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        }
    }

    [Fact]
    public async Task Submission_reports_NoLog_without_a_log_and_NotEnabled_when_the_collector_refuses()
    {
        var appData = LocalAppData.UseFresh();
        var collector = new RefusingCollector();
        var installIds = new ClientInstallIdProvider();
        var service = new LogSubmissionService(collector, new SecureSecretProvider(new ConfigurationBuilder().Build()),
            installIds, NullLogger<LogSubmissionService>.Instance);

        Assert.Equal(LogSubmitResult.NoLog, await service.SubmitCurrentLogAsync());
        Assert.Empty(collector.Uploads);

        Directory.CreateDirectory(Path.Combine(appData, "logs"));
        File.WriteAllText(Path.Combine(appData, "logs", "welvaren.log"), "launcher started\n");
        Assert.Equal(LogSubmitResult.NotEnabled, await service.SubmitCurrentLogAsync());

        var upload = Assert.Single(collector.Uploads);
        Assert.Equal("/api/v2/app/logs", upload.Uri.AbsolutePath);
        Assert.Contains("launcher started", upload.Body);
        Assert.Contains(installIds.GetInstallIdHashHex(), upload.Body);
    }
}
