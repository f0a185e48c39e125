// Stands in for the game server: other players (inspect, block, report), mining ticks (gold, ore drops,
// floors, level, away summary), the bag (equip, lock, sell, hot items), the shop (buy, swap, buy back,
// craft, chest craft) and appraise/reroll. Rolls come from the one seeded Random (GameServer.Forge.cs).
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    readonly Dictionary<Account, long> _lastTick = new();                  // 마지막으로 캔 때 (유닉스 ms)
    readonly Dictionary<Account, HashSet<string>> _blocks = new();         // 내가 차단한 닉네임
    readonly List<JsonObject> _reports = new();
    JsonObject _hotAll;                                                    // 다같이 핫타임: 서버에 하나, 접속한 모두에게
    int _nextBuyback = 1;

    /// <summary>For tests: a copy of the account's state (by login name or nickname), or null.</summary>
    public JsonObject StateOf(string name)
    {
        lock (_gate) return FindAccount(name)?.State.DeepClone().AsObject();
    }

    // ───────── 도우미 ─────────

    JsonObject Mining => _data["mining"] as JsonObject ?? new JsonObject();

    Account FindAccount(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return _byName.Values.FirstOrDefault(x => x.Nick == name) ?? (_byName.TryGetValue(name, out var a) ? a : null);
    }

    JsonObject Def(string id)
        => id == null ? null : (_data["items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);

    static bool Bool(JsonObject m, string k) => m[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    // Numbers are read from their JSON text: a value set here as long/int/float does not convert by TryGetValue<double>.
    static bool Num(JsonNode n, out double d)
    {
        d = 0;
        return n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
    }
    static long Long(JsonObject m, string k) => Num(m?[k], out double d) ? (long)d : 0;
    static float Flt(JsonObject m, string k, float def = 0) => Num(m?[k], out double d) ? (float)d : def;
    static float At(JsonNode arr, int i) => arr is JsonArray a && i < a.Count && Num(a[i], out double d) ? (float)d : 0f;
    static bool IsEquip(JsonObject d) => d != null && (Str(d, "kind") == "equip" || Str(d, "kind") == "costume") && Int(d, "slot", -1) >= 0;
    static bool CanAppraise(JsonObject d)
    {
        if (d == null || d["optMin"] == null || d["optMax"] == null) return false;
        for (int i = 0; i < 3; i++) if (At(d["optMax"], i) > At(d["optMin"], i)) return true;
        return false;
    }

    static JsonArray Arr(JsonObject o, string k)
    {
        if (o[k] is JsonArray a) return a;
        a = new JsonArray();
        o[k] = a;
        return a;
    }
    static JsonObject Obj(JsonObject o, string k)
    {
        if (o[k] is JsonObject x) return x;
        x = new JsonObject();
        o[k] = x;
        return x;
    }

    static JsonArray Bag(Account a) => Arr(a.State, "bag");
    static long Gold(Account a) => Long(a.State, "gold");
    static void AddGold(Account a, long g) => a.State["gold"] = Gold(a) + g;

    static int Count(Account a, string id)
        => Bag(a).OfType<JsonObject>().Where(x => Str(x, "id") == id).Sum(x => Int(x, "count"));
    static int Unlocked(Account a, string id)
        => Bag(a).OfType<JsonObject>().Where(x => Str(x, "id") == id && !Bool(x, "lock")).Sum(x => Int(x, "count"));

    /// <summary>Adds n of id: equipment one stack each, everything else on one stack.</summary>
    void Give(Account a, string id, int n)
    {
        var bag = Bag(a);
        if (IsEquip(Def(id)))
        {
            for (int i = 0; i < n; i++) bag.Add(new JsonObject { ["id"] = id, ["count"] = 1 });
        }
        else
        {
            var st = bag.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
            if (st != null) st["count"] = Int(st, "count") + n;
            else bag.Add(new JsonObject { ["id"] = id, ["count"] = n });
        }
        var got = Arr(a.State, "got");
        if (!got.Any(x => (string)x == id)) got.Add(id);
    }

    /// <summary>Takes n of id from the unlocked stacks (the caller checked there are enough).</summary>
    static void Take(Account a, string id, int n)
    {
        var bag = Bag(a);
        for (int i = 0; i < bag.Count && n > 0; i++)
        {
            if (bag[i] is not JsonObject st || Str(st, "id") != id || Bool(st, "lock")) continue;
            int c = Int(st, "count"), k = Math.Min(c, n);
            n -= k;
            if (c - k <= 0) { bag.RemoveAt(i); i--; }
            else st["count"] = c - k;
        }
    }

    /// <summary>Sends the state with the action's name and its result (the field the client's case reads).</summary>
    void Done(Session s, string act, JsonNode result)
    {
        var o = Prog(s.Account, false);
        o["act"] = act;
        o[act] = result;
        Send(s, o);
    }

    // 레벨·층·상자 제작표처럼 다른 값에서 나오는 칸을 채운다 (Prog가 보낼 때마다).
    void Derive(Account a)
    {
        var st = a.State;
        var mine = Mining;
        if (_data["start.player"] is JsonObject defaults)
            foreach (var kv in defaults) if (st[kv.Key] == null) st[kv.Key] = kv.Value?.DeepClone();
        if (!_lastTick.ContainsKey(a)) _lastTick[a] = NowMs;
        if (st["equipped"] == null) st["equipped"] = new JsonArray();
        if (_hotAll != null) st["hot"] = _hotAll.DeepClone();
        st["prism"] = Count(a, "prism");

        // 레벨 (처음에는 시작 자료의 level 숫자)
        if (st["lvN"] == null) st["lvN"] = st["level"] is JsonValue ? Int(st, "level", 1) : 1;
        int lv = Math.Max(1, Int(st, "lvN", 1));
        long xp = Long(st, "xp");
        var needs = mine["levels"] as JsonArray ?? new JsonArray();
        long need = lv - 1 < needs.Count ? (long)At(needs, lv - 1) : 0;
        float perG = Flt(mine, "goldPctPerLv"), perF = Flt(mine, "farmPerLv");
        var miles = new JsonArray();
        int nextMile = 0;
        foreach (var m in (mine["miles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            int mlv = Int(m, "lv");
            if (mlv > lv && nextMile == 0) nextMile = mlv;
            miles.Add(new JsonObject { ["lv"] = mlv, ["id"] = Str(m, "id"), ["n"] = Int(m, "n"), ["done"] = mlv <= lv });
        }
        st["level"] = new JsonObject { ["lv"] = lv, ["xp"] = xp, ["need"] = need, ["goldPct"] = (lv - 1) * perG, ["perLvGold"] = perG,
            ["farm"] = (lv - 1) * perF, ["perLvFarm"] = perF, ["nextMile"] = nextMile, ["miles"] = miles, ["today"] = Long(st, "xpToday") };

        // 층 (캔 광석 수로 내려간다)
        var floors = (mine["floors"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        long mined = Long(st, "totalMined");
        int n = FloorOf(mined);
        if (floors.Count > 0)
        {
            var f = floors[n - 1];
            var nx = n < floors.Count ? floors[n] : null;
            var list = new JsonArray();
            for (int i = 0; i < floors.Count; i++)
                list.Add(new JsonObject { ["n"] = i + 1, ["desc"] = Str(floors[i], "desc"), ["need"] = Long(floors[i], "need"), ["notice"] = Bool(floors[i], "notice") });
            st["floor"] = new JsonObject { ["n"] = n, ["z"] = 1, ["step"] = n, ["name"] = Str(f, "name"), ["desc"] = Str(f, "desc"), ["mined"] = mined,
                ["need"] = Long(f, "need"), ["next"] = nx != null ? Long(nx, "need") : 0, ["nextName"] = nx != null ? Str(nx, "name") : null, ["list"] = list };
        }

        // 상자 제작표: 가진 광석 · 지금 만들 수 있는 수
        var rows = new JsonArray();
        var today = Obj(st, "craftDone");
        foreach (var c in (mine["chestCraft"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string cid = Str(c, "id"), ore = Str(c, "oreId");
            int oreN = Math.Max(1, Int(c, "oreN")), cap = Int(c, "cap"), done = Int(today, cid), have = Unlocked(a, ore);
            int max = have / oreN;
            if (cap > 0) max = Math.Min(max, cap - done);
            rows.Add(new JsonObject { ["id"] = cid, ["oreId"] = ore, ["oreN"] = oreN, ["have"] = have, ["max"] = Math.Max(0, max), ["cap"] = cap, ["today"] = done, ["p"] = 1f });
        }
        st["chestCraft"] = rows;
    }

    float GoldPer10(Account a) => At(Mining["base"], 0) + OptTotal(a.State["opts"], 0);
    // 초당 골드 (효율 빼고): 10초 골드 / 10 × (1 + 레벨 골드 %) × 핫타임(접속 중에만) — 틱이 내는 그대로
    float PerSec(Account a, bool hot = true) => GoldPer10(a) / 10f * (1 + (Math.Max(1, Int(a.State, "lvN", 1)) - 1) * Flt(Mining, "goldPctPerLv") / 100f) * (hot ? HotMul(a) : 1f);
    static float OptTotal(JsonNode opts, int i) => opts is JsonArray o && i < o.Count ? Flt(o[i] as JsonObject, "total") : 0f;

    int FloorOf(long mined)
    {
        int n = 1, i = 0;
        foreach (var f in (Mining["floors"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            i++;
            if (Long(f, "need") <= mined) n = i;
        }
        return n;
    }

    static float FuelMul(Account a) => a.State["fuel"] is JsonObject f && Long(f, "until") > NowMs ? Flt(f, "mul", 1f) : 1f;

    static float HotMul(Account a)
    {
        long now = NowMs;
        float m = 1f;
        foreach (var k in new[] { "hot", "hotMe" })
            if (a.State[k] is JsonObject h && Long(h, "until") > now) m = Math.Max(m, Flt(h, "mult", 1f));
        return m;
    }

    // ───────── 채굴 ─────────

    // Plain rules: gold = (base + gold option per 10 s) × seconds/10 × (1 + level gold %) × hot time × efficiency
    // (× fuel.mul for the seconds that burning fuel covers); each
    // tickSeconds of it crits at the crit option total (%) and then pays × critMul;
    // one ore of the current floor per `oreEvery` seconds; one xp per ore. 5+ minutes since the last
    // tick come back as the away summary, paid at effOff; more than `maxAwaySec` gives nothing. Online,
    // the day's fullLeft seconds pay effFull, then eff drops to effSpent until a new day.
    [Req("tick")]
    void Tick(Session s, JsonObject m)
    {
        var a = s.Account;
        Derive(a);
        var st = a.State;
        var mine = Mining;
        long now = NowMs;
        double secs = Math.Max(0, (now - _lastTick[a]) / 1000.0);
        _lastTick[a] = now;
        JsonObject o;
        if (secs > Math.Max(300, Int(mine, "maxAwaySec", 259200)))
        {
            o = Prog(a, false);
            o["tooLong"] = true;
            Send(s, o);
            return;
        }

        int lvBefore = Math.Max(1, Int(st, "lvN", 1)), floorBefore = FloorOf(Long(st, "totalMined"));
        bool away = secs >= 300;
        double full = away ? 0 : Math.Min(secs, Flt(st, "fullLeft"));
        double Paid(double x) => away ? x * Flt(st, "effOff") : Math.Min(x, full) * Flt(st, "effFull") + Math.Max(0, x - full) * Flt(st, "effSpent");
        var fuel = st["fuel"] as JsonObject;
        double burnt = Math.Clamp((Long(fuel, "until") - (now - secs * 1000)) / 1000.0, 0, secs);   // the first seconds, while the fuel burns
        double paid = Paid(secs) + (Flt(fuel, "mul", 1f) - 1) * Paid(burnt);
        if (!away)
        {
            st["fullLeft"] = Flt(st, "fullLeft") - full;
            if (Flt(st, "fullLeft") <= 0) st["eff"] = Flt(st, "effSpent");
        }
        float crit = OptTotal(st["opts"], 1);   // no roll without a crit chance, so the seeded rolls of other jobs keep their order
        int ticks = (int)Math.Round(secs / Math.Max(1f, Flt(st, "tickSeconds", 10))), crits = crit > 0 ? Enumerable.Range(0, ticks).Count(_ => Rng.NextDouble() * 100 < crit) : 0;
        double raw = paid * PerSec(a, !away) * (1 + crits * (Flt(st, "critMul") - 1) / Math.Max(1, ticks)) + Flt(st, "goldFrac");
        long gold = (long)Math.Floor(raw);
        st["goldFrac"] = (float)(raw - gold);
        AddGold(a, gold);
        st["totalMined"] = Long(st, "totalMined") + gold;

        double carry = Flt(st, "carry") + secs;
        int every = Math.Max(1, Int(mine, "oreEvery", 10));
        int ores = (int)(carry / every);
        st["carry"] = (float)(carry - ores * every);
        var drops = new JsonArray();
        if (ores > 0)
        {
            var floors = (mine["floors"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            string ore = floors.Count > 0 ? Str(floors[floorBefore - 1], "ore") : "ore_stone";
            Give(a, ore, ores);
            drops.Add(new JsonObject { ["id"] = ore, ["count"] = ores });
            st["totalOre"] = Long(st, "totalOre") + ores;
        }

        // 레벨: 광석 하나에 경험치 1
        var needs = mine["levels"] as JsonArray ?? new JsonArray();
        int lv = lvBefore;
        long xp = Long(st, "xp") + ores;
        st["xpToday"] = Long(st, "xpToday") + ores;
        var rewards = new JsonArray();
        while (lv - 1 < needs.Count && xp >= (long)At(needs, lv - 1))
        {
            xp -= (long)At(needs, lv - 1);
            lv++;
            foreach (var ml in (mine["miles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(x => Int(x, "lv") == lv))
            {
                Give(a, Str(ml, "id"), Int(ml, "n"));
                rewards.Add(new JsonObject { ["lv"] = lv, ["id"] = Str(ml, "id"), ["n"] = Int(ml, "n"), ["done"] = true });
            }
        }
        st["xp"] = xp;
        st["lvN"] = lv;

        o = Prog(a, false);
        if (lv > lvBefore) o["lvUp"] = new JsonObject { ["from"] = lvBefore, ["to"] = lv, ["rewards"] = rewards };
        int floorNow = FloorOf(Long(st, "totalMined"));
        if (floorNow > floorBefore && o["floor"] is JsonObject fv)
            o["floorUp"] = new JsonObject { ["n"] = floorNow, ["from"] = floorBefore, ["name"] = Str(fv, "name"), ["desc"] = Str(fv, "desc"),
                ["notice"] = Bool((JsonObject)((JsonArray)Mining["floors"])[floorNow - 1], "notice") };
        if (o["floorUp"] is JsonObject fu && Bool(fu, "notice")) News(s, new JsonObject { ["kind"] = "floor", ["floor"] = floorNow, ["title"] = Str(fu, "name"), ["text"] = Str(fu, "desc") });   // news: a floor marked notice
        if (away)
        {
            var lines = new JsonArray { "골드 +" + gold.ToString("N0") };
            o["away"] = (int)secs;
            o["awayGold"] = gold;
            o["awayCrits"] = crits;
            o["awayLines"] = lines;
            o["awayDrops"] = drops;
            o["awayDropAt"] = lines.Count;
        }
        else
        {
            o["lines"] = new JsonArray();
            o["drops"] = drops;
            o["dropAt"] = 0;
            o["tickGold"] = gold;
            o["tickCrits"] = crits;
        }
        Send(s, o);
    }

    // ───────── 다른 사람 ─────────

    [Req("inspect")]
    void Inspect(Session s, JsonObject m)
    {
        var t = FindAccount(Str(m, "name"));
        if (t == null) { Err(s, "그런 사람이 없습니다."); return; }
        var view = Prog(t, false);
        var lvv = view["level"] as JsonObject;
        var pick = Arr(t.State, "equipped").OfType<JsonObject>().FirstOrDefault(e => Int(e, "slot") == 0);
        var stats = new JsonObject
        {
            ["lv"] = lvv == null ? 1 : Int(lvv, "lv", 1), ["xp"] = Long(lvv, "xp"), ["need"] = Long(lvv, "need"),
            ["gold"] = OptTotal(view["opts"], 0), ["crit"] = OptTotal(view["opts"], 1), ["farm"] = OptTotal(view["opts"], 2),
            ["plus"] = pick == null ? 0 : Int(pick, "plus"), ["bestPlus"] = Int(t.State, "bestPlus"), ["mined"] = Long(t.State, "totalMined"),
            ["dg"] = new JsonArray(((view["dungeon"] as JsonObject)?["list"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(d => (JsonNode)new JsonObject { ["name"] = Str(d, "name"), ["best"] = Flt(d, "best") }).ToArray()),
            ["titles"] = (t.State["titlesGot"] as JsonArray)?.Count ?? 0, ["cheerGot"] = Long(t.State, "cheerGot"),
        };
        // 펫: 켜진 특기(이끄는 펫 · 보유 효과)만 값이 있다
        var pv = view["pet"] as JsonObject;
        var pets = new JsonArray(((pv?["list"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(x => (JsonNode)new JsonObject
        {
            ["sp"] = Str(x, "sp"), ["name"] = Str(x, "name"), ["r"] = Int(x, "r"), ["lv"] = Int(x, "lv", 1), ["label"] = Str(x, "label"), ["unit"] = Str(x, "unit"),
            ["eff"] = Bool(x, "active") || Bool(x, "own") ? Flt(x, "eff") : 0f, ["rep"] = Str(x, "u") == Str(pv, "on"),
        }).ToArray());
        var face = Face(t, new JsonObject());
        Send(s, P("inspect", "name", t.Nick, "equipped", view["equipped"]?.DeepClone() ?? new JsonArray(), "avatar", face["avatar"].DeepClone(),
            "title", face["title"].DeepClone(), "tt", face["tt"].DeepClone(), "stats", stats, "online", _sessions.Any(x => x.Account == t), "pets", pets,
            "sp", face["sp"].DeepClone()));
    }

    /// <summary>Whether who has blocked the nickname (their chat is not sent to who).</summary>
    bool Blocks(Account who, string nick) => who != null && _blocks.TryGetValue(who, out var b) && b.Contains(nick);

    void SendBlocked(Session s)
    {
        var list = _blocks.TryGetValue(s.Account, out var b) ? b.OrderBy(x => x).ToArray() : new string[0];
        Send(s, P("blocked", "users", list));
    }

    [Req("block")]
    void Block(Session s, JsonObject m)
    {
        var t = FindAccount(Str(m, "name"));
        if (t == null) { Err(s, "그런 사람이 없습니다."); return; }
        if (t == s.Account) { Err(s, "나 자신은 차단할 수 없습니다."); return; }
        if (!_blocks.TryGetValue(s.Account, out var b)) _blocks[s.Account] = b = new HashSet<string>();
        b.Add(t.Nick);
        SendBlocked(s);
        Send(s, Only(t.Nick + " 님을 차단했습니다. 이제 그 사람의 말이 보이지 않습니다."));
    }

    [Req("unblock")]
    void Unblock(Session s, JsonObject m)
    {
        string name = Str(m, "name");
        if (_blocks.TryGetValue(s.Account, out var b)) b.Remove(name);
        SendBlocked(s);
        Send(s, Only(name + " 님의 차단을 풀었습니다."));
    }

    [Req("report")]
    void Report(Session s, JsonObject m)
    {
        var t = FindAccount(Str(m, "name"));
        if (t == null) { Err(s, "그런 사람이 없습니다."); return; }
        string why = Str(m, "why") ?? "기타";
        // 그 사람이 이 채널에서 한 말 몇 줄을 함께 남긴다
        var said = new JsonArray(_history[s.Ch].Where(x => Str(x, "uid") == t.Uid).TakeLast(5).Select(x => (JsonNode)Str(x, "text")).ToArray());
        _reports.Add(new JsonObject { ["by"] = s.Account.Nick, ["name"] = t.Nick, ["why"] = why, ["lines"] = said, ["at"] = NowMs });
        Send(s, Only(t.Nick + " 님을 [" + why + "] 사유로 신고했습니다. 운영자가 살펴봅니다."));
    }

    // ───────── 가방 ─────────

    JsonObject BagAt(Session s, int at)
    {
        var bag = Bag(s.Account);
        if (at < 0 || at >= bag.Count || bag[at] is not JsonObject st) { Err(s, "가방 칸이 바뀌었습니다. 다시 해 주세요."); return null; }
        return st;
    }

    static readonly string[] ItemKeys = { "plus", "star", "sf", "roll", "opt", "bon", "cnt", "graded", "spent" };

    [Req("equip")]
    void Equip(Session s, JsonObject m)
    {
        var a = s.Account;
        int at = Int(m, "at", -1);
        var st = BagAt(s, at);
        if (st == null) return;
        string id = Str(st, "id");
        var d = Def(id);
        if (!IsEquip(d)) { Err(s, "장착할 수 없는 아이템입니다."); return; }
        if (!Bool(st, "graded") && CanAppraise(d)) { Err(s, "먼저 감정해 주세요."); return; }
        int slot = Int(d, "slot");
        var eq = Arr(a.State, "equipped");
        var old = eq.OfType<JsonObject>().FirstOrDefault(e => Int(e, "slot") == slot);
        var entry = new JsonObject { ["slot"] = slot, ["itemId"] = id };
        foreach (var k in ItemKeys)
            if (st[k] != null) entry[k] = st[k].DeepClone();
        var bag = Bag(a);
        if (Int(st, "count") > 1) st["count"] = Int(st, "count") - 1;
        else bag.RemoveAt(at);
        if (old != null)
        {
            eq.Remove(old);
            bag.Add(BagEntry(old));
        }
        eq.Add(entry);
        Done(s, "equip", new JsonObject { ["id"] = id, ["swapped"] = old != null });
    }

    static JsonObject BagEntry(JsonObject e)
    {
        var st = new JsonObject { ["id"] = Str(e, "itemId"), ["count"] = 1 };
        foreach (var k in ItemKeys)
            if (e[k] != null) st[k] = e[k].DeepClone();
        return st;
    }

    [Req("unequip")]
    void Unequip(Session s, JsonObject m)
    {
        var a = s.Account;
        int slot = Int(m, "slot", -1);
        var eq = Arr(a.State, "equipped");
        var e = eq.OfType<JsonObject>().FirstOrDefault(x => Int(x, "slot") == slot);
        if (e == null) { Err(s, "그 칸에 낀 장비가 없습니다."); return; }
        eq.Remove(e);
        Bag(a).Add(BagEntry(e));
        Done(s, "unequip", new JsonObject { ["id"] = Str(e, "itemId"), ["swapped"] = false });
    }

    [Req("lock")]
    void Lock(Session s, JsonObject m)
    {
        var st = BagAt(s, Int(m, "at", -1));
        if (st == null) return;
        bool on = Bool(m, "on");
        st["lock"] = on;
        Done(s, "lock", new JsonObject { ["ok"] = true, ["id"] = Str(st, "id"), ["lock"] = on });
    }

    // 판매: 장비는 shopFee, 그 밖은 fee를 떼고 받는 돈을 내린다 (클라이언트가 보여 주는 그대로). 광석은 시세로 판다.
    // 판 장비는 되사기 목록에 남는다.
    sealed class Sale
    {
        public int Count;
        public long Raw, Fee;
        public readonly List<string> Sold = new();
    }

    string CheckSell(Account a, string id, int n)
    {
        var d = Def(id);
        if (d == null) return "없는 아이템입니다.";
        if (Bool(d, "noSell") || Long(d, "price") <= 0) return Str(d, "name") + "은(는) 팔 수 없습니다.";
        if (n <= 0) return "팔 개수를 골라 주세요.";
        if (Unlocked(a, id) < n) return Count(a, id) >= n ? "잠긴 아이템은 팔 수 없습니다." : "개수가 모자랍니다.";
        if (Sellable(a, id) < n) return "상점에서 산 광석은 팔 수 없습니다.";
        return null;
    }

    static int Sellable(Account a, string id)
    {
        var b = (a.State["bought"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
        int bought = b == null ? 0 : Math.Min(Int(b, "n"), Count(a, id));
        return Unlocked(a, id) - bought;
    }

    // Sells n of id (from the bag entry at, when given); the caller checked.
    void SellOne(Account a, string id, int n, int at, Sale sale)
    {
        var d = Def(id);
        long raw = (_prices.TryGetValue(id, out var mp) ? mp.Price : Long(d, "price")) * n;
        float rate = IsEquip(d) ? Flt(a.State, "shopFee") : Flt(a.State, "fee");
        long fee = raw - (long)Math.Floor(raw * (1f - rate));
        var bag = Bag(a);
        if (IsEquip(d))
        {
            // 장비는 한 칸씩 — at이 있으면 그 칸부터
            for (int k = 0; k < n; k++)
            {
                int i = at >= 0 && k == 0 ? at : bag.OfType<JsonObject>().ToList().FindIndex(x => Str(x, "id") == id && !Bool(x, "lock"));
                var st = (JsonObject)bag[i];
                bag.RemoveAt(i);
                var row = new JsonObject { ["k"] = "b" + _nextBuyback++, ["id"] = id, ["plus"] = Int(st, "plus"), ["graded"] = Bool(st, "graded"),
                    ["roll"] = st["roll"]?.DeepClone(), ["opt"] = st["opt"]?.DeepClone(), ["bon"] = st["bon"]?.DeepClone(),
                    ["price"] = (long)Math.Floor(Long(d, "price") * (1f - rate)), ["at"] = NowMs };
                var bb = Arr(a.State, "buyback");
                bb.Insert(0, row);
                while (bb.Count > 10) bb.RemoveAt(bb.Count - 1);
            }
        }
        else if (at >= 0 && bag[at] is JsonObject st0 && Int(st0, "count") >= n)
        {
            if (Int(st0, "count") == n) bag.RemoveAt(at);
            else st0["count"] = Int(st0, "count") - n;
        }
        else Take(a, id, n);
        if (Str(d, "kind") == "ore") MkTrade(id, -n);
        AddGold(a, raw - fee);
        sale.Count += n;
        sale.Raw += raw;
        sale.Fee += fee;
        sale.Sold.Add(id);
    }

    void SendSale(Session s, Sale sale)
        => Done(s, "sell", new JsonObject { ["count"] = sale.Count, ["payout"] = sale.Raw - sale.Fee, ["fee"] = sale.Fee, ["sold"] = new JsonArray(sale.Sold.Select(x => (JsonNode)x).ToArray()) });

    [Req("sell")]
    void Sell(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        int n = Int(m, "n", 1), at = Int(m, "at", -1);
        if (at >= 0)
        {
            var st = BagAt(s, at);
            if (st == null) return;
            if (Str(st, "id") != id) { Err(s, "가방 칸이 바뀌었습니다. 다시 해 주세요."); return; }
            if (Bool(st, "lock")) { Err(s, "잠긴 아이템은 팔 수 없습니다."); return; }
            if (Int(st, "count") < n) { Err(s, "개수가 모자랍니다."); return; }
        }
        string why = CheckSell(a, id, n);
        if (why != null) { Err(s, why); return; }
        var sale = new Sale();
        SellOne(a, id, n, at, sale);
        SendSale(s, sale);
    }

    [Req("sellbulk")]
    void SellBulk(Session s, JsonObject m)
    {
        var a = s.Account;
        var want = new List<(string id, int n)>();
        foreach (var x in (m["items"] as JsonArray ?? new JsonArray()))
        {
            var parts = ((string)x ?? "").Split(',');
            if (parts.Length == 2 && int.TryParse(parts[1], out int n)) want.Add((parts[0], n));
        }
        foreach (var (id, n) in want)
        {
            string why = CheckSell(a, id, n);
            if (why != null) { Err(s, why); return; }
        }
        var sale = new Sale();
        foreach (var (id, n) in want) SellOne(a, id, n, -1, sale);
        SendSale(s, sale);
    }

    [Req("sellores")]
    void SellOres(Session s, JsonObject m)
    {
        var a = s.Account;
        var sale = new Sale();
        foreach (var x in (m["ids"] as JsonArray ?? new JsonArray()))
        {
            string id = (string)x;
            var d = Def(id);
            if (d == null || Str(d, "kind") != "ore") continue;
            int n = Sellable(a, id);
            if (n > 0 && CheckSell(a, id, n) == null) SellOne(a, id, n, -1, sale);
        }
        if (sale.Count == 0) { Err(s, "팔 광석이 없습니다."); return; }
        SendSale(s, sale);
    }

    [Req("sellequipbelow")]
    void SellEquipBelow(Session s, JsonObject m)
    {
        var a = s.Account;
        int max = Int(m, "max");
        var sale = new Sale();
        var ids = Bag(a).OfType<JsonObject>()
            .Where(x => !Bool(x, "lock") && IsEquip(Def(Str(x, "id"))) && Int(Def(Str(x, "id")), "rarity") <= max && Long(Def(Str(x, "id")), "price") > 0 && !Bool(Def(Str(x, "id")), "noSell"))
            .Select(x => Str(x, "id")).ToList();
        foreach (var id in ids) SellOne(a, id, 1, -1, sale);
        if (sale.Count == 0) { Err(s, "팔 장비가 없습니다."); return; }
        SendSale(s, sale);
    }

    [Req("hotuse")]
    void HotUse(Session s, JsonObject m)
    {
        var a = s.Account;
        bool all = Str(m, "mode") == "all";
        if (Unlocked(a, "tk_hot") < 1) { Err(s, "핫타임 이용권이 없습니다."); return; }
        string key = all ? "hot" : "hotMe";
        if ((all ? _hotAll : a.State[key]) is JsonObject cur && Long(cur, "until") > NowMs) { Err(s, "같은 핫타임이 돌고 있어 쓸 수 없습니다."); return; }
        float mult = all ? Flt(a.State, "hotAll", 1.5f) : Flt(a.State, "hotSolo", 2f);
        long until = NowMs + Math.Max(1, Int(a.State, "hotTicketMins", 30)) * 60_000L;
        Take(a, "tk_hot", 1);
        var hot = new JsonObject { ["mult"] = mult, ["until"] = until };
        if (all) _hotAll = hot;
        else a.State["hotMe"] = hot;
        var shout = new JsonObject { ["kind"] = all ? "hot" : "hotme", ["name"] = a.Nick, ["mult"] = mult, ["until"] = until };
        foreach (var x in all ? _sessions.Where(x => x.Account != null) : InChannel(s.Ch))
            Send(x, P("sys", "text", a.Nick + " 님이 " + (all ? "다같이" : "혼자") + " 핫타임 ×" + mult.ToString("0.#") + "을 켰습니다.", "shout", shout.DeepClone()));
        Done(s, "hotUsed", new JsonObject { ["ok"] = true, ["mode"] = all ? "all" : "solo", ["mult"] = mult, ["until"] = until });
    }

    // ───────── 상점 ─────────

    [Req("buy")]
    void Buy(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        int n = Int(m, "n", 1);
        var d = Def(id);
        if (d == null) { Err(s, "없는 아이템입니다."); return; }
        if (n <= 0) { Err(s, "살 개수를 골라 주세요."); return; }
        bool ore = Str(d, "kind") == "ore";
        // 광석은 거래소 시세(없으면 판매가)에 살 때 배율을 곱한 값, 그 밖은 상점가
        long each = Long(d, "shop");
        if (ore && each <= 0)
        {
            var mk = a.State["market"] as JsonObject;
            var row = (mk?["rows"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
            long price = row != null ? Long(row, "price") : Long(d, "price");
            each = (long)Math.Ceiling(price * Math.Max(1f, Flt(mk, "buyMul", 1f)));
        }
        if (each <= 0 || Bool(d, "noShop")) { Err(s, "상점에서 팔지 않는 아이템입니다."); return; }
        long cost = each * n;
        if (Gold(a) < cost) { Err(s, "골드가 모자랍니다. (" + cost.ToString("N0") + " 골드 필요)"); return; }
        AddGold(a, -cost);
        Give(a, id, n);
        if (ore)
        {
            MkTrade(id, n);
            var bought = Arr(a.State, "bought");
            var b = bought.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
            if (b == null) bought.Add(b = new JsonObject { ["id"] = id, ["n"] = 0, ["avg"] = 0 });
            int had = Int(b, "n");
            b["avg"] = (Long(b, "avg") * had + cost) / (had + n);
            b["n"] = had + n;
        }
        Done(s, "buy", new JsonObject { ["id"] = id, ["count"] = n, ["each"] = each, ["cost"] = cost });
    }

    // 교환: 상점(swapId × swapN, 주간 swapWeek) · via 2 (swap2Id × swap2N, 하루 swap2Day)
    void SwapBuy(Session s, string id, int n, bool second)
    {
        var a = s.Account;
        var d = Def(id);
        string payId = d == null ? null : Str(d, second ? "swap2Id" : "swapId");
        int per = d == null ? 0 : Int(d, second ? "swap2N" : "swapN");
        if (payId == null || per <= 0) { Err(s, "교환할 수 없는 아이템입니다."); return; }
        if (n <= 0) { Err(s, "개수를 골라 주세요."); return; }
        int cap = Int(d, second ? "swap2Day" : "swapWeek");
        var counts = Arr(a.State, second ? "swap2" : "swapWk");
        var used = counts.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
        if (cap > 0 && (used == null ? 0 : Int(used, "n")) + n > cap) { Err(s, second ? "오늘은 이미 바꿨습니다. 내일 다시 바꿀 수 있어요." : "이번 주 교환 한도를 다 썼습니다."); return; }
        if (Unlocked(a, payId) < per * n) { Err(s, Str(Def(payId), "name") + "이(가) " + (per * n - Unlocked(a, payId)) + "개 모자랍니다."); return; }
        Take(a, payId, per * n);
        Give(a, id, n);
        if (used == null) counts.Add(used = new JsonObject { ["id"] = id, ["n"] = 0 });
        used["n"] = Int(used, "n") + n;
        Done(s, "buy", new JsonObject { ["id"] = id, ["count"] = n, ["each"] = 0, ["cost"] = 0, ["swapId"] = payId, ["swapN"] = per * n });
    }

    [Req("swap")]
    void Swap(Session s, JsonObject m) => SwapBuy(s, Str(m, "id"), Int(m, "n", 1), false);

    [Req("buyvia")]
    void BuyVia(Session s, JsonObject m) => SwapBuy(s, Str(m, "id"), Int(m, "n", 1), Int(m, "via") == 2);

    [Req("buyback")]
    void BuyBack(Session s, JsonObject m)
    {
        var a = s.Account;
        var bb = Arr(a.State, "buyback");
        var row = bb.OfType<JsonObject>().FirstOrDefault(x => Str(x, "k") == Str(m, "k"));
        if (row == null) { Err(s, "되살 수 있는 목록에 없습니다."); return; }
        long price = Long(row, "price");
        if (Gold(a) < price) { Err(s, "골드가 모자랍니다. (" + price.ToString("N0") + " 골드 필요)"); return; }
        AddGold(a, -price);
        bb.Remove(row);
        var st = new JsonObject { ["id"] = Str(row, "id"), ["count"] = 1 };
        foreach (var k in new[] { "plus", "graded", "roll", "opt", "bon" })
            if (row[k] != null) st[k] = row[k].DeepClone();
        Bag(a).Add(st);
        Done(s, "buybackDone", new JsonObject { ["ok"] = true, ["id"] = Str(row, "id"), ["plus"] = Int(row, "plus"), ["price"] = price });
    }

    // 원석 합성: 프리즘 prismNeed개 → craftReward 표의 한 줄, 무게(w)대로 (미감정, 실패 없음)
    [Req("craft")]
    void Craft(Session s, JsonObject m)
    {
        var a = s.Account;
        int need = Math.Max(1, Int(a.State, "prismNeed", 3));
        var table = (Mining["craftReward"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (table.Count == 0 || table.Any(x => Def(Str(x, "id")) == null)) { Err(s, "만들 수 있는 것이 없습니다."); return; }
        if (Unlocked(a, "prism") < need) { Err(s, "프리즘 원석이 " + (need - Unlocked(a, "prism")) + "개 모자랍니다."); return; }
        Take(a, "prism", need);
        string reward = Str(table[Roll(table.Select(x => (double)Flt(x, "w", 1)))], "id");
        Give(a, reward, 1);
        Done(s, "craft", new JsonObject { ["ok"] = true, ["reward"] = reward });
    }

    // 상자 제작: 광석 oreN개에 상자 하나, 하루 cap개까지. 늘 성공 (plain rule)
    [Req("chestcraft")]
    void ChestCraft(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        int n = Int(m, "n", 1);
        var c = (Mining["chestCraft"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
        if (c == null) { Err(s, "만들 수 없는 상자입니다."); return; }
        if (n <= 0) { Err(s, "만들 개수를 골라 주세요."); return; }
        string ore = Str(c, "oreId");
        int oreN = Math.Max(1, Int(c, "oreN")), cap = Int(c, "cap");
        var today = Obj(a.State, "craftDone");
        int done = Int(today, id);
        if (cap > 0 && done + n > cap) { Err(s, "오늘 만들 수 있는 수를 넘습니다. (" + done + "/" + cap + ")"); return; }
        if (Unlocked(a, ore) < oreN * n) { Err(s, Str(Def(ore), "name") + "이(가) 모자랍니다. (" + (oreN * n) + "개 필요)"); return; }
        Take(a, ore, oreN * n);
        Give(a, id, n);
        today[id] = done + n;
        a.State["craftToday"] = Int(a.State, "craftToday") + n;
        Done(s, "chestCrafted", new JsonObject { ["ok"] = true, ["success"] = true, ["id"] = id, ["oreId"] = ore, ["oreN"] = oreN, ["oreUsed"] = oreN * n,
            ["tries"] = n, ["made"] = n, ["failed"] = 0, ["p"] = 1f, ["cap"] = cap, ["today"] = done + n });
    }

    // ───────── 감정 · 재설정 ─────────

    static JsonArray MiddleRoll(JsonObject d)
    {
        var r = new JsonArray();
        for (int i = 0; i < 3; i++) r.Add((At(d["optMin"], i) + At(d["optMax"], i)) / 2f);
        return r;
    }

    // 감정: 옵션마다 범위(+shift) 안 아무 값
    JsonArray RangeRoll(JsonObject d, JsonNode shift)
    {
        var r = new JsonArray();
        for (int i = 0; i < 3; i++)
        {
            float lo = At(d["optMin"], i) + At(shift, i), hi = At(d["optMax"], i) + At(shift, i);
            r.Add((float)Math.Round(lo + Rng.NextDouble() * (hi - lo), 2));
        }
        return r;
    }

    JsonObject AppraiseAt(JsonObject d, JsonObject st)
    {
        st["roll"] = RangeRoll(d, null);
        st["graded"] = true;
        return Ranked(new JsonObject { ["ok"] = true, ["id"] = Str(st, "id"), ["roll"] = st["roll"].DeepClone() }, d);
    }

    readonly Dictionary<string, List<float>> _rolls = new();   // 아이템마다 지금까지 굴린 감정 · 재설정의 점수

    // 순위: 옵션마다 범위 안 자리(0..1)의 합을 이 아이템의 지금까지 굴림 가운데 세운다 (같은 점수는 반씩).
    // top은 상위 몇 %, tier는 클라이언트가 평균에 긋는 선(0.9 · 0.7 · 0.45)을 순위에 그은 것
    JsonObject Ranked(JsonObject o, JsonObject d)
    {
        float sc = 0;
        for (int i = 0; i < 3; i++)
            if (At(d["optMax"], i) > At(d["optMin"], i)) sc += (At(o["roll"], i) - At(d["optMin"], i)) / (At(d["optMax"], i) - At(d["optMin"], i));
        if (!_rolls.TryGetValue(Str(o, "id"), out var all)) _rolls[Str(o, "id")] = all = new List<float>();
        all.Add(sc);
        float top = 100f * (all.Count(x => x > sc) + all.Count(x => x == sc) / 2f) / all.Count;
        o["top"] = top;
        o["tier"] = top <= 10 ? 3 : top <= 30 ? 2 : top <= 55 ? 1 : 0;
        return o;
    }

    [Req("appraise")]
    void Appraise(Session s, JsonObject m)
    {
        var st = BagAt(s, Int(m, "at", -1));
        if (st == null) return;
        string id = Str(m, "id");
        if (id != null && id != Str(st, "id")) { Err(s, "가방 칸이 바뀌었습니다. 다시 해 주세요."); return; }
        var d = Def(Str(st, "id"));
        if (Bool(st, "graded") || !CanAppraise(d)) { Err(s, "감정할 것이 없는 아이템입니다."); return; }
        Done(s, "appraise", AppraiseAt(d, st));
    }

    [Req("appraiseall")]
    void AppraiseAll(Session s, JsonObject m)
    {
        var a = s.Account;
        var all = new JsonArray();
        foreach (var st in Bag(a).OfType<JsonObject>())
        {
            var d = Def(Str(st, "id"));
            if (!Bool(st, "graded") && !Bool(st, "lock") && IsEquip(d) && CanAppraise(d)) all.Add(AppraiseAt(d, st));
        }
        if (all.Count == 0) { Err(s, "감정할 장비가 없습니다."); return; }
        var o = Prog(a, false);
        o["act"] = "appraise";
        o["appraise"] = all[0].DeepClone();
        o["appraiseAll"] = all;
        Send(s, o);
    }

    // 재설정: 재설정권 1장, 옵션마다 범위(+rerollShift) 안 아무 값
    [Req("reroll")]
    void Reroll(Session s, JsonObject m)
    {
        var a = s.Account;
        int at = Int(m, "at", -1), slot = Int(m, "slot", -1);
        JsonObject st;
        if (at >= 0) { st = BagAt(s, at); if (st == null) return; }
        else
        {
            st = Arr(a.State, "equipped").OfType<JsonObject>().FirstOrDefault(x => Int(x, "slot") == slot);
            if (st == null) { Err(s, "그 칸에 낀 장비가 없습니다."); return; }
        }
        string id = Str(st, "id") ?? Str(st, "itemId");
        var d = Def(id);
        if (!CanAppraise(d)) { Err(s, "재설정할 옵션이 없는 장비입니다."); return; }
        if (Unlocked(a, "tk_reroll") < 1) { Err(s, "재설정권이 없습니다."); return; }
        Take(a, "tk_reroll", 1);
        var before = st["roll"] is JsonArray b0 ? (JsonArray)b0.DeepClone() : MiddleRoll(d);
        var roll = RangeRoll(d, a.State["rerollShift"]);
        st["roll"] = roll;
        st["graded"] = true;
        Done(s, "reroll", Ranked(new JsonObject { ["ok"] = true, ["id"] = id, ["roll"] = roll.DeepClone(), ["before"] = before }, d));
    }
}
