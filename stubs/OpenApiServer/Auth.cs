// Stand-in for the trading platform's OpenAPI, sign-in and streaming services: see README.md.
// Auth.cs: the SAML sign-in pages, one-time authorization codes, OAuth2 access/refresh tokens, and sign-out.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OpenApiServer;

/// <summary>Codes, access and refresh tokens. Every member must be called holding Store.Gate.</summary>
public class Auth(Store store)
{
    record Grant(User U, DateTime Expires);
    readonly Dictionary<string, Grant> _codes = new(), _access = new(), _refresh = new();
    static readonly XNamespace P = "urn:oasis:names:tc:SAML:2.0:protocol", A = "urn:oasis:names:tc:SAML:2.0:assertion";

    static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public User? UserOf(string? token) =>
        token != null && _access.TryGetValue(token, out var g) && g.Expires > DateTime.UtcNow ? g.U : null;

    /// <summary>The user of "Authorization: Bearer &lt;token&gt;", or null.</summary>
    public User? Bearer(string? header, out string? token)
    {
        token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        return UserOf(token);
    }

    public void Revoke(User u)
    {
        foreach (var d in new[] { _codes, _access, _refresh })
            foreach (var k in d.Where(e => e.Value.U == u).Select(e => e.Key).ToList()) d.Remove(k);
    }

    // ---- POST /token ----

    public (int Status, JsonObject Body) Token(string? authorization, IFormCollection form, string baseUri)
    {
        static (int, JsonObject) Err(int s, string e, string d) => (s, new JsonObject { ["error"] = e, ["error_description"] = d });
        string? pair = null;
        try { if (authorization?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true) pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { }
        if (pair != $"{store.D.App.AppKey}:{store.D.App.AppSecret}") return Err(401, "invalid_client", "Unknown application key or wrong secret.");

        string? type = form["grant_type"], value = type == "refresh_token" ? form["refresh_token"] : form["code"];
        var grants = type switch { "authorization_code" => _codes, "refresh_token" => _refresh, _ => null };
        if (grants == null) return Err(400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
        if (value == null || !grants.Remove(value, out var g) || g.Expires <= DateTime.UtcNow)   // one use only
            return Err(400, "invalid_grant", "The code or refresh token is unknown, used or expired.");

        string access = NewSecret(), refresh = NewSecret();
        _access[access] = new Grant(g.U, DateTime.UtcNow.AddSeconds(store.S.AccessTokenSeconds));
        _refresh[refresh] = new Grant(g.U, DateTime.UtcNow.AddSeconds(store.S.RefreshTokenSeconds));
        return (200, new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = store.S.AccessTokenSeconds,
            ["refresh_token"] = refresh, ["refresh_token_expires_in"] = store.S.RefreshTokenSeconds, ["base_uri"] = baseUri,
        });
    }

    // ---- SAML sign-in pages ----

    static XElement? Saml(string? b64, string name)
    {
        try
        {
            var x = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? "")));
            return x.Name == P + name ? x : null;
        }
        catch (Exception e) when (e is FormatException or System.Xml.XmlException) { return null; }
    }

    static string Page(string state, string body, string bodyAttrs = "") =>
        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><meta name=\"Application-State\" content=\"{state}\"><title>Sign in</title></head>\n<body{bodyAttrs}>\n{body}\n</body></html>";

    static string Form(string samlRequest, string relay, string user, string? error) => Page(error == null ? "service=LS;state=Ok" : "service=LS;state=Error", $"""
        <h1>Sign in</h1>
        {(error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>")}
        <form method="post" action="/sso/login">
        <input type="hidden" name="SAMLRequest" value="{WebUtility.HtmlEncode(samlRequest)}">
        <input type="hidden" name="RelayState" value="{WebUtility.HtmlEncode(relay)}">
        <label>User name <input name="UserName" value="{WebUtility.HtmlEncode(user)}"></label>
        <label>Password <input type="password" name="Password"></label>
        <button type="submit">Sign in</button>
        </form>
        """);

    /// <summary>POST /sso/authnrequest/{lang}: the sign-in form for a SAML AuthnRequest.</summary>
    public (int, string) SignInPage(IFormCollection form) =>
        Saml(form["SAMLRequest"], "AuthnRequest") == null
            ? (400, Page("service=LS;state=Error", "<p>Missing or malformed SAMLRequest (expected a Base64 samlp:AuthnRequest).</p>"))
            : (200, Form(form["SAMLRequest"]!, form["RelayState"].ToString(), "", null));

    /// <summary>POST /sso/login: the form again on a wrong password, else the page carrying SSO_SAML2_TOKEN with a one-time code.</summary>
    public (int, string) SignIn(IFormCollection form, string issuer)
    {
        var req = Saml(form["SAMLRequest"], "AuthnRequest");
        if (req == null) return SignInPage(form);
        var u = store.UserById(form["UserName"].ToString().Trim());
        if (u == null || u.Password != form["Password"])
            return (200, Form(form["SAMLRequest"]!, form["RelayState"].ToString(), form["UserName"].ToString(), "Wrong user name or password."));

        var code = NewSecret();
        _codes[code] = new Grant(u, DateTime.UtcNow.AddSeconds(store.S.CodeSeconds));
        u.LastLoginTime = DateTime.UtcNow;
        string now = DateTime.UtcNow.ToString("s") + "Z", until = DateTime.UtcNow.AddSeconds(store.S.CodeSeconds).ToString("s") + "Z";
        string inResponseTo = (string?)req.Attribute("ID") ?? "", acs = (string?)req.Attribute("AssertionConsumerServiceURL") ?? "";
        // The Response and its Assertion are built with no XML signature, whereas a SAML 2.0
        // identity provider normally signs one or both, so a service provider that checks
        // signatures will not accept this token.
        var response = new XElement(P + "Response",
            new XAttribute(XNamespace.Xmlns + "samlp", P), new XAttribute(XNamespace.Xmlns + "saml", A),
            new XAttribute("ID", "_" + Guid.NewGuid()), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", now),
            new XAttribute("Destination", acs), new XAttribute("InResponseTo", inResponseTo),
            new XElement(A + "Issuer", issuer),
            new XElement(P + "Status", new XElement(P + "StatusCode", new XAttribute("Value", "urn:oasis:names:tc:SAML:2.0:status:Success"))),
            new XElement(A + "Assertion", new XAttribute("ID", "_" + Guid.NewGuid()), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", now),
                new XElement(A + "Issuer", issuer),
                new XElement(A + "Subject", new XElement(A + "NameID", u.UserId),
                    new XElement(A + "SubjectConfirmation", new XAttribute("Method", "urn:oasis:names:tc:SAML:2.0:cm:bearer"),
                        new XElement(A + "SubjectConfirmationData", new XAttribute("InResponseTo", inResponseTo), new XAttribute("NotOnOrAfter", until), new XAttribute("Recipient", acs)))),
                new XElement(A + "Conditions", new XAttribute("NotBefore", now), new XAttribute("NotOnOrAfter", until),
                    new XElement(A + "AudienceRestriction", new XElement(A + "Audience", (string?)req.Element(A + "Issuer") ?? ""))),
                new XElement(A + "AuthnStatement", new XAttribute("AuthnInstant", now),
                    new XElement(A + "AuthnContext", new XElement(A + "AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:ac:classes:Password"))),
                new XElement(A + "AttributeStatement",
                    new XElement(A + "Attribute", new XAttribute("Name", "AuthorizationCode"), new XElement(A + "AttributeValue", code)))));
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
        return (200, Page("service=IDP;state=Token", $"<p>Signed in as {WebUtility.HtmlEncode(u.Name)}.</p>", $" SSO_SAML2_TOKEN=\"{token}\""));
    }

    /// <summary>POST /sso/logout: a SAML LogoutRequest whose NameID is the user id ends that user's session.</summary>
    public (User? User, int Status, string Html) SignOut(IFormCollection form)
    {
        var req = Saml(form["SAMLRequest"], "LogoutRequest");
        if (req == null) return (null, 400, Page("service=SP;state=Error", "<p>Missing or malformed SAMLRequest (expected a Base64 samlp:LogoutRequest).</p>"));
        var u = store.UserById(((string?)req.Element(A + "NameID") ?? "").Trim());
        if (u != null) Revoke(u);
        return (u, 200, Page("service=SP;state=Ok", "<p>You are signed out.</p>"));
    }
}
