using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelteVik.Tests;

public sealed class AccountTests : IDisposable
{
    internal const string Code = "482913";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "SelteVikAccount" + Guid.NewGuid().ToString("N"));
    private readonly Service service = new();

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private JalroliaAccount Account() => new(folder, new HttpClient(service));

    private async Task<JalroliaAccount> SignedIn()
    {
        var account = Account();
        await account.SignInAsync(await account.BeginAsync(" ali@contoh.my ", "rahsia"), Code);
        return account;
    }

    [Fact]
    public async Task SignsInWithTheMailedCodeOnlyAndStaysUnpaid()
    {
        var account = Account();
        var challenge = await account.BeginAsync("ali@contoh.my", "rahsia");
        var wrong = await Assert.ThrowsAsync<AccountError>(() => account.SignInAsync(challenge, "000000"));
        Assert.Equal("Kod pengesahan salah.", wrong.Message);
        Assert.False(account.SignedIn);

        await account.SignInAsync(challenge, Code);
        Assert.True(account.SignedIn);
        Assert.Equal("ali@contoh.my", account.Email);
        Assert.False(account.Premium);
        Assert.False(await account.AuthorizePremiumAsync());
    }

    [Fact]
    public async Task PaidMembershipUnlocksPremium()
    {
        service.Paid = true;
        var account = await SignedIn();
        Assert.True(account.Premium);
        Assert.True(await account.AuthorizePremiumAsync());
    }

    [Fact]
    public async Task SavedSessionRestoresAndClearsItselfOnceTheServiceForgetsIt()
    {
        await SignedIn();
        var restored = Account();
        Assert.True(restored.HasSession);
        Assert.True(await restored.RestoreAsync());
        Assert.Equal("ali@contoh.my", restored.Email);

        service.Tokens.Clear();
        await restored.RefreshAsync();
        Assert.False(restored.SignedIn);
        Assert.False(restored.HasSession);
        Assert.False(await Account().RestoreAsync());
    }

    [Fact]
    public async Task SignOutEndsTheSessionHereAndAtTheService()
    {
        var account = await SignedIn();
        await account.SignOutAsync();
        Assert.False(account.SignedIn);
        Assert.False(account.HasSession);
        Assert.Empty(service.Tokens);
        Assert.False(await Account().RestoreAsync());
    }

    [Fact]
    public async Task GoogleRedirectGivesItsCodeOnlyWithTheRightState()
    {
        using var client = new HttpClient();
        using (var login = new GoogleBrowserLogin())
        {
            Assert.Equal(Base64(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(login.Verifier))), login.Challenge);
            var code = login.WaitForCodeAsync(CancellationToken.None);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"{login.ReturnUri}?code=abc&state={login.State}")).StatusCode);
            Assert.Equal("abc", await code);
        }
        using (var login = new GoogleBrowserLogin())
        {
            var code = login.WaitForCodeAsync(CancellationToken.None);
            await client.GetAsync($"{login.ReturnUri}?code=abc&state=other");
            await Assert.ThrowsAsync<AccountError>(() => code);
        }
    }

    private static string Base64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Plays the JALROLIA service for one account; only this transport ever answers paid.</summary>
    internal sealed class Service : HttpMessageHandler
    {
        public bool Paid;
        public readonly HashSet<string> Tokens = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var route = request.RequestUri.Query.Substring("?route=".Length);
            var body = request.Content == null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync()).RootElement;
            var bearer = request.Headers.Authorization?.Parameter;
            var hour = DateTimeOffset.UtcNow.AddHours(1);
            var user = new { email = "ali@contoh.my" };
            return route switch
            {
                "auth/login" => Answer(new { challengeId = "c1" }),
                "auth/otp/verify" when body.GetProperty("code").GetString() != Code => Answer(new { error = new { code = "invalid_otp" } }, HttpStatusCode.BadRequest),
                "auth/otp/verify" => Answer(new { token = NewToken(), user, expiresAt = hour }),
                _ when bearer == null || !Tokens.Contains(bearer) => Answer(new { error = new { code = "unauthorized" } }, HttpStatusCode.Unauthorized),
                "auth/me" => Answer(new { user, expiresAt = hour }),
                "membership" => Answer(new { membership = new { active = Paid, benefits = new { dusungaming = new { premiumFeatures = Paid } }, until = hour } }),
                "auth/logout" => Answer(new { ok = Tokens.Remove(bearer) }),
                _ => Answer(new { error = new { code = "not_found" } }, HttpStatusCode.NotFound)
            };
        }

        private string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            Tokens.Add(token);
            return token;
        }

        private static HttpResponseMessage Answer(object data, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json") };
            response.Headers.Date = DateTimeOffset.UtcNow;
            return response;
        }
    }
}
