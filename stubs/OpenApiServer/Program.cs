// Stand-in for the trading platform's OpenAPI, sign-in and streaming services: see README.md.
// Program.cs: the web host and its endpoints (sign-in, token, OpenAPI, streaming, topology, test hooks).
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;
using OpenApiServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// With no urls setting, this stub listens on plain HTTP on the loopback address at port 5080,
// which is where AddInHost looks for it; the real services are reached over HTTPS on their own
// hosts.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var store = new Store(builder.Configuration["Stub:SeedFile"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
builder.Configuration.GetSection("Stub").Bind(store.S);   // e.g. --Stub:AccessTokenSeconds=30 or env Stub__HeartbeatSeconds=1
var app = builder.Build();
var auth = new Auth(store);
var hub = new Hub(auth);
var api = new Api(store, hub);
app.UseWebSockets();

static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
static Task Send(HttpResponse res, int status, string type, string? text) { (res.StatusCode, res.ContentType) = (status, type); return res.WriteAsync(text ?? ""); }
static Task Json(HttpResponse res, int status, JsonNode? body) => Send(res, status, "application/json; charset=utf-8", body?.ToJsonString(Store.Out));
static Task Html(HttpResponse res, (int Status, string Page) p) => Send(res, p.Status, "text/html; charset=utf-8", p.Page);
static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
static JsonObject Unauthorized() => new ApiError(401, "Unauthorized", "A valid bearer token is required.").Body;

// ---- sign-in (SAML) and tokens (OAuth2) ----
app.MapPost("/sso/authnrequest/{lang}", async (HttpContext c) => { var f = await Form(c.Request); (int, string) p; lock (store.Gate) p = auth.SignInPage(f); await Html(c.Response, p); });
app.MapPost("/sso/login", async (HttpContext c) => { var f = await Form(c.Request); (int, string) p; lock (store.Gate) p = auth.SignIn(f, Origin(c.Request) + "/sso"); await Html(c.Response, p); });
app.MapPost("/sso/logout", async (HttpContext c) =>
{
    var f = await Form(c.Request);
    (User? User, int Status, string Html) r;
    lock (store.Gate) { r = auth.SignOut(f); if (r.User != null) hub.DropUser(r.User); }
    await Html(c.Response, (r.Status, r.Html));
});
app.MapPost("/token", async (HttpContext c) =>
{
    var f = await Form(c.Request);
    (int Status, JsonObject Body) r;
    lock (store.Gate) r = auth.Token(c.Request.Headers.Authorization, f, Origin(c.Request) + "/openapi/");
    await Json(c.Response, r.Status, r.Body);
});

// ---- topology (environment discovery) ----
app.MapGet("/topology", (HttpContext c) => Json(c.Response, 200,
    new JsonArray(new JsonObject { ["IsActiveDte"] = true, ["Department"] = "OPENAPI", ["EnvId"] = store.S.TopologyEnvId })));

// ---- OpenAPI: documentation (anonymous), port/batch, everything else through the route table ----
app.Map("/openapi/{**path}", async (HttpContext c) =>
{
    var path = c.Request.Path.Value!["/openapi".Length..].Trim('/');
    var segs = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (segs.Length == 2 && segs[1] == "documentation" && HttpMethods.IsGet(c.Request.Method))
    {
        var doc = api.Documentation(segs[0]);
        await Json(c.Response, doc == null ? 404 : 200, doc ?? new ApiError(404, "NotFound", "No such service group.").Body);
        return;
    }
    User? u;
    lock (store.Gate) u = auth.Bearer(c.Request.Headers.Authorization, out _);
    if (u == null) { c.Response.Headers.WWWAuthenticate = "Bearer"; await Json(c.Response, 401, Unauthorized()); return; }
    var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
    if (segs.Length == 2 && segs[1] == "batch" && HttpMethods.IsPost(c.Request.Method)
        && MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var mt) && mt.Boundary.HasValue)
    {
        var rb = "batchresponse_" + Guid.NewGuid();
        await Send(c.Response, 200, $"multipart/mixed; boundary={rb}", api.Batch(body, HeaderUtilities.RemoveQuotes(mt.Boundary).ToString(), u, auth, Origin(c.Request) + "/openapi/", rb));
        return;
    }
    var reply = api.Dispatch(u, c.Request.Method, path + c.Request.QueryString, body, Origin(c.Request) + "/openapi/");
    await Json(c.Response, reply.Status, reply.Body);
});

// ---- streaming ----
app.Map("/streaming/connect", async (HttpContext c) =>
{
    string? ctx = c.Request.Query["contextId"], token;
    User? u;
    lock (store.Gate) u = auth.Bearer(c.Request.Headers.Authorization.FirstOrDefault() ?? c.Request.Query["authorization"], out token);
    if (u == null) { await Json(c.Response, 401, Unauthorized()); return; }
    if (!Api.ValidId(ctx)) { await Json(c.Response, 400, ApiError.Invalid("contextId", "contextId is required: 1-50 letters, digits, '-' or '_'.").Body); return; }
    if (!c.WebSockets.IsWebSocketRequest) { await Json(c.Response, 400, new ApiError(400, "WebSocketExpected", "Connect with a WebSocket upgrade.").Body); return; }
    var ws = await c.WebSockets.AcceptWebSocketAsync();
    Conn conn;
    lock (store.Gate) conn = hub.Attach(ctx!, u, token!, ws);
    await Hub.Run(conn, store, hub);
});
app.MapPut("/streaming/authorize", async (HttpContext c) =>
{
    string? ctx = c.Request.Query["contextid"];
    int status;
    lock (store.Gate)
    {
        var u = auth.Bearer(c.Request.Headers.Authorization, out var token);
        status = u == null ? 401 : hub.Reauthorize(ctx ?? "", u, token!) ? 202 : 404;
    }
    await Json(c.Response, status, status == 202 ? null : status == 401 ? Unauthorized()
        : new ApiError(404, "ContextNotFound", "No open streaming connection of this user has that context id.").Body);
});
app.MapGet("/streaming/isalive", (HttpContext c) => Json(c.Response, 200, new JsonObject { ["Alive"] = true }));

// ---- test hooks of this stand-in (not part of the real service) ----
app.MapPost("/admin/reset-subscriptions", (HttpContext c) =>
{
    List<string> refs;
    lock (store.Gate) refs = hub.Reset(c.Request.Query["contextId"], new Args { ["r"] = c.Request.Query["referenceIds"].ToString() }.List("r"));
    return Json(c.Response, 200, new JsonObject { ["TargetReferenceIds"] = new JsonArray(refs.Select(r => (JsonNode)r!).ToArray()) });
});
app.MapPost("/admin/price", (HttpContext c) =>
{
    var a = new Args();
    foreach (var (k, v) in c.Request.Query) a[k] = v.ToString();
    try
    {
        JsonObject price;
        lock (store.Gate) { price = store.PriceJson(store.SetPrice(a.Int("Uic"), a.Req("AssetType"), a.Dec("Bid"), a.Dec("Ask")), new HashSet<string> { "Quote" }); hub.Publish(); }
        return Json(c.Response, 200, price);
    }
    catch (ApiError e) { return Json(c.Response, e.Status, e.Body); }
});

// ---- heartbeats and token expiry on streaming connections ----
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, store.S.HeartbeatSeconds)));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
        lock (store.Gate) hub.Beat();
});

app.Run();
