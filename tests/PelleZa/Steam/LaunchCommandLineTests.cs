/*
 * Calls the launcher's internal command-line builder by reflection, with fixed profile settings
 * and launch options, and checks the exact argument lists it returns. Build supplies the server
 * (null for a local launch), the mod folders, the BattlEye and connect flags, and the extra text.
 * The two facts pin the order for a server launch and for a local launch.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Services.Launcher;
using Xunit;

namespace Tests.PelleZa.Steam;

/// <summary>
/// The DayZ command line LaunchDayZAsync and LaunchLocalAsync hand to the process (or to Steam
/// under Wine), built by LauncherService.BuildCommandLineArguments (internal, reached by name).
/// </summary>
public class LaunchCommandLineTests
{
    private static List<string> Build(Server? server, List<string> mods, bool battlEye, bool connect, string? extra)
    {
        // The nested options type and the static method are both found by name. GetType's true
        // argument makes a missing type throw at once.
        var options = typeof(LauncherService).Assembly.GetType("PelleZa.Services.Launcher.LauncherService+DayZLaunchOptions", true)!;
        var build = typeof(LauncherService).GetMethod("BuildCommandLineArguments", BindingFlags.NonPublic | BindingFlags.Static)!;
        var profile = new ResolvedProfileSettings { PlayerName = "Survivor", ProfilePath = @"C:\Profiles\Pine" };
        // The options come from their constructor with six fixed values. The builder's arguments
        // are passed in its declared order.
        return (List<string>)build.Invoke(null,
            [server, mods, profile, battlEye, connect, extra, Activator.CreateInstance(options, true, true, 1, false, false, false), NullLogger.Instance])!;
    }

    [Fact]
    public void Server_launch_puts_the_mods_and_the_connect_address_after_the_battleye_prefix()
    {
        var server = new Server { IpAddress = "127.0.0.1", GamePort = 2302, IsPassworded = true, Password = "pine" };

        var args = Build(server, [@"P:\ZMB\@A", @"P:\ZMB\@B"], battlEye: true, connect: true, extra: "-window");

        // With BattlEye on, the five prefix tokens come first. The mod folders are joined with ';'
        // into one -mod. Because connect is true and the server is passworded, -connect and
        // -password follow. The extra text comes last.
        Assert.Equal(["0", "1", "0", "-exe", "DayZ_x64.exe", @"-mod=P:\ZMB\@A;P:\ZMB\@B", "-connect=127.0.0.1:2302",
            "-password=pine", "-name=Survivor", @"-profiles=C:\Profiles\Pine", "-nosplash", "-nopause=1", "-window"], args);
    }

    [Fact]
    public void Local_launch_has_no_connect_and_declares_the_mods_after_the_options()
    {
        var args = Build(null, [@"P:\ZMB\@A"], battlEye: false, connect: false, extra: null);

        // With no server, neither -connect nor -password appears, and -mod comes after the fixed
        // options.
        Assert.Equal(["-name=Survivor", @"-profiles=C:\Profiles\Pine", "-nosplash", "-nopause=1", @"-mod=P:\ZMB\@A"], args);
    }
}
