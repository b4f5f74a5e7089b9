// Stand-in for the trading platform's OpenAPI, sign-in and streaming services: see README.md.
// Api.cs: the table of OpenAPI routes (the one source for both dispatch and the service documentation),
// the dispatcher, port/batch, and the documentation built from the table.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace OpenApiServer;

public record Call(User U, Args A, JsonNode? Body, string Path, string Query, string Base);
public record Reply(int Status, JsonNode? Body);
/// <summary>One endpoint. Query names ending in '*' are required. Sample (model name + example) gives the documented response.</summary>
public record Route(string Group, string Service, string Method, string Pattern, string Title, Func<Call, Reply> Handle,
                    string[] Query, (string Model, Func<JsonObject> Example)? Sample = null, Feed? Feed = null)
{
    public string[] Segments { get; } = (Group + "/" + Pattern).Split('/');
}

public partial class Api
{
    readonly Store st;
    readonly Hub hub;
    public readonly List<Route> Routes = new();

    public Api(Store store, Hub hub)
    {
        st = store; this.hub = hub;
        var inst0 = st.D.Instruments[0]; var acc0 = st.D.Accounts[0];
        Order sampleOrder() => new() { OrderId = "5000", AccountKey = acc0.AccountKey, Uic = inst0.Uic, AssetType = inst0.AssetType, BuySell = "Buy", OrderType = "Limit", Price = inst0.Bid, Amount = 100, OrderTime = DateTime.UtcNow, ExternalReference = "my-ref" };
        Position samplePosition() => new() { PositionId = 7000, AccountKey = acc0.AccountKey, Uic = inst0.Uic, AssetType = inst0.AssetType, Amount = 100, OpenPrice = inst0.Bid, ExecutionTimeOpen = DateTime.UtcNow };
        string[] scope = ["ClientKey", "AccountGroupKey", "AccountKey"];

        var accounts = new Feed("port/v1/accounts", "Accounts", "AccountKey", [], [], ["ClientKey", "IncludeSubAccounts"], [], "Account",
            (u, a, g) => Arr(st.Scope(u, a).Select(st.AccountJson)), g => st.AccountJson(acc0));
        var balances = new Feed("port/v1/balances", "Balances", null, [], [], scope, [], "Balance",
            (u, a, g) => st.Balance(st.Scope(u, a), st.ClientOf(u).DefaultCurrency), g => st.Balance([acc0], acc0.Currency));
        var orders = new Feed("port/v1/orders", "Orders", "OrderId", ["DisplayAndFormat", "ExchangeInfo"], [], [.. scope, "Status", "FieldGroups"], [], "OpenOrder",
            (u, a, g) => { var keys = st.Scope(u, a).Select(x => x.AccountKey).ToHashSet(); return Arr(st.D.Orders.Where(o => keys.Contains(o.AccountKey)).Select(o => st.OrderJson(o, g))); },
            g => st.OrderJson(sampleOrder(), g));
        var positions = new Feed("port/v1/positions", "Positions", "PositionId", ["PositionBase", "PositionView", "DisplayAndFormat", "ExchangeInfo"], ["PositionBase"], [.. scope, "FieldGroups"], [], "Position",
            (u, a, g) => { var keys = st.Scope(u, a).Select(x => x.AccountKey).ToHashSet(); return Arr(st.D.Positions.Where(p => keys.Contains(p.AccountKey)).Select(p => st.PositionJson(p, g))); },
            g => st.PositionJson(samplePosition(), g));
        var netPositions = new Feed("port/v1/netpositions", "NetPositions", "NetPositionId", ["NetPositionBase", "NetPositionView", "DisplayAndFormat", "ExchangeInfo"], ["NetPositionBase"], [.. scope, "FieldGroups"], [], "NetPosition",
            (u, a, g) => Arr(st.NetPositionsJson(st.Scope(u, a), g)), g => st.NetPositionsJson([acc0], g, [samplePosition()]).First());
        string[] priceGroups = ["Quote", "DisplayAndFormat", "PriceInfo", "PriceInfoDetails"];
        var infoPrices = new Feed("trade/v1/infoprices", "InfoPrices", "Uic", priceGroups, ["Quote"], ["Uics", "AssetType", "FieldGroups"], ["Uics", "AssetType"], "InfoPrice",
            (u, a, g) => Arr(a.List("Uics").Select(x => PriceOf(x, a.Req("AssetType"), "Uics")).Select(i => st.PriceJson(i, g))), g => st.PriceJson(inst0, g));
        var prices = new Feed("trade/v1/prices", "Prices", null, priceGroups, ["Quote"], ["Uic", "AssetType", "FieldGroups"], ["Uic", "AssetType"], "Price",
            (u, a, g) => st.PriceJson(PriceOf(a.Req("Uic"), a.Req("AssetType"), "Uic"), g), g => st.PriceJson(inst0, g));

        // ---- port ----
        Get("port", "Users", "v1/users/me", "Get the signed-in user", c => Ok(st.UserJson(c.U)), [], ("User", () => st.UserJson(st.D.Users[0])));
        Get("port", "Clients", "v1/clients/me", "Get the signed-in user's client", c => Ok(st.ClientJson(st.ClientOf(c.U))), [], ("Client", () => st.ClientJson(st.D.Clients[0])));
        foreach (var f in new[] { accounts, balances, orders, positions, netPositions })
        {
            var list = f.Key != null;
            var rest = f.Path[5..];   // without "port/"
            Get("port", f.Service, rest + "/me", $"Get {f.Service.ToLowerInvariant()} of the signed-in user's client", c => list ? Page(c, f.Show(c.U, c.A)) : Ok(f.Show(c.U, c.A)), f.ArgNames.Except(scope).ToArray(), (f.Model, f.Example), f);
            Get("port", f.Service, rest, $"Get {f.Service.ToLowerInvariant()} of a client, account group or account", c => list ? Page(c, f.Show(c.U, c.A)) : Ok(f.Show(c.U, c.A)), f.ArgNames.Select(n => n == "ClientKey" ? "ClientKey*" : n).ToArray(), (f.Model, f.Example), f);
            Subscriptions(f);
        }
        Get("port", "Orders", "v1/orders/{ClientKey}/{OrderId}", "Get one open order",
            c => Ok(orders.Show(c.U, c.A).AsArray().FirstOrDefault(o => (string?)o!["OrderId"] == c.A["OrderId"])?.DeepClone() ?? throw new ApiError(404, "OrderNotFound", $"No open order {c.A["OrderId"]}.")),
            ["FieldGroups"], ("OpenOrder", orders.Example), orders);

        // ---- ref ----
        Get("ref", "Instruments", "v1/instruments", "Search instruments", c => Page(c, Arr(Search(c.A).Select(st.InstrumentJson)), 50),
            ["keywords", "AssetTypes", "Uics", "ExchangeId", "IncludeNonTradable", "$top", "$skip"], ("InstrumentSummary", () => st.InstrumentJson(inst0)));
        Get("ref", "Instruments", "v1/instruments/details/{Uic}/{AssetType}", "Get the details of one instrument",
            c => Ok(st.DetailsJson(PriceOf(c.A["Uic"], c.A["AssetType"], "Uic"))), [], ("InstrumentDetails", () => st.DetailsJson(inst0)));
        Get("ref", "Watchlists", "v1/watchlists/{WatchlistId}/details", "Get a watchlist and its instruments",
            c => Ok(st.WatchlistJson(st.D.Watchlists.FirstOrDefault(w => w.WatchlistId.ToString(CultureInfo.InvariantCulture) == c.A["WatchlistId"]) ?? throw new ApiError(404, "NotFound", "No such watchlist."))),
            [], ("WatchlistDetails", () => st.WatchlistJson(st.D.Watchlists[0])));

        // ---- trade ----
        Add("trade", "Orders", "POST", "v2/orders", "Place an order", c => Ok(new JsonObject { ["OrderId"] = st.Place(c.U, BodyArgs(c)).OrderId }), []);
        Add("trade", "Orders", "PATCH", "v2/orders", "Change an order", c => Ok(new JsonObject { ["OrderId"] = st.Change(c.U, BodyArgs(c)).OrderId }), []);
        Add("trade", "Orders", "DELETE", "v2/orders/{OrderIds}", "Cancel orders",
            c => Ok(new JsonObject { ["Orders"] = Arr(st.Cancel(c.U, c.A.Req("AccountKey"), c.A.List("OrderIds")).Select(id => new JsonObject { ["OrderId"] = id })) }), ["AccountKey*"]);
        Get("trade", "InfoPrices", "v1/infoprices", "Get the price of one instrument", c => Ok(prices.Show(c.U, c.A)), ["Uic*", "AssetType*", "FieldGroups"], ("InfoPrice", infoPrices.Example), prices);
        Get("trade", "InfoPrices", "v1/infoprices/list", "Get the prices of several instruments", c => Page(c, infoPrices.Show(c.U, c.A)), ["Uics*", "AssetType*", "FieldGroups"], ("InfoPrice", infoPrices.Example), infoPrices);
        Subscriptions(infoPrices);
        Subscriptions(prices);
    }

    // ---- building the table ----

    void Add(string group, string service, string method, string pattern, string title, Func<Call, Reply> h, string[] query, (string, Func<JsonObject>)? sample = null, Feed? feed = null) =>
        Routes.Add(new Route(group, service, method, pattern, title, h, query, sample, feed));
    void Get(string group, string service, string pattern, string title, Func<Call, Reply> h, string[] query, (string, Func<JsonObject>)? sample = null, Feed? feed = null) =>
        Add(group, service, "GET", pattern, title, h, query, sample, feed);

    void Subscriptions(Feed f)
    {
        var (group, rest) = (f.Path[..f.Path.IndexOf('/')], f.Path[(f.Path.IndexOf('/') + 1)..]);
        Add(group, f.Service, "POST", rest + "/subscriptions", $"Subscribe to {f.Service.ToLowerInvariant()}", c => Subscribe(c, f), [], null, f);
        Add(group, f.Service, "DELETE", rest + "/subscriptions/{ContextId}/{ReferenceId}", "Remove a subscription",
            c => { hub.Remove(c.A["ContextId"], c.A["ReferenceId"]); return new Reply(202, null); }, []);   // idempotent, like the tag form below
        Add(group, f.Service, "DELETE", rest + "/subscriptions/{ContextId}", "Remove the subscriptions of a context (optionally only those with a tag)",
            c => { hub.RemoveTag(c.A["ContextId"], c.A.Get("Tag"), f); return new Reply(202, null); }, ["Tag"]);
    }

    // ---- handlers ----

    static Reply Ok(JsonNode n) => new(200, n);
    static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());
    static Args BodyArgs(Call c) => new Args().Add(c.Body as JsonObject ?? throw ApiError.Invalid("Body", "A JSON object body is required."));
    public static bool ValidId(string? s) => s != null && IdRegex().IsMatch(s);
    [GeneratedRegex("^[A-Za-z0-9_-]{1,50}$")] private static partial Regex IdRegex();

    Instrument PriceOf(string uic, string assetType, string field) =>
        int.TryParse(uic, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) && st.Inst(u, assetType) is { } i ? i
            : throw ApiError.Invalid(field, $"No instrument {uic} of asset type {assetType}.");

    IEnumerable<Instrument> Search(Args a)
    {
        var words = (a.Get("keywords") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var types = a.List("AssetTypes"); var uics = a.List("Uics");
        return st.D.Instruments.Where(i =>
            words.All(w => i.Symbol.Contains(w, StringComparison.OrdinalIgnoreCase) || i.Description.Contains(w, StringComparison.OrdinalIgnoreCase))
            && (types.Count == 0 || types.Contains(i.AssetType, StringComparer.OrdinalIgnoreCase))
            && (uics.Count == 0 || uics.Contains(i.Uic.ToString(CultureInfo.InvariantCulture)))
            && (a.Get("ExchangeId") is not { } x || i.ExchangeId.Equals(x, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>A list reply {Data, __count, __next} paged by $top/$skip.</summary>
    static Reply Page(Call c, JsonNode all, int defaultTop = 1000)
    {
        var items = all.AsArray();
        int skip = int.TryParse(c.A.Get("$skip"), out var s) ? Math.Max(0, s) : 0, top = int.TryParse(c.A.Get("$top"), out var t) ? Math.Max(1, t) : defaultTop;
        var o = new JsonObject { ["Data"] = Arr(items.Skip(skip).Take(top).Select(n => n!.DeepClone())), ["__count"] = items.Count };
        if (skip + top < items.Count)
        {
            var q = QueryHelpers.ParseQuery(c.Query);
            q["$top"] = top.ToString(CultureInfo.InvariantCulture); q["$skip"] = (skip + top).ToString(CultureInfo.InvariantCulture);
            o["__next"] = c.Base + c.Path + QueryString.Create(q);
        }
        return Ok(o);
    }

    Reply Subscribe(Call c, Feed f)
    {
        var body = c.Body as JsonObject ?? throw ApiError.Invalid("Body", "A JSON object body is required.");
        string Id(string k) => body[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String && ValidId(v.GetValue<string>()) && !(k == "ReferenceId" && v.GetValue<string>().StartsWith('_'))
            ? v.GetValue<string>() : throw ApiError.Invalid(k, $"{k} is required: 1-50 letters, digits, '-' or '_'" + (k == "ReferenceId" ? ", not starting with '_'." : "."));
        string ctx = Id("ContextId"), refId = Id("ReferenceId");
        var args = new Args().Add(body["Arguments"]);
        var snapshot = f.Show(c.U, args);
        var tag = body["Tag"]?.ToString();
        hub.Add(new Sub { Ctx = ctx, Ref = refId, Tag = tag, F = f, A = args, U = c.U, Last = snapshot.DeepClone() });
        var rate = int.TryParse(body["RefreshRate"]?.ToString(), out var r) && r >= 0 ? r : 1000;
        return new Reply(201, new JsonObject
        {
            ["ContextId"] = ctx, ["ReferenceId"] = refId, ["Tag"] = tag, ["RefreshRate"] = rate, ["Format"] = "application/json",
            ["InactivityTimeout"] = st.S.InactivityTimeoutSeconds, ["State"] = "Active",
            ["Snapshot"] = f.Key == null ? snapshot : new JsonObject { ["Data"] = snapshot, ["__count"] = snapshot.AsArray().Count },
        });
    }

    // ---- dispatch ----

    /// <summary>Runs one call: path and query relative to the OpenAPI base ("port/v1/..."). Empty path segments are ignored.</summary>
    public Reply Dispatch(User u, string method, string pathAndQuery, string? body, string baseUrl)
    {
        var qi = pathAndQuery.IndexOf('?');
        string query = qi < 0 ? "" : pathAndQuery[qi..];
        var segs = (qi < 0 ? pathAndQuery : pathAndQuery[..qi]).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        try
        {
            JsonNode? json;
            try { json = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException e) { throw ApiError.Invalid("Body", "Malformed JSON: " + e.Message); }
            bool pathKnown = false;
            foreach (var r in Routes)
            {
                var a = new Args();
                if (r.Segments.Length != segs.Length || !r.Segments.Zip(segs).All(p => p.First.StartsWith('{') ? a.TryAdd(p.First.Trim('{', '}'), p.Second) : p.First.Equals(p.Second, StringComparison.OrdinalIgnoreCase)))
                    continue;
                pathKnown = true;
                if (!r.Method.Equals(method, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var (k, v) in QueryHelpers.ParseQuery(query)) a.TryAdd(k, v.ToString());
                lock (st.Gate)
                {
                    var reply = r.Handle(new Call(u, a, json, string.Join('/', segs), query, baseUrl));
                    if (r.Method != "GET") hub.Publish();
                    return reply;
                }
            }
            throw pathKnown ? new ApiError(405, "MethodNotAllowed", $"{method} is not allowed on /{string.Join('/', segs)}.")
                            : new ApiError(404, "NotFound", $"No endpoint {method} /{string.Join('/', segs)}.");
        }
        catch (ApiError e) { return new Reply(e.Status, e.Body); }
        catch (Exception e) { return new Reply(500, new ApiError(500, "InternalServerError", e.Message).Body); }
    }

    /// <summary>port/batch: a multipart/mixed body of HTTP requests; answers a multipart/mixed body of HTTP responses.</summary>
    public string Batch(string body, string boundary, User outer, Auth auth, string baseUrl, string responseBoundary)
    {
        var sb = new StringBuilder();
        foreach (var raw in body.Split("--" + boundary).Skip(1))
        {
            if (raw.StartsWith("--")) break;
            var part = raw.TrimStart('\r', '\n');
            var h = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (h < 0) continue;
            var inner = part[(h + 4)..];
            var e = inner.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var head = (e < 0 ? inner : inner[..e]).Split("\r\n");
            var innerBody = e < 0 ? "" : inner[(e + 4)..].TrimEnd('\r', '\n');
            var line = head[0].Split(' ');
            if (line.Length < 2) continue;
            var target = Uri.TryCreate(line[1], UriKind.Absolute, out var abs) ? abs.PathAndQuery : line[1];
            var bearer = head.Skip(1).FirstOrDefault(x => x.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))?[14..].Trim();
            User? u; lock (st.Gate) u = bearer == null ? outer : auth.Bearer(bearer, out _);
            var rel = target.TrimStart('/');
            if (rel.StartsWith("openapi/", StringComparison.OrdinalIgnoreCase)) rel = rel[8..];
            var reply = u == null ? new Reply(401, new ApiError(401, "Unauthorized", "A valid bearer token is required.").Body) : Dispatch(u, line[0], rel, innerBody, baseUrl);
            sb.Append($"--{responseBoundary}\r\nContent-Type: application/http; msgtype=response\r\n\r\n")
              .Append($"HTTP/1.1 {reply.Status} {ReasonPhrases.GetReasonPhrase(reply.Status)}\r\nContent-Type: application/json; charset=utf-8\r\n\r\n")
              .Append(reply.Body?.ToJsonString(Store.Out)).Append("\r\n");
        }
        return sb.Append($"--{responseBoundary}--\r\n").ToString();
    }

    // ---- service documentation, built from the route table ----

    static readonly Dictionary<string, string> GroupKeys = new()
    { ["port"] = "Portfolio", ["ref"] = "ReferenceData", ["trade"] = "Trading", ["root"] = "Root", ["vas"] = "ValueAdd", ["cs"] = "ClientServices", ["chart"] = "Charts" };

    public JsonObject? Documentation(string group)
    {
        if (!GroupKeys.TryGetValue(group, out var key)) return null;
        var cs = new Dictionary<string, JsonObject>();
        var services = new JsonArray();
        lock (st.Gate)
            foreach (var svc in Routes.Where(r => r.Group == group).GroupBy(r => r.Service))
                services.Add(new JsonObject { ["Key"] = svc.Key, ["Endpoints"] = Arr(svc.Select(r => Endpoint(r, cs))) });
        var groups = services.Count == 0 ? new JsonArray() : new JsonArray(new JsonObject { ["Key"] = key, ["Services"] = services });
        return new JsonObject
        {
            ["ApiContracts"] = new JsonArray(new JsonObject { ["Version"] = "1", ["ServiceGroups"] = groups }),
            ["DataTypeContracts"] = Arr(cs.Values),
        };
    }

    JsonObject Endpoint(Route r, Dictionary<string, JsonObject> cs)
    {
        var pars = new JsonArray();
        JsonObject Param(string name, string origin, bool required, string type, string? link = null) =>
            new() { ["Name"] = name, ["Origin"] = origin, ["Required"] = required, ["Summary"] = name, ["PropertyType"] = Type(type, link) };
        string? fieldGroups = r.Feed is { Groups.Length: > 0 } f0 ? Enum(cs, f0.Model + "FieldGroup", f0.Groups) : null;
        (string Type, string? Link) TypeOf(string name) => name switch
        {
            "FieldGroups" when fieldGroups != null => (fieldGroups + " []", fieldGroups),
            "AssetType" or "AssetTypes" => ("AssetType", Enum(cs, "AssetType", st.AssetTypes)),
            _ => ("String", null),
        };
        foreach (var s in r.Pattern.Split('/').Where(s => s.StartsWith('{'))) pars.Add(Param(s.Trim('{', '}'), "Route", true, "String"));
        foreach (var q in r.Query) { var (t, l) = TypeOf(q.TrimEnd('*')); pars.Add(Param(q.TrimEnd('*'), "Query", q.EndsWith('*'), t, l)); }

        var response = new JsonObject();
        if (r.Feed is { } f && r.Method == "POST")
        {
            var args = Contract(cs, f.Model + "SubscriptionArguments", f.ArgNames.Select(n => (n, TypeOf(n).Type, TypeOf(n).Link, f.Required.Contains(n), false)));
            foreach (var (n, req) in new[] { ("ContextId", true), ("ReferenceId", true), ("Tag", false), ("Format", false) }) pars.Add(Param(n, "Body", req, "String"));
            pars.Add(Param("RefreshRate", "Body", false, "Int32"));
            pars.Add(Param("Arguments", "Body", true, args, args));
            var item = Infer(cs, f.Model, f.Example(), f.Key);
            var snapshot = f.Key == null ? item : Contract(cs, f.Model + "Snapshot", [("Data", item + " []", item, false, false), ("__count", "Int32", null, false, false)]);
            var reply = Contract(cs, f.Model + "SubscriptionResponse",
                new[] { "ContextId", "ReferenceId", "Tag", "Format", "State" }.Select(n => (n, "String", (string?)null, false, false))
                    .Concat([("RefreshRate", "Int32", null, false, false), ("InactivityTimeout", "Int32", null, false, false), ("Snapshot", snapshot, snapshot, false, false)]));
            response["ResponseTypeLinkContract"] = new JsonObject { ["LinkId"] = reply };
            response["ResponseProperties"] = new JsonArray(new JsonObject { ["Name"] = "Snapshot", ["PropertyType"] = Type(snapshot, snapshot) });
        }
        else if (r.Sample is { } sample)
            response["ResponseTypeLinkContract"] = new JsonObject { ["LinkId"] = Infer(cs, sample.Model, sample.Example(), r.Feed?.Key) };

        var names = r.Query.Select(q => q.TrimEnd('*')).ToList();
        var key = string.Concat(r.Pattern.Split('/').Select(s => s.Trim('{', '}')).Prepend(r.Method.ToLowerInvariant()).Select(s => char.ToUpperInvariant(s[0]) + s[1..]));
        return new JsonObject
        {
            ["Key"] = key, ["Title"] = r.Title, ["EndpointVersion"] = r.Pattern.Split('/')[0].ToUpperInvariant(),
            ["HashKey"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(r.Method + " " + r.Group + "/" + r.Pattern)))[..16],
            ["Url"] = new JsonObject { ["Complete"] = "/" + r.Pattern + (names.Count == 0 ? "" : "/?" + string.Join("&", names.Select(n => $"{n}={{{n}}}"))), ["HttpMethod"] = r.Method },
            ["Request"] = new JsonObject { ["Parameters"] = pars },
            ["EndpointResponse"] = response,
        };
    }

    static JsonObject Type(string name, string? link) => new() { ["Name"] = name, ["LinkId"] = link };

    static string Contract(Dictionary<string, JsonObject> cs, string link, IEnumerable<(string Name, string Type, string? Link, bool Required, bool Key)> members, bool isEnum = false)
    {
        cs[link] = new JsonObject
        {
            ["PropertyType"] = Type(link, link), ["IsEnum"] = isEnum, ["IsArray"] = false,
            ["Members"] = Arr(members.Select(m => new JsonObject { ["Name"] = m.Name, ["Required"] = m.Required, ["Key"] = m.Key, ["PropertyType"] = Type(m.Type, m.Link) })),
        };
        return link;
    }

    static string Enum(Dictionary<string, JsonObject> cs, string link, IEnumerable<string> values) =>
        Contract(cs, link, values.Select(v => (v, "String", (string?)null, false, false)), isEnum: true);

    /// <summary>A contract inferred from an example object that the real handlers render; nested objects become linked contracts.</summary>
    static string Infer(Dictionary<string, JsonObject> cs, string link, JsonObject example, string? key) =>
        Contract(cs, link, example.Select(p => p.Value switch
        {
            JsonObject o => (p.Key, Infer(cs, link + p.Key, o, null), (string?)(link + p.Key), false, false),
            JsonArray { Count: > 0 } a when a[0] is JsonObject o => (p.Key, Infer(cs, link + p.Key, o, null) + " []", link + p.Key, false, false),
            JsonArray a => (p.Key, Prim(a.FirstOrDefault()) + " []", null, false, false),
            var v => (p.Key, Prim(v), null, false, p.Key == key),
        }).ToList());

    static string Prim(JsonNode? v) => v?.GetValueKind() switch
    {
        JsonValueKind.True or JsonValueKind.False => "Boolean",
        JsonValueKind.Number => v.AsValue().TryGetValue<int>(out _) ? "Int32" : "Decimal",
        JsonValueKind.String when v.AsValue().TryGetValue<DateTime>(out _) => "DateTime",
        _ => "String",
    };
}
