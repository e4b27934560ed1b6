/*
 * Shares through an HTTP pairing service: Share creates a room, shows a link carrying the room id
 * and listen key, then polls the room every half second for a phone's offer. Each offer is
 * answered by a local listener using the room's ICE servers, and when both sides trickle,
 * candidates are swapped by repeated PUTs until both are complete. Only one session is held at a
 * time; its request is deleted once the listener drops it, and the room is deleted when polling
 * ends.
 */
using System.Net;
using System.Net.Http.Json;
using SIPSorcery.Net;

namespace CydeDor.Wifi;

static class CloudPairing
{
    const string ProductionSignal = "https://api.cydedor.com";

    /// <summary>
    /// Compares only scheme, host and port, so any path on the production host still needs an
    /// account; GetLeftPart(Authority) yields no trailing slash, matching the constant.
    /// </summary>
    internal static bool RequiresAccount(Uri signal) => signal.GetLeftPart(UriPartial.Authority)
        .Equals(ProductionSignal, StringComparison.OrdinalIgnoreCase);

    internal static Uri WebAddress(string input, bool originOnly = false)
    {
        if (!Uri.TryCreate(input, UriKind.Absolute, out var value) ||
            (value.Scheme != Uri.UriSchemeHttps && (value.Scheme != Uri.UriSchemeHttp || !value.IsLoopback)) ||
            value.UserInfo.Length > 0 || value.Fragment.Length > 0 || value.Query.Length > 0 ||
            (originOnly && value.AbsolutePath != "/"))
            throw new ArgumentException("Use an HTTPS address for the pairing service.");

        return value;
    }

    /// <summary>
    /// Opens a room on the pairing service, shows its link and answers the phones that the service
    /// relays, one at a time, until stopping. The room is deleted however it ends.
    /// </summary>
    internal static async Task Share(Uri signal, Uri receiver, string? token, bool testTone,
        Action<string> showLink, CancellationToken stopping)
    {
        // Refuses the production service before any request when no token is given; other services
        // may create anonymous rooms.
        if (token is null && RequiresAccount(signal)) throw new AccountRequiredException();
        using var http = new HttpClient { BaseAddress = signal };
        Credentials? credentials;
        // Only room creation uses the caller's token; 401 and 402 become distinct exceptions.
        using (var create = new HttpRequestMessage(HttpMethod.Post, "rooms"))
        {
            if (token is not null) create.Headers.Authorization = new("Bearer", token);
            using var response = await http.SendAsync(create, stopping);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new AccountRequiredException();
            if (response.StatusCode == HttpStatusCode.PaymentRequired) throw new PaidPlanRequiredException();
            response.EnsureSuccessStatusCode();
            credentials = await response.Content.ReadFromJsonAsync<Credentials>(stopping);
        }
        // Both keys are checked before one goes into a header and the other into the link.
        if (credentials is null || !ValidKey(credentials.HostKey) || !ValidKey(credentials.ListenKey))
            throw new InvalidDataException();
        // From here on, every request authenticates with the room's host key.
        http.DefaultRequestHeaders.Authorization = new("Bearer", credentials.HostKey);
        var room = "rooms/" + Uri.EscapeDataString(credentials.Id);
        var listener = new OneListener(IPAddress.Any, testTone, stopping);
        try
        {
            // The id and listen key travel in the URL fragment, which browsers do not send to the
            // receiver's server.
            showLink($"{receiver.AbsoluteUri}#{credentials.Id}.{credentials.ListenKey}");
            (Guid Id, string Request, bool IceDone)? session = null;
            while (true)
            {
                await Task.Delay(500, stopping);
                var request = (await http.GetFromJsonAsync<RoomState>(room, stopping))?.Request;
                // Without a session, wait for an unanswered request; with one, drop it if
                // inactive, stop it if its request changed, otherwise continue the candidate
                // exchange.
                if (session is not { } held)
                {
                    if (request is null || request.Answered) continue;
                    var ice = await http.GetFromJsonAsync<IceSettings>(room + "/ice", stopping);
                    List<RTCIceServer> servers = [.. (ice?.IceServers ?? []).Select(server => new RTCIceServer
                        { urls = string.Join(",", server.Urls), username = server.Username, credential = server.Credential })];
                    Answer? answer;
                    try
                    {
                        // Phone candidates are passed only when both room and request trickle;
                        // otherwise null is passed.
                        answer = await listener.Answer(request.Sdp, stopping, servers,
                            credentials.Trickle && request.Trickle ? request.PhoneIce : null);
                    }
                    catch (Exception ex) when (ex is InvalidDataException ||
                        ex is OperationCanceledException && !stopping.IsCancellationRequested)
                    {
                        // The room waits for the next phone.
                        await Delete(http, RequestPath(request.Id), stopping);
                        continue;
                    }
                    // A null answer leaves the request unanswered, so the next poll tries it
                    // again.
                    if (answer is null) continue;
                    // IceDone starts true without trickling, so the ICE branch never runs for that
                    // session.
                    session = (answer.Id, request.Id, !(credentials.Trickle && request.Trickle));
                    using var posted = await http.PostAsJsonAsync(RequestPath(request.Id) + "/answer", answer, stopping);
                    posted.EnsureSuccessStatusCode();
                }
                else if (!listener.IsActive(held.Id))
                {
                    // The request goes with its session, so the next phone can come.
                    await Delete(http, RequestPath(held.Request), stopping);
                    session = null;
                }
                else if (request?.Id != held.Request)
                {
                    // The request is not deleted here; that happens in the inactive branch on a
                    // later poll.
                    listener.Stop(held.Id);
                }
                else if (!held.IceDone && listener.ExchangeIce(held.Id, request.PhoneIce) is { } local)
                {
                    using var put = await http.PutAsJsonAsync(RequestPath(held.Request) + "/ice", local, stopping);
                    put.EnsureSuccessStatusCode();
                    session = held with { IceDone = local.Complete && request.PhoneIce.Complete };
                }
            }
        }
        finally
        {
            // However sharing ends, the link stops working.
            listener.Dispose();
            // Uses CancellationToken.None so the room is still deleted after stopping is
            // cancelled.
            await Delete(http, room, CancellationToken.None);
        }

        string RequestPath(string id) => $"{room}/requests/{Uri.EscapeDataString(id)}";
    }

    /// <summary>
    /// True only for exactly 48 characters of 0-9 or lowercase a-f; null gives false, and uppercase
    /// hex fails.
    /// </summary>
    static bool ValidKey(string? value) => value?.Length == 48 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    static async Task Delete(HttpClient http, string path, CancellationToken token)
    {
        using var response = await http.DeleteAsync(path, token);
        // A 404 is accepted, so deleting a room or request that is already gone does not throw.
        if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
    }
    sealed record Credentials(string Id, string HostKey, string ListenKey, bool Trickle);
    sealed record RoomState(ListeningRequest? Request);
    sealed record ListeningRequest(string Id, string Sdp, bool Answered, bool Trickle, IceCandidates PhoneIce);
    sealed record IceSettings(IceServer[] IceServers);
    sealed record IceServer(string[] Urls, string? Username, string? Credential);
}
sealed class AccountRequiredException : Exception;
sealed class PaidPlanRequiredException : Exception;
