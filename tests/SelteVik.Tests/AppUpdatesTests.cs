using System.Net;

namespace SelteVik.Tests;

public class AppUpdatesTests
{
    // The published-version feed; the dashboard's update check reads it too.
    internal sealed class Feed(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private static Task<Version> Read(string body, HttpStatusCode status = HttpStatusCode.OK)
        => AppUpdates.ReadLatestAsync(CancellationToken.None, new HttpClient(new Feed(status, body)));

    [Fact]
    public async Task MalformedAnswersThrowWhatTheCheckCatches()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("{}"));
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Read("<html>maintenance</html>"));
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Read("""{"version":"soon"}"""));
        await Assert.ThrowsAsync<HttpRequestException>(() => Read("", HttpStatusCode.NotFound));
    }
}
