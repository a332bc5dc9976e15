// Stand-in for the suite's outside servers: the support relay, the technician licence server,
// the sign-in portal and the BRADEVIO account service, which cannot be had here.
// Everything lives in memory, seeded from seed.json; every answer comes from that state.
// Usage: Server --cert <certificate.pem> --key <key.pem> [--seed <seed.json>]
//        (or STUB_CERT, STUB_KEY, STUB_SEED in the environment)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

string Arg(string name, string env, string? fallback)
{
    int i = Array.IndexOf(args, name);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    return Environment.GetEnvironmentVariable(env) ?? fallback ?? throw new ArgumentException($"Missing {name} (or {env}).");
}

string certPath = Arg("--cert", "STUB_CERT", null), keyPath = Arg("--key", "STUB_KEY", null);
string seedPath = Arg("--seed", "STUB_SEED", Path.Combine(AppContext.BaseDirectory, "seed.json"));
X509Certificate2 cert;
using (var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath))
    cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
var stub = new Stub(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), Stub.Json)!);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (int port in new[] { 443, 8443 }) k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert));
});
var app = builder.Build();

app.MapPost("/guest", (HttpRequest r) => stub.Run(r, b => stub.Guest(b)));
app.MapPost("/connect-api", (HttpRequest r) =>
{
    string auth = r.Headers.Authorization.ToString();
    string? bearer = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
    return stub.Run(r, b => stub.Api(b, bearer));
});
app.MapGet("/signin", (HttpRequest r) => stub.SignIn(r, r.Query["return_to"].ToString()));
app.MapGet("/bay-signin", (HttpRequest r) => stub.SignIn(r, r.Query["next"].ToString()));
app.MapGet("/dashboard", () => Stub.Page(200, "Dashboard", "Stand-in portal. Sign in from the AlnoLix app."));
app.Run();

#pragma warning disable CS0649 // fields below are filled from seed.json

class Fail(int status, string message) : Exception(message) { public int Status = status; }

class Seed
{
    public Company Company = new();
    public List<Account> Accounts = [];
    public List<Computer> Computers = [];
    public List<SupportRequest> Requests = [];
    public List<string> FeatureKeys = [];
    public List<string> MachineAccessKeys = [];
    public List<Policy> Policies = [];
    public List<Plan> Plans = [];
}
class Company { public string Name = ""; }
class Account
{
    public int Id; public string? UserId; public string Name = "", Email = "", Role = "";
    public string? Username, Password; public bool CompanyAdmin, Active; public string? Presence;
}
class Computer
{
    public int Id; public string Name = "", Shop = "", Owner = "", Inventory = "[]", DeviceKey = "";
    public long? LastSeen; public int Revoked; public List<int> Linked = []; public Dictionary<string, bool> Access = [];
}
class SupportRequest { public int Id; public string Title = "", Status = "", Priority = ""; public int MachineId; public int? Technician; public int Version; }
class Policy { public string Target = ""; public Dictionary<string, bool> Settings = []; }
class Plan
{
    public int Id; public string Code = ""; public int MachineId; public int Operator; public string State = "";
    public List<string> Requested = [], Approved = []; public long Created; public long? Ended;
}
class RemoteSession { public int Id, RequestId, MachineId, Technician; public string State = "", StatusDetail = ""; public string? PeerId; public long Created; }
class UsbSession { public int Id, MachineId, Technician; public string DeviceName = "", Bus = "", State = "", Token = ""; public long Ends; }
record Expiring(string Value, int Id, long Expires);

class Stub
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    const string RelayHost = "relay.support.example";
    static readonly HttpClient Http = new(new SocketsHttpHandler { ActivityHeadersPropagator = null }) { Timeout = TimeSpan.FromSeconds(60) };

    readonly Seed db;
    readonly string publicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    readonly Dictionary<int, string> techSessions = [];          // relay technician id -> token
    readonly Dictionary<string, int> sessions = [];              // account session token -> member id
    readonly Dictionary<string, Expiring> loginCodes = [];       // login code -> (challenge, member id)
    readonly Dictionary<string, Expiring> connectCodes = [];     // connection code -> (-, machine id)
    readonly Dictionary<string, int> invites = [];               // invite code -> member id
    readonly List<RemoteSession> remote = [];
    readonly List<UsbSession> usb = [];
    int nextId;

    public Stub(Seed seed)
    {
        db = seed;
        nextId = new[] { 1000 }.Concat(db.Accounts.Select(x => x.Id)).Concat(db.Computers.Select(x => x.Id))
            .Concat(db.Requests.Select(x => x.Id)).Concat(db.Plans.Select(x => x.Id)).Max() + 1;
    }

    // ---- plumbing ----
    public async Task<IResult> Run(HttpRequest c, Func<JsonObject, JsonObject> handler)
    {
        JsonObject? body = null;
        try { body = await JsonNode.ParseAsync(c.Body) as JsonObject; } catch (JsonException) { }
        int status = 200; JsonObject answer;
        try
        {
            if (body == null) throw new Fail(400, "The request must be a JSON object.");
            lock (this) answer = handler(body);
        }
        catch (Fail f) { status = f.Status; answer = new JsonObject { ["error"] = f.Message }; }
        return Results.Text(answer.ToJsonString(Out), "application/json; charset=utf-8", Encoding.UTF8, status);
    }

    public static IResult Page(int status, string title, string text) => Results.Text(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, status);

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static string Code(int length) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);
    static string S(JsonObject? o, string key) =>
        o?[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";
    static int? Int(JsonObject? o, string key) => int.TryParse(S(o, key), out int n) ? n : null;
    static bool True(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
    static JsonObject Obj(JsonObject o, string key) => o[key] as JsonObject ?? throw new Fail(400, $"\"{key}\" must be an object.");
    static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());
    static JsonArray Strs(IEnumerable<string> items) => Arr(items.Select(x => (JsonNode?)JsonValue.Create(x)));
    static JsonObject Bools(Dictionary<string, bool> d) { var o = new JsonObject(); foreach (var (k, v) in d) o[k] = v; return o; }
    static JsonObject Ok() => new() { ["ok"] = true };
    static JsonObject Message(string text) => new() { ["message"] = text };
    static void Consent(JsonObject o) { if (!True(o, "consent")) throw new Fail(400, "Consent is required."); }
    static bool Same(string? a, string? b) => a != null && b != null &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // ---- relay and licence server: POST /guest ----
    public JsonObject Guest(JsonObject b)
    {
        switch (S(b, "action"))
        {
            case "config": return RelayConfig();
            case "tech_register":
                if (b.ContainsKey("license")) return Licence(b, b["license"] as JsonObject);
                int id = nextId++; string token = Hex(32);
                techSessions[id] = token;
                return new() { ["id"] = id, ["token"] = token, ["code"] = RandomNumberGenerator.GetString("0123456789", 6) };
            case "tech_heartbeat":
            case "tech_logout":
                int? tech = Int(b, "techId");
                if (tech == null || !techSessions.TryGetValue(tech.Value, out var saved) || !Same(saved, S(b, "techToken")))
                    throw new Fail(400, "Unknown technician session.");
                if (S(b, "action") == "tech_logout") techSessions.Remove(tech.Value);
                return Ok();
            default: throw new Fail(400, "Unknown action.");
        }
    }

    JsonObject RelayConfig() => new() { ["configured"] = true, ["host"] = RelayHost, ["publicKey"] = publicKey };

    // The licence server stand-in checks sign-in details but never grants a licence.
    JsonObject Licence(JsonObject b, JsonObject? lic)
    {
        bool noUser = True(b, "activationOnly") || True(b, "install") || True(lic, "activationOnly") || True(lic, "install");
        string user = S(lic, "username").Trim();
        if (!noUser && user != "")
        {
            var a = db.Accounts.FirstOrDefault(x => x.Active && x.Password != null &&
                (string.Equals(x.Username, user, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Email, user, StringComparison.OrdinalIgnoreCase)));
            if (a == null || !Same(a.Password, S(lic, "password")))
                return new() { ["loginRequired"] = true, ["error"] = "The username or password is not correct." };
        }
        return new() { ["licenseRequired"] = true, ["error"] = "The company licence for this device could not be verified." };
    }

    // ---- sign-in portal: GET /signin, GET /bay-signin ----
    public async Task<IResult> SignIn(HttpRequest c, string next)
    {
        string code, state, name; int port;
        lock (this)
        {
            int q = next.IndexOf('?');
            if (q < 0 || next.Substring(0, q) != "/connect-login") return Page(400, "Sign-in failed", "This sign-in link is not valid.");
            var query = QueryHelpers.ParseQuery(next.Substring(q));
            string challenge = query["challenge"].ToString(); state = query["state"].ToString();
            if (!Regex.IsMatch(challenge, "^[0-9a-f]{64}$") || !Regex.IsMatch(state, "^[0-9a-fA-F]{64}$") ||
                !int.TryParse(query["port"].ToString(), out port) || port < 1 || port > 65535)
                return Page(400, "Sign-in failed", "This sign-in link is not valid.");
            var a = Pick(c.Query["account"].ToString());
            if (a == null) return Page(400, "Sign-in failed", "No active stand-in account matches account=.");
            code = Guid.NewGuid().ToString("D") + Guid.NewGuid().ToString("D");
            loginCodes[code] = new Expiring(challenge, a.Id, Now + 5 * 60_000);
            name = a.Name;
        }
        // What the browser would do next: post the code to the app's local listener.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/bradevio-login/")
            {
                Content = new FormUrlEncodedContent([new("code", code), new("state", state)])
            };
            request.Headers.TryAddWithoutValidation("Origin", "https://portal.example");
            using var response = await Http.SendAsync(request);
            string reply = await response.Content.ReadAsStringAsync();
            reply = Regex.Replace(reply, "<[^>]*>", " ").Trim();
            return Page(200, "Signed in as " + name, $"The app answered (HTTP {(int)response.StatusCode}): {reply}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return Page(502, "Signed in as " + name, "The app could not be reached: " + e.Message);
        }
    }

    // account= takes a username, email, user id, member id or role; empty means the owner.
    Account? Pick(string wanted)
    {
        var ready = db.Accounts.Where(x => x.Active && x.UserId != null);
        if (wanted == "") return ready.FirstOrDefault(x => x.Role == "admin");
        return ready.FirstOrDefault(x => string.Equals(x.Username, wanted, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Email, wanted, StringComparison.OrdinalIgnoreCase) || x.UserId == wanted || x.Id.ToString() == wanted)
            ?? ready.FirstOrDefault(x => x.Role == wanted);
    }

    // ---- account service: POST /connect-api ----
    public JsonObject Api(JsonObject b, string? bearer)
    {
        string action = S(b, "action");
        if (action == "login") return Login(b);
        if (action == "update_manifest") throw new Fail(404, "No AlnoLix release is published.");
        if (bearer == null || !sessions.TryGetValue(bearer, out int memberId)) throw new Fail(401, "Sign in again.");
        var me = db.Accounts.First(x => x.Id == memberId);
        if (!me.Active) throw new Fail(403, "This account is suspended.");
        switch (action)
        {
            case "logout": sessions.Remove(bearer); return Ok();
            case "heartbeat": return Ok();
            case "presence": me.Presence = S(b, "state"); return Ok();
            case "dashboard": return Dashboard(me);
            case "create_connection_code": return CreateConnectionCode(me, b);
            case "claim_connection_code": return ClaimConnectionCode(me, b);
            case "reactivate_computer": return Reactivate(me, b);
            case "machine_access": return MachineAccess(me, b);
            case "session_history": return SessionHistory(me);
            case "company": return CompanyAction(me, Obj(b, "company"));
            case "owner_features": return OwnerFeatures(me);
            case "owner_save": return OwnerSave(me, b);
            case "plan": return PlanAction(me, Obj(b, "plan"));
            case "rustdesk": return RustDesk(me, Obj(b, "rustdesk"));
            case "usb_transport": return Usb(me, Obj(b, "usb"));
            default: throw new Fail(400, "Unknown action.");
        }
    }

    JsonObject Login(JsonObject b)
    {
        string code = S(b, "code");
        if (!loginCodes.Remove(code, out var login) || login.Expires < Now) throw new Fail(400, "This login code is not valid or was already used.");
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(S(b, "verifier"))));
        if (hash != login.Value) throw new Fail(400, "The login verifier does not match.");
        string token = Hex(32);
        sessions[token] = login.Id;
        return new() { ["session"] = token };
    }

    // ---- who sees what ----
    static bool IsAdmin(Account a) => a.Role == "admin" || a.CompanyAdmin;
    Account? Member(int? id) => db.Accounts.FirstOrDefault(x => x.Id == id);
    Computer MachineOf(int id) => db.Computers.First(x => x.Id == id);
    bool AssignedOn(Account a, Computer m) => db.Requests.Any(r => r.MachineId == m.Id && r.Technician == a.Id);
    bool Sees(Account a, Computer m) => IsAdmin(a) || m.Owner == a.UserId || m.Linked.Contains(a.Id) || AssignedOn(a, m);
    bool Sees(Account a, SupportRequest r) { var m = MachineOf(r.MachineId); return IsAdmin(a) || r.Technician == a.Id || m.Owner == a.UserId || m.Linked.Contains(a.Id); }
    bool IsCustomerOf(Account a, Computer m) => m.Owner == a.UserId;
    string OwnerName(Computer m) => db.Accounts.FirstOrDefault(x => x.UserId == m.Owner)?.Name ?? "";

    Computer Machine(Account a, JsonObject o, string key = "machineId")
    {
        var m = db.Computers.FirstOrDefault(x => x.Id == Int(o, key));
        if (m == null || !Sees(a, m)) throw new Fail(404, "Unknown computer.");
        return m;
    }

    bool Denied(string target, string key) =>
        db.Policies.Any(p => p.Target == target && p.Settings.TryGetValue(key, out bool on) && !on);
    IEnumerable<string> Features(Account a) =>
        db.FeatureKeys.Where(k => !Denied("role:" + a.Role, k) && !Denied("user:" + a.UserId, k));

    JsonObject Dashboard(Account a) => new()
    {
        ["identity"] = new JsonObject { ["name"] = a.Name, ["role"] = a.Role, ["company_admin"] = a.CompanyAdmin },
        ["features"] = Strs(Features(a)),
        ["machines"] = Arr(db.Computers.Where(m => Sees(a, m)).Select(m => (JsonNode?)new JsonObject
        {
            ["id"] = m.Id, ["name"] = m.Name, ["shop"] = m.Shop, ["last_seen"] = m.LastSeen, ["inventory"] = m.Inventory, ["revoked"] = m.Revoked
        })),
        ["requests"] = Arr(db.Requests.Where(r => Sees(a, r)).Select(r => (JsonNode?)new JsonObject
        {
            ["id"] = r.Id, ["title"] = r.Title, ["status"] = r.Status, ["priority"] = r.Priority
        })),
    };

    JsonObject CreateConnectionCode(Account a, JsonObject b)
    {
        if (a.Role != "customer" && !IsAdmin(a)) throw new Fail(403, "Only customers and administrators can create connection codes.");
        Consent(b);
        var m = Machine(a, b);
        if (m.Revoked != 0) throw new Fail(400, "This computer is revoked.");
        string code = "CONNECT-" + Code(8);
        connectCodes[code] = new Expiring("", m.Id, Now + 5 * 60_000);
        return new() { ["code"] = code, ["message"] = "Share this code privately. It works once and expires in 5 minutes." };
    }

    JsonObject ClaimConnectionCode(Account a, JsonObject b)
    {
        if (a.Role != "technician" && !IsAdmin(a)) throw new Fail(403, "Only technicians and administrators can claim connection codes.");
        if (!connectCodes.Remove(S(b, "code").Trim().ToUpperInvariant(), out var code) || code.Expires < Now)
            throw new Fail(400, "This connection code is not valid, was already used or has expired.");
        var m = MachineOf(code.Id);
        if (!m.Linked.Contains(a.Id)) m.Linked.Add(a.Id);
        return Message($"{m.Name} is now linked to your account.");
    }

    JsonObject Reactivate(Account a, JsonObject b)
    {
        if (!IsAdmin(a)) throw new Fail(403, "Only administrators can reactivate computers.");
        var m = Machine(a, b);
        m.Revoked = 0; m.DeviceKey = "dk-" + Hex(8);
        return new() { ["enrollment"] = new JsonObject { ["type"] = "bradevio-enrollment", ["machineId"] = m.Id, ["deviceKey"] = m.DeviceKey } };
    }

    JsonObject MachineAccess(Account a, JsonObject b)
    {
        var m = Machine(a, b);
        var answer = new JsonObject();
        if (b["settings"] is JsonObject settings)
        {
            if (!IsAdmin(a) && !IsCustomerOf(a, m)) throw new Fail(403, "Only the computer's owner or an administrator can change its access limits.");
            m.Access = ReadBools(settings, db.MachineAccessKeys);
            answer["message"] = "Access limits saved.";
        }
        answer["keys"] = Strs(db.MachineAccessKeys);
        answer["settings"] = Bools(m.Access);
        return answer;
    }

    static Dictionary<string, bool> ReadBools(JsonObject o, List<string> allowed)
    {
        var d = new Dictionary<string, bool>();
        foreach (var (k, v) in o)
        {
            if (!allowed.Contains(k)) throw new Fail(400, $"Unknown key \"{k}\".");
            if (v is not JsonValue jv || !jv.TryGetValue<bool>(out bool on)) throw new Fail(400, $"\"{k}\" must be true or false.");
            d[k] = on;
        }
        return d;
    }

    JsonObject SessionHistory(Account a) => new()
    {
        ["plans"] = Arr(db.Plans.Where(p => p.Operator == a.Id || Sees(a, MachineOf(p.MachineId))).OrderByDescending(p => p.Created)
            .Select(p => (JsonNode?)new JsonObject
            {
                ["operator_name"] = Member(p.Operator)?.Name, ["state"] = p.State, ["requested"] = Strs(p.Requested),
                ["approved"] = Strs(p.Approved), ["created"] = p.Created, ["ended"] = p.Ended
            })),
    };

    // ---- company administration ----
    JsonObject CompanyAction(Account a, JsonObject c)
    {
        if (!a.CompanyAdmin) throw new Fail(403, "Only company administrators can manage the company.");
        switch (S(c, "action"))
        {
            case "read":
                return new()
                {
                    ["company"] = new JsonObject { ["name"] = db.Company.Name },
                    ["users"] = Arr(db.Accounts.Select(u => (JsonNode?)new JsonObject
                    {
                        ["id"] = u.Id, ["user_id"] = u.UserId, ["name"] = u.Name, ["email"] = u.Email, ["role"] = u.Role,
                        ["company_admin"] = u.CompanyAdmin ? 1 : 0, ["active"] = u.Active ? 1 : 0
                    })),
                    ["requests"] = Arr(db.Requests.Select(r => (JsonNode?)new JsonObject
                    {
                        ["id"] = r.Id, ["title"] = r.Title, ["status"] = r.Status, ["technician"] = r.Technician, ["version"] = r.Version
                    })),
                };
            case "invite":
            {
                string name = S(c, "name").Trim(), email = S(c, "email").Trim(), role = S(c, "role");
                if (name == "" || !email.Contains('@')) throw new Fail(400, "A name and an email address are needed.");
                if (role != "customer" && role != "technician") throw new Fail(400, "The role must be customer or technician.");
                if (db.Accounts.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))) throw new Fail(400, "This email address is already a member.");
                var member = new Account { Id = nextId++, Name = name, Email = email, Role = role, Active = true };
                db.Accounts.Add(member);
                string code = "INVITE-" + Code(10);
                invites[code] = member.Id;
                return new() { ["code"] = code, ["message"] = $"{name} is invited. The code works once." };
            }
            case "suspend":
            {
                var member = Member(Int(c, "memberId")) ?? throw new Fail(404, "Unknown member.");
                if (member.CompanyAdmin || member.Role == "admin") throw new Fail(403, "Company administrators cannot be suspended.");
                if (c["active"] is not JsonValue v || !v.TryGetValue<bool>(out bool active)) throw new Fail(400, "\"active\" must be true or false.");
                member.Active = active;
                if (!active) foreach (var token in sessions.Where(x => x.Value == member.Id).Select(x => x.Key).ToList()) sessions.Remove(token);
                return Message(active ? $"{member.Name} is active." : $"{member.Name} is suspended.");
            }
            case "assign":
            {
                var r = db.Requests.FirstOrDefault(x => x.Id == Int(c, "requestId")) ?? throw new Fail(404, "Unknown request.");
                if (Int(c, "version") != r.Version) throw new Fail(400, "This request was changed by someone else. Reload and try again.");
                var tech = Member(Int(c, "technicianId"));
                if (tech == null || tech.Role != "technician" || !tech.Active) throw new Fail(400, "Choose an active technician.");
                r.Technician = tech.Id; r.Version++;
                return new() { ["message"] = $"Assigned to {tech.Name}.", ["version"] = r.Version };
            }
            default: throw new Fail(400, "Unknown company action.");
        }
    }

    // ---- owner feature policies ----
    JsonObject OwnerFeatures(Account a)
    {
        if (a.Role != "admin") throw new Fail(403, "Only the owner can change feature policies.");
        return new()
        {
            ["policies"] = Arr(db.Policies.Select(p => (JsonNode?)new JsonObject { ["target"] = p.Target, ["settings"] = Bools(p.Settings) })),
            ["keys"] = Strs(db.FeatureKeys),
            ["users"] = Arr(db.Accounts.Where(u => u.UserId != null).Select(u => (JsonNode?)new JsonObject
            {
                ["user_id"] = u.UserId, ["name"] = u.Name, ["role"] = u.Role
            })),
        };
    }

    JsonObject OwnerSave(Account a, JsonObject b)
    {
        if (a.Role != "admin") throw new Fail(403, "Only the owner can change feature policies.");
        string target = S(b, "target");
        bool known = target.StartsWith("role:") ? new[] { "admin", "technician", "customer" }.Contains(target.Substring(5))
            : target.StartsWith("user:") && db.Accounts.Any(u => u.UserId != null && u.UserId == target.Substring(5));
        if (!known) throw new Fail(400, "Unknown policy target.");
        var settings = ReadBools(Obj(b, "settings"), db.FeatureKeys);
        db.Policies.RemoveAll(p => p.Target == target);
        db.Policies.Add(new Policy { Target = target, Settings = settings });
        return Message("Feature policy saved.");
    }

    // ---- permission plans ----
    JsonObject PlanAction(Account a, JsonObject p)
    {
        string action = S(p, "action");
        if (action == "cancel_all")
        {
            int n = 0;
            foreach (var plan in db.Plans.Where(x => (x.State == "pending" || x.State == "approved") &&
                         (IsAdmin(a) || IsCustomerOf(a, MachineOf(x.MachineId)))))
            { plan.State = "cancelled"; plan.Ended = Now; n++; }
            return Message($"{n} permission plan(s) ended.");
        }
        if (action != "lookup" && action != "approve" && action != "decline") throw new Fail(400, "Unknown plan action.");
        string code = S(p, "code").Trim();
        var found = db.Plans.FirstOrDefault(x => x.Code == code && x.State == "pending") ?? throw new Fail(404, "Unknown or already used approval code.");
        if (!IsAdmin(a) && !IsCustomerOf(a, MachineOf(found.MachineId))) throw new Fail(403, "Only the customer who owns this computer can answer this request.");
        switch (action)
        {
            case "lookup":
                return new() { ["engineReady"] = false, ["requested"] = Strs(found.Requested), ["operatorName"] = Member(found.Operator)?.Name };
            case "approve":
                Consent(p);
                var permissions = (p["permissions"] as JsonArray)?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).ToList();
                if (permissions == null || permissions.Count == 0 || permissions.Any(x => x == null || !found.Requested.Contains(x)) || permissions.Distinct().Count() != permissions.Count)
                    throw new Fail(400, "Approve one or more of the requested permissions.");
                found.State = "approved"; found.Approved = permissions!;
                return new() { ["id"] = found.Id };
            default:
                found.State = "declined"; found.Ended = Now;
                return Message("The request was declined.");
        }
    }

    // ---- remote sessions (RustDesk) ----
    bool Sees(Account a, RemoteSession s) => IsAdmin(a) || s.Technician == a.Id || IsCustomerOf(a, MachineOf(s.MachineId));

    JsonObject RustDesk(Account a, JsonObject o)
    {
        string action = S(o, "action");
        switch (action)
        {
            case "config": return RelayConfig();
            case "list":
                return new()
                {
                    ["requests"] = Arr(db.Requests.Where(r => r.Technician == a.Id).Select(r => (JsonNode?)new JsonObject
                    {
                        ["id"] = r.Id, ["customer_name"] = OwnerName(MachineOf(r.MachineId)), ["computer_name"] = MachineOf(r.MachineId).Name, ["title"] = r.Title
                    })),
                    ["sessions"] = Arr(remote.Where(s => Sees(a, s)).Select(s => (JsonNode?)new JsonObject
                    {
                        ["id"] = s.Id, ["customer_name"] = OwnerName(MachineOf(s.MachineId)), ["technician_name"] = Member(s.Technician)?.Name,
                        ["computer_name"] = MachineOf(s.MachineId).Name, ["machine_id"] = s.MachineId, ["created"] = s.Created,
                        ["status_detail"] = s.StatusDetail, ["state"] = s.State
                    })),
                    ["configured"] = true,
                };
            case "request":
            {
                var r = db.Requests.FirstOrDefault(x => x.Id == Int(o, "requestId")) ?? throw new Fail(404, "Unknown request.");
                if (r.Technician != a.Id) throw new Fail(403, "This request is not assigned to you.");
                if (MachineOf(r.MachineId).Revoked != 0) throw new Fail(400, "This computer is revoked.");
                var s = new RemoteSession { Id = nextId++, RequestId = r.Id, MachineId = r.MachineId, Technician = a.Id, State = "pending", Created = Now, StatusDetail = "Waiting for the customer." };
                remote.Add(s);
                return new() { ["id"] = s.Id };
            }
        }
        var session = remote.FirstOrDefault(x => x.Id == Int(o, "id"));
        if (session == null || !Sees(a, session)) throw new Fail(404, "Unknown session.");
        var m = MachineOf(session.MachineId);
        switch (action)
        {
            case "approve":
                if (!IsCustomerOf(a, m)) throw new Fail(403, "Only the customer of this computer can approve.");
                Consent(o);
                string peer = S(o, "peerId");
                if (!Regex.IsMatch(peer, "^[0-9]{6,16}$")) throw new Fail(400, "The peer id must be 6 to 16 digits.");
                if (m.Revoked != 0 || !Same(m.DeviceKey, S(o, "deviceKey"))) throw new Fail(403, "The device key does not match this computer.");
                if (session.State != "pending") throw new Fail(400, "This session is not waiting for approval.");
                session.State = "approved"; session.PeerId = peer; session.StatusDetail = "Approved by the customer.";
                return new() { ["id"] = session.Id, ["state"] = session.State };
            case "status":
                return new() { ["state"] = session.State, ["customer"] = IsCustomerOf(a, m), ["peerId"] = session.PeerId };
            case "stop":
                if (session.State != "stopped") { session.State = "stopped"; session.StatusDetail = "Stopped by " + a.Name + "."; }
                return new() { ["id"] = session.Id, ["state"] = session.State };
            default: throw new Fail(400, "Unknown remote session action.");
        }
    }

    // ---- USB over the internet ----
    bool Sees(Account a, UsbSession s) => IsAdmin(a) || s.Technician == a.Id || IsCustomerOf(a, MachineOf(s.MachineId));

    JsonObject Ticket(UsbSession s, string side) => new()
    {
        ["id"] = s.Id, ["token"] = s.Token, ["host"] = RelayHost, ["bus"] = s.Bus, ["side"] = side, ["sessionEnds"] = s.Ends
    };

    JsonObject Usb(Account a, JsonObject o)
    {
        string action = S(o, "action");
        switch (action)
        {
            case "list":
                return new()
                {
                    ["sessions"] = Arr(usb.Where(s => Sees(a, s)).Select(s => (JsonNode?)new JsonObject
                    {
                        ["id"] = s.Id, ["machine_id"] = s.MachineId, ["device_name"] = s.DeviceName, ["bus"] = s.Bus, ["state"] = s.State
                    })),
                    ["configured"] = true,
                };
            case "request":
            {
                var m = Machine(a, o);
                if (a.Role != "technician" || !(m.Linked.Contains(a.Id) || AssignedOn(a, m))) throw new Fail(403, "Only a technician linked to this computer can ask for a USB device.");
                if (m.Revoked != 0) throw new Fail(400, "This computer is revoked.");
                string bus = S(o, "bus");
                if (!Regex.IsMatch(bus, @"^[0-9]+-[0-9]+(\.[0-9]+)*$")) throw new Fail(400, "The bus id must look like 1-4.");
                string device = S(o, "deviceName").Trim();
                var s = new UsbSession { Id = nextId++, MachineId = m.Id, Technician = a.Id, Bus = bus, State = "pending", DeviceName = device != "" ? device : "USB device " + bus };
                usb.Add(s);
                return new() { ["id"] = s.Id, ["state"] = s.State };
            }
        }
        var session = usb.FirstOrDefault(x => x.Id == Int(o, "id"));
        if (session == null || !Sees(a, session)) throw new Fail(404, "Unknown USB session.");
        var machine = MachineOf(session.MachineId);
        switch (action)
        {
            case "approve":
                if (!IsCustomerOf(a, machine)) throw new Fail(403, "Only the customer of this computer can approve.");
                Consent(o);
                if (machine.Revoked != 0 || !Same(machine.DeviceKey, S(o, "deviceKey"))) throw new Fail(403, "The device key does not match this computer.");
                if (session.State != "pending") throw new Fail(400, "This USB session is not waiting for approval.");
                session.State = "approved"; session.Token = Hex(32); session.Ends = Now + 60 * 60_000;
                return Ticket(session, "customer");
            case "operator_ticket":
                if (session.Technician != a.Id) throw new Fail(403, "This USB session is not yours.");
                if (session.State != "approved" || session.Ends < Now) throw new Fail(400, "This USB session is not approved.");
                return Ticket(session, "technician");
            case "stop":
                session.State = "stopped";
                return new() { ["id"] = session.Id, ["state"] = session.State };
            default: throw new Fail(400, "Unknown USB action.");
        }
    }
}
