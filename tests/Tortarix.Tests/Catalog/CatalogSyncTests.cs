using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.ArticulationMaps;
using Tortarix.Catalog.Patterns;
using Tortarix.Catalog.Profiles;
using Tortarix.Core.Security;
using Xunit;

namespace Tortarix.Tests.Catalog;

public class CatalogSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tortarix-catalog").FullName;
    private readonly ServedCatalog _server = new();
    private readonly IOptions<CatalogOptions> _options;

    public CatalogSyncTests()
    {
        _options = Options.Create(new CatalogOptions
        {
            Uri = "http://catalog.test/c/",
            GenresPath = Path.Combine(_root, "genres"),
            ProfilesPath = Path.Combine(_root, "profiles"),
            PatternsPath = Path.Combine(_root, "patterns"),
            ArticulationMapsPath = Path.Combine(_root, "maps"),
        });
        // Every list answers an empty array unless a test gives it content.
        foreach (var key in "DJ Dj DK Dk DL Dl DM Dm DN Dn DO Do DP Dp DQ Dq".Split(' '))
            _server.Answers["/cDf" + key] = (HttpStatusCode.OK, "[]");
        _server.Answers["/c/genres"] = (HttpStatusCode.OK, "[]");
    }

    /// <summary>Answers GETs by path from a table; 404 for anything else.</summary>
    private sealed class ServedCatalog : HttpMessageHandler
    {
        /// <summary>
        /// Answers are keyed by the request's absolute path, which must match exactly, including
        /// case.
        /// </summary>
        public Dictionary<string, (HttpStatusCode Status, string Body)> Answers { get; } = [];
        /// <summary>
        /// Every request is recorded, so tests can count what a sync fetched.
        /// </summary>
        public List<string> Requested { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            Requested.Add(path);
            var (status, body) = Answers.GetValueOrDefault(path, (HttpStatusCode.NotFound, ""));
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private CatalogSyncService Sync(ProfileStore profiles) => new(new HttpClient(_server), _options, profiles);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task SyncStoresEncryptedListsThatTheStoresReadBack()
    {
        _server.Answers["/cDfDk"] = (HttpStatusCode.OK, """[{"id":"bass-soft","name":"Soft bass","rootLockStrength":0.9}]""");
        _server.Answers["/cDfDM"] = (HttpStatusCode.OK, """[{"id":"walking","name":"Walking","steps":[4,4,4,4],"degrees":[1,3,5,6]}]""");
        _server.Answers["/cDfDl"] = (HttpStatusCode.OK, """[{"id":"rock-beat","name":"Rock beat","genres":[{"mainGenre":"Rock"}],"voices":[{"voice":"Kick","steps":[1,0,0,0]}]}]""");
        _server.Answers["/cDfDN"] = (HttpStatusCode.OK, """[{"id":"pop-axis","name":"Axis","degrees":[1,5,6,4],"qualities":["Major","Major","Minor","Major"]}]""");
        _server.Answers["/cDfDp"] = (HttpStatusCode.OK, """[{"id":"gospel","name":"Gospel","stepsPerBar":0,"steps":[{"action":"attack","velocity":0.8},{"action":"pass","velocity":0}],"leslieSpeed":"Fast"}]""");
        _server.Answers["/c/genres"] = (HttpStatusCode.OK, """[{"PropId":"rock","id":"rock","name":"Rock"}]""");
        var profiles = new ProfileStore(_options);
        // Nothing is cached before the first sync.
        Assert.Null(profiles.Resolve("bass-soft"));

        await Sync(profiles).SyncAsync();

        var bassBundle = Path.Combine(_root, "profiles", "r", "U");
        // The bundle is encrypted on disk, so the id does not appear in its plain text.
        Assert.DoesNotContain("bass-soft", File.ReadAllText(bassBundle));
        Assert.Contains("\"rootLockStrength\":0.9", profiles.Resolve("bass-soft"));
        Assert.Contains("bass-soft", profiles.LoadBassProfiles().Keys);
        // Bass patterns go to a folder of their own name under the patterns root, not over the bass profiles.
        Assert.Contains("walking", CacheProtection.ReadEncrypted(Path.Combine(_root, "patterns", "r", "U")));

        var patterns = new PatternStore(_options);
        var beat = Assert.Single(patterns.LoadDrumPatterns());
        Assert.Equal(["Rock"], beat.Genres.ToArray());
        // The pattern gave no step count or time signature; 16 steps and 4/4 fill in.
        Assert.Equal(16, beat.StepsPerBar);
        Assert.Equal("4/4", beat.TimeSignature);
        Assert.Equal("Rock beat", patterns.GetDrumPattern("rock-beat")?.Name);
        Assert.Null(patterns.GetDrumPattern("missing"));
        Assert.Equal([1, 5, 6, 4], Assert.Single(patterns.LoadChordProgressions()).Degrees.ToArray());
        var organ = Assert.Single(patterns.LoadOrganCompingPresets());
        // "pass" reads back as Rest; the preset loads even with stepsPerBar set to 0.
        Assert.Equal([OrganStepAction.Attack, OrganStepAction.Rest], organ.Steps.Select(s => s.Action));
        Assert.Equal(LeslieSpeed.Fast, organ.LeslieSpeed);
        // No strum content was served, so the list is empty.
        Assert.Empty(patterns.LoadStrumPatterns());
        // Genres are stored one encrypted file per genre, named from the genre id.
        Assert.Contains("\"PropId\":\"rock\"", CacheProtection.ReadEncrypted(Path.Combine(_root, "genres", "rockJsonExtension")));
    }

    [Fact]
    public async Task AnEmptyAnswerKeepsTheOldFileAndAFailedRequestFailsTheSync()
    {
        var profiles = new ProfileStore(_options);
        _server.Answers["/cDfDJ"] = (HttpStatusCode.OK, """[{"id":"harmony-a","name":"A"}]""");
        await Sync(profiles).SyncAsync();

        // An empty array answer must leave the previously stored entry in place.
        _server.Answers["/cDfDJ"] = (HttpStatusCode.OK, "[]");
        var sync = Sync(profiles);
        sync.InvalidateTimestamp();
        await sync.SyncAsync();
        Assert.NotNull(profiles.Resolve("harmony-a"));

        _server.Answers["/cDfDJ"] = (HttpStatusCode.InternalServerError, "down");
        sync.InvalidateTimestamp();
        // A 500 answer throws, and the cached entry survives.
        await Assert.ThrowsAsync<HttpRequestException>(() => sync.SyncAsync());
        Assert.NotNull(profiles.Resolve("harmony-a"));
    }

    [Fact]
    public async Task ASyncWithinTheHourIsSkippedUnlessTheTimestampIsInvalidated()
    {
        var profiles = new ProfileStore(_options);
        _server.Answers["/c/genres"] = (HttpStatusCode.OK, """[{"PropId":"pop","id":"pop","name":"Pop"}]""");
        var sync = Sync(profiles);
        await sync.SyncAsync();
        // The number of requests one full sync makes.
        int requests = _server.Requested.Count;

        await sync.SyncAsync();
        Assert.Equal(requests, _server.Requested.Count);

        sync.InvalidateTimestamp();
        await sync.SyncAsync();
        // After invalidation, the sync repeats every request.
        Assert.Equal(2 * requests, _server.Requested.Count);
    }

    [Fact]
    public async Task AnArticulationMapIsFetchedOnceForAPluginAndA404MeansNone()
    {
        // The plug-in id is percent-encoded in the path: ':' becomes %3A.
        _server.Answers["/c/articulationmaps/uid%3A1"] = (HttpStatusCode.OK, """
            [{"id":"m1","name":"Strings","pluginId":"uid:1","family":"Brass","defaultArticulation":"Sustain",
              "entries":[{"articulation":"Staccato","triggers":[{"type":"keyswitch","note":24}]}]},
             {"id":"m2","name":"Solo","pluginId":"uid:1","instrumentName":"Solo Violin","family":"strings","defaultArticulation":"Sustain"}]
            """);
        var service = new CatalogArticulationMapService(new HttpClient(_server), _options);

        var map = await service.GetByPluginAsync("uid:1");
        Assert.Equal("m1", map?.Id);
        Assert.Equal(ArticulationFamily.Wind, map!.Family);
        Assert.Equal(24, map.Entries.Single().Triggers.Single().Note);
        // Both lookups for uid:1 are served from the one request, as the single Requested entry
        // shows.
        Assert.Equal("m2", (await service.GetByPluginAsync("uid:1", "Solo Violin"))?.Id);
        Assert.Single(_server.Requested);

        // A 404 answer yields null rather than an exception.
        Assert.Null(await service.GetByPluginAsync("uid:2"));
        // The encrypted catalog copy does not stand where the plain local maps are looked for.
        Assert.Null(new LocalArticulationMapService(_options).FindForPlugin("uid:1", null));
    }
}
