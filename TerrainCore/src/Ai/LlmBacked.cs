/*
 * Maps exceptions from a model call to an LlmErrorKind by checking the exception type first, then
 * the HTTP status code, and for a 429 the words in the message; the exception type wraps the
 * resulting LlmFailure.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Terrain.Core.Ai;

/// <summary>
/// The model was asked and did not give an answer. What actually happened
/// is attached.
/// </summary>
public sealed class LlmUnavailableException : Exception
{
    /// <summary>
    /// Holds the kind, the exception seen and the number of tries when the call gave up.
    /// </summary>
    public LlmFailure Failure { get; }

    public LlmUnavailableException(LlmFailure failure) : base(failure.Error.Message, failure.Error) => Failure = failure;
}

/// <summary>
/// Decides what an exception out of the provider means for another try.
/// For a rate limit the message tells a hard 429 out of budget from one
/// that is only busy.
/// </summary>
public static class LlmErrors
{
    /// <summary>
    /// How long one answer is allowed to take before it counts as
    /// transient instead of the model thinking for ages.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);

    public const int MaxAttempts = 3;

    /// <summary>
    /// Matched as case-insensitive substrings, so a message containing insufficient_quota or Credit
    /// Balance still counts.
    /// </summary>
    private static readonly string[] QuotaWords =
        { "quota", "credit", "billing", "balance", "budget", "insufficient", "payment" };

    /// <summary>
    /// Arms are tried in order, so an HttpRequestException with a status goes to the status check,
    /// while one without a status, such as a failed connection, is transient; TaskCanceledException
    /// counts as transient too.
    /// </summary>
    public static LlmErrorKind Classify(Exception error) => error switch
    {
        HttpRequestException { StatusCode: { } status } http => Classify(status, http.Message),
        HttpRequestException => LlmErrorKind.Transient,
        TimeoutException or TaskCanceledException => LlmErrorKind.Transient,
        JsonException or InvalidOperationException => LlmErrorKind.InvalidAnswer,
        _ => LlmErrorKind.Permanent,
    };

    /// <summary>
    /// For example 503, 408 or 409 give Transient, 400 or 401 give Permanent, and 429 depends on
    /// the message.
    /// </summary>
    private static LlmErrorKind Classify(HttpStatusCode status, string message) => (int) status switch
    {
        // A hard 429 means no quota at all and a busy one only rate
        // limit. The provider says which, in its message.
        429 => QuotaWords.Any(word => message.Contains(word, StringComparison.OrdinalIgnoreCase))
            ? LlmErrorKind.Permanent : LlmErrorKind.Transient,
        408 or 409 or >= 500 => LlmErrorKind.Transient,
        _ => LlmErrorKind.Permanent,
    };

    /// <summary>
    /// Whether the provider's error says the account is out of credit,
    /// budget or quota.
    /// </summary>
    public static bool IsBudget(Exception error) => error is HttpRequestException { StatusCode: { } status } http
        && (status == HttpStatusCode.PaymentRequired
            || QuotaWords.Any(word => http.Message.Contains(word, StringComparison.OrdinalIgnoreCase)));
}
