// Stands in for the game server: carts and fuel, the ore lottery and its draw recording, dungeons and the
// world raid, the tutorial gift, inquiries, maintenance and new versions (with the patch download), and
// admin commands. A chance the client shows (the crits of dungeon and raid blows) and the lotto draw are rolled with the one
// seeded Random (GameServer.Forge.cs); where the real server would roll another, a plain rule does (said where it happens).
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    // ───────── small readers and writers over the account's State ─────────

    static long WL(JsonNode n, long def = 0)
    {
        if (n is not JsonValue v) return def;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out double d)) return (long)d;
        if (v.TryGetValue(out float f)) return (long)f;
        return def;
    }
    static double WD(JsonNode n, double def = 0)
    {
        if (n is not JsonValue v) return def;
        if (v.TryGetValue(out double d)) return d;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out float f)) return f;
        return def;
    }
    static string WS(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : null;
    static JsonObject WObj(JsonObject o, string k)
    {
        if (o[k] is not JsonObject x) { x = new JsonObject(); o[k] = x; }
        return x;
    }
    static JsonArray WArr(JsonObject o, string k)
    {
        if (o[k] is not JsonArray x) { x = new JsonArray(); o[k] = x; }
        return x;
    }
    static JsonArray WJ<T>(IEnumerable<T> xs) => new(xs.Select(x => x is JsonNode n ? n : JsonValue.Create(x)).Select(x => (JsonNode)x).ToArray());

    JsonObject WCfg(string k) => _data[k] as JsonObject ?? new JsonObject();
    JsonObject WDef(string id) => (_data["items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
    string WName(string id) => WS(WDef(id)?["name"]) ?? id;

    static long WGold(Account a) => WL(a.State["gold"]);
    static void WAddGold(Account a, long d) => a.State["gold"] = WGold(a) + d;
    static JsonArray WBag(Account a) => WArr(a.State, "bag");
    static IEnumerable<JsonObject> WStacks(Account a, string id) => WBag(a).OfType<JsonObject>().Where(x => WS(x["id"]) == id);
    static bool WLocked(JsonObject st) => st["lock"] is JsonValue v && v.TryGetValue(out bool b) && b;
    /// <summary>Unlocked count of an item in the bag.</summary>
    static int WHave(Account a, string id) => WStacks(a, id).Where(x => !WLocked(x)).Sum(x => (int)WL(x["count"]));

    /// <summary>Adds n of an item to the bag (one plain stack); "gold" adds gold.</summary>
    static void WGive(Account a, string id, int n)
    {
        if (n <= 0 || string.IsNullOrEmpty(id)) return;
        if (id == "gold") { WAddGold(a, n); return; }
        var st = WStacks(a, id).FirstOrDefault(x => x["lt"] == null && x["roll"] == null && WL(x["plus"]) == 0);
        if (st != null) st["count"] = WL(st["count"]) + n;
        else WBag(a).Add(new JsonObject { ["id"] = id, ["count"] = n });
    }

    /// <summary>Takes n of an item from unlocked stacks; false (and nothing taken) if there are fewer.</summary>
    static bool WTake(Account a, string id, int n)
    {
        if (n <= 0 || WHave(a, id) < n) return false;
        var bag = WBag(a);
        foreach (var st in WStacks(a, id).Where(x => !WLocked(x)).ToList())
        {
            int c = (int)WL(st["count"]);
            int k = Math.Min(c, n);
            n -= k;
            if (c - k <= 0) bag.Remove(st); else st["count"] = c - k;
            if (n == 0) break;
        }
        return true;
    }

    static bool WTrue(JsonNode n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>A prog packet after an action: the whole state plus act and its result field.</summary>
    JsonObject WProg(Account a, string act, JsonNode res)
    {
        var o = Prog(a, false);
        if (act != null)
        {
            o["act"] = act;
            if (res != null) o[act] = res;
        }
        return o;
    }

    void SendTo(Account a, JsonObject o) { foreach (var x in SessionsOf(a).ToList()) Send(x, (JsonObject)o.DeepClone()); }
    void SendAll(JsonObject o) { foreach (var x in _sessions.Where(x => x.Account != null).ToList()) Send(x, (JsonObject)o.DeepClone()); }
    static JsonObject Only(string text) => P("sys", "text", text, "only", true);

    // ───────── kept fresh in every prog (called from Prog) ─────────

    System.Threading.Timer _wClock;

    /// <summary>Brings the computed parts of the state up to now: cart ripeness, fuel table, attendance day, titles
    /// and quests, codex (the dungeon view follows the options, in StateExtras). Also starts the one-second clock
    /// (robberies, draws, raid).</summary>
    void WFresh(Account a)
    {
        _wClock ??= new System.Threading.Timer(_ => { lock (_gate) { if (_http != null) WPulse(); } }, null, 1000, 1000);
        WDayTurn(a);
        WCartFresh(a);
        WFuelFresh(a);
        ProfileFresh(a);
    }

    void WPulse()
    {
        WRobDue();
        LottoDue();
        RaidDue();
    }

    // A new (Korean) day resets the daily counts.
    static string KDay => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd");
    void WDayTurn(Account a)
    {
        if (WS(a.State["day"]) == KDay) return;
        bool first = a.State["day"] == null;
        a.State["day"] = KDay;
        a.State["days"] = WL(a.State["days"]) + 1;
        // The day's full-rate mining time comes back (Derive refills both from start.player).
        a.State.Remove("fullLeft");
        a.State.Remove("eff");
        var dv = WObj(a.State, "dungeon");
        dv["left"] = WL(WCfg("dungeon")["perDay"], 3);
        dv["raidLeft"] = WL(WCfg("raid")["perDay"], 1);
        var disp = WObj(a.State, "dispatch");
        var c = WCfg("cart");
        disp["robLeft"] = WL(c["robPerDay"], 3);
        disp["blockLeft"] = WL(c["blockPerDay"], 3);
        disp["robbedToday"] = 0;
        ProfileDayTurn(a, first);
    }

    // ───────── 12 carts: collect, block, rob; fuel ─────────

    sealed class Rob { public Account Thief, Owner; public long Until; }
    readonly List<Rob> _robs = new();

    JsonObject WDispatch(Account a)
    {
        var d = WObj(a.State, "dispatch");
        var c = WCfg("cart");
        d["robPerDay"] = WL(c["robPerDay"], 3);
        d["blockPerDay"] = WL(c["blockPerDay"], 3);
        d["robbedPerDay"] = WL(c["robbedPerDay"], 3);
        d["robShare"] = WD(c["robShare"], 0.3);
        d["matureFrom"] = WD(c["matureFrom"], 0.5);
        d["robAfterMin"] = WL(c["robAfterMin"], 60);
        d["robGraceMin"] = WL(c["robGraceMin"], 5);
        // The stand-in's first dispatch return: a new account finds its cart already loaded.
        if (d["cartSeeded"] == null)
        {
            d["cartSeeded"] = true;
            if (c["start"] is JsonArray seed && seed.Count > 0)
                d["cart"] = new JsonObject
                {
                    ["items"] = seed.DeepClone(),
                    ["at"] = NowSec - WL(c["startAgeMin"], 0) * 60,
                    ["matureMin"] = WL(c["matureMin"], 120),
                };
        }
        return d;
    }

    /// <summary>Loads items into the account's cart (a dispatch coming back); starts ripening if it was empty.</summary>
    internal void CartLoad(Account a, string id, int n)
    {
        var d = WDispatch(a);
        if (d["cart"] is not JsonObject cart)
        {
            cart = new JsonObject { ["items"] = new JsonArray(), ["at"] = NowSec, ["matureMin"] = WL(WCfg("cart")["matureMin"], 120) };
            d["cart"] = cart;
        }
        var items = WArr(cart, "items");
        var row = items.OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
        if (row != null) row["n"] = WL(row["n"]) + n;
        else items.Add(new JsonObject { ["id"] = id, ["n"] = n });
    }

    void WCartFresh(Account a)
    {
        var d = WDispatch(a);
        if (d["cart"] is not JsonObject cart) return;
        long aged = Math.Max(0, NowSec - WL(cart["at"]));
        int matureMin = (int)Math.Max(1, WL(cart["matureMin"], 120));
        double mature = Math.Min(1.0, aged / (matureMin * 60.0));
        cart["agedSec"] = aged;
        cart["mature"] = Math.Round(mature, 3);
        cart["robbable"] = aged >= WL(d["robAfterMin"]) * 60 && mature >= WD(d["matureFrom"]);
        var rob = _robs.FirstOrDefault(r => r.Owner == a);
        cart["rob"] = rob == null ? null : new JsonObject { ["name"] = rob.Thief.Nick, ["leftSec"] = Math.Max(0, (rob.Until - NowMs + 999) / 1000) };
    }

    static int WCartCount(JsonObject cart) => cart?["items"] is JsonArray it ? it.OfType<JsonObject>().Sum(x => (int)WL(x["n"])) : 0;

    // The carts of everyone else: who has one, how ripe, and whether it can be robbed now.
    JsonArray CartRows(Account me)
    {
        var rows = new JsonArray();
        foreach (var o in _byName.Values.Where(x => x != me))
        {
            WCartFresh(o);
            var d = WDispatch(o);
            if (d["cart"] is not JsonObject cart || WCartCount(cart) == 0) continue;
            var mine = _robs.FirstOrDefault(r => r.Thief == me && r.Owner == o);
            long aged = WL(cart["agedSec"]);
            long wait = Math.Max(0, WL(d["robAfterMin"]) * 60 - aged);
            bool busy = _robs.Any(r => r.Owner == o);
            bool can = WTrue(cart["robbable"]) && !busy && WL(d["robbedToday"]) < WL(d["robbedPerDay"]);
            rows.Add(new JsonObject
            {
                ["name"] = o.Nick,
                ["why"] = busy ? "누가 뒤지는 중" : can ? "" : wait > 0 ? "아직 설익음" : "오늘은 더 못 털어요",
                ["n"] = WCartCount(cart),
                ["agedSec"] = aged,
                ["waitSec"] = wait,
                ["can"] = can,
                ["mine"] = mine != null,
                ["mineLeftSec"] = mine == null ? 0 : Math.Max(0, (mine.Until - NowMs) / 1000),
            });
        }
        return rows;
    }

    [Req("carts")]
    void Carts(Session s, JsonObject m)
    {
        var o = Prog(s.Account, false);
        o["carts"] = CartRows(s.Account);
        Send(s, o);
    }

    [Req("cartcollect")]
    void CartCollect(Session s, JsonObject m)
    {
        var a = s.Account;
        WCartFresh(a);
        var d = WDispatch(a);
        if (d["cart"] is not JsonObject cart || WCartCount(cart) == 0) { Err(s, "광차가 비었습니다."); return; }
        double mature = WD(cart["mature"]);
        var got = new JsonArray();
        // Collecting early gives the ripe share of each pile (rounded down, at least one).
        foreach (var it in cart["items"].AsArray().OfType<JsonObject>())
        {
            int n = Math.Max(1, (int)Math.Floor(WL(it["n"]) * mature));
            WGive(a, WS(it["id"]), n);
            got.Add(new JsonObject { ["id"] = WS(it["id"]), ["n"] = n });
        }
        d["cart"] = null;
        // A robbery under way comes to nothing.
        foreach (var r in _robs.Where(r => r.Owner == a).ToList())
        {
            _robs.Remove(r);
            SendTo(r.Thief, WRobTook(r.Thief, a.Nick, new JsonArray()));
        }
        Send(s, WProg(a, "cartGot", new JsonObject { ["ok"] = true, ["items"] = got, ["mature"] = mature }));
    }

    [Req("cartblock")]
    void CartBlock(Session s, JsonObject m)
    {
        var a = s.Account;
        var d = WDispatch(a);
        var rob = _robs.FirstOrDefault(r => r.Owner == a);
        if (rob == null) { Err(s, "지금 광차를 뒤지는 사람이 없습니다."); return; }
        if (WL(d["blockLeft"]) <= 0) { Err(s, "오늘은 더 막을 수 없습니다."); return; }
        d["blockLeft"] = WL(d["blockLeft"]) - 1;
        _robs.Remove(rob);
        SendTo(rob.Thief, WRobTook(rob.Thief, a.Nick, new JsonArray()));
        Send(s, WProg(a, "robBlocked", new JsonObject { ["name"] = rob.Thief.Nick }));
    }

    [Req("rob")]
    void RobCart(Session s, JsonObject m)
    {
        var a = s.Account;
        string name = (Str(m, "name") ?? "").Trim();
        var o = _byName.Values.FirstOrDefault(x => x.Nick == name);
        if (o == null || o == a) { Err(s, "그 광차는 없습니다."); return; }
        var d = WDispatch(a);
        if (WL(d["robLeft"]) <= 0) { Err(s, "오늘은 더 털 수 없습니다."); return; }
        if (_robs.Any(r => r.Thief == a)) { Err(s, "이미 다른 광차를 뒤지는 중입니다."); return; }
        var row = CartRows(a).OfType<JsonObject>().FirstOrDefault(x => WS(x["name"]) == o.Nick);
        if (row == null || !WTrue(row["can"])) { Err(s, "지금은 그 광차를 털 수 없습니다."); return; }
        d["robLeft"] = WL(d["robLeft"]) - 1;
        var od = WDispatch(o);
        od["robbedToday"] = WL(od["robbedToday"]) + 1;
        var rob = new Rob { Thief = a, Owner = o, Until = NowMs + WL(d["robGraceMin"], 5) * 60_000 };
        _robs.Add(rob);
        SendTo(o, Prog(o, false));
        var p = WProg(a, "robStarted", new JsonObject { ["name"] = o.Nick, ["until"] = rob.Until });
        p["carts"] = CartRows(a);
        Send(s, p);
    }

    // Empty-handed (blocked, or the cart was collected first), the thief gets today's try back, as their card says.
    JsonObject WRobTook(Account thief, string owner, JsonArray items)
    {
        if (items.Count == 0) WDispatch(thief)["robLeft"] = WL(WDispatch(thief)["robLeft"]) + 1;
        return WProg(thief, "robTook", new JsonObject { ["name"] = owner, ["until"] = NowMs, ["items"] = items });
    }

    // A robbery that was not blocked in time takes robShare of the biggest pile.
    void WRobDue()
    {
        foreach (var r in _robs.Where(r => r.Until <= NowMs).ToList())
        {
            _robs.Remove(r);
            var od = WDispatch(r.Owner);
            var took = new JsonArray();
            if (od["cart"] is JsonObject cart && cart["items"] is JsonArray items && items.Count > 0)
            {
                var pile = items.OfType<JsonObject>().OrderByDescending(x => WL(x["n"])).First();
                int n = Math.Max(1, (int)Math.Floor(WL(pile["n"]) * WD(od["robShare"], 0.3)));
                pile["n"] = WL(pile["n"]) - n;
                if (WL(pile["n"]) <= 0) items.Remove(pile);
                WGive(r.Thief, WS(pile["id"]), n);
                took.Add(new JsonObject { ["id"] = WS(pile["id"]), ["n"] = n });
                SendTo(r.Owner, Only(r.Thief.Nick + " 님이 광차에서 " + WName(WS(pile["id"])) + " " + n + "개를 가져갔습니다."));
            }
            SendTo(r.Owner, Prog(r.Owner, false));
            SendTo(r.Thief, WRobTook(r.Thief, r.Owner.Nick, took));
        }
    }

    void WFuelFresh(Account a)
    {
        var c = WCfg("fuel");
        var f = WObj(a.State, "fuel");
        f["mul"] = WD(c["mul"], 1.5);
        f["capH"] = WL(c["capH"], 12);
        if (f["until"] == null) f["until"] = 0;
        var table = new JsonArray();
        if (c["table"] is JsonArray rows)
            foreach (var r in rows.OfType<JsonObject>())
                table.Add(new JsonObject { ["id"] = WS(r["id"]), ["n"] = WL(r["n"]), ["hours"] = WD(r["hours"]), ["have"] = WHave(a, WS(r["id"])) });
        f["table"] = table;
    }

    [Req("fuel")]
    void Fuel(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        int times = Math.Max(1, Int(m, "n", 1));
        WFuelFresh(a);
        var f = a.State["fuel"].AsObject();
        var row = f["table"].AsArray().OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
        if (row == null) { Err(s, "화로에 넣을 수 없는 것입니다."); return; }
        int need = (int)WL(row["n"]) * times;
        long from = Math.Max(NowMs, WL(f["until"]));
        long until = from + (long)(WD(row["hours"]) * times * 3_600_000);
        if (until - NowMs > WL(f["capH"]) * 3_600_000 + 1000) { Err(s, "화로가 가득 찼습니다. " + WL(f["capH"]) + "시간까지만 쌓입니다."); return; }
        if (!WTake(a, id, need)) { Err(s, WName(id) + "이(가) 모자랍니다."); return; }
        f["until"] = until;
        Send(s, WProg(a, "fueled", new JsonObject { ["ok"] = true, ["id"] = id, ["used"] = need }));
    }

    // ───────── 13 lotto: buy, draw, replay ─────────

    sealed class LottoRound { public int R; public long At; public long Carry; public readonly List<(Account a, int[] pick)> Tickets = new(); }
    LottoRound _lotto;
    JsonObject _lottoLast;        // last draw: LottoLast fields plus race/stage
    readonly Dictionary<Account, List<int[]>> _lottoLastMine = new();

    // Draws happen weekly at Sunday 21:00 (Korean time); the round is named after its draw day.
    static DateTimeOffset NextDraw(DateTimeOffset after)
    {
        var k = after.ToOffset(TimeSpan.FromHours(9));
        var d = new DateTimeOffset(k.Year, k.Month, k.Day, 21, 0, 0, TimeSpan.FromHours(9));
        while (d.DayOfWeek != DayOfWeek.Sunday || d <= k) d = d.AddDays(1);
        return d;
    }
    static int RoundOf(DateTimeOffset draw) => draw.Year * 10000 + draw.Month * 100 + draw.Day;
    static string LottoLabel(int r) => r <= 0 ? "광석 복권" : (r / 100 % 100) + "월 " + (int)Math.Ceiling(r % 100 / 7.0) + "주차";

    LottoRound LottoNow()
    {
        if (_lotto == null)
        {
            var next = NextDraw(DateTimeOffset.UtcNow);
            _lotto = new LottoRound { R = RoundOf(next), At = next.ToUnixTimeSeconds(), Carry = WL(WCfg("lotto")["seed"], 5000) };
            // The stand-in comes up with last week's draw already done (nobody played), so a replay is there.
            var before = next.AddDays(-7);
            LottoDraw(new LottoRound { R = RoundOf(before), At = before.ToUnixTimeSeconds() }, false);
        }
        return _lotto;
    }

    long LottoPot(LottoRound r) => r.Carry + (long)(r.Tickets.Count * WL(WCfg("lotto")["price"], 100) * WD(WCfg("lotto")["potShare"], 0.8));

    JsonArray LottoMine(Account a) => WJ(_lottoLastMine.TryGetValue(a, out var mine) ? mine.Select(x => string.Join(",", x)) : Enumerable.Empty<string>());

    JsonObject LottoView(Account a)
    {
        var c = WCfg("lotto");
        var r = LottoNow();
        long pot = LottoPot(r);
        double s2 = WD(c["share2"], 0.15), s3 = WD(c["share3"], 0.1);
        var v = new JsonObject
        {
            ["r"] = r.R, ["label"] = LottoLabel(r.R), ["pot"] = pot, ["carry"] = r.Carry, ["n"] = r.Tickets.Count,
            ["at"] = r.At, ["drawAt"] = r.At * 1000, ["price"] = WL(c["price"], 100), ["perWeek"] = WL(c["perWeek"], 5),
            ["mine"] = WJ(r.Tickets.Where(t => t.a == a).Select(t => string.Join(",", t.pick))),
            ["p1"] = (long)(pot * (1 - s2 - s3)), ["p2"] = (long)(pot * s2), ["p3"] = (long)(pot * s3),
            ["share2"] = s2, ["share3"] = s3,
        };
        if (c["ores"] is JsonArray ores && ores.Count == 10) v["ores"] = ores.DeepClone();
        if (_lottoLast != null)
        {
            var last = new JsonObject();
            foreach (var k in new[] { "r", "label", "pending", "win", "bonus", "per", "win2", "cnt", "names", "carryNext" })
                last[k] = _lottoLast[k]?.DeepClone();
            last["mine"] = LottoMine(a);
            v["last"] = last;
        }
        return v;
    }

    [Req("lotto")]
    void Lotto(Session s, JsonObject m) => Send(s, P("lotto", "ev", "view", "v", LottoView(s.Account)));

    [Req("lottobuy")]
    void LottoBuy(Session s, JsonObject m)
    {
        var pick = (m["pick"] as JsonArray)?.Select(x => (int)WL(x, -1)).ToArray();
        LottoBuy(s, pick);
    }

    // Chat commands ("!로또 구매 3,0,7,1,9" is the lottery purchase).
    [Req("cmd")]
    void Cmd(Session s, JsonObject m)
    {
        string text = (Str(m, "text") ?? "").Trim();
        const string buy = "!로또 구매";
        if (text.StartsWith(buy))
        {
            var parts = text.Substring(buy.Length).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            LottoBuy(s, parts.Select(x => int.TryParse(x, out int i) ? i : -1).ToArray());
            return;
        }
        Err(s, "모르는 명령입니다: " + text);
    }

    void LottoBuy(Session s, int[] pick)
    {
        var a = s.Account;
        var c = WCfg("lotto");
        var r = LottoNow();
        if (pick == null || pick.Length != 5 || pick.Any(x => x < 0 || x > 9) || pick.Distinct().Count() != 5) { Err(s, "광석 10종 중 서로 다른 5개를 골라 주세요."); return; }
        int bought = r.Tickets.Count(t => t.a == a);
        int perWeek = (int)WL(c["perWeek"], 5);
        if (bought >= perWeek) { Err(s, "이번 주 복권은 다 샀습니다."); return; }
        long price = WL(c["price"], 100);
        if (WGold(a) < price) { Err(s, "골드가 모자랍니다."); return; }
        WAddGold(a, -price);
        r.Tickets.Add((a, pick));
        WBag(a).Add(new JsonObject { ["id"] = "lotto_ticket", ["count"] = 1, ["lt"] = WJ(pick), ["lr"] = r.R });
        Send(s, WProg(a, "lottoBought", new JsonObject { ["ok"] = true, ["label"] = LottoLabel(r.R), ["left"] = perWeek - bought - 1 }));
        Send(s, P("lotto", "ev", "view", "v", LottoView(a)));
    }

    [Req("lottorace")]
    void LottoRace(Session s, JsonObject m)
    {
        LottoNow();
        Send(s, P("lottorace", "label", _lottoLast["label"]?.DeepClone(), "pot", _lottoLast["pot"]?.DeepClone(),
            "mine", LottoMine(s.Account), "race", _lottoLast["race"]?.DeepClone(), "stage", _lottoLast["stage"]?.DeepClone()));
    }

    void LottoDue(bool now = false)
    {
        var r = LottoNow();
        if (!now && NowSec < r.At) return;
        LottoDraw(r, true);
        var next = NextDraw(DateTimeOffset.FromUnixTimeSeconds(r.At));
        _lotto = new LottoRound { R = RoundOf(next), At = next.ToUnixTimeSeconds(), Carry = WL(_lottoLast["carryNext"]) };
        foreach (var x in _sessions.Where(x => x.Account != null).ToList())
            Send(x, P("lotto", "ev", "draw", "v", LottoView(x.Account)));
    }

    // The draw: ten ore balls race down a short track. Plain rule instead of physics: the balls reach
    // the line in the order of a shuffle by the one Random; the first five win, the sixth is
    // the bonus. The recording (40 bytes a frame: ten balls × Int16 x, Int16 y, half units) is made
    // from that order.
    void LottoDraw(LottoRound r, bool announce)
    {
        var c = WCfg("lotto");
        var order = Enumerable.Range(0, 10).OrderBy(_ => Rng.Next()).ToArray();
        var win = order.Take(5).ToArray();
        int bonus = order[5];
        long pot = LottoPot(r);
        double s2 = WD(c["share2"], 0.15), s3 = WD(c["share3"], 0.1);
        long[] share = { 0, (long)(pot * (1 - s2 - s3)), (long)(pot * s2), (long)(pot * s3) };
        var byRank = new List<(Account a, int[] pick)>[4];
        for (int i = 0; i < 4; i++) byRank[i] = new();
        _lottoLastMine.Clear();
        foreach (var t in r.Tickets)
        {
            int hit = t.pick.Count(x => win.Contains(x));
            int rank = hit == 5 ? 1 : hit == 4 ? (t.pick.Contains(bonus) ? 2 : 3) : 0;
            byRank[rank].Add(t);
            if (!_lottoLastMine.TryGetValue(t.a, out var l)) _lottoLastMine[t.a] = l = new();
            l.Add(t.pick);
        }
        var per = new long[4];
        var cnt = new int[4];
        long carry = 0;
        for (int k = 1; k <= 3; k++)
        {
            cnt[k] = byRank[k].Count;
            if (cnt[k] == 0) { carry += share[k]; continue; }
            per[k] = share[k] / cnt[k];
            foreach (var t in byRank[k])
            {
                WAddGold(t.a, per[k]);
                SendTo(t.a, Only("광석 복권 " + LottoLabel(r.R) + " " + k + "등! " + per[k].ToString("N0") + " 골드를 받았습니다."));
            }
        }
        const int fps = 30, frames = 150;
        var done = new int[10];
        for (int i = 0; i < 10; i++) done[order[i]] = 45 + i * 9;
        var rec = new byte[frames * 40];
        const float fin = 560f, w = 320f;
        for (int f = 0; f < frames; f++)
            for (int b = 0; b < 10; b++)
            {
                float x = 20 + b * 31;
                float y = f >= done[b] ? fin + (f - done[b]) * 2f : fin * f / done[b];
                int q = (f * 20 + b * 2) * 2;
                BitConverter.TryWriteBytes(new Span<byte>(rec, q, 2), (short)(x * 2));
                BitConverter.TryWriteBytes(new Span<byte>(rec, q + 2, 2), (short)(y * 2));
            }
        var names1 = byRank[1].Select(t => t.a.Nick).Distinct().ToArray();
        var names2 = byRank[2].Select(t => t.a.Nick).Distinct().ToArray();
        _lottoLast = new JsonObject
        {
            ["r"] = r.R, ["label"] = LottoLabel(r.R), ["pending"] = false, ["win"] = WJ(win), ["bonus"] = bonus,
            ["per"] = WJ(per), ["win2"] = WJ(cnt), ["cnt"] = WJ(cnt), ["names"] = WJ(names1), ["carryNext"] = carry, ["pot"] = pot,
            ["race"] = new JsonObject
            {
                ["rec"] = Convert.ToBase64String(rec), ["frames"] = frames, ["fps"] = fps, ["yOff"] = 0,
                ["done"] = WJ(done), ["order"] = WJ(order), ["broke"] = new JsonArray(),
            },
            ["stage"] = new JsonObject
            {
                ["w"] = w, ["r"] = 8, ["fin"] = fin,
                ["segs"] = new JsonArray(
                    new JsonObject { ["k"] = "wall", ["a"] = 4, ["b"] = -100, ["c"] = 4, ["d"] = fin + 40 },
                    new JsonObject { ["k"] = "wall", ["a"] = w - 4, ["b"] = -100, ["c"] = w - 4, ["d"] = fin + 40 },
                    new JsonObject { ["k"] = "pin", ["a"] = w / 2, ["b"] = fin / 2, ["r"] = 6 },
                    new JsonObject { ["k"] = "roll", ["a"] = w / 2, ["b"] = fin / 4, ["r"] = 14, ["v"] = 3 },
                    new JsonObject { ["k"] = "brick", ["a"] = 40, ["b"] = fin * 3 / 4, ["c"] = 120 }),
                ["water"] = new JsonArray(), ["sw"] = new JsonArray(),
            },
        };
        if (!announce) return;
        SendAll(P("sys", "shout", new JsonObject
        {
            ["kind"] = "lotto", ["title"] = LottoLabel(r.R), ["name"] = string.Join(", ", names1), ["lnames2"] = string.Join(", ", names2),
            ["lwin"] = string.Join(",", win), ["lbonus"] = bonus, ["lcnt"] = string.Join(",", cnt), ["lper"] = string.Join(",", per), ["lcarry"] = carry,
        }));
    }

    // ───────── 14 dungeons and the world raid ─────────

    void WDungeonFresh(Account a)
    {
        var c = WCfg("dungeon");
        var dv = WObj(a.State, "dungeon");
        dv["perDay"] = WL(c["perDay"], 3);
        dv["timeSec"] = WL(c["timeSec"], 60);
        dv["atk"] = OptTotal(a.State["opts"], 0);          // 공격력은 골드 획득량, 크리는 크리티컬 확률
        dv["crit"] = OptTotal(a.State["opts"], 1) / 100;
        dv["critMul"] = WD(c["critMul"], 2);
        dv["raidPerDay"] = WL(WCfg("raid")["perDay"], 1);
        dv["tickets"] = WHave(a, "tk_dungeon");
        var best = WObj(a.State, "dungeonBest");
        var list = new JsonArray();
        if (c["list"] is JsonArray rows)
            foreach (var r in rows.OfType<JsonObject>())
            {
                var x = (JsonObject)r.DeepClone();
                var b = best[WS(r["id"])] as JsonObject;
                x["last"] = WD(b?["last"]);
                x["best"] = WD(b?["best"]);
                list.Add(x);
            }
        dv["list"] = list;
    }

    [Req("dungeon")]
    void Dungeon(Session s, JsonObject m)
    {
        var a = s.Account;
        WDungeonFresh(a);
        var dv = a.State["dungeon"].AsObject();
        string id = Str(m, "id");
        var d = dv["list"].AsArray().OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
        if (d == null) { Err(s, "없는 던전입니다."); return; }
        bool free = WL(dv["left"]) > 0;
        if (!free && !WTake(a, "tk_dungeon", 1)) { Err(s, "오늘은 더 들어갈 수 없습니다. 입장권이 있으면 한 번 더."); return; }
        if (free) dv["left"] = WL(dv["left"]) - 1;
        // Plain rule: every second lands one blow, until the boss falls or time runs out.
        long hp = WL(d["hp"]);
        int limit = (int)WL(dv["timeSec"], 60);
        var dmg = new List<long>();
        long dealt = 0;
        while (dealt < hp && dmg.Count < limit) { long h = Blow(a).dmg; dmg.Add(h); dealt += h; }
        dealt = Math.Min(dealt, hp);
        bool win = dealt >= hp;
        double ratio = hp > 0 ? (double)dealt / hp : 0;
        long gold = WL(d["gold"]);
        if (win) WAddGold(a, gold);
        if (d["rewards"] is JsonArray rw)
            foreach (var r in rw.OfType<JsonObject>())
                if (ratio >= WD(r["min"])) { WGive(a, WS(r["id"]), (int)WL(r["n"], 1)); NewsDrop(s, "dungeon", WS(r["id"]), WS(d["name"])); }
        var best = WObj(WObj(a.State, "dungeonBest"), id);
        best["last"] = ratio;   // the share of the boss's hp taken, 0–1
        best["best"] = Math.Max(WD(best["best"]), ratio);
        Send(s, WProg(a, "dungeonDone", new JsonObject
        {
            ["ok"] = true, ["win"] = win, ["id"] = id, ["name"] = WS(d["name"]), ["boss"] = WS(d["boss"]), ["hp"] = hp,
            ["dmg"] = WJ(dmg), ["dealt"] = dealt, ["ratio"] = ratio, ["seconds"] = dmg.Count, ["gold"] = win ? gold : 0,
        }));
    }

    /// <summary>One blow of the player's attack (its gold gain): a crit (× critMul) at its crit chance, as the dungeon view shows.</summary>
    (long dmg, bool crit) Blow(Account a)
    {
        bool crit = Rng.NextDouble() * 100 < OptTotal(a.State["opts"], 1);
        return ((long)Math.Round(OptTotal(a.State["opts"], 0) * (crit ? WD(WCfg("dungeon")["critMul"], 2) : 1)), crit);
    }

    // One dragon for the whole server; it flees if not slain within `hours`, and wakes again an hour after it falls or flees.
    long _raidHp = -1, _raidNextAt, _raidUntil;
    bool _raidFled;
    int _raidN = 1;
    string _raidLast;
    readonly Dictionary<string, long> _raidDmg = new();

    void RaidDue()
    {
        if (_raidHp > 0 && NowMs >= _raidUntil)
        {
            _raidFled = true;
            _raidNextAt = NowMs + 3_600_000;
            SendAll(P("sys", "shout", new JsonObject { ["kind"] = "raid", ["ev"] = "flee", ["boss"] = WS(WCfg("raid")["boss"]), ["hp"] = _raidHp, ["hpMax"] = WL(WCfg("raid")["hp"], 1000), ["nextAt"] = _raidNextAt }));
            _raidHp = 0;
        }
        if (_raidHp < 0 || (_raidHp == 0 && NowMs >= _raidNextAt))
        {
            bool wake = _raidHp == 0;
            _raidHp = WL(WCfg("raid")["hp"], 1000);
            _raidUntil = NowMs + (long)(WD(WCfg("raid")["hours"], 24) * 3_600_000);
            _raidFled = false;
            _raidDmg.Clear();
            if (wake)
            {
                _raidN++;
                SendAll(P("sys", "shout", new JsonObject { ["kind"] = "raid", ["ev"] = "spawn", ["boss"] = WS(WCfg("raid")["boss"]), ["hp"] = _raidHp, ["hpMax"] = _raidHp }));
            }
        }
    }

    JsonObject RaidPacket(Account a)
    {
        RaidDue();
        var c = WCfg("raid");
        long hpMax = WL(c["hp"], 1000);
        long total = Math.Max(1, _raidDmg.Values.Sum());
        var top = _raidDmg.OrderByDescending(x => x.Value).Take(10).ToList();
        long my = _raidDmg.TryGetValue(a.Nick, out var md) ? md : 0;
        int myRank = my > 0 ? _raidDmg.OrderByDescending(x => x.Value).ToList().FindIndex(x => x.Key == a.Nick) + 1 : 0;
        return P("raid", "alive", _raidHp > 0, "name", WS(c["name"]) ?? "월드 레이드", "boss", WS(c["boss"]) ?? "흑요석 드래곤", "n", _raidN,
            "hp", _raidHp, "hpMax", hpMax, "phase", 0, "phaseName", WS(c["phases"]?[0]?["name"]) ?? "", "phases", c["phases"]?.DeepClone() ?? new JsonArray(),
            "killedAt", _raidHp == 0 && !_raidFled ? _raidNextAt - 3_600_000 : 0, "nextAt", _raidHp == 0 ? _raidNextAt : 0, "until", _raidUntil,
            "myDmg", my, "myShare", (double)my / total, "myRank", myRank, "joined", _raidDmg.Count,
            "top", new JsonArray(top.Select(x => (JsonNode)new JsonObject { ["name"] = x.Key, ["dmg"] = x.Value, ["share"] = (double)x.Value / total }).ToArray()),
            "lastName", _raidLast, "rewards", WJ((c["rewards"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(r => new JsonObject { ["tag"] = r["tag"]?.DeepClone(), ["items"] = r["items"]?.DeepClone() })));
    }

    // The kill: everyone who hit gets the first reward row whose `min` share they reach, told like the mailbox
    // (`mailed`), and the kill is announced.
    void RaidPay(long sum)
    {
        var c = WCfg("raid");
        var rows = (c["rewards"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        foreach (var (nick, dmg) in _raidDmg)
        {
            var who = FindAccount(nick);
            var row = rows.FirstOrDefault(r => (double)dmg / sum >= WD(r["min"]));
            if (who == null || row == null) continue;
            var lines = new JsonArray();
            foreach (var it in (row["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                WGive(who, WS(it["id"]), (int)WL(it["n"], 1));
                lines.Add((WS(c["boss"]) ?? "용") + " 처치 보상 [" + WS(row["tag"]) + "] " + WName(WS(it["id"])) + " ×" + WL(it["n"], 1));
            }
            var o = Prog(who, false);
            o["mailed"] = lines;
            SendTo(who, o);
        }
        var top = _raidDmg.OrderByDescending(x => x.Value).Take(3)
            .Select(x => new JsonObject { ["name"] = x.Key, ["dmg"] = x.Value, ["share"] = (double)x.Value / sum });
        SendAll(P("sys", "shout", new JsonObject { ["kind"] = "raid", ["ev"] = "kill", ["boss"] = WS(c["boss"]), ["top"] = WJ(top), ["last"] = _raidLast, ["joined"] = _raidDmg.Count }));
    }

    [Req("raidview")]
    void RaidView(Session s, JsonObject m) => Send(s, RaidPacket(s.Account));

    [Req("raid")]
    void Raid(Session s, JsonObject m)
    {
        var a = s.Account;
        RaidDue();
        WDungeonFresh(a);
        var dv = a.State["dungeon"].AsObject();
        if (_raidHp <= 0) { Err(s, "용이 잠들어 있습니다."); return; }
        bool free = WL(dv["raidLeft"]) > 0;
        if (!free && !WTake(a, "tk_dungeon", 1)) { Err(s, "오늘은 더 도전할 수 없습니다."); return; }
        if (free) dv["raidLeft"] = WL(dv["raidLeft"]) - 1;
        var c = WCfg("raid");
        long hpMax = WL(c["hp"], 1000);
        // Plain rule: a fixed number of blows.
        int hits = (int)WL(c["hits"], 5);
        long before = _raidHp;
        var dmg = new JsonArray(); var crits = new JsonArray();
        long total = 0;
        for (int i = 0; i < hits && _raidHp > 0; i++)
        {
            var (b, crit) = Blow(a);
            long h = Math.Min(b, _raidHp);
            crits.Add(crit);
            _raidHp -= h;
            total += h;
            dmg.Add(new JsonObject { ["amt"] = h });
        }
        _raidDmg[a.Nick] = (_raidDmg.TryGetValue(a.Nick, out var had) ? had : 0) + total;
        bool killed = _raidHp == 0;
        long gold = WL(c["gold"], 100);
        WAddGold(a, gold);
        long sum = Math.Max(1, _raidDmg.Values.Sum());
        if (killed)
        {
            _raidLast = a.Nick;
            _raidNextAt = NowMs + 3_600_000;
            RaidPay(sum);
        }
        int rank = _raidDmg.OrderByDescending(x => x.Value).ToList().FindIndex(x => x.Key == a.Nick) + 1;
        Send(s, WProg(a, "raidDone", new JsonObject
        {
            ["ok"] = true, ["killed"] = killed, ["name"] = WS(c["name"]) ?? "월드 레이드", ["boss"] = WS(c["boss"]) ?? "흑요석 드래곤",
            ["hpBefore"] = before, ["hpAfter"] = _raidHp, ["hpMax"] = hpMax, ["dmg"] = dmg, ["crits"] = crits,
            ["total"] = total, ["myDmg"] = _raidDmg[a.Nick], ["myShare"] = (double)_raidDmg[a.Nick] / sum, ["rank"] = rank,
            ["joined"] = _raidDmg.Count, ["gold"] = gold, ["seconds"] = dmg.Count, ["phaseFrom"] = 0, ["phaseTo"] = 0,
        }));
        foreach (var x in _sessions.Where(x => x.Account != null).ToList()) Send(x, RaidPacket(x.Account));
    }

    // ───────── 18 tutorial ─────────

    readonly HashSet<Account> _tutChest = new();   // the next chest they open is the tutorial's (a near miss)
    readonly HashSet<Account> _tutRun = new();     // the tutorial has started once

    // The tutorial's first run: one free try at enhancing (tutEnh) and a chest to open; a replay arms neither.
    [Req("tutorial")]
    void Tutorial(Session s, JsonObject m)
    {
        var a = s.Account;
        if (_tutRun.Add(a))
        {
            a.State["tutEnh"] = true;
            _tutChest.Add(a);
            if (WHave(a, "chest") == 0) WGive(a, "chest", 1);
        }
        Send(s, Prog(a, false));
    }

    // ───────── 17 inquiry ─────────

    readonly List<JsonObject> _inquiries = new();

    [Req("inquiry")]
    void Inquiry(Session s, JsonObject m)
    {
        string text = (Str(m, "text") ?? "").Trim();
        if (text.Length == 0) { Err(s, "내용을 적어주세요."); return; }
        if (text.Length > 500) text = text.Substring(0, 500);
        string kind = Str(m, "kind") == "건의" ? "건의" : "문의";
        _inquiries.Add(new JsonObject { ["name"] = s.Account.Nick, ["kind"] = kind, ["text"] = text, ["at"] = NowMs });
        Send(s, Only(kind + "를 보냈습니다. 운영자가 읽고 답을 드립니다."));
    }

    // ───────── 19 maintenance, versions, the patch download ─────────

    bool _maint;
    string _maintReason;
    readonly Dictionary<Session, Account> _maintWait = new();   // 점검으로 나간 접속: 점검이 끝나면 다시 들인다

    /// <summary>Starts or ends maintenance (the stand-in's operator switch): everyone is told; while on,
    /// nobody gets in; when it ends, the connections it kept out are let in again.</summary>
    public void Maintenance(bool on, string reason = null)
    {
        lock (_gate)
        {
            _maint = on;
            _maintReason = reason;
            foreach (var x in _sessions.ToList())
            {
                if (on) Send(x, P("maint", "reason", reason ?? ""));
                else Send(x, P("state", "maintenance", false, "version", (string)_data["version"] ?? "", "chain", _data["chain"]?.DeepClone()));
                if (on && x.Account != null) { _maintWait[x] = x.Account; x.Account = null; }
            }
            if (on) return;
            foreach (var (x, a) in _maintWait.ToList())
                if (_sessions.Contains(x) && x.Account == null) Enter(x, a, false);
            _maintWait.Clear();
        }
    }

    /// <summary>Puts out a new version (the stand-in's operator switch): chain lists the versions in
    /// order; every client is told, and /patch/talleno-{v}.zip serves each one after the first.</summary>
    public void Release(string version, params string[] chain)
    {
        lock (_gate)
        {
            _data["version"] = version;
            _data["chain"] = WJ(chain);
            SendAll(P("state", "maintenance", false, "version", version, "chain", WJ(chain)));
        }
    }

    /// <summary>The stand-in's console (a line of its standard input): "maint on REASON", "maint off",
    /// "release VERSION" (the chain so far, then VERSION), "lotto draw" (this week's draw, now). Returns what it did.</summary>
    public string Command(string line)
    {
        var w = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string cmd = w.Length > 1 ? w[0] + " " + w[1] : "";
        if (cmd == "maint on" || cmd == "maint off")
        {
            Maintenance(w[1] == "on", w.Length > 2 ? w[2] : null);
            return "maintenance " + w[1];
        }
        if (w.Length == 2 && w[0] == "release")
        {
            string[] chain;
            lock (_gate) chain = ((_data["chain"] as JsonArray)?.Select(x => WS(x)) ?? new[] { WS(_data["version"]) }).Append(w[1]).ToArray();
            Release(w[1], chain);
            return "released " + string.Join(" → ", chain);
        }
        if (cmd == "lotto draw")
        {
            lock (_gate) LottoDue(true);
            return "lotto drawn";
        }
        return "commands: maint on REASON · maint off · release VERSION · lotto draw";
    }

    /// <summary>Whether an account may come in now; if not, the session is told why (maintenance, a ban).</summary>
    bool WBarred(Session s, Account a)
    {
        if (_maint) { Send(s, P("state", "maintenance", true, "reason", _maintReason ?? "")); _maintWait[s] = a; return true; }
        if (_bans.TryGetValue(a, out long until) && until > NowMs)
        {
            Fail(s, "server", "운영자가 막았습니다. " + Math.Max(1, (until - NowMs) / 60000) + "분 뒤에 다시 들어올 수 있습니다.");
            return true;
        }
        return false;
    }

    /// <summary>After hi: what a fresh login needs besides its state (guild, guild chat).</summary>
    void WEnter(Session s) => GuildEnter(s);

    // A patch is a zip of the files that changed; the stand-in's holds one note naming the version.
    void Patch(HttpListenerContext ctx, string path)
    {
        string file = path.Substring("/patch/".Length);
        string v = file.StartsWith("talleno-") && file.EndsWith(".zip") ? file.Substring(8, file.Length - 12) : null;
        var chain = (_data["chain"] as JsonArray)?.Select(x => WS(x)).ToList();
        if (v == null || chain == null || chain.IndexOf(v) <= 0) { Page(ctx, 404, "text/plain", "no such patch"); return; }
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("PATCH.txt").Open()))
            w.Write("TalleNo " + v + " (game server stand-in patch)\n");
        var bytes = ms.ToArray();
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/zip";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    // ───────── 20 admin commands ─────────

    readonly HashSet<string> _admins = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<Account, long> _mutes = new(), _bans = new();

    // Reports, one line each, oldest first.
    IEnumerable<string> Reports() => _reports.Select(r => WS(r["by"]) + " → " + WS(r["name"]) + ": " + WS(r["why"]));

    bool IsAdmin(Account a) => _admins.Contains(a.Name) || (_data["admins"] as JsonArray)?.Any(x => string.Equals(WS(x), a.Name, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Whether the account is muted now (a muted say is dropped with a note to the sayer).</summary>
    bool Muted(Session s)
    {
        if (!_mutes.TryGetValue(s.Account, out long until) || until <= NowMs) return false;
        Send(s, Only("운영자가 말을 막았습니다. " + Math.Max(1, (until - NowMs) / 60000) + "분 뒤에 다시 말할 수 있습니다."));
        return true;
    }

    [Req("admin")]
    void Admin(Session s, JsonObject m)
    {
        var a = s.Account;
        string cmd = (Str(m, "cmd") ?? "").Trim();
        string arg = (Str(m, "arg") ?? "").Trim();
        if (cmd == "운영자")
        {
            string pw = WS(_data["adminPw"]);
            if (string.IsNullOrEmpty(pw) || arg != pw) { Err(s, "운영자 비밀번호가 틀렸습니다."); return; }
            _admins.Add(a.Name);
            Send(s, Only("운영자로 등록했습니다."));
            return;
        }
        if (!IsAdmin(a)) { Err(s, "운영자만 쓸 수 있는 명령입니다."); return; }
        Account Target() => _byName.Values.FirstOrDefault(x => x.Nick == arg) ?? (_byName.TryGetValue(arg, out var y) ? y : null);
        switch (cmd)
        {
            case "공지":
                if (arg.Length == 0) { Err(s, "공지할 문구를 적어주세요."); return; }
                SendAll(P("sys", "text", "[공지] " + arg));
                return;
            case "신고목록":
            {
                var list = Reports().TakeLast(20).ToList();
                Send(s, Only(list.Count == 0 ? "신고가 없습니다." : "최근 신고 " + list.Count + "건\n" + string.Join("\n", list)));
                return;
            }
            case "뮤트":
            {
                var t = Target();
                if (t == null) { Err(s, "그런 사람은 없습니다: " + arg); return; }
                _mutes[t] = NowMs + 10 * 60_000;
                Send(s, Only(t.Nick + " 님의 말을 10분 동안 막았습니다."));
                SendTo(t, Only("운영자가 10분 동안 말을 막았습니다."));
                return;
            }
            case "추방":
            {
                var t = Target();
                if (t == null) { Err(s, "그런 사람은 없습니다: " + arg); return; }
                _bans[t] = NowMs + 60 * 60_000;
                foreach (var x in SessionsOf(t).ToList())
                {
                    Send(x, P("err", "text", "운영자가 내보냈습니다. 60분 뒤에 다시 들어올 수 있습니다."));
                    int ch = x.Ch;
                    x.Account = null;
                    x.Out.Writer.TryComplete();
                    Who(ch);
                }
                Send(s, Only(t.Nick + " 님을 60분 동안 내보냈습니다."));
                return;
            }
            default:
                Err(s, "모르는 운영 명령입니다: " + cmd);
                return;
        }
    }
}
