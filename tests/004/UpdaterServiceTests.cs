using QuasaNex;
using Xunit;

namespace Tests.QuasaNex;

public class UpdaterServiceTests
{
    [Fact]
    public async Task RunAsync_reports_no_installation_when_none_is_found()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var outcome = await new UpdaterService().RunAsync(new Progress<UpdaterService.UpdateProgress>(), CancellationToken.None);
        Assert.False(outcome.Success);
        Assert.Contains("Could not find", outcome.ErrorMessage);
    }
}
