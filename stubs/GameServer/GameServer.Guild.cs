// Stands in for the game server: guilds — list, create, join or apply, leave, roles, kick, settings,
// guild chat and the weekly guild raid. Settings in gamedata.json "guild".
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    sealed class GMember { public Account A; public string Role; public long At; }
    sealed class Guild
    {
        public string Id, Name, Emblem, Mode, Notice = "";
        public int Color;
        public long Created;
        public readonly List<GMember> Members = new();
        public readonly List<(Account a, long at)> Applies = new();
        public readonly List<JsonObject> Log = new();
        public long RaidDmg;
        public readonly Dictionary<Account, long> RaidBy = new();
    }

    readonly Dictionary<string, Guild> _guilds = new();
    readonly Dictionary<Account, Guild> _guildOf = new();
    readonly Dictionary<Account, long> _guildLeftAt = new();
    readonly Dictionary<Account, (string day, int used)> _graidUsed = new();
    readonly Dictionary<Account, (long week, Guild g)> _graidWith = new();   // the guild each player hit the raid with, and that week's close
    int _nextGuild = 1;

    JsonObject GCfg => WCfg("guild");
    int GMax => (int)WL(GCfg["max"], 20);
    long GCost => WL(GCfg["cost"], 500000);
    long GCoolMs(Account a) => _guildLeftAt.TryGetValue(a, out var t) ? Math.Max(0, t + WL(GCfg["coolH"], 24) * 3_600_000 - NowMs) : 0;
    bool Online(Account a) => _sessions.Any(x => x.Account == a);
    GMember MemberOf(Account a) => _guildOf.TryGetValue(a, out var g) ? g.Members.FirstOrDefault(x => x.A == a) : null;

    JsonObject GuildPacket(Account viewer)
    {
        _guildOf.TryGetValue(viewer, out var g);
        var me = new JsonObject
        {
            ["role"] = MemberOf(viewer)?.Role ?? "", ["coolMs"] = g == null ? GCoolMs(viewer) : 0, ["cost"] = GCost, ["max"] = GMax,
            ["pending"] = WJ(_guilds.Values.Where(x => x.Applies.Any(p => p.a == viewer)).Select(x => x.Name)),
        };
        JsonObject info = null;
        if (g != null)
            info = new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name, ["emblem"] = g.Emblem, ["mode"] = g.Mode, ["notice"] = g.Notice, ["color"] = g.Color,
                ["count"] = g.Members.Count, ["max"] = GMax, ["online"] = g.Members.Count(x => Online(x.A)), ["created"] = g.Created,
                ["members"] = new JsonArray(g.Members.Select(x => (JsonNode)Face(x.A, new JsonObject
                {
                    ["name"] = x.A.Nick, ["role"] = x.Role, ["lv"] = Lv(x.A), ["online"] = Online(x.A), ["me"] = x.A == viewer,
                })).ToArray()),
                ["applies"] = new JsonArray(g.Applies.Select(x => (JsonNode)new JsonObject { ["name"] = x.a.Nick, ["at"] = x.at }).ToArray()),
            };
        return P("guild", "g", info, "me", me);
    }

    void GPush(Guild g) { foreach (var x in g.Members.ToList()) SendTo(x.A, GuildPacket(x.A)); }
    void GSelf(Account a) => SendTo(a, GuildPacket(a));
    JsonObject GLogPacket(Guild g) => P("glog", "log", new JsonArray(g.Log.Select(x => (JsonNode)x.DeepClone()).ToArray()));

    void GLine(Guild g, JsonObject msg)
    {
        msg["i"] = g.Id + "-" + NowMs + "-" + g.Log.Count;
        msg["at"] = NowMs;
        g.Log.Add(msg);
        if (g.Log.Count > _keep) g.Log.RemoveRange(0, g.Log.Count - _keep);
        var p = (JsonObject)msg.DeepClone();
        p.Insert(0, "t", "gmsg");
        foreach (var x in g.Members) SendTo(x.A, p);
    }
    void GSys(Guild g, string text) => GLine(g, new JsonObject { ["sys"] = true, ["text"] = text });

    void GuildEnter(Session s)
    {
        Send(s, GuildPacket(s.Account));
        if (_guildOf.TryGetValue(s.Account, out var g)) Send(s, GLogPacket(g));
    }

    void GAdd(Guild g, Account a, string role)
    {
        g.Members.Add(new GMember { A = a, Role = role, At = NowMs });
        _guildOf[a] = g;
        foreach (var x in _guilds.Values) x.Applies.RemoveAll(p => p.a == a);
        SendTo(a, GLogPacket(g));
    }

    void GDrop(Guild g, Account a)
    {
        var mem = g.Members.FirstOrDefault(x => x.A == a);
        if (mem == null) return;
        g.Members.Remove(mem);
        _guildOf.Remove(a);
        if (g.Members.Count == 0) { _guilds.Remove(g.Id); return; }
        if (mem.Role == "leader")
        {
            var next = g.Members.FirstOrDefault(x => x.Role == "sub") ?? g.Members.OrderBy(x => x.At).First();
            next.Role = "leader";
            GSys(g, next.A.Nick + " 님이 길드장이 되었습니다.");
        }
    }

    bool GLead(Session s, out Guild g, bool leaderOnly = false)
    {
        var mem = MemberOf(s.Account);
        g = mem != null ? _guildOf[s.Account] : null;
        if (mem == null) { Err(s, "길드에 들어가 있지 않습니다."); return false; }
        if (mem.Role != "leader" && (leaderOnly || mem.Role != "sub")) { Err(s, leaderOnly ? "길드장만 할 수 있습니다." : "길드장·부길드장만 할 수 있습니다."); return false; }
        return true;
    }

    [Req("glist")]
    void GList(Session s, JsonObject m)
    {
        string q = (Str(m, "q") ?? "").Trim();
        var list = _guilds.Values.Where(g => q.Length == 0 || g.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(g => g.Members.Count).ThenBy(g => g.Created)
            .Select(g => (JsonNode)new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name, ["emblem"] = g.Emblem, ["mode"] = g.Mode, ["color"] = g.Color,
                ["count"] = g.Members.Count, ["max"] = GMax, ["applied"] = g.Applies.Any(p => p.a == s.Account),
            });
        Send(s, P("glist", "list", new JsonArray(list.ToArray())));
    }

    [Req("gcreate")]
    void GCreate(Session s, JsonObject m)
    {
        var a = s.Account;
        string name = (Str(m, "name") ?? "").Trim();
        if (_guildOf.ContainsKey(a)) { Err(s, "이미 길드에 들어가 있습니다."); return; }
        if (GCoolMs(a) > 0) { Err(s, "길드를 나온 지 얼마 안 됐습니다. 조금 뒤에 다시 해 주세요."); return; }
        if (name.Length < 2 || name.Length > 8) { Err(s, "길드 이름은 2~8자로 정해 주세요."); return; }
        if (_guilds.Values.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) { Err(s, "이미 있는 길드 이름입니다."); return; }
        if (WGold(a) < GCost) { Err(s, "골드가 모자랍니다. (" + GCost.ToString("N0") + " 골드)"); return; }
        WAddGold(a, -GCost);
        string id = "g" + _nextGuild++;
        var g = new Guild
        {
            Id = id, Name = name, Mode = Str(m, "mode") == "apply" ? "apply" : "open", Emblem = Str(m, "emblem") ?? "",
            Color = (_nextGuild * 3) % 8, Created = NowMs,
        };
        _guilds[id] = g;
        GSys(g, "[" + name + "] 길드를 만들었습니다.");
        GAdd(g, a, "leader");
        Send(s, Prog(a, false));
        GPush(g);
    }

    [Req("gjoin")]
    void GJoin(Session s, JsonObject m)
    {
        var a = s.Account;
        if (!_guilds.TryGetValue(Str(m, "id") ?? "", out var g)) { Err(s, "없는 길드입니다."); return; }
        if (_guildOf.ContainsKey(a)) { Err(s, "이미 길드에 들어가 있습니다."); return; }
        if (GCoolMs(a) > 0) { Err(s, "길드를 나온 지 얼마 안 됐습니다. 조금 뒤에 다시 해 주세요."); return; }
        if (g.Members.Count >= GMax) { Err(s, "길드가 가득 찼습니다."); return; }
        if (g.Mode == "apply")
        {
            if (!g.Applies.Any(p => p.a == a)) g.Applies.Add((a, NowMs));
            GSelf(a);
            foreach (var x in g.Members.Where(x => x.Role != "member")) SendTo(x.A, GuildPacket(x.A));
            return;
        }
        GAdd(g, a, "member");
        GSys(g, a.Nick + " 님이 들어왔습니다.");
        GPush(g);
    }

    [Req("gcancel")]
    void GCancel(Session s, JsonObject m)
    {
        if (_guilds.TryGetValue(Str(m, "id") ?? "", out var g)) g.Applies.RemoveAll(p => p.a == s.Account);
        GSelf(s.Account);
        GList(s, new JsonObject());
    }

    [Req("gleave")]
    void GLeave(Session s, JsonObject m)
    {
        var a = s.Account;
        if (!_guildOf.TryGetValue(a, out var g)) { Err(s, "길드에 들어가 있지 않습니다."); return; }
        GDrop(g, a);
        _guildLeftAt[a] = NowMs;
        if (g.Members.Count > 0)
        {
            GSys(g, a.Nick + " 님이 나갔습니다.");
            GPush(g);
        }
        GSelf(a);
    }

    [Req("grole")]
    void GRole(Session s, JsonObject m)
    {
        if (!GLead(s, out var g, true)) return;
        string name = Str(m, "name"), role = Str(m, "role");
        var t = g.Members.FirstOrDefault(x => x.A.Nick == name && x.A != s.Account);
        if (t == null) { Err(s, "길드에 그런 멤버가 없습니다."); return; }
        if (role == "leader")
        {
            g.Members.First(x => x.A == s.Account).Role = "sub";
            t.Role = "leader";
            GSys(g, t.A.Nick + " 님이 길드장이 되었습니다.");
        }
        else if (role == "sub" || role == "member")
        {
            t.Role = role;
            GSys(g, t.A.Nick + " 님이 " + (role == "sub" ? "부길드장이 되었습니다." : "부길드장에서 내려왔습니다."));
        }
        else { Err(s, "모르는 역할입니다."); return; }
        GPush(g);
    }

    [Req("gkick")]
    void GKick(Session s, JsonObject m)
    {
        if (!GLead(s, out var g)) return;
        string name = Str(m, "name");
        var t = g.Members.FirstOrDefault(x => x.A.Nick == name && x.A != s.Account);
        if (t == null) { Err(s, "길드에 그런 멤버가 없습니다."); return; }
        if (MemberOf(s.Account).Role == "sub" && t.Role != "member") { Err(s, "부길드장은 일반 멤버만 내보낼 수 있습니다."); return; }
        GDrop(g, t.A);
        GSys(g, t.A.Nick + " 님을 내보냈습니다.");
        GPush(g);
        GSelf(t.A);
    }

    [Req("gaccept")]
    void GAccept(Session s, JsonObject m)
    {
        if (!GLead(s, out var g)) return;
        string name = Str(m, "name");
        var ap = g.Applies.FirstOrDefault(p => p.a.Nick == name);
        if (ap.a == null) { Err(s, "그런 가입 신청이 없습니다."); return; }
        if (g.Members.Count >= GMax) { Err(s, "길드가 가득 찼습니다."); return; }
        if (_guildOf.ContainsKey(ap.a)) { g.Applies.Remove(ap); Err(s, name + " 님은 이미 다른 길드에 들어갔습니다."); GPush(g); return; }
        GAdd(g, ap.a, "member");
        GSys(g, name + " 님이 들어왔습니다.");
        GPush(g);
    }

    [Req("greject")]
    void GReject(Session s, JsonObject m)
    {
        if (!GLead(s, out var g)) return;
        string name = Str(m, "name");
        var ap = g.Applies.FirstOrDefault(p => p.a.Nick == name);
        if (ap.a == null) { Err(s, "그런 가입 신청이 없습니다."); return; }
        g.Applies.Remove(ap);
        GPush(g);
        GSelf(ap.a);
    }

    [Req("gsay")]
    void GSay(Session s, JsonObject m)
    {
        var a = s.Account;
        string text = (Str(m, "text") ?? "").Trim();
        if (text.Length == 0) return;
        var mem = MemberOf(a);
        if (mem == null) { Err(s, "길드에 들어가 있지 않습니다."); return; }
        GLine(_guildOf[a], Face(a, new JsonObject
        {
            ["uid"] = a.Uid, ["name"] = a.Nick, ["text"] = text, ["role"] = mem.Role, ["lv"] = Lv(a), ["sys"] = false,
        }));
    }

    // gset's "name" is the notice (the settings popup sends the notice in that place).
    [Req("gset")]
    void GSet(Session s, JsonObject m)
    {
        if (!GLead(s, out var g)) return;
        string notice = (Str(m, "name") ?? "").Trim();
        if (notice.Length > 80) notice = notice.Substring(0, 80);
        g.Notice = notice;
        g.Mode = Str(m, "mode") == "apply" ? "apply" : "open";
        string emb = Str(m, "emblem");
        if (!string.IsNullOrEmpty(emb)) g.Emblem = emb;
        GSys(g, "길드 설정이 바뀌었습니다.");
        GPush(g);
    }

    // ───────── guild raid: every guild hits the same boss; a stage's hp grows by mul each stage ─────────

    (int stage, double pct, long stageHp) GStage(long dmg)
    {
        var c = GCfg["raid"] as JsonObject ?? new JsonObject();
        double hp = WL(c["hp0"], 1000), mul = WD(c["mul"], 1.5);
        int stage = 1;
        while (dmg >= hp) { dmg -= (long)hp; hp *= mul; stage++; }
        return (stage, dmg / hp, (long)hp);
    }

    int GRaidLeft(Account a)
    {
        int perDay = (int)WL((GCfg["raid"] as JsonObject)?["perDay"], 2);
        return _graidUsed.TryGetValue(a, out var u) && u.day == KDay ? Math.Max(0, perDay - u.used) : perDay;
    }

    // The raid week: open from Monday 10:00 to Sunday 22:00 (Korean time).
    static DateTimeOffset GRaidClose()
    {
        var k = KNow;
        var close = new DateTimeOffset(k.Year, k.Month, k.Day, 22, 0, 0, TimeSpan.FromHours(9));
        while (close.DayOfWeek != DayOfWeek.Sunday || close <= k) close = close.AddDays(1);
        return close;
    }
    static bool GRaidOpen(DateTimeOffset close) => DateTimeOffset.UtcNow >= close.AddDays(-6).AddHours(-12);
    // Whether the player hit this week's raid with another guild than the one they are in now.
    bool GRaidMoved(Account a, Guild mine, DateTimeOffset close)
        => mine != null && _graidWith.TryGetValue(a, out var w) && w.week == close.ToUnixTimeMilliseconds() && w.g != mine;

    JsonObject GRaidPacket(Account a)
    {
        var c = GCfg["raid"] as JsonObject ?? new JsonObject();
        _guildOf.TryGetValue(a, out var mine);
        var ranked = _guilds.Values.Where(g => g.RaidDmg > 0).OrderByDescending(g => g.RaidDmg).ToList();
        var close = GRaidClose();
        var st = GStage(mine?.RaidDmg ?? 0);
        return P("graid", "open", GRaidOpen(close), "inGuild", mine != null, "moved", GRaidMoved(a, mine, close), "openAt", close.AddDays(-6).AddHours(-12).ToUnixTimeMilliseconds(),
            "closeAt", close.ToUnixTimeMilliseconds(), "now", NowMs, "hp0", WL(c["hp0"], 1000), "dmg", mine?.RaidDmg ?? 0, "stageHp", st.stageHp,
            "boss", WS(c["boss"]) ?? "길드 보스", "bossId", WS(c["bossId"]) ?? "graid", "guildName", mine?.Name ?? "", "mul", WD(c["mul"], 1.5),
            "pct", st.pct, "left", GRaidLeft(a), "perDay", WL(c["perDay"], 2), "stage", st.stage,
            "myRank", mine == null ? 0 : ranked.IndexOf(mine) + 1,
            "rank", new JsonArray(ranked.Take(20).Select((g, i) => (JsonNode)new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name, ["emblem"] = g.Emblem, ["color"] = g.Color, ["count"] = g.Members.Count,
                ["stage"] = GStage(g.RaidDmg).stage, ["pct"] = GStage(g.RaidDmg).pct, ["rank"] = i + 1, ["dmg"] = g.RaidDmg, ["me"] = g == mine,
            }).ToArray()),
            "members", mine == null ? new JsonArray() : new JsonArray(mine.RaidBy.OrderByDescending(x => x.Value).Select(x => (JsonNode)new JsonObject { ["name"] = x.Key.Nick, ["dmg"] = x.Value }).ToArray()));
    }

    [Req("graid")]
    void GRaid(Session s, JsonObject m) => Send(s, GRaidPacket(s.Account));

    [Req("graidhit")]
    void GRaidHit(Session s, JsonObject m)
    {
        var a = s.Account;
        if (!_guildOf.TryGetValue(a, out var g)) { Err(s, "길드에 가입해야 참여할 수 있어요."); return; }
        var close = GRaidClose();
        if (!GRaidOpen(close)) { Err(s, "지금은 쉬는 시간입니다. 월요일 10시에 열립니다."); return; }
        if (GRaidMoved(a, g, close)) { Err(s, "이번 주엔 다른 길드에서 참여했어요."); return; }
        if (GRaidLeft(a) <= 0) { Err(s, "오늘은 더 도전할 수 없습니다."); return; }
        _graidWith[a] = (close.ToUnixTimeMilliseconds(), g);
        _graidUsed[a] = (KDay, _graidUsed.TryGetValue(a, out var u) && u.day == KDay ? u.used + 1 : 1);
        var c = GCfg["raid"] as JsonObject ?? new JsonObject();
        // Plain rule: a fixed number of blows of the dungeon attack.
        int hits = (int)WL(c["hits"], 5);
        var blows = Enumerable.Range(0, hits).Select(_ => Blow(a)).ToList();
        long dmg = blows.Sum(x => x.dmg), before = g.RaidDmg;
        g.RaidDmg += dmg;
        g.RaidBy[a] = (g.RaidBy.TryGetValue(a, out var had) ? had : 0) + dmg;
        // 싸우는 1분 동안 캔 골드: 채굴 속도(초당) × 60
        long gold = (long)Math.Round(WD(a.State["rate"]) * 60);
        WAddGold(a, gold);
        Send(s, WProg(a, "graidHit", new JsonObject
        {
            ["ok"] = true, ["boss"] = WS(c["boss"]) ?? "길드 보스", ["bossId"] = WS(c["bossId"]) ?? "graid", ["hp0"] = WL(c["hp0"], 1000),
            ["mul"] = WD(c["mul"], 1.5), ["before"] = before, ["after"] = g.RaidDmg, ["hits"] = hits, ["hitDmg"] = WJ(blows.Select(x => x.dmg)), ["hitCrit"] = WJ(blows.Select(x => x.crit)), ["gold"] = gold,
            ["dmg"] = dmg, ["crits"] = blows.Count(x => x.crit), ["stageFrom"] = GStage(before).stage, ["stageTo"] = GStage(g.RaidDmg).stage, ["pct"] = GStage(g.RaidDmg).pct,
        }));
        foreach (var x in g.Members) SendTo(x.A, GRaidPacket(x.A));
    }
}
