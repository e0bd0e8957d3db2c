// Stands in for the JALROLIA account service (https://jalrolia.example/dmaps/api.php, which SelteVik
// reads from SELTEVIK_ACCOUNT_URL) and for the published-version feed AppUpdates reads (route
// updates/latest). Listens on 127.0.0.1 only. Sign-in by e-mail, password and a 6-digit code that is
// printed here instead of mailed; every membership is unpaid; Google sign-in is not configured.
// Sessions are kept in the sessions file until they expire or sign out, as the real service keeps them.
// HttpListener puts a Date header on every answer, which Account.cs measures lifetimes against.
// Usage: dotnet run --project stubs/JalroliaService -- <port> <accounts file of email:password lines> <published version> <sessions file>
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var port = int.Parse(args[0]);
var accounts = File.ReadLines(args[1]).Where(line => line.Contains(':')).Select(line => line.Split(':', 2)).ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1]);
var version = args[2];
var challenges = new Dictionary<string, (string Email, string Code)>();
var sessions = File.Exists(args[3]) ? JsonSerializer.Deserialize<Dictionary<string, Session>>(File.ReadAllText(args[3]))! : [];

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"JALROLIA stand-in on http://127.0.0.1:{port}/dmaps/api.php, published version {version}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var route = request.QueryString["route"] ?? request.Url!.AbsolutePath.Trim('/');
    var body = request.HasEntityBody ? JsonDocument.Parse(request.InputStream).RootElement : default;
    var bearer = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ") ? header[7..] : null;
    var session = bearer != null && sessions.TryGetValue(bearer, out var found) && found.Expires > DateTimeOffset.UtcNow ? found : default;
    var (status, answer) = route switch
    {
        "auth/login" => Login(Text("email").Trim().ToLowerInvariant(), Text("password")),
        "auth/otp/resend" => challenges.Remove(Text("challengeId"), out var old) ? Challenge(old.Email) : Error(400, "otp_expired"),
        "auth/otp/verify" => Verify(Text("challengeId"), Text("code")),
        "auth/google/gaming/start" => Error(400, "google_not_configured"),
        "updates/latest" => (200, new { version }),
        "auth/me" or "membership" or "auth/logout" when session.Email == null => Error(401, "unauthorized"),
        "auth/me" => (200, new { user = new { email = session.Email }, expiresAt = session.Expires }),
        "membership" => (200, new { membership = new { active = false, benefits = new { dusungaming = new { premiumFeatures = false } }, until = (DateTimeOffset?)null } }),
        "auth/logout" => (200, new { ok = sessions.Remove(bearer!) && Save() }),
        _ => Error(404, "not_found")
    };
    var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();

    string Text(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
}

(int, object) Login(string email, string password) =>
    accounts.TryGetValue(email, out var known) && known == password ? Challenge(email) : Error(400, "invalid_credentials");

(int, object) Challenge(string email)
{
    var id = Guid.NewGuid().ToString("N");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    challenges[id] = (email, code);
    Console.WriteLine($"Code for {email}: {code}");
    return (200, new { challengeId = id });
}

(int, object) Verify(string id, string code)
{
    if (!challenges.TryGetValue(id, out var challenge)) return Error(400, "otp_expired");
    if (challenge.Code != code) return Error(400, "invalid_otp");
    challenges.Remove(id);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expires = DateTimeOffset.UtcNow.AddHours(1);
    sessions[token] = new(challenge.Email, expires);
    Save();
    return (200, new { token, user = new { email = challenge.Email }, expiresAt = expires });
}

bool Save()
{
    File.WriteAllText(args[3], JsonSerializer.Serialize(sessions));
    return true;
}

static (int, object) Error(int status, string code) => (status, new { error = new { code } });

record struct Session(string Email, DateTimeOffset Expires);
