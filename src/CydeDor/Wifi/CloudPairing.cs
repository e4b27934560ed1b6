namespace CydeDor.Wifi;

static class CloudPairing
{
    const string ProductionSignal = "https://api.cydedor.example";

    /// <summary>
    /// Only scheme, host and port are compared, ignoring case and path.
    /// </summary>
    internal static bool RequiresAccount(Uri signal) => signal.GetLeftPart(UriPartial.Authority)
        .Equals(ProductionSignal, StringComparison.OrdinalIgnoreCase);

    internal static Uri WebAddress(string input, bool originOnly = false)
    {
        // Plain HTTP is allowed only on loopback. Credentials, query and fragment are refused, and
        // originOnly also requires the bare root path.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var value) ||
            (value.Scheme != Uri.UriSchemeHttps && (value.Scheme != Uri.UriSchemeHttp || !value.IsLoopback)) ||
            value.UserInfo.Length > 0 || value.Fragment.Length > 0 || value.Query.Length > 0 ||
            (originOnly && value.AbsolutePath != "/"))
            throw new ArgumentException("Use an HTTPS address for the pairing service.");

        return value;
    }

    /// <summary>
    /// Exactly 48 lowercase hex characters. Uppercase and null fail.
    /// </summary>
    static bool ValidKey(string? value) => value?.Length == 48 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    static async Task Delete(HttpClient http, string path, CancellationToken token)
    {
        using var r = await http.DeleteAsync(path, token);
        // A room that is already gone counts as deleted, so only other failure codes throw.
        if (r.StatusCode != System.Net.HttpStatusCode.NotFound) r.EnsureSuccessStatusCode();
    }
    sealed record Credentials(string Id, string HostKey, string ListenKey, bool Trickle);
    sealed record RoomState(ListeningRequest? Request);
    sealed record ListeningRequest(string Id, string Sdp, bool Answered, bool Trickle, IceCandidates PhoneIce);
    sealed record IceSettings(IceServer[] IceServers);
    sealed record IceServer(string[] Urls, string? Username, string? Credential);
}
sealed class AccountRequiredException : Exception;
sealed class PaidPlanRequiredException : Exception;
