// Stand-in for the trading platform's OpenAPI, sign-in and streaming services: see README.md.
// Streaming.cs: subscriptions, the WebSocket connections per context id, and the binary frames sent on them.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace OpenApiServer;

/// <summary>What a subscription resource shows: a list keyed by Key, or (Key == null) one object.</summary>
public record Feed(string Path, string Service, string? Key, string[] Groups, string[] DefaultGroups, string[] ArgNames, string[] Required,
                   string Model, Func<User, Args, ISet<string>, JsonNode> View, Func<ISet<string>, JsonObject> Sample)
{
    public JsonNode Show(User u, Args a) { foreach (var r in Required) a.Req(r); return View(u, a, a.Groups(DefaultGroups)); }
    public JsonObject Example() => Sample(new HashSet<string>(Groups, StringComparer.OrdinalIgnoreCase));
}

public class Sub
{
    public required string Ctx, Ref; public string? Tag; public required Feed F; public required Args A; public required User U;
    public required JsonNode Last; public bool DataSinceBeat;
}

public class Conn
{
    public required string Ctx; public required User U; public required string Token; public required WebSocket Ws;
    public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>();
    public long NextId = 1;
}

/// <summary>All subscriptions and connections. Every member must be called holding Store.Gate.</summary>
public class Hub(Auth auth)
{
    readonly Dictionary<(string, string), Sub> _subs = new();
    readonly Dictionary<string, Conn> _conns = new();

    public void Add(Sub s) => _subs[(s.Ctx, s.Ref)] = s;
    public void Remove(string ctx, string refId) => _subs.Remove((ctx, refId));
    public void RemoveTag(string ctx, string? tag, Feed f) =>
        _subs.Values.Where(s => s.Ctx == ctx && s.F == f && (tag == null || s.Tag == tag)).ToList().ForEach(s => _subs.Remove((s.Ctx, s.Ref)));

    public Conn Attach(string ctx, User u, string token, WebSocket ws)
    {
        if (_conns.TryGetValue(ctx, out var old)) old.Out.Writer.TryComplete();   // a new connection replaces the old one
        var c = _conns[ctx] = new Conn { Ctx = ctx, U = u, Token = token, Ws = ws };
        Publish();   // changes made while no connection was open go out now
        return c;
    }
    public void Detach(Conn c) { if (_conns.TryGetValue(c.Ctx, out var cur) && cur == c) _conns.Remove(c.Ctx); }

    /// <summary>PUT /streaming/authorize: a fresh token for an open connection of the same user.</summary>
    public bool Reauthorize(string ctx, User u, string token) => _conns.TryGetValue(ctx, out var c) && c.U == u && (c.Token = token) != null;

    /// <summary>Sends each subscription the difference between what it last sent and the data now.</summary>
    public void Publish()
    {
        foreach (var s in _subs.Values)
        {
            if (!_conns.TryGetValue(s.Ctx, out var c)) continue;
            JsonNode now;
            try { now = s.F.Show(s.U, s.A); } catch (ApiError) { continue; }
            JsonNode? delta = s.F.Key is { } key ? DiffList(s.Last.AsArray(), now.AsArray(), key) : DiffObject(s.Last.AsObject(), now.AsObject());
            if (delta == null) continue;
            Send(c, s.Ref, delta);
            s.Last = now; s.DataSinceBeat = true;
        }
    }

    /// <summary>Every HeartbeatSeconds: a heartbeat for subscriptions that sent nothing since the last one; closes connections whose token expired.</summary>
    public void Beat()
    {
        foreach (var c in _conns.Values.ToList())
        {
            if (auth.UserOf(c.Token) == null) { Disconnect(c); continue; }
            var quiet = _subs.Values.Where(s => s.Ctx == c.Ctx && !s.DataSinceBeat).Select(s => s.Ref).ToList();
            if (quiet.Count > 0)
                Send(c, "_heartbeat", new JsonArray(new JsonObject
                {
                    ["ReferenceId"] = "_heartbeat",
                    ["Heartbeats"] = new JsonArray(quiet.Select(r => (JsonNode)new JsonObject { ["OriginatingReferenceId"] = r, ["Reason"] = "NoNewData" }).ToArray()),
                }));
        }
        foreach (var s in _subs.Values) s.DataSinceBeat = false;
    }

    /// <summary>Drops subscriptions (all of a context when refIds is empty) and tells the connection with _resetsubscriptions.</summary>
    public List<string> Reset(string? ctx, List<string> refIds)
    {
        var hit = _subs.Values.Where(s => (ctx == null || s.Ctx == ctx) && (refIds.Count == 0 || refIds.Contains(s.Ref))).ToList();
        foreach (var g in hit.GroupBy(s => s.Ctx))
        {
            foreach (var s in g) _subs.Remove((s.Ctx, s.Ref));
            if (_conns.TryGetValue(g.Key, out var c))
                Send(c, "_resetsubscriptions", new JsonArray(new JsonObject
                {
                    ["ReferenceId"] = "_resetsubscriptions",
                    ["TargetReferenceIds"] = new JsonArray(g.Select(s => (JsonNode)s.Ref!).ToArray()),
                }));
        }
        return hit.Select(s => s.Ref).ToList();
    }

    /// <summary>Sign-out: the user's connections get _disconnect and close; their subscriptions go.</summary>
    public void DropUser(User u)
    {
        foreach (var c in _conns.Values.Where(c => c.U == u).ToList()) Disconnect(c);
        foreach (var s in _subs.Values.Where(s => s.U == u).ToList()) _subs.Remove((s.Ctx, s.Ref));
    }

    void Disconnect(Conn c)
    {
        Send(c, "_disconnect", new JsonArray(new JsonObject { ["ReferenceId"] = "_disconnect" }));
        c.Out.Writer.TryComplete();
        _conns.Remove(c.Ctx);
    }

    /// <summary>Frame: message id (Int64 LE), 2 reserved bytes, ref-id length, ref id (ASCII), format 0 (JSON), payload length (Int32 LE), payload.</summary>
    static void Send(Conn c, string refId, JsonNode payload)
    {
        byte[] r = Encoding.ASCII.GetBytes(refId), p = Encoding.UTF8.GetBytes(payload.ToJsonString(Store.Out));
        var f = new byte[16 + r.Length + p.Length];
        BinaryPrimitives.WriteInt64LittleEndian(f, c.NextId++);
        f[10] = (byte)r.Length;
        r.CopyTo(f, 11);
        f[11 + r.Length] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(12 + r.Length), p.Length);
        p.CopyTo(f, 16 + r.Length);
        c.Out.Writer.TryWrite(f);
    }

    /// <summary>Changed fields only (nested objects recursively, arrays whole); null when nothing changed.</summary>
    static JsonObject? DiffObject(JsonObject old, JsonObject now)
    {
        var d = new JsonObject();
        foreach (var (k, v) in now)
        {
            old.TryGetPropertyValue(k, out var o);
            if (v is JsonObject vo && o is JsonObject oo) { if (DiffObject(oo, vo) is { } sub) d[k] = sub; }
            else if (!JsonNode.DeepEquals(o, v)) d[k] = v?.DeepClone();
        }
        return d.Count > 0 ? d : null;
    }

    /// <summary>New items whole, changed items as their key plus changed fields, removed items as key + "__meta_deleted": true.</summary>
    static JsonArray? DiffList(JsonArray old, JsonArray now, string key)
    {
        var before = old.OfType<JsonObject>().ToDictionary(o => o[key]!.ToJsonString());
        var d = new JsonArray();
        foreach (var item in now.OfType<JsonObject>())
        {
            if (!before.Remove(item[key]!.ToJsonString(), out var o)) { d.Add(item.DeepClone()); continue; }
            if (DiffObject(o, item) is not { } changed) continue;
            var x = new JsonObject { [key] = item[key]!.DeepClone() };
            foreach (var (k, v) in changed.ToList()) { changed.Remove(k); x[k] = v; }
            d.Add(x);
        }
        foreach (var gone in before.Values) d.Add(new JsonObject { [key] = gone[key]!.DeepClone(), ["__meta_deleted"] = true });
        return d.Count > 0 ? d : null;
    }

    /// <summary>Runs one accepted WebSocket until either side closes it.</summary>
    public static async Task Run(Conn c, Store store, Hub hub)
    {
        var sender = Task.Run(async () =>
        {
            try
            {
                await foreach (var f in c.Out.Reader.ReadAllAsync()) await c.Ws.SendAsync(f, WebSocketMessageType.Binary, true, default);
                if (c.Ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by server", default);
            }
            catch (Exception) { /* the peer went away */ }
        });
        var buf = new byte[4096];
        try
        {
            while (c.Ws.State is WebSocketState.Open or WebSocketState.CloseSent)
                if ((await c.Ws.ReceiveAsync(buf, default)).MessageType == WebSocketMessageType.Close) break;
        }
        catch (Exception) { /* the peer went away */ }
        lock (store.Gate) hub.Detach(c);
        c.Out.Writer.TryComplete();
        await sender;
    }
}
