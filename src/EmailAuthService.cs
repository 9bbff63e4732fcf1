using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Email + password sign-in against Laravel. Stateless, like FriendService:
/// failures come back as an ApiResult rather than an exception, and the session
/// is never cleared here.
/// </summary>
public static class EmailAuthService
{
    /// <summary>
    /// These codes are compared with LaravelApiException.Code in MessageFor; CodeNotSignedIn and
    /// CodeNotConfigured are also raised locally, before any request is made.
    /// </summary>
    public const string CodeInvalidCredentials      = "invalid_credentials";
    public const string CodeInvalidCode             = "invalid_code";
    public const string CodeEmailAlreadyRegistered  = "email_already_registered";
    public const string CodeNotSignedIn             = "not_signed_in";
    public const string CodeNotConfigured           = "not_configured";

    // Set when registering or starting a reset, so a resend and the later steps
    // do not have to re-enter the address.
    public static string PendingEmail { get; set; }

    /// <summary>
    /// The verification code the server returned inline because it is not sending mail
    /// (MAIL_MAILER=log in Laravel's .env). Kept here as well as logged, so a UI can show it.
    /// </summary>
    public static string LastDevCode { get; private set; }

    /// <summary>
    /// Fires once an account has been linked to an email, with the updated profile.
    /// </summary>
    public static event System.Action<UserDto> Upgraded;

    public static Task<ApiResult<AuthResponse>> RegisterAsync(string email, string password, string username = null)
    {
        if (!Configured(out var unreachable))
            return Task.FromResult(Recast<AuthResponse>(unreachable));

        // A blank or whitespace username drops the field from the body entirely, rather than
        // sending an empty value.
        object body = string.IsNullOrWhiteSpace(username)
            ? new { email, password }
            : new { email, password, username };

        // Set before the request, so it holds the address even when registration fails.
        PendingEmail = email;

        // Only registration captures a dev code. A failed call or a missing code leaves
        // LastDevCode as it was, so an earlier code can remain.
        return CaptureDevCode(PostAsync<AuthResponse>("/auth/email/register", body,
            "Couldn't create your account."), r => r?.DevCode);
    }

    public static Task<ApiResult<AuthResponse>> LoginAsync(string email, string password)
    {
        if (!Configured(out var unreachable))
            return Task.FromResult(Recast<AuthResponse>(unreachable));

        return PostAsync<AuthResponse>("/auth/email/login", new { email, password },
            "Couldn't sign you in.");
    }

    public static async Task<ApiResult<LinkResponse>> LinkAsync(string email, string password)
    {
        if (!Configured(out var unreachable))
            return Recast<LinkResponse>(unreachable);

        // Checked locally, so a signed-out link never costs a round trip.
        if (!LaravelSession.IsLoggedIn)
            return ApiResult<LinkResponse>.Fail(CodeNotSignedIn, "Sign in first.");

        try
        {
            var response = await LaravelApi.PostAsync<object, LinkResponse>(
                "/auth/email/link", new { email, password });

            // A success with no user still returns Success, but leaves the session and Upgraded
            // untouched.
            if (response?.User != null)
            {
                LaravelSession.UpdateUser(response.User);
                // The session is updated first, so Upgraded listeners that read it see the new
                // profile.
                Upgraded?.Invoke(response.User);
            }

            return ApiResult<LinkResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            // Link keeps its own try/catch instead of PostAsync because its success path has side
            // effects.
            return ApiResult<LinkResponse>.Fail(e.Code, MessageFor(e, "Couldn't save your account."));
        }
    }

    public static async Task<ApiResult<OkResponse>> VerifyAsync(string email, string code)
    {
        if (!Configured(out var unreachable))
            return Recast<OkResponse>(unreachable);

        var result = await PostAsync<OkResponse>("/auth/email/verify", new { email, code },
            "Couldn't verify that code.");

        // A verified email changes the profile, so replace the cached one rather
        // than waiting for a re-login.
        if (result.Ok && result.Data?.User != null)
            LaravelSession.UpdateUser(result.Data.User);

        return result;
    }

    public static Task<ApiResult<OkResponse>> ResendAsync(string email)
    {
        if (!Configured(out var unreachable))
            return Task.FromResult(Recast<OkResponse>(unreachable));

        return PostAsync<OkResponse>("/auth/email/resend", new { email },
            "Couldn't send a new code.");
    }

    public static Task<ApiResult<OkResponse>> ForgotAsync(string email)
    {
        if (!Configured(out var unreachable))
            return Task.FromResult(Recast<OkResponse>(unreachable));

        // Set before the request, as in RegisterAsync, so a later ResetAsync can take the address
        // even if this call fails.
        PendingEmail = email;
        return PostAsync<OkResponse>("/auth/email/forgot", new { email },
            "Couldn't start a reset.");
    }

    public static Task<ApiResult<AuthResponse>> ResetAsync(string email, string code, string password)
    {
        if (!Configured(out var unreachable))
            return Task.FromResult(Recast<AuthResponse>(unreachable));

        return PostAsync<AuthResponse>("/auth/email/reset", new { email, code, password },
            "Couldn't reset your password.");
    }

    // ---------------------------------------------------------------- internals

    static async Task<ApiResult<T>> CaptureDevCode<T>(Task<ApiResult<T>> pending, System.Func<T, string> pick)
    {
        var result = await pending;
        if (!result.Ok) return result;

        var code = pick(result.Data);
        // A null or empty code returns the result unchanged, with nothing logged.
        if (string.IsNullOrEmpty(code)) return result;

        LastDevCode = code;
        Debug.Log($"[EmailAuth] Verification code: {code}   (returned because this server is not sending mail - MAIL_MAILER=log)");
        return result;
    }

    static async Task<ApiResult<T>> PostAsync<T>(string path, object body, string fallback)
    {
        try
        {
            // Only LaravelApiException becomes a failed result; any other exception reaches the
            // awaiting caller.
            return ApiResult<T>.Success(await LaravelApi.PostAsync<object, T>(path, body));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<T>.Fail(e.Code, MessageFor(e, fallback));
        }
    }

    // Called out separately rather than folded into MessageFor, so a forgot-a-Configure
    // regression is visible in the log instead of presenting as "you are offline".
    static bool Configured(out ApiResult<bool> failure)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("EmailAuthService: LaravelApi.Configure has not been called. " +
                             "It runs from LoginScreen before each auth attempt and from " +
                             "HomeManager.ValidateSessionAsync on resume.");
            failure = ApiResult<bool>.Fail(CodeNotConfigured, "Sign-in is unavailable right now.");
            return false;
        }

        // The failure is default on success and must not be read.
        failure = default;
        return true;
    }

    /// <summary>
    /// Moves the code and message of a bool failure into the caller's result type, so one
    /// Configured check serves every method.
    /// </summary>
    static ApiResult<T> Recast<T>(ApiResult<bool> failure) => ApiResult<T>.Fail(failure.Code, failure.Message);

    static string MessageFor(LaravelApiException e, string fallback)
    {
        switch (e.Code)
        {
            case CodeInvalidCredentials:     return "Those details don't match an account.";
            case CodeInvalidCode:            return "That code is wrong or has expired.";
            case CodeEmailAlreadyRegistered: return "That email is already registered. Sign in with it instead.";
            // Matched as a literal, because no constant is declared for it here.
            case "connection_failed":        return "Couldn't reach the server. Check your connection.";
        }

        // 422 carries Laravel's validation wording, which is written for exactly
        // this screen ("The email has already been taken.").
        if (e.StatusCode == 422 && !string.IsNullOrEmpty(e.Message))
            return e.Message;

        // Rate limiting gets fixed wording, whatever the server message says.
        if (e.StatusCode == 429)
            return "Too many attempts. Wait a minute and try again.";

        Debug.LogWarning($"EmailAuthService: {e.Code} ({e.StatusCode}) - {e.Message}");
        // Reached for unmapped codes and for a 422 with an empty message. It logs, then prefers
        // the server message over the fallback.
        return string.IsNullOrEmpty(e.Message) ? fallback : e.Message;
    }
}
