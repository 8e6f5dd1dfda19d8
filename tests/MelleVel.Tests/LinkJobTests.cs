using System.Text;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.IO;
using MelleVel.Core.Library;
using MelleVel.Imaging;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

public class LinkJobTests
{
    private const string ImageBase = "https://cdn.pointer-gallery.example/img/";

    [Fact]
    public async Task PairLinks_FetchThePairIntoTheServicesLibraryAndApplyTheLinkedRoles()
    {
        byte[] png = new PngCodec().Encode(new RgbaImage(32, 32));
        string cursor = "{\"image\":{\"url\":\"" + ImageBase + "c.png\",\"format\":\"png\",\"sha256\":\"" + Sha256Hex.Compute(png)
            + "\",\"bytes\":" + png.Length + ",\"width\":32,\"height\":32},\"hotspot\":{\"x\":1,\"y\":1,\"grid\":32}}";
        var web = new FakeWeb();
        web.Responses[ApiEndpointPolicy.ProductionApiBase + "/pairs/42?lang=en"] = Encoding.UTF8.GetBytes(
            "{\"schema\":1,\"pair\":{\"id\":42,\"version\":\"1\",\"name\":\"Cats\",\"cursors\":{\"arrow\":" + cursor + ",\"hand\":" + cursor + "}}}");
        web.Responses[ImageBase + "c.png"] = png;
        string root = Path.Combine(Path.GetTempPath(), "mellevel-links-" + Guid.NewGuid().ToString("N"));
        StartupRequest save = StartupArguments.Parse(new[] { "--uri", "mellevel://add/pair/42" }, developmentMode: false);
        StartupRequest apply = StartupArguments.Parse(new[] { "--uri", "mellevel://apply/pair/42?mode=hand" }, developmentMode: false);
        try
        {
            using var services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = root, ClientVersion = "1.0.0", Fetcher = web });

            PairAcquireResult saved = await services.PairProvider.GetPairAsync(save.Link!.PairId, "en", CancellationToken.None);
            Assert.Equal(PairOrigin.Online, saved.Origin);
            Assert.True(services.Library.TryGet(42, out LibraryEntry stored));
            Assert.True(services.Library.TryReadImage(stored, CursorRole.Hand, out _));
            Assert.True(RoleSelection.TrySelect(stored, apply.Link!.Mode, UiStrings.For(UiLanguage.English), out var roles, out _));
            Assert.Equal(new[] { CursorRole.Hand }, roles);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    private sealed class FakeWeb : IHttpFetcher
    {
        public Dictionary<string, byte[]> Responses { get; } = new Dictionary<string, byte[]>();

        public Task<HttpFetchResult> GetAsync(HttpFetchRequest request, CancellationToken cancellationToken)
            => Task.FromResult(Responses.TryGetValue(request.Uri.AbsoluteUri, out var body)
                ? HttpFetchResult.Response(200, body)
                : HttpFetchResult.Failure(HttpFetchError.Network, "offline"));

        public void Dispose() { }
    }
}
