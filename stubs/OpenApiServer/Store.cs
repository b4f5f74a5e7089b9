// Stand-in for the trading platform's OpenAPI, sign-in and streaming services: see README.md.
// Store.cs: the in-memory data, seeded from seed.json, the rules that change it, and the JSON shapes it is shown in.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenApiServer;

/// <summary>Properties (not fields) so that configuration ("Stub:..." keys) can override the seed file's values.</summary>
public class Settings
{
    public int AccessTokenSeconds { get; set; } = 1200;
    public int RefreshTokenSeconds { get; set; } = 3600;
    public int CodeSeconds { get; set; } = 60;
    public int HeartbeatSeconds { get; set; } = 5;
    public int InactivityTimeoutSeconds { get; set; } = 120;
    public decimal MarginRate { get; set; } = 0.2m;
    public string TopologyEnvId { get; set; } = "local";
}
public class AppReg { public string AppKey = "", AppSecret = ""; }
public class User { public string UserId = "", UserKey = "", Password = "", Name = "", ClientKey = "", Culture = "en-GB", Language = "en"; public int TimeZoneId = 28; public DateTime LastLoginTime; }
public class Client { public string ClientKey = "", ClientId = "", Name = "", DefaultCurrency = "EUR"; }
public class Account { public string AccountKey = "", AccountId = "", AccountGroupKey = "", AccountGroupName = "", ClientKey = "", Currency = "EUR"; public decimal CashBalance; }
public class Instrument { public int Uic; public string AssetType = "", Symbol = "", Description = "", ExchangeId = "", ExchangeName = "", CountryCode = "", CurrencyCode = ""; public int Decimals = 2; public decimal Bid, Ask, Close, High, Low; public DateTime Updated; }
public class Order { public Order Copy() => (Order)MemberwiseClone(); public string OrderId = "", AccountKey = "", AssetType = "", BuySell = "", OrderType = "", DurationType = "DayOrder", Status = "Working"; public string? ExternalReference; public int Uic; public decimal Amount; public decimal? Price; public DateTime OrderTime; }
public class Position { public int PositionId, Uic; public string AccountKey = "", AssetType = ""; public decimal Amount, OpenPrice; public DateTime ExecutionTimeOpen; }
public class Watchlist { public int WatchlistId; public string Name = ""; public List<int> Uics = new(); }
public class Seed
{
    public Settings Settings = new(); public AppReg App = new();
    public List<User> Users = new(); public List<Client> Clients = new(); public List<Account> Accounts = new();
    public List<Instrument> Instruments = new(); public List<Order> Orders = new(); public List<Position> Positions = new();
    public List<Watchlist> Watchlists = new();
}

/// <summary>An error reply of the OpenAPI: {ErrorCode, Message, ModelState, ErrorInfo}.</summary>
public class ApiError(int status, string code, string message, string? modelField = null) : Exception(message)
{
    public int Status { get; } = status;
    public JsonObject Body { get; } = new()
    {
        ["ErrorCode"] = code, ["Message"] = message,
        ["ModelState"] = modelField == null ? null : new JsonObject { [modelField] = new JsonArray(message) },
        ["ErrorInfo"] = new JsonObject { ["ErrorCode"] = code, ["Message"] = message },
    };
    public static ApiError Invalid(string field, string message) => new(400, "InvalidInput", message, field);
}

/// <summary>Case-insensitive name/value arguments from a query string, route values or a JSON body.</summary>
public class Args : Dictionary<string, string>
{
    public Args() : base(StringComparer.OrdinalIgnoreCase) { }
    public string? Get(string k) => TryGetValue(k, out var v) && v.Trim() != "" ? v.Trim() : null;
    public string Req(string k) => Get(k) ?? throw ApiError.Invalid(k, $"The {k} field is required.");
    public decimal Dec(string k) => decimal.TryParse(Req(k), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : throw ApiError.Invalid(k, $"{k} must be a number.");
    public int Int(string k) => int.TryParse(Req(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : throw ApiError.Invalid(k, $"{k} must be an integer.");
    public List<string> List(string k) => (Get(k) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    /// <summary>Requested field groups (names match case-insensitively), or the defaults when none are given.</summary>
    public HashSet<string> Groups(string[] defaults) => new(Get("FieldGroups") == null ? defaults : List("FieldGroups"), StringComparer.OrdinalIgnoreCase);

    /// <summary>Flattens a JSON object: nested objects give "Parent.Child" names, arrays are joined with commas.</summary>
    public Args Add(JsonNode? n, string prefix = "")
    {
        if (n is JsonObject o) foreach (var (k, v) in o) Add(v, prefix + k + (v is JsonObject ? "." : ""));
        else if (n is JsonArray a) this[prefix] = string.Join(",", a.Select(Text));
        else if (n != null) this[prefix] = Text(n);
        return this;
    }
    static string Text(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : n?.ToJsonString() ?? "";
}

public class Store
{
    public readonly object Gate = new();   // one lock for all data, tokens and subscriptions
    public readonly Seed D;
    public Settings S => D.Settings;
    long _nextOrderId; int _nextPositionId;
    static readonly JsonSerializerOptions Opts = new() { IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
    /// <summary>How replies and stream payloads are written ('&amp;', '&lt;' etc. not escaped as \uXXXX).</summary>
    public static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public Store(string seedFile)
    {
        D = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), Opts)!;
        _nextOrderId = D.Orders.Select(o => long.Parse(o.OrderId, CultureInfo.InvariantCulture)).DefaultIfEmpty(5000).Max() + 1;
        _nextPositionId = D.Positions.Select(p => p.PositionId).DefaultIfEmpty(7000).Max() + 1;
        foreach (var i in D.Instruments) { i.Updated = DateTime.UtcNow; i.High = Math.Max(i.High, i.Ask); i.Low = i.Low == 0 ? i.Bid : Math.Min(i.Low, i.Bid); }
    }

    public User? UserById(string id) => D.Users.FirstOrDefault(u => u.UserId.Equals(id, StringComparison.OrdinalIgnoreCase));
    public Client ClientOf(User u) => D.Clients.First(c => c.ClientKey == u.ClientKey);
    public Account Acc(string key) => D.Accounts.First(a => a.AccountKey == key);
    public Instrument? Inst(int uic, string assetType) => D.Instruments.FirstOrDefault(i => i.Uic == uic && i.AssetType.Equals(assetType, StringComparison.OrdinalIgnoreCase));
    Instrument InstOf(int uic, string at) => Inst(uic, at)!;
    public IEnumerable<string> AssetTypes => D.Instruments.Select(i => i.AssetType).Distinct();

    /// <summary>The accounts an OpenAPI call may see: the signed-in user's client, narrowed by AccountGroupKey/AccountKey.</summary>
    public List<Account> Scope(User u, Args a)
    {
        var ck = a.Get("ClientKey") ?? u.ClientKey;
        if (ck != u.ClientKey) throw ApiError.Invalid("ClientKey", "Unknown or inaccessible ClientKey.");
        var accs = D.Accounts.Where(x => x.ClientKey == ck);
        if (a.Get("AccountGroupKey") is { } g) accs = accs.Where(x => x.AccountGroupKey == g);
        if (a.Get("AccountKey") is { } k && !(accs = accs.Where(x => x.AccountKey == k)).Any()) throw ApiError.Invalid("AccountKey", "Unknown or inaccessible AccountKey.");
        return accs.ToList();
    }

    // ---- rules: orders, fills, prices ----

    Account AccountOf(User u, string key) => Scope(u, new Args { ["AccountKey"] = key })[0];
    Order Working(Account acc, string id) => D.Orders.FirstOrDefault(x => x.OrderId == id && x.AccountKey == acc.AccountKey)
                                             ?? throw new ApiError(404, "OrderNotFound", $"No working order {id} on account {acc.AccountId}.");

    /// <summary>POST trade/v2/orders. A buy may not cost more than the cash available for trading.</summary>
    public Order Place(User u, Args b)
    {
        var acc = AccountOf(u, b.Req("AccountKey"));
        var inst = Inst(b.Int("Uic"), b.Req("AssetType")) ?? throw ApiError.Invalid("Uic", $"No instrument {b["Uic"]} of asset type {b["AssetType"]}.");
        var o = Apply(new Order { AccountKey = acc.AccountKey, Uic = inst.Uic, AssetType = inst.AssetType, BuySell = Pick(b, "BuySell", "Buy", "Sell"), OrderTime = DateTime.UtcNow, ExternalReference = b.Get("ExternalReference") }, b, true);
        if (o.BuySell == "Buy" && o.Amount * (o.Price ?? inst.Ask) > CashAvailable(acc))
            throw new ApiError(400, "InsufficientFunds", "The order's cost exceeds the cash available for trading.");
        o.OrderId = (_nextOrderId++).ToString(CultureInfo.InvariantCulture);
        D.Orders.Add(o);
        TryFill(o);
        return o;
    }

    /// <summary>PATCH trade/v2/orders: changes Amount, OrderType, OrderPrice, OrderDuration of a working order (all or nothing).</summary>
    public Order Change(User u, Args b)
    {
        var old = Working(AccountOf(u, b.Req("AccountKey")), b.Req("OrderId"));
        var o = D.Orders[D.Orders.IndexOf(old)] = Apply(old.Copy(), b, false);
        TryFill(o);
        return o;
    }

    /// <summary>DELETE trade/v2/orders/{ids}?AccountKey=: cancels working orders (none if any id is unknown).</summary>
    public List<string> Cancel(User u, string accountKey, IEnumerable<string> ids)
    {
        var acc = AccountOf(u, accountKey);
        var found = ids.Select(id => Working(acc, id)).ToList();
        foreach (var o in found) { o.Status = "Cancelled"; D.Orders.Remove(o); }
        return found.Select(o => o.OrderId).ToList();
    }

    /// <summary>Sets amount, type, price and duration from a place (all required) or change (only those given) body.</summary>
    static Order Apply(Order o, Args b, bool isNew)
    {
        if (isNew || b.Get("Amount") != null) o.Amount = b.Dec("Amount") > 0 ? b.Dec("Amount") : throw ApiError.Invalid("Amount", "Amount must be positive.");
        if (isNew || b.Get("OrderType") != null) o.OrderType = Pick(b, "OrderType", "Market", "Limit", "Stop");
        if (b.Get("OrderPrice") != null) o.Price = b.Dec("OrderPrice");
        if (o.OrderType == "Market") o.Price = null;
        else if (o.Price is not > 0) throw ApiError.Invalid("OrderPrice", $"A {o.OrderType} order needs a positive OrderPrice.");
        if (b.Get("OrderDuration.DurationType") != null) o.DurationType = Pick(b, "OrderDuration.DurationType", "DayOrder", "GoodTillCancel", "ImmediateOrCancel");
        return o;
    }

    static string Pick(Args b, string k, params string[] allowed) =>
        allowed.FirstOrDefault(x => x.Equals(b.Req(k), StringComparison.OrdinalIgnoreCase)) ?? throw ApiError.Invalid(k, $"{k} must be one of {string.Join(", ", allowed)}.");

    /// <summary>Market orders fill at once, limit and stop orders when the price reaches them (at Ask for buys, Bid for sells);
    /// a fill opens a position and moves cash. An ImmediateOrCancel order that does not fill is cancelled.</summary>
    void TryFill(Order o)
    {
        var i = InstOf(o.Uic, o.AssetType);
        bool buy = o.BuySell == "Buy";
        var px = buy ? i.Ask : i.Bid;
        bool fill = o.OrderType switch { "Market" => true, "Limit" => buy ? px <= o.Price : px >= o.Price, _ => buy ? px >= o.Price : px <= o.Price };
        if (!fill && o.DurationType == "ImmediateOrCancel") o.Status = "Cancelled";
        if (!fill && o.Status == "Working") return;
        D.Orders.Remove(o);
        if (!fill) return;
        o.Status = "Filled";
        var signed = buy ? o.Amount : -o.Amount;
        D.Positions.Add(new Position { PositionId = _nextPositionId++, AccountKey = o.AccountKey, Uic = o.Uic, AssetType = o.AssetType, Amount = signed, OpenPrice = px, ExecutionTimeOpen = DateTime.UtcNow });
        Acc(o.AccountKey).CashBalance -= signed * px;
    }

    public Instrument SetPrice(int uic, string assetType, decimal bid, decimal ask)
    {
        var i = Inst(uic, assetType) ?? throw ApiError.Invalid("Uic", $"No instrument {uic} of asset type {assetType}.");
        if (bid <= 0 || ask < bid) throw ApiError.Invalid("Bid", "Need 0 < Bid <= Ask.");
        (i.Bid, i.Ask, i.Updated) = (bid, ask, DateTime.UtcNow);
        (i.High, i.Low) = (Math.Max(i.High, ask), Math.Min(i.Low, bid));
        foreach (var o in D.Orders.Where(o => o.Uic == i.Uic && o.AssetType == i.AssetType).ToList()) TryFill(o);
        return i;
    }

    // ---- derived figures ----

    decimal ClosePrice(Position p) { var i = InstOf(p.Uic, p.AssetType); return p.Amount >= 0 ? i.Bid : i.Ask; }
    decimal Reserved(Account a) => D.Orders.Where(o => o.AccountKey == a.AccountKey && o.BuySell == "Buy").Sum(o => o.Amount * (o.Price ?? InstOf(o.Uic, o.AssetType).Ask));
    decimal CashAvailable(Account a) => a.CashBalance - Reserved(a);
    static decimal R(decimal d) => Math.Round(d, 2);

    /// <summary>Balance of one or more accounts: cash, minus what working buy orders reserve, plus the positions' value.</summary>
    public JsonObject Balance(List<Account> accs, string currency)
    {
        var keys = accs.Select(a => a.AccountKey).ToHashSet();
        var pos = D.Positions.Where(p => keys.Contains(p.AccountKey)).ToList();
        var orders = D.Orders.Where(o => keys.Contains(o.AccountKey)).ToList();
        decimal cash = accs.Sum(a => a.CashBalance), value = pos.Sum(p => p.Amount * ClosePrice(p));
        decimal posMargin = pos.Sum(p => Math.Abs(p.Amount * ClosePrice(p))) * S.MarginRate;
        decimal orderMargin = orders.Sum(o => o.Amount * (o.Price ?? InstOf(o.Uic, o.AssetType).Ask)) * S.MarginRate;
        decimal total = cash + value;
        // CostToClosePositions, TransactionsNotBooked and OtherCollateral are fixed at zero, and
        // all sums add account balances and instrument prices with no currency conversion. A real
        // account balance reflects trading costs, unbooked transactions and conversion into the
        // account currency.
        return new JsonObject
        {
            ["Currency"] = currency, ["CurrencyDecimals"] = 2, ["CalculationReliability"] = "Ok",
            ["CashBalance"] = R(cash), ["CashAvailableForTrading"] = R(accs.Sum(CashAvailable)),
            ["CostToClosePositions"] = 0m, ["TransactionsNotBooked"] = 0m, ["OtherCollateral"] = 0m,
            ["MarginAvailableForTrading"] = R(total - posMargin - orderMargin), ["MarginUsedByCurrentPositions"] = R(posMargin),
            ["MarginUtilizationPct"] = total > 0 ? R((posMargin + orderMargin) / total * 100) : 0m, ["MarginNetExposure"] = R(value),
            ["NonMarginPositionsValue"] = R(value), ["UnrealizedPositionsValue"] = R(value),
            ["UnrealizedMarginProfitLoss"] = R(pos.Sum(p => (ClosePrice(p) - p.OpenPrice) * p.Amount)),
            ["TotalValue"] = R(total), ["OrdersCount"] = orders.Count, ["OpenPositionsCount"] = pos.Count,
            ["NetPositionsCount"] = pos.Select(p => (p.Uic, p.AssetType)).Distinct().Count(),
        };
    }

    // ---- JSON shapes ----

    public JsonObject UserJson(User u) => new()
    {
        ["ClientKey"] = u.ClientKey, ["Culture"] = u.Culture, ["Language"] = u.Language, ["LastLoginStatus"] = "Successful",
        ["LastLoginTime"] = u.LastLoginTime, ["Name"] = u.Name, ["TimeZoneId"] = u.TimeZoneId, ["UserId"] = u.UserId, ["UserKey"] = u.UserKey,
    };

    public JsonObject ClientJson(Client c)
    {
        var first = D.Accounts.First(a => a.ClientKey == c.ClientKey);
        return new()
        {
            ["ClientKey"] = c.ClientKey, ["ClientId"] = c.ClientId, ["Name"] = c.Name, ["DefaultCurrency"] = c.DefaultCurrency,
            ["DefaultAccountKey"] = first.AccountKey, ["DefaultAccountId"] = first.AccountId, ["CurrencyDecimals"] = 2,
            ["IsMarginTradingAllowed"] = true, ["LegalAssetTypes"] = new JsonArray(AssetTypes.Select(x => (JsonNode)x!).ToArray()),
        };
    }

    public JsonObject AccountJson(Account a) => new()
    {
        ["AccountKey"] = a.AccountKey, ["AccountId"] = a.AccountId, ["AccountGroupKey"] = a.AccountGroupKey, ["AccountGroupName"] = a.AccountGroupName,
        ["AccountType"] = "Normal", ["Active"] = true, ["ClientKey"] = a.ClientKey, ["ClientId"] = D.Clients.First(c => c.ClientKey == a.ClientKey).ClientId,
        ["Currency"] = a.Currency, ["CurrencyDecimals"] = 2, ["DirectMarketAccess"] = false, ["IndividualMargining"] = false,
        ["IsMarginTradingAllowed"] = true, ["IsShareable"] = false, ["IsTrialAccount"] = false,
        ["LegalAssetTypes"] = new JsonArray(AssetTypes.Select(x => (JsonNode)x!).ToArray()), ["Sharing"] = new JsonArray("NoSharing"),
    };

    static JsonObject Daf(Instrument i) => new() { ["Symbol"] = i.Symbol, ["Description"] = i.Description, ["Currency"] = i.CurrencyCode, ["Decimals"] = i.Decimals, ["OrderDecimals"] = i.Decimals, ["Format"] = "Normal" };
    /// <summary>
    /// IsOpen is always true, whatever the time of day. A real exchange reports itself closed
    /// outside its trading session.
    /// </summary>
    static JsonObject Exch(Instrument i) => new() { ["ExchangeId"] = i.ExchangeId, ["Description"] = i.ExchangeName, ["IsOpen"] = true };
    static void AddGroups(JsonObject j, Instrument i, ISet<string> g)
    {
        if (g.Contains("DisplayAndFormat")) j["DisplayAndFormat"] = Daf(i);
        if (g.Contains("ExchangeInfo")) j["Exchange"] = Exch(i);
    }
    static decimal DayPct(Instrument i) => i.Close == 0 ? 0 : R(((i.Bid + i.Ask) / 2 - i.Close) / i.Close * 100);

    public JsonObject OrderJson(Order o, ISet<string> g)
    {
        var i = InstOf(o.Uic, o.AssetType); var acc = Acc(o.AccountKey);
        bool buy = o.BuySell == "Buy"; var cur = buy ? i.Ask : i.Bid;
        // FilledAmount is always 0. Here an order fills in full or not at all, and a filled order
        // leaves the order list, so a partly filled order never appears.
        var j = new JsonObject
        {
            ["OrderId"] = o.OrderId, ["AccountId"] = acc.AccountId, ["AccountKey"] = acc.AccountKey, ["ClientKey"] = acc.ClientKey,
            ["Uic"] = o.Uic, ["AssetType"] = o.AssetType, ["OpenOrderType"] = o.OrderType, ["BuySell"] = o.BuySell,
            ["Amount"] = o.Amount, ["FilledAmount"] = 0m, ["Duration"] = new JsonObject { ["DurationType"] = o.DurationType },
            ["Status"] = o.Status, ["OrderTime"] = o.OrderTime, ["OrderRelation"] = "StandAlone", ["CalculationReliability"] = "Ok",
            ["CurrentPrice"] = cur, ["CurrentPriceType"] = buy ? "Ask" : "Bid", ["CurrentPriceDelayMinutes"] = 0, ["MarketPrice"] = cur,
        };
        if (o.Price is decimal p) { j["Price"] = p; j["DistanceToMarket"] = Math.Abs(p - cur); }
        if (o.ExternalReference != null) j["ExternalReference"] = o.ExternalReference;
        AddGroups(j, i, g);
        return j;
    }

    public JsonObject PositionJson(Position p, ISet<string> g)
    {
        var i = InstOf(p.Uic, p.AssetType); var acc = Acc(p.AccountKey); var cur = ClosePrice(p);
        var j = new JsonObject { ["PositionId"] = p.PositionId, ["NetPositionId"] = $"{p.Uic}__{p.AssetType}" };
        // ValueDate is the execution date plus two calendar days. A settlement date normally skips
        // weekends and holidays, so a Friday trade would settle on the following Tuesday, not on
        // Sunday.
        if (g.Contains("PositionBase")) j["PositionBase"] = new JsonObject
        {
            ["AccountId"] = acc.AccountId, ["AccountKey"] = acc.AccountKey, ["Amount"] = p.Amount, ["AssetType"] = p.AssetType, ["CanBeClosed"] = true,
            ["ClientId"] = D.Clients.First(c => c.ClientKey == acc.ClientKey).ClientId, ["ExecutionTimeOpen"] = p.ExecutionTimeOpen,
            ["OpenPrice"] = p.OpenPrice, ["Status"] = "Open", ["Uic"] = p.Uic, ["ValueDate"] = p.ExecutionTimeOpen.Date.AddDays(2),
        };
        if (g.Contains("PositionView")) j["PositionView"] = View(p.Amount * cur, (cur - p.OpenPrice) * p.Amount, cur, p.Amount >= 0, i);
        AddGroups(j, i, g);
        return j;
    }

    /// <summary>
    /// ExposureInBaseCurrency and ProfitLossOnTradeInBaseCurrency repeat the instrument-currency
    /// figures unconverted, and trade costs are fixed at zero. Real figures convert into the
    /// account currency and include commissions.
    /// </summary>
    static JsonObject View(decimal exposure, decimal pl, decimal cur, bool longSide, Instrument i) => new()
    {
        ["CalculationReliability"] = "Ok", ["CurrentPrice"] = cur, ["CurrentPriceType"] = longSide ? "Bid" : "Ask", ["CurrentPriceDelayMinutes"] = 0,
        ["Exposure"] = R(exposure), ["ExposureCurrency"] = i.CurrencyCode, ["ExposureInBaseCurrency"] = R(exposure),
        ["InstrumentPriceDayPercentChange"] = DayPct(i), ["ProfitLossOnTrade"] = R(pl), ["ProfitLossOnTradeInBaseCurrency"] = R(pl),
        ["TradeCostsTotal"] = 0m, ["TradeCostsTotalInBaseCurrency"] = 0m,
    };

    /// <summary>Net positions: the positions of the accounts in scope, summed per instrument.</summary>
    public IEnumerable<JsonObject> NetPositionsJson(List<Account> accs, ISet<string> g, IEnumerable<Position>? positions = null)
    {
        var keys = accs.Select(a => a.AccountKey).ToHashSet();
        foreach (var grp in (positions ?? D.Positions).Where(p => keys.Contains(p.AccountKey)).GroupBy(p => (p.Uic, p.AssetType)).OrderBy(x => x.Key.Uic))
        {
            var i = InstOf(grp.Key.Uic, grp.Key.AssetType);
            decimal amount = grp.Sum(p => p.Amount), cur = amount >= 0 ? i.Bid : i.Ask, pl = grp.Sum(p => (cur - p.OpenPrice) * p.Amount);
            var j = new JsonObject { ["NetPositionId"] = $"{i.Uic}__{i.AssetType}" };
            if (g.Contains("NetPositionBase")) j["NetPositionBase"] = new JsonObject
            {
                ["Amount"] = amount, ["AssetType"] = i.AssetType, ["CanBeClosed"] = true, ["ClientId"] = D.Clients.First(c => c.ClientKey == accs[0].ClientKey).ClientId,
                ["NumberOfRelatedOrders"] = D.Orders.Count(o => keys.Contains(o.AccountKey) && o.Uic == i.Uic && o.AssetType == i.AssetType), ["Uic"] = i.Uic,
            };
            if (g.Contains("NetPositionView"))
            {
                var v = View(amount * cur, pl, cur, amount >= 0, i);
                v["AverageOpenPrice"] = amount == 0 ? 0m : R(grp.Sum(p => p.OpenPrice * p.Amount) / amount);
                v["PositionCount"] = grp.Count(); v["Status"] = "Open";
                j["NetPositionView"] = v;
            }
            AddGroups(j, i, g);
            yield return j;
        }
    }

    public JsonObject PriceJson(Instrument i, ISet<string> g)
    {
        var j = new JsonObject { ["Uic"] = i.Uic, ["AssetType"] = i.AssetType, ["LastUpdated"] = i.Updated };
        // MarketState is always Open, both price types are always Tradable, and DelayedByMinutes
        // is always 0, whatever the instrument or the time.
        if (g.Contains("Quote")) j["Quote"] = new JsonObject
        {
            ["Amount"] = 0, ["Ask"] = i.Ask, ["Bid"] = i.Bid, ["Mid"] = (i.Ask + i.Bid) / 2, ["DelayedByMinutes"] = 0, ["ErrorCode"] = "None",
            ["MarketState"] = "Open", ["PriceTypeAsk"] = "Tradable", ["PriceTypeBid"] = "Tradable",
        };
        if (g.Contains("DisplayAndFormat")) j["DisplayAndFormat"] = Daf(i);
        if (g.Contains("PriceInfo")) j["PriceInfo"] = new JsonObject { ["High"] = i.High, ["Low"] = i.Low, ["NetChange"] = (i.Bid + i.Ask) / 2 - i.Close, ["PercentChange"] = DayPct(i) };
        // Open is set to the last close rather than to the day's first traded price, so it differs
        // from a real quote whenever the market gapped at the open.
        if (g.Contains("PriceInfoDetails")) j["PriceInfoDetails"] = new JsonObject { ["LastClose"] = i.Close, ["Open"] = i.Close };
        return j;
    }

    public JsonObject InstrumentJson(Instrument i) => new()
    {
        ["Identifier"] = i.Uic, ["Symbol"] = i.Symbol, ["Description"] = i.Description, ["AssetType"] = i.AssetType, ["ExchangeId"] = i.ExchangeId,
        ["CurrencyCode"] = i.CurrencyCode, ["PrimaryListing"] = i.Uic, ["SummaryType"] = "Instrument", ["GroupId"] = 0, ["TradableAs"] = new JsonArray(i.AssetType),
    };

    public JsonObject DetailsJson(Instrument i) => new()
    {
        ["Uic"] = i.Uic, ["AssetType"] = i.AssetType, ["Symbol"] = i.Symbol, ["Description"] = i.Description, ["CurrencyCode"] = i.CurrencyCode,
        ["Exchange"] = new JsonObject { ["ExchangeId"] = i.ExchangeId, ["Name"] = i.ExchangeName, ["CountryCode"] = i.CountryCode },
        ["Format"] = new JsonObject { ["Decimals"] = i.Decimals, ["OrderDecimals"] = i.Decimals, ["Format"] = "Normal" },
        ["IsTradable"] = true, ["TradableAs"] = new JsonArray(i.AssetType), ["SupportedOrderTypes"] = new JsonArray("Market", "Limit", "Stop"),
        ["AmountDecimals"] = 0, ["MinimumTradeSize"] = 1, ["DefaultAmount"] = 100,
    };

    public JsonObject WatchlistJson(Watchlist w) => new()
    {
        ["WatchlistId"] = w.WatchlistId, ["Name"] = w.Name,
        ["AssetTypes"] = new JsonArray(D.Instruments.Where(i => w.Uics.Contains(i.Uic)).Select(i => (JsonNode)i.AssetType!).DistinctBy(n => n.ToString()).ToArray()),
        ["Instruments"] = new JsonArray(w.Uics.Select((u, n) => (JsonNode)new JsonObject
        {
            ["Uic"] = u, ["DisplayOrder"] = n, ["AssetTypes"] = new JsonArray(D.Instruments.Where(i => i.Uic == u).Select(i => (JsonNode)i.AssetType!).ToArray()),
        }).ToArray()),
    };
}
