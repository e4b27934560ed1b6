// Replacement for CydeDor's internet pairing service: it relays rooms, offers, answers and ICE
// candidates for real, in memory. It has no accounts or plans, so a room asked for with an account
// token is answered 402 (unpaid), and it runs no STUN or TURN, so its ICE settings list no servers.
// Start it with --urls http://127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var rooms = new ConcurrentDictionary<string, Room>();

app.MapPost("/rooms", (HttpContext context) =>
{
    if (context.Request.Headers.Authorization.Count > 0) return Results.StatusCode(StatusCodes.Status402PaymentRequired);
    var room = new Room(Random(8), Random(24), Random(24));
    rooms[room.Id] = room;
    return Results.Json(new { room.Id, room.HostKey, room.ListenKey, trickle = true }, statusCode: StatusCodes.Status201Created);
});
app.MapGet("/rooms/{id}/ice", (HttpContext context, string id) =>
    Call(context, id, null, true, false, _ => Results.Json(new { iceServers = Array.Empty<object>() })));
app.MapGet("/rooms/{id}", (HttpContext context, string id) => Call(context, id, null, true, false, room =>
    Results.Json(new
    {
        request = room.Request is { } request
            ? new { request.Id, request.Sdp, answered = request.Answer is not null, request.Trickle, request.PhoneIce }
            : null
    })));
app.MapPost("/rooms/{id}/requests/{rid}/answer", (HttpContext context, string id, string rid, Answer answer) =>
    Call(context, id, rid, true, false, room => { room.Request!.Answer = answer.Sdp; return Results.NoContent(); }));
app.MapPut("/rooms/{id}/requests/{rid}/ice", (HttpContext context, string id, string rid, IceCandidates ice) =>
    Call(context, id, rid, true, false, room => { room.Request!.HostIce = ice; return Results.NoContent(); }));
app.MapDelete("/rooms/{id}/requests/{rid}", (HttpContext context, string id, string rid) =>
    Call(context, id, rid, true, true, room => { room.Request = null; return Results.NoContent(); }));
app.MapDelete("/rooms/{id}", (HttpContext context, string id) =>
    Call(context, id, null, true, false, room => { rooms.TryRemove(id, out _); return Results.NoContent(); }));
app.MapPost("/rooms/{id}/requests", (HttpContext context, string id, NewRequest body) =>
    Call(context, id, null, false, true, room =>
    {
        // One phone at a time: a held request has to be deleted first.
        if (room.Request is not null) return Results.Conflict();
        room.Request = new(Random(8), body.Sdp, body.Trickle, body.PhoneIce ?? new([], false));
        return Results.Json(new { room.Request.Id }, statusCode: StatusCodes.Status201Created);
    }));
app.MapGet("/rooms/{id}/requests/{rid}", (HttpContext context, string id, string rid) =>
    Call(context, id, rid, false, true, room => Results.Json(new { room.Request!.Answer, room.Request.HostIce })));
app.Run();

static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

// 404 for an unknown room or request, 401 for a key that the call does not take; else the action,
// under the room's lock.
IResult Call(HttpContext context, string id, string? requestId, bool host, bool phone, Func<Room, IResult> action)
{
    if (!rooms.TryGetValue(id, out var room)) return Results.NotFound();
    var key = context.Request.Headers.Authorization.ToString();
    if (!(host && key == "Bearer " + room.HostKey || phone && key == "Bearer " + room.ListenKey))
        return Results.Unauthorized();
    lock (room)
        return requestId is not null && room.Request?.Id != requestId ? Results.NotFound() : action(room);
}

sealed record Room(string Id, string HostKey, string ListenKey)
{
    public Request? Request { get; set; }
}
sealed record Request(string Id, string Sdp, bool Trickle, IceCandidates PhoneIce)
{
    public string? Answer { get; set; }
    public IceCandidates? HostIce { get; set; }
}
sealed record IceCandidates(string[] Candidates, bool Complete);
sealed record NewRequest(string Sdp, bool Trickle, IceCandidates? PhoneIce);
sealed record Answer(string Sdp);
