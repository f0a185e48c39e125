// Stands in for the game server: accounts, channels and chat over one WebSocket (/ws, one JSON object
// per text message), plus the plain HTTP pages the client reads. State lives in memory, seeded from
// gamedata.json. No game balance: a chance the client shows is rolled with one seeded Random (GameServer.Forge.cs);
// elsewhere, where the real server would decide something, a plain rule does.
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TalleNo.Server;

/// <summary>Marks a method as the handler of the request {"t": name}.</summary>
[AttributeUsage(AttributeTargets.Method)]
sealed class ReqAttribute(string t, bool needLogin = true) : Attribute
{
    public string T { get; } = t;
    public bool NeedLogin { get; } = needLogin;
}

sealed class Account
{
    public string Uid, Name, Nick, PwHash, Token;
    public bool NickSet = false;   // set once the player picks a nickname
    public int Ch = 1;
    public JsonObject State;
}

sealed class Session
{
    public WebSocket Ws;
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    public Account Account;
    public int Ch;
    public string JoinAsk;     // "name\npw" after a refused unknown name: the same again makes the account
}

public sealed partial class GameServer
{
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public int Port { get; }
    readonly JsonObject _data;
    readonly int _channels, _keep;
    readonly object _gate = new();                 // one lock over all the state below
    readonly Dictionary<string, Account> _byName = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> _byToken = new();
    readonly List<Session> _sessions = new();
    readonly List<JsonObject>[] _history;
    readonly Dictionary<string, (Action<Session, JsonObject> run, bool needLogin)> _handlers = new();
    HttpListener _http;
    int _nextUid = 1;

    public GameServer(int port, string dataPath)
    {
        Port = port;
        _data = JsonNode.Parse(File.ReadAllText(dataPath), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
        _channels = Math.Max(1, (int?)_data["channels"] ?? 1);
        _keep = Math.Max(1, (int?)_data["historyKeep"] ?? 50);
        _history = new List<JsonObject>[_channels + 1];
        for (int i = 0; i <= _channels; i++) _history[i] = new List<JsonObject>();
        foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var a = m.GetCustomAttribute<ReqAttribute>();
            if (a != null) _handlers[a.T] = (m.CreateDelegate<Action<Session, JsonObject>>(this), a.NeedLogin);
        }
    }

    /// <summary>Starts listening. After Stop it can start again with the same accounts.</summary>
    public void Start()
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        http.Start();
        _http = http;
        _ = AcceptLoop(http);
    }

    /// <summary>Stops listening and drops every connection (accounts and chat stay).</summary>
    public void Stop()
    {
        var http = _http;
        _http = null;
        try { http?.Abort(); } catch { }
        Session[] all;
        lock (_gate) { all = _sessions.ToArray(); _sessions.Clear(); }
        foreach (var s in all) try { s.Ws.Abort(); } catch { }
    }

    // ───────── HTTP ─────────

    async Task AcceptLoop(HttpListener http)
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    async Task Serve(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/ws" && ctx.Request.IsWebSocketRequest)
            {
                var wsc = await ctx.AcceptWebSocketAsync(null);
                await RunSession(wsc.WebSocket);
                return;
            }
            if (path == "/") Page(ctx, 200, "text/plain", "TalleNo game server stand-in");
            else if (path == "/download") Page(ctx, 200, "text/plain", (string)_data["download"] ?? "");
            else if (path == "/notes") Page(ctx, 200, "application/json", (_data["notes"] ?? new JsonArray()).ToJsonString(Json));
            else if (path.StartsWith("/patch/")) lock (_gate) Patch(ctx, path);
            else Page(ctx, 404, "text/plain", "not found");
        }
        catch { try { ctx.Response.Abort(); } catch { } }
    }

    static void Page(HttpListenerContext ctx, int code, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    // ───────── socket ─────────

    async Task RunSession(WebSocket ws)
    {
        var s = new Session { Ws = ws };
        lock (_gate) _sessions.Add(s);
        var writer = WriteLoop(s);
        try
        {
            var buf = new byte[16 * 1024];
            var acc = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                acc.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(acc.GetBuffer(), 0, (int)acc.Length);
                acc.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Text) Handle(s, text);
            }
        }
        catch { }
        finally
        {
            lock (_gate)
            {
                _sessions.Remove(s);
                if (s.Account != null) { int ch = s.Ch; s.Account = null; Who(ch); }
            }
            s.Out.Writer.TryComplete();
        }
        await writer;
        try { if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        ws.Dispose();
    }

    // Sends in order; once the queue is completed (kicked), closes the socket.
    static async Task WriteLoop(Session s)
    {
        try
        {
            await foreach (var text in s.Out.Reader.ReadAllAsync())
                await s.Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            if (s.Ws.State == WebSocketState.Open)
                await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
        }
        catch { try { s.Ws.Abort(); } catch { } }
    }

    void Handle(Session s, string text)
    {
        JsonObject m;
        try { m = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { m = null; }
        string t = m == null ? null : Str(m, "t");
        lock (_gate)
        {
            if (t == null) { Err(s, "읽지 못한 요청입니다."); return; }
            if (!_handlers.TryGetValue(t, out var h)) { Err(s, "게임 서버 대역이 아직 모르는 요청입니다: " + t); return; }
            if (h.needLogin && s.Account == null) { Send(s, _maintWait.ContainsKey(s) ? P("maint", "reason", _maintReason ?? "") : P("err", "text", "먼저 로그인해 주세요.")); return; }
            h.run(s, m);
        }
    }

    static void Send(Session s, JsonObject o) => s.Out.Writer.TryWrite(o.ToJsonString(Json));

    static JsonObject P(string t, params object[] kv)
    {
        var o = new JsonObject { ["t"] = t };
        for (int i = 0; i + 1 < kv.Length; i += 2)
            o[(string)kv[i]] = kv[i + 1] is JsonNode n ? n : JsonSerializer.SerializeToNode(kv[i + 1]);
        return o;
    }

    static void Err(Session s, string text) => Send(s, P("err", "text", text));
    static void Fail(Session s, string field, string text) => Send(s, P("loginfail", "field", field, "text", text));
    static string Str(JsonObject m, string k) => m[k] is JsonValue v && v.TryGetValue(out string x) ? x : null;
    static int Int(JsonObject m, string k, int def = 0)
    {
        if (m[k] is not JsonValue v) return def;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out long l)) return (int)l;
        if (v.TryGetValue(out double d)) return (int)d;
        if (v.TryGetValue(out string s) && int.TryParse(s, out i)) return i;
        return def;
    }

    static string Hash(string pw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pw ?? "")));
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    IEnumerable<Session> InChannel(int ch) => _sessions.Where(x => x.Account != null && x.Ch == ch);

    // The channel's lines as the viewer sees them: none of the players it blocks, its own item and news cards marked.
    JsonArray Log(int ch, Account viewer) => new(_history[ch].Where(x => !Blocks(viewer, Str(x, "name"))).Select(x =>
    {
        var c = (JsonObject)x.DeepClone();
        if (c["show"] is JsonObject sh) sh["mine"] = Str(c, "uid") == viewer.Uid;
        if (c["shout"] is JsonObject so) so["mine"] = Str(c, "uid") == viewer.Uid;
        return (JsonNode)c;
    }).ToArray());

    // What others see beside a name: picture, title (its name and tier) and sponsor ring from the account.
    JsonObject Face(Account a, JsonObject o)
    {
        string id = a.State["titles"] is JsonObject tv ? Str(tv, "title") : null;
        var row = (_data["titles"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
        o["avatar"] = Int(a.State, "avatar");
        o["title"] = Str(a.State, "title") ?? "";
        o["tt"] = row == null ? 0 : Int(row, "tier");
        o["sp"] = Long(a.State, "sponsorUntil") > NowMs ? 1 : 0;
        return o;
    }

    // Everyone in the channel gets the channel's people; each gets its own channel number.
    void Who(int ch)
    {
        var here = InChannel(ch).ToList();
        var names = here.Select(x => x.Account.Nick).Distinct().ToArray();
        var info = new JsonArray(here.Select(x => x.Account).DistinctBy(x => x.Nick).Select(x => (JsonNode)Face(x, new JsonObject { ["name"] = x.Nick })).ToArray());
        var counts = new int[_channels];   // counts[ch - 1]: channel 1 first, as the client reads them
        foreach (var x in _sessions) if (x.Account != null && x.Ch >= 1 && x.Ch <= _channels) counts[x.Ch - 1]++;
        foreach (var x in here)
            Send(x, P("who", "users", names, "info", info.DeepClone(), "channels", _channels, "ch", ch, "counts", counts));
    }

    JsonObject Prog(Account a, bool withItems)
    {
        var o = P("prog");
        WFresh(a);
        Derive(a);   // 레벨·층·상자 제작표 같은 딸린 칸 (GameServer.Player.cs)
        if (withItems) o["items"] = _data["items"]?.DeepClone() ?? new JsonArray();
        foreach (var kv in a.State) o[kv.Key] = kv.Value?.DeepClone();
        StateExtras(a, o);   // "start.<area>" defaults, counts kept from the bag, finished dispatches (GameServer.Forge.cs)
        long since = NowMs - _lastTick[a];   // fullLeft as of now: online, the next tick takes these seconds off it
        if (since < 300_000) o["fullLeft"] = Math.Max(0, Flt(a.State, "fullLeft") - since / 1000f);
        return o;
    }

    // ───────── requests (one method each) ─────────

    [Req("login", needLogin: false)]
    void Login(Session s, JsonObject m)
    {
        Account a;
        bool fresh = false;
        string token = Str(m, "token");
        if (token != null)
        {
            if (!_byToken.TryGetValue(token, out a)) { Fail(s, "token", "저장된 로그인이 더는 맞지 않습니다. 다시 들어와 주세요."); return; }
        }
        else
        {
            string name = (Str(m, "name") ?? "").Trim();
            string pw = Str(m, "pw") ?? "";
            string join = (Str(m, "join") ?? "").Trim();
            if (name.Length == 0) { Fail(s, "name", "아이디를 적어주세요."); return; }
            if (_byName.TryGetValue(name, out a))
            {
                if (a.PwHash != Hash(pw)) { Fail(s, "pw", "비밀번호가 틀렸습니다."); return; }
            }
            else
            {
                // An unknown name is refused once; a join code, or the same name and password again
                // on this connection ([새로 만들기]), makes the account.
                if (join.Length == 0 && s.JoinAsk != name + "\n" + pw)
                {
                    s.JoinAsk = name + "\n" + pw;
                    Fail(s, "join", "없는 아이디입니다. [새로 만들기]를 누르면 이 아이디로 계정을 만듭니다.");
                    return;
                }
                if (pw.Length < 6) { Fail(s, "pw", "비밀번호는 6자 이상이어야 합니다."); return; }
                a = new Account
                {
                    Uid = "u" + _nextUid++, Name = name, Nick = name, PwHash = Hash(pw), Token = NewToken(),
                    State = (_data["start"]?.DeepClone() as JsonObject) ?? new JsonObject(),
                };
                _byName[name] = a;
                _byToken[a.Token] = a;
                fresh = true;
            }
        }
        Enter(s, a, fresh);
    }

    void Enter(Session s, Account a, bool fresh)
    {
        if (WBarred(s, a)) return;
        if (s.Account != null && s.Account != a) Logout(s, null);
        // An older connection of the same account is told and closed.
        foreach (var old in _sessions.Where(x => x != s && x.Account == a).ToList())
        {
            Send(old, P("kicked", "text", "다른 곳에서 로그인했습니다."));
            int och = old.Ch;
            old.Account = null;
            old.Out.Writer.TryComplete();
            Who(och);
        }
        s.Account = a;
        s.Ch = Math.Clamp(a.Ch, 1, _channels);
        s.JoinAsk = null;
        var notes = _data["notes"] as JsonArray;
        string top = notes != null && notes.Count > 0 ? (string)notes[0]?["id"] : "";
        Send(s, P("hi", "uid", a.Uid, "name", a.Nick, "token", a.Token, "fresh", fresh, "nickSet", a.NickSet,
            "log", Log(s.Ch, a), "notesTop", top, "version", (string)_data["version"] ?? "", "chain", _data["chain"]?.DeepClone()));
        Send(s, Prog(a, true));
        SendBlocked(s);
        WEnter(s);
        Who(s.Ch);
    }

    [Req("logout")]
    void Logout(Session s, JsonObject m)
    {
        int ch = s.Ch;
        s.Account = null;
        Who(ch);
    }

    [Req("say")]
    void Say(Session s, JsonObject m)
    {
        string text = (Str(m, "text") ?? "").Trim();
        if ((text.Length == 0 && Int(m, "at", -1) < 0 && Int(m, "slot", -1) < 0) || Muted(s)) return;
        var a = s.Account;
        var show = ShowOf(s, m, out bool bad);   // an item shown with the say (GameServer.Chat.cs)
        if (bad) return;
        var msg = Face(a, new JsonObject { ["uid"] = a.Uid, ["name"] = a.Nick, ["text"] = text, ["at"] = NowMs, ["lv"] = Math.Max(1, Int(a.State, "lvN", 1)) });
        if (show != null) msg["show"] = show;
        var h = _history[s.Ch];
        h.Add(msg);
        if (h.Count > _keep) h.RemoveRange(0, h.Count - _keep);
        foreach (var x in InChannel(s.Ch).Where(x => !Blocks(x.Account, a.Nick)))
        {
            var p = (JsonObject)msg.DeepClone();
            p.Insert(0, "t", "msg");
            if (p["show"] is JsonObject ps) ps["mine"] = x.Account == a;
            Send(x, p);
        }
    }

    [Req("channel")]
    void Channel(Session s, JsonObject m)
    {
        int ch = Int(m, "ch");
        if (ch < 1 || ch > _channels) { Err(s, "없는 채널입니다."); return; }
        if (ch == s.Ch) return;
        int old = s.Ch;
        s.Ch = ch;
        s.Account.Ch = ch;
        Send(s, P("chmoved", "ch", ch, "log", Log(ch, s.Account), "text", ch + "번 채널로 옮겼습니다."));
        Who(old);
        Who(ch);
    }

    [Req("notes")]
    void Notes(Session s, JsonObject m) => Send(s, P("notes", "notes", _data["notes"]?.DeepClone() ?? new JsonArray()));
}
