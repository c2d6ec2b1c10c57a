/*
 * Checks that both offered languages translate every localization key used in the app and core
 * sources. It also checks that the announcement push, the announcement fetch and the update check
 * answer from the server. Keys are found by scanning source files with regular expressions, not by
 * running the code.
 */
using System.Text.RegularExpressions;
using Osmium.App.Services;
using Osmium.Core.Models;

namespace Osmium.Tests;

using StandInServer = Osmium.StandInServer.StandInServer;

public class AppServicesTests
{
    /// <summary>
    /// Matches a key literal passed directly to LocalizationService.GetString or Format, or to Tr,
    /// FormatLocalized, SafeTr or SafeTrFormat when the name is not part of a longer identifier or
    /// member access. A key starts with a capital and contains an underscore: Tr("Menu_Open")
    /// yields Menu_Open, while Tr("menu") yields nothing.
    /// </summary>
    private static readonly Regex KeyCall = new(
        @"(?:LocalizationService\s*\.\s*(?:GetString|Format)|(?<![\w.])(?:Tr|FormatLocalized|SafeTr|SafeTrFormat))\(\s*""([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)""");
    /// <summary>
    /// Captures a SetComboItems call's arguments up to its first semicolon. ComboKey then takes
    /// each key that opens a tuple inside them.
    /// </summary>
    private static readonly Regex ComboItems = new(@"SetComboItems\((?<args>[^;]*)\);");
    private static readonly Regex ComboKey = new(@"\(\s*""([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)""\s*,");

    private static IEnumerable<string> KeysUsedByTheCode()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test output directory until it reaches the folder holding Osmium.sln,
        // the root the source paths below are relative to.
        while (!File.Exists(Path.Combine(root, "Osmium.sln")))
            root = Path.GetDirectoryName(root)!;
        foreach (string dir in new[] { "001_OsmiumCore/src", "002_OsmiumApp/src" })
        {
            foreach (string file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.cs", SearchOption.AllDirectories))
            {
                string text = File.ReadAllText(file);
                foreach (Match m in KeyCall.Matches(text))
                    yield return m.Groups[1].Value;
                foreach (Match call in ComboItems.Matches(text))
                    foreach (Match m in ComboKey.Matches(call.Groups["args"].Value))
                        yield return m.Groups[1].Value;
            }
        }
    }

    [Theory]
    [InlineData("en-US")]
    [InlineData("zh-CN")]
    public void EachOfferedLanguage_AnswersEveryKeyTheCodeUses(string language)
    {
        var keys = KeysUsedByTheCode().Distinct().ToList();
        // Guards against a scan that finds nothing, which would let the check below pass with no
        // keys at all.
        Assert.True(keys.Count > 500);

        LocalizationService.Initialize(language);
        Assert.Equal(language, LocalizationService.ActiveLanguage);
        // A missing key comes back as the key itself, so any key returned unchanged counts as
        // untranslated.
        Assert.DoesNotContain(keys, k => LocalizationService.GetString(k) == k);
    }

    [Fact]
    public async Task Announcements_AreFetchedAndPushed_AndTheUpdateCheckAnswersFromTheServer()
    {
        await using var server = await StandInServer.StartAsync(0, _ => { });
        using var engine = TestHost.CreateEngine(TestHost.NewDataDirectory(), server);
        var pushed = new TaskCompletionSource<IReadOnlyList<ServerAnnouncement>>();
        // The handler is subscribed before Initialize, so a push that arrives right after
        // connecting is not missed.
        engine.Signaling.AnnouncementsPushed += list => pushed.TrySetResult(list);
        Assert.True(engine.Initialize());
        await TestHost.WaitUntilAsync(() => engine.Signaling.State == Osmium.Core.Network.SignalingConnectionState.Connected);

        string id = await server.AddAnnouncementAsync("Maintenance", "Tonight at 22:00");
        Assert.Equal(id, Assert.Single(await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        var baseUri = engine.AccountService.GetServiceBaseUri();
        var active = await AnnouncementService.FetchActiveAsync(new Uri(baseUri, "/api/announcements/active"), CancellationToken.None);
        Assert.Equal("Maintenance", Assert.Single(active).Title);

        var updateEndpoint = new Uri(baseUri, "/api/update?platform=windows&arch=x64&lang=en-US");
        Assert.Null(await UpdateService.CheckAsync(updateEndpoint, "1.0.0.0", CancellationToken.None));
        server.LatestRelease = ("2.1.0.0", "Faster relay", "https://downloads.invalid/osmium.exe");
        var release = await UpdateService.CheckAsync(updateEndpoint, "1.0.0.0", CancellationToken.None);
        Assert.Equal("2.1.0.0", release!.Version);
        Assert.Null(await UpdateService.CheckAsync(updateEndpoint, "2.1.0.0", CancellationToken.None));
    }
}
