/*
 * Keeps an account session for a remote HTTP API. A password login or an OTP resend returns a
 * challenge id; an OTP code or a Google authorization code then yields a bearer token. The token
 * is stored on disk, encrypted for the current Windows user, and is re-verified from time to time.
 * Sign-in and premium status are kept as `Environment.TickCount64` deadlines capped at short
 * windows, so `SignedIn` and `Premium` lapse unless `RefreshAsync` or `AuthorizePremiumAsync`
 * renews them. Every call goes through `RequestWithServerTime`, which turns error codes into
 * `AccountError` messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelteVik;

internal sealed class JalroliaAccount {
	internal const string Portal = "https://jalrolia.example/#akaun";
	/// <summary>
	/// Automatic redirects are off and calls time out after 12 seconds. This shared client is used
	/// only when no transport was passed to the constructor.
	/// </summary>
	private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
	private static readonly TimeSpan SessionWindow = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan PremiumWindow = TimeSpan.FromSeconds(90);
	private readonly string file;
	private string token;
	/// <summary>
	/// Set after sign-out or after a stored file fails to decrypt, so `RestoreAsync` and
	/// `HasSession` stop using the file. A new sign-in resets it.
	/// </summary>
	private bool ignoreStoredSession;
	private readonly SemaphoreSlim verification = new(1);
	/// <summary>
	/// These are deadlines in `TickCount64` milliseconds, and 0 means not verified. A monotonic
	/// tick count is not shifted by changes to the wall clock.
	/// </summary>
	private long verifiedUntil;
	private long premiumUntil;
	private string folder;
	private HttpClient transport;
	public JalroliaAccount(string folder, HttpClient transport = null) {
		this.folder = folder;
		this.transport = transport;
		file = Path.Combine(this.folder, "jalrolia-session");
		Email = "";
	}
	public string Email { get; private set; }
	public bool SignedIn => token != null && Environment.TickCount64 < verifiedUntil;
	public bool Premium => SignedIn && Environment.TickCount64 < premiumUntil;
	/// <summary>
	/// This can be true before any verification, and even when the stored file later proves
	/// unreadable.
	/// </summary>
	public bool HasSession => token != null || (!ignoreStoredSession && File.Exists(file));

	public async Task<string> BeginAsync(string email, string password) {
		// The returned challenge id is what `SignInAsync` and `ResendAsync` expect.
		var data = await Request("auth/login", new { email = email.Trim(), password, client = L.Code });
		return data.GetProperty("challengeId").GetString();
	}

	public async Task<string> ResendAsync(string challengeId) {
		var data = await Request("auth/otp/resend", new { challengeId, client = L.Code });
		return data.GetProperty("challengeId").GetString();
	}

	public async Task SignInAsync(string challengeId, string code) {
		var session = await RequestWithServerTime("auth/otp/verify", new { challengeId, code });
		await UseSessionAsync(session);
	}

	internal async Task<Uri> PrepareGoogleAsync(string returnUri, string challenge, string clientState, CancellationToken cancellation) {
		var data = await Request("auth/google/gaming/start", new { returnUri, challenge, clientState, client = L.Code }, cancellation: cancellation);
		var authorization = data.GetProperty("authorizationUrl").GetString();
		// The URL is accepted only if it is HTTPS, on exactly this host and path, on the default
		// port and with no user info. Anything else becomes the generic Google failure message.
		if (!Uri.TryCreate(authorization, UriKind.Absolute, out var uri) ||
			uri.Scheme != Uri.UriSchemeHttps ||
			uri.Host != "accounts.google.com" ||
			!uri.IsDefaultPort ||
			uri.UserInfo.Length != 0 ||
			uri.AbsolutePath != "/o/oauth2/v2/auth") throw GoogleError("google_failed");
		return uri;
	}

	internal async Task SignInWithGoogleAsync(string code, string verifier) {
		var session = await RequestWithServerTime("auth/google/exchange", new { code, verifier });
		await UseSessionAsync(session);
	}

	internal static AccountError GoogleError(string code) {
		var message = code switch {
			"google_cancelled" => "Log masuk Google dibatalkan.",
			"google_link_required" => "Pautkan Google pada akaun sedia ada di jalrolia.example, kemudian cuba lagi.",
			"registration_disabled" => "Pendaftaran akaun baharu belum tersedia.",
			_ => "Pengesahan Google gagal. Cuba log masuk semula."
		};
		return new AccountError(message);
	}

	private async Task UseSessionAsync((JsonElement data, DateTimeOffset? date, long started) session) {
		var accessToken = session.data.GetProperty("token").GetString() ?? throw new AccountError("Sesi tidak tersedia. Cuba sekali lagi.");
		token = accessToken;
		// Resetting both deadlines first means a premium deadline from an earlier token cannot
		// carry over. `ReadSession` then sets `verifiedUntil` from the login response.
		verifiedUntil = premiumUntil = 0;
		ReadSession(session);
		ignoreStoredSession = false;
		try {
			Directory.CreateDirectory(folder);
			// If saving fails, the error is swallowed and the session lives only in memory until
			// sign-out or exit.
			File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(accessToken), null, DataProtectionScope.CurrentUser));
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { }
		// The refresh confirms the new token through `auth/me` and fills `premiumUntil`.
		await RefreshAsync();
	}

	public async Task<bool> RestoreAsync(CancellationToken cancellation = default) {
		if (token == null && !ignoreStoredSession) {
			try {
				// A `CryptographicException` means this user cannot decrypt the file, so later
				// calls stop trying. An IO error leaves the flag unset so a later call can retry.
				token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
			} catch (CryptographicException) {
				ignoreStoredSession = true;
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
		}
		await RefreshAsync(cancellation);
		return SignedIn;
	}

	/// <summary>
	/// All values are in milliseconds. Example: with the expiry 10 minutes after the server's
	/// `Date` header and a 5-minute window, the result is min(600000, 300000) = 300000, giving
	/// `requestStarted + 300000`. Counting from the start of the request rather than the arrival of
	/// the reply keeps the deadline early. With no `Date` header, or an expiry already past, the
	/// result is 0.
	/// </summary>
	private static long Deadline(DateTimeOffset expiry, DateTimeOffset? serverDate, long requestStarted, TimeSpan window) {
		if (serverDate is not { } date) return 0;
		var validSeconds = Math.Min((expiry - date).TotalMilliseconds, window.TotalMilliseconds);
		return validSeconds <= 0 ? 0 : requestStarted + (long)validSeconds;
	}

	private void ReadSession((JsonElement data, DateTimeOffset? date, long started) session) {
		Email = session.data.GetProperty("user").GetProperty("email").GetString();
		verifiedUntil = Deadline(session.data.GetProperty("expiresAt").GetDateTimeOffset(), session.date, session.started, SessionWindow);
	}

	public async Task RefreshAsync(CancellationToken cancellation = default) {
		var current = token;
		if (current == null) return;
		// The wait sits outside `try`, so `Release` runs only after the semaphore was actually
		// acquired. A cancelled wait throws straight to the caller.
		await verification.WaitAsync(cancellation);
		try {
			// This check and the one after the request drop the result if sign-out or another
			// sign-in replaced the token meanwhile.
			if (token != current) return;
			var session = await RequestWithServerTime("auth/me", bearer: current, cancellation: cancellation);
			if (token != current) return;
			ReadSession(session);
			await ReadPremiumAsync(current, cancellation);
		} catch (AccountError error) when (error.Expired) {
			// Only a 401 `unauthorized` reply for this bearer ends the session. Other failures
			// keep the sign-in but withdraw premium.
			if (token == current) Clear();
		} catch (Exception error) when (IsServiceError(error)) {
			if (token == current) premiumUntil = 0;
		} finally {
			verification.Release();
		}
	}

	/// <summary>
	/// Returns true only if a fresh membership check for the same token grants premium. It never
	/// throws for service errors.
	/// </summary>
	public async Task<bool> AuthorizePremiumAsync() {
		var current = token;
		if (current == null || !SignedIn) return false;
		await verification.WaitAsync();
		try {
			if (token != current || !SignedIn) return false;
			await ReadPremiumAsync(current);
			return token == current && Premium;
		} catch (AccountError error) when (error.Expired) {
			if (token == current) Clear();
			return false;
		} catch (Exception error) when (IsServiceError(error)) {
			if (token == current) premiumUntil = 0;
			return false;
		} finally {
			verification.Release();
		}
	}

	private async Task ReadPremiumAsync(string current, CancellationToken cancellation = default) {
		var session = await RequestWithServerTime("membership", bearer: current, cancellation: cancellation);
		if (token != current) return;
		var membership = session.data.GetProperty("membership");
		// Premium needs both `active` and the `premiumFeatures` flag, and its deadline is capped
		// at 90 seconds. When the Date header is missing, that leaves it at 0.
		premiumUntil = membership.GetProperty("active").GetBoolean() &&
			membership.GetProperty("benefits").GetProperty("dusungaming").GetProperty("premiumFeatures").GetBoolean() ?
			Deadline(membership.GetProperty("until").GetDateTimeOffset(), session.date, session.started, PremiumWindow) : 0;
	}

	public async Task SignOutAsync() {
		var current = token;
		// Local state is cleared before the logout call, so sign-out holds even when the server
		// cannot be reached. The call's errors are ignored.
		Clear();
		if (current == null) return;
		try { await Request("auth/logout", new { }, current); } catch (Exception error) when (IsServiceError(error)) { }
	}

	private void Clear() {
		token = null;
		// Setting this stops `RestoreAsync` from reloading the file, even if the delete below
		// fails.
		ignoreStoredSession = true;
		verifiedUntil = premiumUntil = 0;
		Email = "";
		try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>
	/// A missing JSON property throws `KeyNotFoundException`, a wrong value kind
	/// `InvalidOperationException`, and a bad date `FormatException`. All of these count as service
	/// failures.
	/// </summary>
	internal static bool IsServiceError(Exception error) =>
		error is AccountError or HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException;

	private async Task<JsonElement> Request(string route, object body = null, string bearer = null, CancellationToken cancellation = default) =>
		(await RequestWithServerTime(route, body, bearer, cancellation)).data;

	private async Task<(JsonElement data, DateTimeOffset? date, long started)> RequestWithServerTime(string route, object body = null, string bearer = null, CancellationToken cancellation = default) {
		var startedAt = Environment.TickCount64;
		// The request is a GET when there is no body and a JSON POST otherwise. The environment
		// variable, when set, replaces the base URL.
		using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, (Environment.GetEnvironmentVariable("SELTEVIK_ACCOUNT_URL") ?? "https://jalrolia.example/dmaps/api.php") + "?route=" + route);
		if (body != null) request.Content = JsonContent.Create(body);
		request.Headers.Add("X-Jalrolia-App", "dusungaming");
		request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
		if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		using var response = await (transport ?? Client).SendAsync(request, cancellation);
		// Error replies are parsed as JSON too; a reply that is not JSON throws `JsonException`.
		using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellation), cancellationToken: cancellation);
		if (!response.IsSuccessStatusCode) {
			var code = document.RootElement.GetProperty("error").GetProperty("code").GetString();
			// Only this case sets `Expired`, which makes `RefreshAsync` and
			// `AuthorizePremiumAsync` call `Clear`.
			if (response.StatusCode == HttpStatusCode.Unauthorized && bearer != null && code == "unauthorized") throw new AccountError("Sesi sudah tamat. Sila log masuk semula.", true);
			var message = code switch {
				"invalid_credentials" or "email_not_registered" => "Semak e-mel dan kata laluan anda.",
				"invalid_otp" => "Kod pengesahan salah.",
				"otp_expired" or "otp_attempts_exceeded" => "Kod telah tamat. Minta kod baharu.",
				"otp_cooldown" => "Tunggu 60 saat sebelum meminta kod baharu.",
				"rate_limited" => "Terlalu banyak percubaan. Cuba lagi sebentar.",
				"not_found" when route == "auth/google/gaming/start" => "Pelayan JALROLIA belum menerima kemas kini log masuk Google SelteVik.",
				"google_not_configured" => "Log masuk Google belum tersedia di JALROLIA.",
				"google_failed" => GoogleError(code).Message,
				_ => "Perkhidmatan akaun belum dapat dihubungi. Cuba sebentar lagi."
			};
			throw new AccountError(message);
		}
		// `Clone` is needed because the document is disposed when the method returns.
		return (document.RootElement.Clone(), response.Headers.Date, startedAt);
	}
}

internal sealed class AccountError : Exception {
	/// <summary>
	/// `Expired` marks a rejected bearer token, as opposed to any other failure.
	/// </summary>
	public AccountError(string message, bool expired = false) : base(message) => Expired = expired;
	public bool Expired { get; }
}
