namespace ForeverScout.Core;

public sealed record DeviceLinkResult(DeviceLinkOutcome Outcome, Contributor? Contributor = null, Exception? Error = null);

/// Everything shown to the operator before approval.
/// `Url` is the address the server returned and this process accepted.
public sealed record DeviceLinkTicket(string UserCode, Uri Url, TimeSpan ExpiresIn, TimeSpan Interval)
{
    /// `K4CR-BZEQ`. The request is made without the dash and read back
    /// without it; it exists for a person, and for nothing else.
    public string DisplayCode => DeviceLink.FormatCode(UserCode);
}

/// <summary>
/// One attempt to enrol: ask the server for a pairing, hand the operator a
/// URL, and wait while they approve it somewhere else.
///
/// <para><b>The single rule.</b> Only the address in
/// <c>DeviceStartResult.Url</c> is ever shown, and only if
/// <see cref="IsAllowedUrl"/> accepts it as being on this project's site.</para>
///
/// <para>The machine code never leaves the exchange: the operator only ever
/// sees the <i>user</i> code, which is the whole point of the split.</para>
///
/// <para>Tests construct this directly and pass
/// <see cref="ApiClient"/> over a handler, so everything below runs with no
/// browser, no window, and no sleeping.</para>
/// </summary>
public sealed class DeviceLink(ApiClient api, string platform, string version)
{
    private readonly ApiClient _api = api;
    private readonly string _platform = platform;
    private readonly string _version = version;

    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    /// A malformed interval must not become `Task.Delay(99999999)`.
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(60);

    /// Never trust "about 30 minutes" to stay that.
    public static readonly TimeSpan MaxExpiry = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The only origin an approval page may be on. An <i>origin</i>, not a
    /// path: <see cref="IsAllowedUrl"/> compares scheme, host and port against it.
    /// </summary>
    public const string SitePrefix = "https://guide.caldalia.example/";

    /// The server's alphabet. A response code outside it is treated as a
    /// protocol lie and never polled.
    public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public Action<Contributor>? OnApproved { get; init; }

    /// Injectable so a test does not wait five seconds, and so "forty ticks and
    /// no answer" is a statement about counts rather than a five-minute hang.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>`K4CRBZEQ` → `K4CR-BZEQ`, for display only.</summary>
    public static string FormatCode(string userCode) =>
        userCode.Length == 8 ? userCode[..4] + "-" + userCode[4..] : userCode;

    /// <summary>
    /// True only for a URL on this project's site.
    ///
    /// <para>Origin, not <c>StartsWith</c> alone: the prefix alone also admits
    /// userinfo and a registered-name suffix, so the parsed scheme, host, port
    /// and authority are compared as well.</para>
    ///
    /// <para><paramref name="baseUri"/> is not consulted; the site prefix is
    /// the only accepted origin.</para>
    /// </summary>
    public static bool IsAllowedUrl(string? url, Uri baseUri)
    {
        // Bounded before it is parsed: a 4 MB hostile URL is still a URL.
        // A real one fits twice over.
        if (string.IsNullOrEmpty(url) || url.Length > 2048) return false;

        // Separators a browser's URL parser changes before it ever checks a
        // scheme. A backslash in particular can turn into a UNC path on
        // Windows, so any of these rejects the URL outright.
        foreach (char c in url)
        {
            // c <= ' ' already covers ASCII controls and space; the IsControl and IsWhiteSpace
            // checks add Unicode control characters and spaces such as U+00A0 or U+2028.
            if (c <= ' ' || c == '\\' || char.IsControl(c) || char.IsWhiteSpace(c))
                return false;
        }

        return SameOrigin(url, SitePrefix);
    }

    /// <summary>Exact scheme + host + port, and no userinfo. The prefix can
    /// only be a bare origin, so there is no path to compare against.</summary>
    private static bool SameOrigin(string url, string prefix)
    {
        // The ordinal prefix check comes first and is cheap; the parse that follows catches what a
        // prefix alone cannot, such as userinfo or a different authority.
        if (!url.StartsWith(prefix, StringComparison.Ordinal)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            !Uri.TryCreate(prefix, UriKind.Absolute, out var p)) return false;
        // Comparing the left part of the authority as well catches any authority difference that
        // the scheme, host and port checks alone would miss.
        return u.Scheme == p.Scheme && u.Host == p.Host && u.Port == p.Port
            && u.UserInfo.Length == 0
            && u.GetLeftPart(UriPartial.Authority) == p.GetLeftPart(UriPartial.Authority);
    }

    public async Task<DeviceLinkResult> RunAsync(Action<DeviceLinkTicket> started, CancellationToken ct = default)
    {
        try
        {
            var start = await _api.DeviceStartAsync(_platform, _version, ct);

            // Validation happens before started is called, so a malformed code or URL never
            // reaches the operator.
            if (!ValidCode(start.UserCode) ||
                start.DeviceCode is not { Length: > 0 and <= 512 })
                return Fail(new ApiException("bad-response"));

            if (!IsAllowedUrl(start.Url, _api.BaseUri))
                return new(DeviceLinkOutcome.BadUrl);

            // Interval and expiry are capped at MaxWait and MaxExpiry; a value of zero, a negative
            // value or a missing value falls back to 5 s and 10 min.
            var interval = start.Interval is { } i && i > 0
                ? TimeSpan.FromSeconds(Math.Min(i, MaxWait.TotalSeconds))
                : DefaultInterval;
            var expiresIn = start.ExpiresIn is { } e && e > 0
                ? TimeSpan.FromSeconds(Math.Min(e, MaxExpiry.TotalSeconds))
                : TimeSpan.FromMinutes(10);
            var deadline = Now() + expiresIn;

            // The URL is only built into a Uri after IsAllowedUrl has accepted it.
            started(new DeviceLinkTicket(start.UserCode, new(start.Url), expiresIn, interval));

            var wait = interval;
            ApiException? lastTransient = null;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var remaining = deadline - Now();
                if (remaining <= TimeSpan.Zero)
                    return lastTransient is null ? new(DeviceLinkOutcome.Expired) : Fail(lastTransient);

                // The last sleep is shortened to the time remaining, so the loop checks the
                // deadline again instead of sleeping past it.
                await Delay(wait < remaining ? wait : remaining, ct);

                DeviceStatusResult status;
                try
                {
                    status = await _api.DeviceStatusAsync(start.DeviceCode, ct);
                }
                catch (ApiException ex) when (ex.Transient)
                {
                    // Ours, not the operator's choice.
                    lastTransient = ex;
                    // Without Retry-After, the wait after a transient failure is twice the
                    // interval, and always kept between the interval and MaxWait. For example a 5
                    // s interval gives a 10 s wait.
                    wait = Clamp(ex.RetryAfter ?? interval * 2, interval);
                    continue;
                }

                // A successful status response resets the backoff.
                lastTransient = null;
                wait = interval;

                switch (status.Status)
                {
                    case "pending":
                        continue;
                    case "denied":
                        return new(DeviceLinkOutcome.Denied);
                    case "expired":
                        return new(DeviceLinkOutcome.Expired);
                    case "too-many-keys":
                        return new(DeviceLinkOutcome.TooManyKeys);
                    case "approved":
                    {
                        var c = status.ToContributor();
                        if (c is null) return Fail(new ApiException("bad-response", System.Net.HttpStatusCode.OK));
                        // OnApproved must succeed before Approved is returned; if it throws, the
                        // result is Failed and the caller never treats the key as registered.
                        try { OnApproved?.Invoke(c); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { return Fail(ex); }
                        return new(DeviceLinkOutcome.Approved, c);
                    }
                }

                // Any other status is a protocol violation and ends polling.
                return Fail(new ApiException("bad-response", System.Net.HttpStatusCode.OK));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new(DeviceLinkOutcome.Cancelled);
        }
        catch (ScoutException ex)
        {
            return Fail(ex);
        }
    }

    private static DeviceLinkResult Fail(Exception ex) => new(DeviceLinkOutcome.Failed, Error: ex);

    /// Every character in the alphabet, and the right length.
    /// "Looks like a display code", not "could be one".
    private static bool ValidCode(string? c) =>
        c is { Length: 8 } && c.All(ch => CodeAlphabet.Contains(ch));

    private static TimeSpan Clamp(TimeSpan t, TimeSpan min) => t < min ? min : t > MaxWait ? MaxWait : t;
}
