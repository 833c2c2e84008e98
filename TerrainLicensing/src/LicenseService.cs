/*
 * Decides at every start whether the tool may run, keeping the key, the license file and the last
 * online check in the data folder through LicenseFiles. CheckAsync picks a path by channel; for
 * keyed channels it sends the stored key, or the key of a verified license file, to the validate
 * endpoint. Acceptance stores the key and check time and fetches a missing file, rejection deletes
 * the proof, and no answer falls back to Offline, which needs a valid file and a recent check.
 * ActivateAsync applies the same rules to a typed key. Failures are caught and turned into
 * NoAnswer, null or Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Standard.Licensing;
using Standard.Licensing.Validation;

namespace Terrain.Licensing;

/// <summary>
/// The start check and the keeping of the license key.
/// Every failure is logged and still ends in a decision.
/// </summary>
public sealed partial class LicenseService
{
	/// <summary>
	/// Accepted and Rejected are the server's final answers; NoAnswer covers every other status,
	/// transport failure or unreadable body, and is the only kind that can lead to an offline
	/// start.
	/// </summary>
	enum AnswerKind { Accepted, Rejected, NoAnswer }
	/// <summary>
	/// Problem is set only for Rejected, ExpiresAt and Edition only for Accepted, where they are
	/// stored with the check; TooMany marks a 429 so activation can report TooManyRequests instead
	/// of Unreachable.
	/// </summary>
	sealed record Answer(AnswerKind Kind, LicenseProblem Problem = LicenseProblem.None,
		string ExpiresAt = null, string Edition = null, bool TooMany = false);

	/// <summary>How long the FCU may run without asking the server.</summary>
	public static readonly TimeSpan OfflineLimit = TimeSpan.FromDays(10);

	/// <summary>From this point on an offline start is reported as running out.</summary>
	public static readonly TimeSpan OfflineWarning = TimeSpan.FromDays(7);

	/// <summary>
	/// How many bytes an answer of the server may be at most. The downloaded license file is held to the
	/// same ceiling.
	/// </summary>
	const int MaxAnswerBytes = 64 * 1024;

	/// <summary>The license server's default address.</summary>
	public const string API_BASE = "https://license-server.example/license/api";

	/// <summary>The public key the license file's signature is checked against.</summary>
	public const string PUBLIC_KEY =
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiSD6k0R9ihkpLJcAXw4+4GLy7C8mqkt7sfYk5thMy7ZSiKiLhb8/7xLbQAviUYNaEZD/tLi07GT7JPLCOxmeyw==";

	/// <summary>The product name in the license file and in queries.</summary>
	public const string PRODUCT = "terrain-fcu";

	readonly LicenseOptions _options;
	readonly HttpClient _http;
	readonly LicenseFiles _files;

	public LicenseService(LicenseOptions options, HttpClient http)
	{
		_options = options;
		_http = http;
		// The file store is bound to the data folder once; every key, check, license file and
		// offline mark below goes through it.
		_files = new LicenseFiles(_options.DataFolder);
	}

	/// <remarks>
	/// The shape of a license key: four groups of five characters of the alphabet without the easily confused
	/// letters. <c>\z</c> at the very end, not <c>$</c> - <c>$</c> would also accept a last line feed.
	/// </remarks>
	[GeneratedRegex(@"^[A-HJKMNP-Z2-9]{5}(-[A-HJKMNP-Z2-9]{5}){3}\z")]
	private static partial Regex KeyPattern();

	/// <summary>
	/// The HTTP client with the limits the start needs: no redirects,
	/// a short time for the connection to be established and an upper bound for the answer of the server.
	/// One instance per process.
	/// </summary>
	public static HttpClient CreateHttpClient(string appVersion)
	{
		// Redirects are off, so a request cannot be moved to another address; ConnectTimeout
		// bounds only the connection, while each call also sets an overall limit from
		// _options.Timeout.
		HttpClient client = new(new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			ConnectTimeout = TimeSpan.FromSeconds(5),
		})
		{
			// Answers larger than this buffer make the read throw, and the callers catch that as
			// NoAnswer, null or a logged failure.
			MaxResponseContentBufferSize = MaxAnswerBytes,
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd($"TerrainFCU/{appVersion}");
		return client;
	}

	/// <summary>
	/// The stored key of the install in its normalized shape; <c>null</c> when there is none or it is malformed.
	/// </summary>
	public string StoredKey => Normalize(_files.ReadKey());

	/// <summary>
	/// The start check. Always answers with a start or a stop.
	/// </summary>
	public async Task<LicenseResult> CheckAsync(CancellationToken cancel = default)
	{
		try
		{
			// The Steam channel never sends a key; it relies only on the ownership check.
			if (_options.Channel == DistributionChannel.Steam)
				return CheckSteam();

			// Other channels that need no key start at once in Store mode, without contacting the
			// server.
			if (!DistributionInfo.RequiresLicenseKey(_options.Channel))
				return LicenseResult.Start(LicenseMode.Store);

			// Without a stored key the key of a valid license file counts.
			string key = StoredKey ?? KeyOfLicenseFile();
			// Neither source yields a key of the right shape, so the start stops without asking
			// the server.
			if (key is null)
				return LicenseResult.Stop(LicenseProblem.NoLicense);

			string deviceId = DeviceId.Get(_options.DataFolder, _options.Machine);
			// The last recorded check is read before the server is asked, because Remember
			// replaces it on acceptance; only the no-answer branch uses it.
			OnlineCheck cached = _files.ReadCheck(key, deviceId, PRODUCT, _options.PublicKey);

			Answer answer = await ValidateAsync(key, deviceId, cancel).ConfigureAwait(false);
			switch (answer.Kind)
			{
				case AnswerKind.Accepted:
					_files.WriteKey(key); // also saves a key taken from the license file
					// Remember records the check time and clears the offline mark, so the next
					// offline window counts from now.
					Remember(answer, key, deviceId);
					// The file is downloaded only when no valid one for this key is present; a
					// failed download still lets the start go on.
					if (!HasValidLicenseFile(key))
						await DownloadLicenseAsync(key, deviceId, cancel).ConfigureAwait(false);
					return LicenseResult.Start(LicenseMode.Online,
						licenseExpiringSoon: false, lastOnlineCheck: _options.Clock());

				case AnswerKind.Rejected:
					// Rejection is final: the stored proof is deleted before the stop, unlike
					// NoAnswer, which keeps it for Offline.
					_files.DeleteProof();
					return LicenseResult.Stop(answer.Problem);

				default:
					// NoAnswer, including a 429, goes to Offline with the check read above.
					return Offline(key, cached);
			}
		}
		catch (Exception e)
		{
			// An unexpected failure is logged and stops the start.
			Log($"license check failed ({e.GetType().Name})");
			// Reached for anything thrown outside the catching helpers, such as reading files or
			// getting the device id.
			return LicenseResult.Stop(LicenseProblem.Failure);
		}
	}

	/// <summary>
	/// Typing in a key: read, tell the server, keep it when it is known.
	/// A key the server rejects is not kept - otherwise the next start would send it again.
	/// </summary>
	public async Task<LicenseResult> ActivateAsync(string typedKey, CancellationToken cancel = default)
	{
		try
		{
			// A malformed typed key is refused before any server call.
			string key = Normalize(typedKey);
			if (key is null)
				return LicenseResult.Stop(LicenseProblem.BadFormat);

			// Keeping the key follows the server's answer - the same rule as the check at the start.
			string storedKey = StoredKey ?? KeyOfLicenseFile();
			string deviceId = DeviceId.Get(_options.DataFolder, _options.Machine);
			Answer answer = await ValidateAsync(key, deviceId, cancel).ConfigureAwait(false);
			if (answer.Kind == AnswerKind.Rejected)
			{
				// The proof is deleted only when the rejected key equals the kept one; rejecting
				// some other typed key leaves the working install untouched.
				if (key == storedKey)
					_files.DeleteProof(); // the rejected key was the kept one
				return LicenseResult.Stop(answer.Problem);
			}
			if (answer.Kind != AnswerKind.Accepted)
			{
				// Server not reachable: a key with a valid license file can still be kept.
				if (HasValidLicenseFile(key))
				{
					_files.WriteKey(key);
					// The key is written first, but Offline still needs a recent recorded check
					// for this key and device, so an unreachable server alone grants no start.
					return Offline(key, _files.ReadCheck(key, deviceId, PRODUCT, _options.PublicKey));
				}
				// Without a usable file, a 429 is told apart from every other failure.
				return LicenseResult.Stop(answer.TooMany ? LicenseProblem.TooManyRequests : LicenseProblem.Unreachable);
			}

			_files.WriteKey(key);
			Remember(answer, key, deviceId);
			// Unlike the start check, activation always requests the file, even when a valid one
			// for this key already exists.
			await DownloadLicenseAsync(key, deviceId, cancel).ConfigureAwait(false);
			return LicenseResult.Start(LicenseMode.Online, licenseExpiringSoon: false,
				lastOnlineCheck: _options.Clock());
		}
		catch (Exception e)
		{
			Log($"activation failed ({e.GetType().Name})");
			return LicenseResult.Stop(LicenseProblem.Failure);
		}
	}

	/// <summary>
	/// The customer portal's address: the server's address with the customer page.
	/// </summary>
	public string CustomerPage(string language) =>
		new Uri(_options.ApiBase).GetLeftPart(UriPartial.Authority) + "/meine-lizenz/" + (language == "de" ? "?lang=de" : "");

	/// <summary>
	/// Asks the server for a link to the customer portal for the typed key, else the install's key,
	/// through which the customer can release a device entry.
	/// <para>
	/// Returns <c>null</c> for everything that is not a usable link - unknown or
	/// invalid keys as well: the caller then shows the page without the link.
	/// </para>
	/// </summary>
	public async Task<string?> ReleaseLinkAsync(string? typedKey, string language, CancellationToken cancel = default)
	{
		try
		{
			// A typed key wins when it has the key shape; otherwise the stored key is used, then
			// the license file's key.
			string? key = Normalize(typedKey) ?? StoredKey ?? KeyOfLicenseFile();
			if (key is null)
				return null;

			string deviceId = DeviceId.Get(_options.DataFolder, _options.Machine);
			using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
			// The call is bounded both by _options.Timeout and by the caller's token.
			limit.CancelAfter(_options.Timeout);

			Dictionary<string, object> body = new()
			{
				["license_key"] = key,
				["device_id"] = deviceId,
				["product"] = PRODUCT,
				// Anything other than two lower-case letters is sent as English.
				["language"] = language is { Length: 2 } and not null && language.All(char.IsAsciiLetterLower)
					? language
					: "en",
			};

			using HttpResponseMessage response = await PostAsync("release-link", body, limit.Token)
				.ConfigureAwait(false);
			if (response.StatusCode != HttpStatusCode.OK)
			{
				// Every status other than 200 - including unknown paths on an older server - means no link.
				Log($"release link: license server answered {(int)response.StatusCode}");
				return null;
			}

			string content = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
			using JsonDocument document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 4 });
			JsonElement root = document.RootElement;
			// The link is returned only when valid is the JSON literal true, url is a JSON string
			// and it passes IsCustomerPageLink; a string "true" does not count.
			if (root.ValueKind == JsonValueKind.Object
				&& root.TryGetProperty("valid", out JsonElement valid) && valid.ValueKind == JsonValueKind.True
				&& root.TryGetProperty("url", out JsonElement url)
				&& url.ValueKind == JsonValueKind.String
				&& IsCustomerPageLink(url.GetString()))
			{
				return url.GetString();
			}

			Log("release link: no usable link in the answer");
			return null;
		}
		catch (Exception e)
		{
			// Never a start gate - the caller shows the page without the direct link.
			Log($"release link not loaded ({e.GetType().Name})");
			return null;
		}
	}

	/// <summary>
	/// Is what the server says as a link really the customer portal's own page? So the release button can never
	/// be turned into an opener for arbitrary addresses by a misbehaving server.
	/// </summary>
	bool IsCustomerPageLink(string? link)
	{
		// If either address fails to parse, the link is not treated as a portal link.
		if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? candidate)
			|| !Uri.TryCreate(_options.ApiBase, UriKind.Absolute, out Uri? server))
		{
			return false;
		}
		// The scheme must be https, host and port must equal the server's, the path must be
		// exactly the portal page, and no user info or fragment is allowed; the query is not
		// checked, so a language suffix passes.
		return candidate.Scheme == Uri.UriSchemeHttps
			&& candidate.Host == server.Host
			&& candidate.Port == server.Port
			&& candidate.UserInfo.Length == 0
			&& candidate.AbsolutePath == "/meine-lizenz/"
			&& candidate.Fragment.Length == 0;
	}

	/// <summary>
	/// Is there a valid license file for <paramref name="key"/>?
	/// </summary>
	public bool HasValidLicenseFile(string key)
	{
		// A missing file means no valid file; otherwise it must pass VerifyLicense and carry
		// exactly this key.
		byte[] content = _files.ReadLicense();
		return content is not null && VerifyLicense(content, key) is not null;
	}

	// ------------------------------------------------------------------------- //

	LicenseResult CheckSteam()
	{
		SteamOwnership state = _options.Steam.Check();
		if (state == SteamOwnership.NotIntegrated)
		{
			// Logged only - the start is not stopped.
			Log("WARNING: Steamworks is not built in; Steam ownership is NOT checked");
		}
		// Only NotOwned stops; Owned and NotIntegrated both start in Store mode.
		return state == SteamOwnership.NotOwned
			? LicenseResult.Stop(LicenseProblem.NotOwned)
			: LicenseResult.Start(LicenseMode.Store);
	}

	LicenseResult Offline(string key, OnlineCheck lastCheck)
	{
		// Without a valid license file for the key, an offline start is impossible and is reported
		// as Unreachable.
		if (!HasValidLicenseFile(key))
			return LicenseResult.Stop(LicenseProblem.Unreachable);

		// The key is kept here too, the same as in the online branch.
		_files.WriteKey(key);

		// passed is the time since the last recorded check, measured by the options clock; it is
		// null when no check exists.
		TimeSpan? passed = lastCheck is null ? null : _options.Clock() - lastCheck.VerifiedAt;
		// A check dated more than ten minutes in the future, or older than OfflineLimit, refuses
		// the start. Example: a check 11 days ago exceeds 10 days and stops; 8 days ago starts
		// with licenseExpiringSoon, since 8 exceeds OfflineWarning's 7.
		if (passed is null || passed.Value < TimeSpan.FromMinutes(-10) || passed.Value > OfflineLimit)
		{
			Log($"offline start refused: no successful online check within the last {OfflineLimit.TotalDays} days");
			return LicenseResult.Stop(LicenseProblem.OnlineCheckRequired);
		}

		// The mark is sent as was_offline with the next validation and is cleared by Remember
		// after acceptance.
		_files.MarkOffline(); // marks this start
		return LicenseResult.Start(LicenseMode.Offline,
			licenseExpiringSoon: passed.Value > OfflineWarning, lastOnlineCheck: lastCheck.VerifiedAt);
	}

	/// <summary>
	/// Reads and checks the license file locally: signature, expiration date, product, edition and - if given -
	/// the license key.
	/// </summary>
	Standard.Licensing.License? VerifyLicense(byte[] content, string key)
	{
		try
		{
			using MemoryStream stream = new(content, writable: false);
			// Any exception from loading or validating is caught below, and the file then counts
			// as invalid.
			Standard.Licensing.License license = Standard.Licensing.License.Load(stream);
			// The signature is checked against _options.PublicKey, not the PUBLIC_KEY constant,
			// and AssertValidLicense adds the library's own validity check.
			List<IValidationFailure> failures = license.Validate().Signature(_options.PublicKey).AssertValidLicense().ToList();
			// Expired applies this service's day-based rule on top of that.
			if (failures.Count > 0 || Expired(license, _options.Clock()))
				return null;

			LicenseAttributes attributes = license.AdditionalAttributes;
			// The product must match, the edition must be in _options.Editions, and when a key is
			// given the file's license_key must equal it exactly; a null key, as from
			// KeyOfLicenseFile, accepts any key.
			bool rightLicense = attributes.Get("product") == PRODUCT
				&& _options.Editions.Contains(attributes.Get("edition"))
				&& (key is null || attributes.Get("license_key") == key);
			return rightLicense ? license : null;
		}
		catch (Exception e)
		{
			Log($"license file rejected ({e.GetType().Name})");
			return null;
		}
	}

	/// <summary>
	/// A license counts as expired from the start of its expiration day (UTC); the year 9999
	/// means it never expires.
	/// </summary>
	static bool Expired(Standard.Licensing.License license, DateTimeOffset now)
	{
		DateTime expiration = license.Expiration;
		// A year of 9999 or later counts as never expiring.
		if (expiration.Year >= 9999)
			return false;
		// A Local expiration is converted to UTC before its date is taken; Utc and Unspecified are
		// used as they are. Example: an expiration at 15:00 UTC counts as expired from 00:00 UTC
		// that same day.
		DateTime day = (expiration.Kind == DateTimeKind.Local ? expiration.ToUniversalTime() : expiration).Date;
		return now.UtcDateTime.Date >= day;
	}

	/// <summary>The key of an existing license file - when the file passes the check.</summary>
	string KeyOfLicenseFile()
	{
		byte[] content = _files.ReadLicense();
		// The file is verified without a key and its license_key is then normalized, so a key
		// without the key shape yields null.
		return content is null ? null : Normalize(VerifyLicense(content, null)?.AdditionalAttributes.Get("license_key"));
	}

	void Remember(Answer answer, string key, string deviceId)
	{
		// The check time comes from the options clock and is written with the same key, device,
		// product and public key that ReadCheck is called with.
		_files.WriteCheck(new OnlineCheck(_options.Clock(), answer.ExpiresAt, answer.Edition), key, deviceId, PRODUCT, _options.PublicKey);
		_files.ClearOffline();
	}

	/// <summary>
	/// The channel name sent to the server as <c>build</c>.
	/// </summary>
	internal static string BuildName(DistributionChannel channel) => channel switch
	{
		DistributionChannel.Itch => "itch",
		DistributionChannel.Steam => "steam",
		_ => "direct",
	};

	// ------------------------------------------------------------------------- //
	// the POST to the server - everything that can go wrong one way or another is NoAnswer

	async Task<Answer> ValidateAsync(string key, string deviceId, CancellationToken cancel)
	{
		try
		{
			// The offline mark is read before the request and sent as was_offline.
			bool wasOffline = _files.WasOffline;

			using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
			limit.CancelAfter(_options.Timeout);

			Dictionary<string, object> body = new()
			{
				["license_key"] = key,
				["device_id"] = deviceId,
				["product"] = PRODUCT,
				["app_version"] = _options.AppVersion,
				["build"] = BuildName(_options.Channel), // which distribution channel the install came from
				["was_offline"] = wasOffline,
			};

			using HttpResponseMessage response = await PostAsync("validate", body, limit.Token).ConfigureAwait(false);
			if (response.StatusCode != HttpStatusCode.OK)
			{
				// Any status other than 200 is no answer; a 429 is remembered for the message.
				Log($"license server answered {(int)response.StatusCode}");
				return new Answer(AnswerKind.NoAnswer, TooMany: response.StatusCode == HttpStatusCode.TooManyRequests);
			}

			string content = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
			// The decision comes from the body alone; a 200 with an unreadable body is still
			// NoAnswer.
			return Interpret(content);
		}
		catch (Exception e)
		{
			Log($"license server not reachable ({e.GetType().Name})");
			return new Answer(AnswerKind.NoAnswer);
		}
	}

	Answer Interpret(string content)
	{
		try
		{
			using JsonDocument document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 4 });
			JsonElement root = document.RootElement;
			// Both valid and a string reason must be present; otherwise the answer is not
			// understood.
			if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("valid", out JsonElement valid)
				&& root.TryGetProperty("reason", out JsonElement reason) && reason.ValueKind == JsonValueKind.String)
			{
				string why = reason.GetString();
				// Acceptance needs the literal true together with reason ok; true with any other
				// reason falls through to NoAnswer.
				if (valid.ValueKind == JsonValueKind.True && why == "ok")
					return new Answer(AnswerKind.Accepted,
						ExpiresAt: GetStringProperty(root, "expires_at"), Edition: GetStringProperty(root, "edition"));

				if (valid.ValueKind == JsonValueKind.False)
				{
					LicenseProblem? problem = why switch
					{
						"unknown" => LicenseProblem.Unknown,
						"revoked" => LicenseProblem.Revoked,
						"expired" => LicenseProblem.Expired,
						"device_limit" => LicenseProblem.DeviceLimit,
						_ => null, // other reasons: not a final answer
					};
					if (problem is { } given)
						return new Answer(AnswerKind.Rejected, given);
				}
			}
		}
		catch (JsonException)
		{
			// fall through to NoAnswer
		}
		// Reached alike for malformed JSON, missing fields and reasons not in the list.
		Log("license server answer not understood");
		return new Answer(AnswerKind.NoAnswer);
	}

	/// <summary>
	/// Loads the signed license file - the answer is the file itself, not JSON.
	/// A file that does not pass the check is never kept, and no failure ends the start of an accepted key.
	/// </summary>
	async Task DownloadLicenseAsync(string key, string deviceId, CancellationToken cancel)
	{
		try
		{
			using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
			limit.CancelAfter(_options.Timeout);

			Dictionary<string, object> body = new()
			{
				["license_key"] = key,
				["device_id"] = deviceId,
			};
			using HttpResponseMessage response = await PostAsync("license-file", body, limit.Token).ConfigureAwait(false);
			// Only a 200 labelled application/octet-stream is taken, so a JSON error body is never
			// saved as the file.
			if (response.StatusCode != HttpStatusCode.OK
				|| response.Content.Headers.ContentType?.MediaType != "application/octet-stream")
			{
				Log($"license file not delivered ({(int)response.StatusCode})");
				return;
			}

			byte[] content = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
			// The length is checked again after reading, and the bytes must verify for this very
			// key before they are written.
			if (content.Length > MaxAnswerBytes || VerifyLicense(content, key) is null)
			{
				Log("license file from the server does not pass the check; not kept");
				return;
			}
			// A false return is only logged, so the accepted start goes on.
			if (!_files.WriteLicense(content))
				Log("license file could not be written");
		}
		catch (Exception e)
		{
			Log($"license file not loaded ({e.GetType().Name})");
		}
	}

	Task<HttpResponseMessage> PostAsync(string endpoint, Dictionary<string, object> body, CancellationToken cancel)
	{
		// The body is serialized as UTF-8 JSON and sent with a content type that carries no
		// charset parameter.
		ByteArrayContent content = new(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
		content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
		// Trailing slashes of ApiBase are trimmed, so the endpoint is joined with exactly one
		// slash.
		string url = $"{_options.ApiBase.TrimEnd('/')}/{endpoint}";
		return _http.PostAsync(url, content, cancel);
	}

	/// <summary>
	/// Accepts only the key's shape - with or without spaces, case-insensitive.
	/// </summary>
	static string Normalize(string key)
	{
		// Spaces anywhere are removed and the text is upper-cased before matching, so lower-case
		// or space-separated input is accepted, while tabs or other separators inside the key fail
		// the pattern.
		string cleaned = key?.Replace(" ", "").Trim().ToUpperInvariant();
		return cleaned is not null && KeyPattern().IsMatch(cleaned) ? cleaned : null;
	}

	/// <summary>
	/// Without a Log delegate, notes are dropped.
	/// </summary>
	void Log(string note) => _options.Log?.Invoke(note);

	/// <summary>
	/// Returns null when the property is missing or is not a JSON string.
	/// </summary>
	internal static string GetStringProperty(JsonElement element, string name) =>
		element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;
}
