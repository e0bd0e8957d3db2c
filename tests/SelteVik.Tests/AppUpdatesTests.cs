using System.Net;

namespace SelteVik.Tests;

public class AppUpdatesTests
{
    private sealed class Feed(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public Uri? Asked;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private static Task<Version> Read(string body, HttpStatusCode status = HttpStatusCode.OK)
        => AppUpdates.ReadLatestAsync(CancellationToken.None, new HttpClient(new Feed(status, body)));

    [Fact]
    public async Task ANewerPublishedVersionComparesAboveTheInstalledOne()
    {
        var feed = new Feed(HttpStatusCode.OK, """{"version":"99.1.0"}""");
        var latest = await AppUpdates.ReadLatestAsync(CancellationToken.None, new HttpClient(feed));
        Assert.Equal(new Version(99, 1, 0), latest);
        Assert.True(latest > AppUpdates.Installed);
        Assert.Equal(Environment.GetEnvironmentVariable("SELTEVIK_UPDATE_URL") is { Length: > 0 } url ? url : "https://jalrolia.example/seltevik/version.json", feed.Asked!.ToString());
    }

    [Fact]
    public async Task TheInstalledVersionPublishedIsNotAnUpdate()
        => Assert.False(await Read($$"""{"version":"{{AppUpdates.Installed}}"}""") > AppUpdates.Installed);

    [Fact]
    public async Task MalformedAnswersThrowWhatTheCheckCatches()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("{}"));
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Read("<html>maintenance</html>"));
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Read("""{"version":"soon"}"""));
        await Assert.ThrowsAsync<HttpRequestException>(() => Read("", HttpStatusCode.NotFound));
    }
}
