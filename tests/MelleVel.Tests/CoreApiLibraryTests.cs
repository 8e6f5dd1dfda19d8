/*
 * Tests the WindowsServices stack over a temporary data root and a FakeFetcher that answers by
 * exact URL: pair download into the library, offline and removed-online fallbacks, integrity and
 * protocol checks on pair documents, link parsing, and settings persistence. The constructor
 * encodes two distinct cursor PNGs and registers them at their image URLs. ServePair then serves a
 * pair 42 document that points at them, with declared hashes and sizes taken from the actual
 * bytes.
 */
using System.Text;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.IO;
using MelleVel.Core.Library;
using MelleVel.Core.Links;
using MelleVel.Core.Settings;
using MelleVel.Imaging;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

public sealed class CoreApiLibraryTests : IDisposable
{
    /// <summary>
    /// The exact URL the API is expected to request for pair 42 in English. A fetch for any URL not
    /// registered in Responses fails.
    /// </summary>
    private const string PairUrl = ApiEndpointPolicy.ProductionApiBase + "/pairs/42?lang=en";
    private const string ImageBase = "https://cdn.pointer-gallery.example/img/";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty data root and
    /// fetcher.
    /// </summary>
    private readonly TempFolder _root = new();
    private readonly FakeFetcher _fetcher = new FakeFetcher();
    private readonly WindowsServices _services;
    private readonly byte[] _arrowPng;
    private readonly byte[] _handPng;

    public CoreApiLibraryTests()
    {
        // All HTTP goes through the fake fetcher, and all files go under the temporary root.
        _services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = _root.Path, ClientVersion = "1.0.0", Fetcher = _fetcher });
        // The arrow image is all zero, and the hand image differs from it in one byte. This gives
        // two PNGs with different SHA-256 hashes, which the wrong-hash test relies on.
        _arrowPng = _services.Png.Encode(new RgbaImage(32, 32));
        var hand = new RgbaImage(32, 32);
        hand.Pixels[3] = 255;
        _handPng = _services.Png.Encode(hand);
        _fetcher.Responses[ImageBase + "arrow.png"] = HttpFetchResult.Response(200, _arrowPng);
        _fetcher.Responses[ImageBase + "hand.png"] = HttpFetchResult.Response(200, _handPng);
    }

    public void Dispose()
    {
        _services.Dispose();
        _root.Dispose();
    }

    /// <summary>
    /// Builds one cursor's JSON: the image URL under ImageBase, the SHA-256 and byte length of the
    /// given PNG, a 32×32 size, and a hotspot at (x, 1) on a 32 grid.
    /// </summary>
    private static string Cursor(string file, byte[] png, int x)
        => "{\"image\":{\"url\":\"" + ImageBase + file + "\",\"format\":\"png\",\"sha256\":\"" + Sha256Hex.Compute(png)
           + "\",\"bytes\":" + png.Length + ",\"width\":32,\"height\":32},\"hotspot\":{\"x\":" + x + ",\"y\":1,\"grid\":32}}";

    /// <summary>
    /// Serves pair 42, schema 1. The name holds extra spaces and a zero-width space, and there is a
    /// "future_role" with an empty body. A non-null handSha256 replaces the hand cursor's declared
    /// hash.
    /// </summary>
    private void ServePair(string handSha256 = null)
    {
        string hand = Cursor("hand.png", _handPng, 9);
        if (handSha256 != null) hand = hand.Replace(Sha256Hex.Compute(_handPng), handSha256);
        string json = "{\"schema\":1,\"pair\":{\"id\":42,\"version\":\"3\",\"name\":\" Space\\u200B  cats \",\"name_en\":\"Space cats\","
            + "\"collection\":{\"id\":7,\"slug\":\"space\",\"name\":\"Space\"},\"page_url\":\"https://pointer-gallery.example/pairs/42\","
            + "\"cursors\":{\"arrow\":" + Cursor("arrow.png", _arrowPng, 0) + ",\"hand\":" + hand + ",\"future_role\":{}}}}";
        _fetcher.Responses[PairUrl] = HttpFetchResult.Response(200, Encoding.UTF8.GetBytes(json));
    }

    [Fact]
    public async Task PairLinks_FetchThePairIntoTheLibrary_ApplyTheLinkedRoles_AndServeItOffline()
    {
        ServePair();
        StartupRequest save = StartupArguments.Parse(new[] { "--uri", "mellevel://add/pair/42" }, developmentMode: false);
        StartupRequest apply = StartupArguments.Parse(new[] { "--uri", "mellevel://apply/pair/42?mode=hand" }, developmentMode: false);
        // Only the pair id is taken from the add link. Fetching the pair online also stores it in
        // the library.
        var online = await _services.PairProvider.GetPairAsync(save.Link!.PairId, "en", CancellationToken.None);
        Assert.Equal(PairOrigin.Online, online.Origin);
        // The expected name is "Space cats", with no padding or zero-width space.
        Assert.Equal("Space cats", online.Entry.Name);
        Assert.Equal("space", online.Entry.Collection.Slug);
        Assert.Equal("https://pointer-gallery.example/pairs/42", online.Entry.PageUrl);
        Assert.Equal(new GridHotspot(9, 1, 32), online.Entry.Cursors[CursorRole.Hand].Hotspot);
        Assert.True(_services.Library.TryGet(42, out var stored));
        Assert.True(_services.Library.TryReadImage(stored, CursorRole.Hand, out var handBytes));
        Assert.Equal(_handPng, handBytes);
        // mode=hand from the apply link narrows the selection to the Hand role.
        Assert.True(RoleSelection.TrySelect(stored, apply.Link!.Mode, UiStrings.For(UiLanguage.English), out var roles, out _));
        Assert.Equal(new[] { CursorRole.Hand }, roles);

        _fetcher.Responses.Clear(); // every request now fails as offline
        var offline = await _services.PairProvider.GetPairAsync(42, "en", CancellationToken.None);
        Assert.Equal(PairOrigin.LibraryOffline, offline.Origin);
        Assert.Equal(ApiStatus.Offline, offline.ApiStatus);
        // The library copy holds two cursors, so the unknown future_role was not stored.
        Assert.Equal(2, offline.Entry.Cursors.Count);

        // A 404 with an error code makes the provider fall back to the stored copy, flagged as no
        // longer online. The message is built from the status code and that error code.
        _fetcher.Responses[PairUrl] = HttpFetchResult.Response(404, Encoding.UTF8.GetBytes("{\"error\":{\"code\":\"not_found\"}}"));
        var removed = await _services.PairProvider.GetPairAsync(42, "en", CancellationToken.None);
        Assert.Equal(PairOrigin.LibraryRemovedOnline, removed.Origin);
        Assert.Equal("HTTP 404 (not_found)", removed.Message);
        Assert.False(removed.Entry.AvailableOnline);
    }

    [Fact]
    public async Task RemovedPairLeavesTheLibraryList()
    {
        ServePair();
        await _services.PairProvider.GetPairAsync(42, "en", CancellationToken.None);
        Assert.Equal(42, Assert.Single(_services.Library.ListEntries().Entries).Id);

        // Remove reports true for a stored pair, after which the list is empty.
        Assert.True(_services.Library.Remove(42));
        Assert.Empty(_services.Library.ListEntries().Entries);
    }

    [Fact]
    public async Task ImageWithWrongSha256IsRefusedAndNothingIsStored()
    {
        // The hand cursor is declared with the arrow's hash, so its download fails the hash check.
        // The pair is refused, and no entry or pair folder is left behind.
        ServePair(handSha256: Sha256Hex.Compute(_arrowPng));
        var result = await _services.PairProvider.GetPairAsync(42, "en", CancellationToken.None);
        Assert.Equal(PairOrigin.None, result.Origin);
        Assert.Equal(PairDownloadStatus.IntegrityError, result.DownloadStatus);
        Assert.False(_services.Library.TryGet(42, out _));
        Assert.False(Directory.Exists(Path.Combine(_services.Library.PairsRoot, "42")));
    }

    /// <summary>
    /// Each row swaps one piece of the served document. A null oldText replaces the whole body.
    /// </summary>
    [Theory]
    [InlineData("\"id\":42,\"version\"", "\"id\":43,\"version\"")]                  // another pair's id
    [InlineData("\"height\":32},\"hotspot\":{\"x\":9", "\"height\":16},\"hotspot\":{\"x\":9")] // not square
    [InlineData("\"x\":9,\"y\":1,\"grid\":32", "\"x\":32,\"y\":1,\"grid\":32")]         // hotspot off the grid
    [InlineData(ImageBase + "hand.png", "https://elsewhere.example/hand.png")]        // host not allowed
    [InlineData(ImageBase + "hand.png", "http://cdn.pointer-gallery.example/hand.png")] // not https
    [InlineData("\"future_role\"", "\"\\ud800\"")]                                 // a role key with no string form
    [InlineData(null, "[1]")]
    [InlineData(null, "<html>")]
    public async Task UnusablePairDocumentIsAProtocolError(string? oldText, string newText)
    {
        ServePair();
        string body = Encoding.UTF8.GetString(_fetcher.Responses[PairUrl].Body);
        // Guards that the text to swap really occurs, so the replacement cannot silently leave the
        // document valid.
        Assert.True(oldText == null || body.Contains(oldText));
        body = oldText == null ? newText : body.Replace(oldText, newText);
        _fetcher.Responses[PairUrl] = HttpFetchResult.Response(200, Encoding.UTF8.GetBytes(body));
        // Calls the API client directly rather than the provider, so only the document checks are
        // tested.
        var result = await _services.Api.GetPairAsync(42, "en", CancellationToken.None);
        Assert.Equal(ApiStatus.ProtocolError, result.Status);
    }

    [Theory]
    [InlineData("mellevel://open", MelleVelLinkKind.Open, 0, ApplyMode.Both)]
    [InlineData("mellevel://restore", MelleVelLinkKind.Restore, 0, ApplyMode.Both)]
    [InlineData("mellevel://trail/off", MelleVelLinkKind.TrailOff, 0, ApplyMode.Both)]
    [InlineData("mellevel://apply/pair/42", MelleVelLinkKind.ApplyPair, 42, ApplyMode.Both)]
    [InlineData("mellevel://apply/pair/9999999999?mode=hand", MelleVelLinkKind.ApplyPair, 9999999999, ApplyMode.Hand)]
    [InlineData("mellevel://apply/trail/5", MelleVelLinkKind.ApplyTrail, 5, ApplyMode.Both)]
    [InlineData("mellevel://add/pair/42", MelleVelLinkKind.AddPair, 42, ApplyMode.Both)]
    [InlineData("mellevel://apply/sound/3", MelleVelLinkKind.UnknownVerb, 3, ApplyMode.Both)]
    [InlineData("mellevel://party", MelleVelLinkKind.UnknownVerb, 0, ApplyMode.Both)]
    public void EachLinkFormParsesAndWritesBackExactly(string raw, MelleVelLinkKind kind, long id, ApplyMode mode)
    {
        // Each form parses and writes back to the same text. AppliesTo(Arrow) holds only for
        // ApplyPair links without mode=hand. The ten-digit id 9999999999 is accepted.
        Assert.True(MelleVelLinkParser.TryParseCommandLine(new[] { "--uri", raw }, out var link, out var error), error);
        Assert.Equal(kind, link.Kind);
        Assert.Equal(id, link.Id);
        Assert.Equal(mode, link.Mode);
        Assert.Equal(raw, link.ToString());
        Assert.Equal(kind == MelleVelLinkKind.ApplyPair && mode != ApplyMode.Hand, link.AppliesTo(CursorRole.Arrow));
    }

    [Theory]
    [InlineData("mellevel://apply/pair/042")]
    [InlineData("mellevel://apply/pair/12345678901")]
    [InlineData("mellevel://apply/pair/42?mode=both2")]
    [InlineData("mellevel://apply/pair")]
    [InlineData("mellevel://open:80")]
    [InlineData("mellevel://open?x=1")]
    [InlineData("mellevel://apply/pair/4%32")]
    [InlineData("mellevel:open")]
    [InlineData("https://open")]
    [InlineData("mellevel://a/b/c/d")]
    public void MalformedLinkIsRefused(string raw)
    {
        // Refusals include a leading zero, an eleven-digit id, an unknown mode, a missing id, a
        // port, a query, percent-encoding, a missing "//", another scheme, and too many path
        // parts.
        Assert.False(MelleVelLinkParser.TryParse(raw, out var link, out var error));
        Assert.Null(link);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        var store = _services.SettingsStore;
        var saved = new AppSettings
        {
            ArtScale = 0.75, CursorBaseSize = 48, HomeArrowPairId = 42, Language = "uk",
            ApiBaseOverride = "http://localhost:8080/api", CloseToTray = true, RecentPairIds = new long[] { 5, 9 },
        };
        store.Save(saved);
        // HomeHandPairId and StartMinimized were never set, so they come back null and false.
        var loaded = store.Load();
        Assert.Equal(0.75, loaded.ArtScale);
        Assert.Equal(48, loaded.CursorBaseSize);
        Assert.Equal(42L, loaded.HomeArrowPairId);
        Assert.Null(loaded.HomeHandPairId);
        Assert.Equal("uk", loaded.Language);
        Assert.Equal("http://localhost:8080/api", loaded.ApiBaseOverride);
        Assert.True(loaded.CloseToTray);
        Assert.False(loaded.StartMinimized);
        Assert.Equal(new long[] { 5, 9 }, loaded.RecentPairIds);
    }

    [Theory]
    [InlineData("{\"art_scale\":0.5,")]
    [InlineData("[{\"art_scale\":0.5}]")]
    [InlineData("{\"art_scale\":0.5,\"language\":\"u\u00C3\"}")] // a lone UTF-8 lead byte
    [InlineData("{\"language\":\"\\ud800\"}")]                        // a string with no string form
    public void CorruptSettingsFileGivesDefaults(string content)
    {
        var store = _services.SettingsStore;
        Directory.CreateDirectory(_services.Paths.StateDir);
        // Each char is written as its low byte, so the file holds exactly these bytes with no
        // UTF-8 encoding step in between.
        File.WriteAllBytes(store.FilePath, content.Select(c => (byte)c).ToArray());
        var loaded = store.Load();
        // Truncated JSON, an array root, and bad text all fall back to the default settings.
        Assert.Equal(AppSettings.DefaultArtScale, loaded.ArtScale);
        Assert.Null(loaded.Language);
        Assert.Empty(loaded.RecentPairIds);
    }
}
