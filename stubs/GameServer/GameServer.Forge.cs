// Stands in for the game server: chests (open, gold chest, pick-3) and the forge (enhance, refine,
// recombine, reset option/enhance, ascend, legend-up, taecho, equipment fuse, ore fuse).
// No game balance: a chance the client shows is rolled with the server's one seeded Random; other rolls take a plain rule, said beside it.
using System.Text.Json.Nodes;

namespace TalleNo.Server;

/// <summary>Bag and gold arithmetic over an account's state (shaped like TalleNo.Core.GameState).</summary>
static class Stash
{
    public static JsonArray Bag(JsonObject st)
    {
        if (st["bag"] is not JsonArray b) st["bag"] = b = new JsonArray();
        return b;
    }

    public static JsonArray Arr(JsonObject o, string k)
    {
        if (o[k] is not JsonArray x) o[k] = x = new JsonArray();
        return x;
    }

    public static double Num(JsonNode x, double def = 0)
    {
        if (x is not JsonValue v) return def;
        if (v.TryGetValue(out double d)) return d;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out float f)) return f;
        if (v.TryGetValue(out decimal m)) return (double)m;
        return def;
    }
    public static int I(JsonNode x, int def = 0) => (int)Num(x, def);
    public static long L(JsonNode x, long def = 0) => (long)Num(x, def);
    public static int N(JsonNode x) => I(x?["count"], 1);
    public static string Id(JsonNode e) => (string)e?["id"] ?? (string)e?["itemId"];
    public static bool Locked(JsonNode e) => e?["lock"] is JsonValue v && v.TryGetValue(out bool b) && b;

    public static int Count(JsonObject st, string id) => Bag(st).Where(x => Id(x) == id).Sum(N);

    public static long Gold(JsonObject st) => L(st["gold"]);
    public static void AddGold(JsonObject st, long n) => st["gold"] = Gold(st) + n;

    public static JsonObject At(JsonObject st, int at)
    {
        var b = Bag(st);
        return at >= 0 && at < b.Count ? b[at] as JsonObject : null;
    }

    /// <summary>Takes n of id from its stacks (the last stacks first). False, and nothing taken, if too few.</summary>
    public static bool Take(JsonObject st, string id, int n)
    {
        if (n <= 0) return true;
        if (Count(st, id) < n) return false;
        var b = Bag(st);
        for (int i = b.Count - 1; i >= 0 && n > 0; i--)
        {
            if (Id(b[i]) != id) continue;
            int c = N(b[i]);
            if (c <= n) { n -= c; b.RemoveAt(i); }
            else { b[i]["count"] = c - n; n = 0; }
        }
        return true;
    }

    /// <summary>Adds n of id: equipment one entry each (not yet appraised), other kinds on one stack.</summary>
    public static void Give(JsonObject st, JsonObject def, string id, int n)
    {
        if (n <= 0) return;
        var b = Bag(st);
        if ((string)def?["kind"] == "equip")
        {
            for (int i = 0; i < n; i++) b.Add(new JsonObject { ["id"] = id, ["count"] = 1, ["plus"] = 0, ["graded"] = false });
        }
        else
        {
            var stack = b.FirstOrDefault(x => Id(x) == id);
            if (stack != null) stack["count"] = N(stack) + n;
            else b.Add(new JsonObject { ["id"] = id, ["count"] = n });
        }
        var got = Arr(st, "got");
        if (!got.Any(x => (string)x == id)) got.Add(id);
    }

    public static JsonObject Equipped(JsonObject st, int slot)
        => (st["equipped"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e => I(e["slot"], -1) == slot && !string.IsNullOrEmpty((string)e["itemId"]));

    public static float F(JsonNode arr, int i)
        => arr is JsonArray a && i >= 0 && i < a.Count ? (float)Num(a[i]) : 0f;

    public static JsonArray Floats(JsonObject e, string k)
    {
        if (e[k] is not JsonArray a) e[k] = a = new JsonArray();
        while (a.Count < 3) a.Add(0.0);
        return a;
    }
}

public sealed partial class GameServer
{
    static readonly string[] OptNames = { "골드 획득량", "크리티컬 확률", "아이템 파밍률" };
    static readonly string[] OptUnits = { "", "%", "%" };

    // Every chance is rolled from this one Random, seeded from the data file's "seed", so runs repeat.
    Random _rng;
    Random Rng => _rng ??= new Random(Stash.I(_data["seed"]));

    /// <summary>An index drawn by weight: each index comes up with its weight over the sum.</summary>
    int Roll(IEnumerable<double> weights)
    {
        var w = weights.ToArray();
        double x = Rng.NextDouble() * w.Sum();
        for (int i = 0; i < w.Length; i++) { if (x < w[i]) return i; x -= w[i]; }
        return w.Length - 1;
    }

    JsonObject ItemRowOf(string id)
        => (_data["items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == id);

    int RarityOf(string id) => Stash.I(ItemRowOf(id)?["rarity"]);
    string KindOf(string id) => (string)ItemRowOf(id)?["kind"];
    string NameOf(string id) => (string)ItemRowOf(id)?["name"] ?? id;

    void GiveItem(JsonObject st, string id, int n) => Stash.Give(st, ItemRowOf(id), id, n);

    /// <summary>Any equipment of that rarity other than the basic pickaxe (else of the nearest lower one), rolled.</summary>
    string EquipOfRarity(int r)
    {
        var eq = (_data["items"] as JsonArray).OfType<JsonObject>()
            .Where(x => (string)x["kind"] == "equip" && (string)x["id"] != "eq_pick_basic").ToList();
        for (int rr = Math.Clamp(r, 0, 8); rr >= 0; rr--)
        {
            var list = eq.Where(x => Stash.I(x["rarity"]) == rr).Select(x => (string)x["id"]).ToList();
            if (list.Count > 0) return list[Rng.Next(list.Count)];
        }
        return "eq_pick_basic";
    }

    /// <summary>A prog packet of the account's state plus the action and its result fields.</summary>
    JsonObject Did(Account a, string act, params object[] kv)
    {
        var o = Prog(a, false);
        o["act"] = act;
        for (int i = 0; i + 1 < kv.Length; i += 2)
            o[(string)kv[i]] = kv[i + 1] is JsonNode n ? n : System.Text.Json.JsonSerializer.SerializeToNode(kv[i + 1]);
        return o;
    }

    // ───────── state kept in step (called by Prog) ─────────

    /// <summary>Fills what the state lacks from the "start.&lt;area&gt;" keys of the data file, keeps the
    /// counts the UI reads beside the bag in step with it, and finishes due dispatches. Writes the result into o.</summary>
    void StateExtras(Account a, JsonObject o)
    {
        var st = a.State;
        foreach (var kv in _data.Where(x => x.Key.StartsWith("start.")))
            if (kv.Value is JsonObject d) FillMissing(st, d);
        st["scrolls"] = Stash.Count(st, "scroll");
        var pick = Stash.Equipped(st, 0);
        st["plus"] = Stash.I(pick?["plus"]);
        // 옵션 합계: 낀 장비의 감정값(없으면 기본값) + 강화 추가치
        var equipped = (st["equipped"] as JsonArray)?.OfType<JsonObject>().Where(e => !string.IsNullOrEmpty((string)e["itemId"])).ToList() ?? new();
        var opts = new JsonArray();
        for (int i = 0; i < 3; i++)
        {
            float gear = 0, added = 0;
            foreach (var e in equipped)
            {
                gear += (e["roll"] is JsonArray ? Stash.F(e["roll"], i) : Stash.F(ItemRowOf((string)e["itemId"])?["baseOpt"], i))
                    * (1 + Stash.I(e["star"]) * (float)Stash.Num(st["refineMul"]));   // 재련 별 하나에 감정값 +refineMul
                added += Stash.F(e["opt"], i);
            }
            opts.Add(new JsonObject { ["name"] = OptNames[i], ["unit"] = OptUnits[i], ["baseAmt"] = gear, ["added"] = added, ["gear"] = gear, ["total"] = gear + added });
        }
        st["opts"] = opts;
        st["rate"] = PerSec(a) * (float)Stash.Num(st["eff"]) * FuelMul(a);   // the gold a second ticks pay, once the options above are summed
        WDungeonFresh(a);                                       // the dungeon's attack and crit are these options
        // 곡괭이 밖의 부위별 강화 정보 — 값은 곡괭이 표를 그대로 쓴다
        var gearEnh = new JsonArray();
        foreach (var e in equipped)
        {
            int slot = Stash.I(e["slot"]);
            string id = (string)e["itemId"];
            if (slot == 0) continue;
            int opt = GearOpt(id);
            gearEnh.Add(new JsonObject
            {
                ["slot"] = slot, ["item"] = id, ["plus"] = Stash.I(e["plus"]), ["opt"] = opt, ["optName"] = OptNames[opt], ["unit"] = OptUnits[opt],
                ["added"] = Stash.F(e["opt"], opt), ["cost"] = st["cost"]?.DeepClone(), ["costPlain"] = st["costPlain"]?.DeepClone(),
                ["chanceBy"] = st["chanceBy"]?.DeepClone(), ["gainFixed"] = Stash.F(st["gainFixed"], opt),
                ["gainMin"] = Stash.F(st["gainMin"], opt), ["gainMax"] = Stash.F(st["gainMax"], opt), ["rarityCostMul"] = 1,
            });
        }
        st["gearEnh"] = gearEnh;
        PetsInStep(st);
        var done = DispatchDue(st);
        st["market"] = MarketView();
        foreach (var kv in st) o[kv.Key] = kv.Value?.DeepClone();
        if (done.Count > 0) o["dispatchDone"] = done;
        o.Remove("gcPend");
    }

    static void FillMissing(JsonObject st, JsonObject d)
    {
        foreach (var kv in d)
        {
            if (!st.ContainsKey(kv.Key) || st[kv.Key] == null) st[kv.Key] = kv.Value?.DeepClone();
            else if (st[kv.Key] is JsonObject sub && kv.Value is JsonObject dsub) FillMissing(sub, dsub);
        }
    }

    // 부위 장비가 강화하는 옵션: 기본값이 있는 첫 옵션
    int GearOpt(string id)
    {
        var b = ItemRowOf(id)?["baseOpt"];
        for (int i = 0; i < 3; i++) if (Stash.F(b, i) > 0) return i;
        return 0;
    }

    // ───────── chests ─────────

    /// <summary>What an opened chest of that kind gives: a row of its table (the client shows no chances for them).</summary>
    JsonObject ChestRoll(string chest)
    {
        var table = _data["chests"]?[chest] as JsonArray;
        if (table == null || table.Count == 0) table = _data["chests"]?["chest"] as JsonArray;
        if (table == null || table.Count == 0) return new JsonObject { ["id"] = "ore_stone", ["n"] = 1 };
        return (JsonObject)table[Rng.Next(table.Count)];
    }

    [Req("openchest")]
    void OpenChest(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        string id = Str(m, "id") ?? "chest";
        int n = Math.Max(1, Int(m, "n", 1));
        if (KindOf(id) != "chest") { Err(s, "상자가 아닙니다."); return; }
        if (Stash.Count(st, id) < n) { Err(s, "상자가 모자랍니다."); return; }
        if (id == "chest_gold")
        {
            if (st["gcPend"] is JsonObject) { Err(s, "먼저 열어 둔 골드 상자를 받으세요."); return; }
            // 골드 상자: 배율은 표의 무게대로, 대기 시간은 범위 안 아무 분, 기본은 그 분 동안 캘 골드 (초당 채굴 속도 × 60 × 분)
            var cfg = st["chestInfo"]?["goldChest"];
            var muls = (cfg?["muls"] as JsonArray)?.Select(x => (float)Stash.Num(x)).ToArray() ?? new[] { 1f };
            var ws = cfg?["weights"] as JsonArray;
            int idx = Roll(muls.Select((_, i) => ws != null && i < ws.Count ? Stash.Num(ws[i]) : 1));
            int minutes = Rng.Next(Stash.I(cfg?["minMinutes"], 10), Stash.I(cfg?["maxMinutes"], 60) + 1);
            long bas = (long)Math.Round(minutes * 60 * Stash.Num(st["rate"]));
            long amount = (long)Math.Round(bas * muls[idx]);
            Stash.Take(st, id, 1);
            st["gcPend"] = new JsonObject { ["base"] = bas, ["mul"] = muls[idx], ["amount"] = amount, ["doubles"] = 0, ["minutes"] = minutes };
            Send(s, Did(a, "goldChest", "goldChest", new JsonObject
            {
                ["ok"] = true, ["act"] = "open", ["amount"] = amount, ["base"] = bas, ["mul"] = muls[idx], ["doubles"] = 0, ["minutes"] = minutes, ["mulIdx"] = idx,
            }));
            return;
        }
        if (id == "chest_pick")
        {
            if (st["pick3"] is JsonArray open && open.Count == 3) { Err(s, "먼저 열어 둔 상자에서 하나를 고르세요."); return; }
            if (_data["chests"]?["chest_pick"] is not JsonArray { Count: > 0 }) { Err(s, "상자가 비어 있습니다."); return; }
            // 후보 셋: 하나하나 표의 한 줄
            var cands = new JsonArray(Enumerable.Range(0, 3).Select(_ => (JsonNode)(string)ChestRoll(id)["id"]).ToArray());
            Stash.Take(st, id, 1);
            st["pick3"] = cands.DeepClone();
            Send(s, Did(a, "pick3Open", "pick3Open", new JsonObject { ["ok"] = true, ["chest"] = id, ["cands"] = cands }));
            return;
        }
        Stash.Take(st, id, n);
        var ids = new JsonArray(); var ns = new JsonArray();
        JsonObject first = null;
        for (int i = 0; i < n; i++)
        {
            // the tutorial's chest is its near miss: one piece of coal, as its last card tells
            var r = n == 1 && _tutChest.Contains(a) ? new JsonObject { ["id"] = "ore_coal", ["n"] = 1 } : ChestRoll(id);
            st["totalChests"] = Stash.L(st["totalChests"]) + 1;
            string rid = (string)r["id"]; int rn = Stash.I(r["n"], 1);
            GiveItem(st, rid, rn);
            NewsDrop(s, "chest", rid, NameOf(id));
            first ??= r;
            ids.Add(rid); ns.Add(rn);
        }
        var res = new JsonObject { ["chest"] = id, ["reward"] = (string)first["id"], ["count"] = Stash.I(first["n"], 1) };
        if (n > 1) Send(s, Did(a, "chest", "chest", res, "chestAll", ids, "chestAllN", ns, "chestOpened", n));
        else if (_tutChest.Remove(a)) Send(s, Did(a, "chest", "chest", res, "nearMiss", true));   // the tutorial's chest
        else Send(s, Did(a, "chest", "chest", res));
    }

    [Req("goldchest")]
    void GoldChest(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        string mode = Str(m, "mode") ?? "";
        if (st["gcPend"] is not JsonObject pend) { Err(s, "열어 둔 골드 상자가 없습니다."); return; }
        long amount = Stash.L(pend["amount"]);
        int doubles = Stash.I(pend["doubles"]);
        JsonObject R(string act) => new()
        {
            ["ok"] = true, ["act"] = act, ["amount"] = Stash.L(pend["amount"]), ["base"] = pend["base"]?.DeepClone(), ["mul"] = pend["mul"]?.DeepClone(),
            ["doubles"] = Stash.I(pend["doubles"]), ["minutes"] = pend["minutes"]?.DeepClone(),
        };
        if (mode == "double")
        {
            int max = Stash.I(st["chestInfo"]?["goldChest"]?["doubleMax"], 2);
            if (doubles >= max) { Err(s, "더블은 " + max + "번까지입니다."); return; }
            // 더블: 50:50, 지면 절반
            bool win = Rng.Next(2) == 0;
            pend["amount"] = win ? amount * 2 : amount / 2;
            pend["doubles"] = doubles + 1;
            var r = R("double"); r["win"] = win;
            Send(s, Did(a, "goldChest", "goldChest", r));
            return;
        }
        if (mode == "take")
        {
            Stash.AddGold(st, amount);
            var r = R("take");
            // news: a take of news.goldChestMul times the base or more
            double mult = (double)amount / Math.Max(1, Stash.L(pend["base"]));
            if (mult >= Stash.Num(NewsCfg("goldChestMul"), 3)) News(s, new JsonObject { ["kind"] = "goldchest", ["mult"] = mult, ["price"] = amount, ["count"] = doubles });
            st.Remove("gcPend");
            Send(s, Did(a, "goldChest", "goldChest", r));
            return;
        }
        Err(s, "모르는 골드 상자 요청입니다.");
    }

    [Req("pick3")]
    void Pick3(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        if (st["pick3"] is not JsonArray cands || cands.Count == 0) { Err(s, "고를 상자가 없습니다."); return; }
        // 고른 카드가 곧 받는 것
        int i = Math.Clamp(Int(m, "pick"), 0, cands.Count - 1);
        string rid = (string)cands[i];
        var row = ((_data["chests"]?["chest_pick"] as JsonArray) ?? new JsonArray()).FirstOrDefault(x => (string)x["id"] == rid);
        GiveItem(st, rid, Stash.I(row?["n"], 1));
        NewsDrop(s, "chest", rid, NameOf("chest_pick"));
        var list = cands.DeepClone();
        st.Remove("pick3");
        Send(s, Did(a, "pick3Done", "pick3Done", new JsonObject { ["ok"] = true, ["i"] = i, ["reward"] = rid, ["cands"] = list }));
    }

    // ───────── forge ─────────

    [Req("enhance")]
    void Enhance(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        int slot = Int(m, "slot");
        string mode = Str(m, "mode") == "plain" ? "plain" : "dopa";
        int times = Math.Clamp(Int(m, "times", 1), 1, 100), scrolls = Math.Max(0, Int(m, "scrolls"));
        var eq = Stash.Equipped(st, slot);
        if (eq == null) { Err(s, slot == 0 ? "끼고 있는 곡괭이가 없습니다." : "그 칸에 낀 장비가 없습니다."); return; }
        long cost = Stash.L(st[mode == "plain" ? "costPlain" : "cost"], 100);
        // 새 계정의 체험 강화(tutEnh): 곡괭이 한 번은 공짜이고 성공한다(튜토리얼은 성공해야 넘어간다), 그 뒤로 표시가 꺼진다
        bool tut = slot == 0 && st["tutEnh"] is JsonValue tv && tv.TryGetValue(out bool on) && on;
        if (tut) { cost = 0; times = 1; }
        int max = Stash.I(st["gearEnhanceMax"]);
        int plusFrom = Stash.I(eq["plus"]);
        if (slot != 0 && max > 0 && plusFrom >= max) { Err(s, "이 부위는 +" + max + " 까지입니다."); return; }
        if (Stash.Gold(st) < cost) { Err(s, "골드가 모자랍니다."); return; }
        if (Stash.Count(st, "scroll") < scrolls) { Err(s, "강화 스크롤이 모자랍니다."); return; }
        if (tut) st["tutEnh"] = false;   // 시도할 때에만 쓴다
        var all = new JsonArray();
        JsonObject last = null;
        long spent = 0; string stopped = null;
        int wins = 0; bool broken = false;
        for (int t = 0; t < times && !broken; t++)
        {
            int plus = Stash.I(eq["plus"]);
            if (slot != 0 && max > 0 && plus >= max) { stopped = "+" + max + " 에 닿아 멈췄습니다."; break; }
            if (Stash.Gold(st) < cost) { stopped = "골드가 모자라 멈췄습니다."; break; }
            if (!Stash.Take(st, "scroll", scrolls)) { stopped = "스크롤이 모자라 멈췄습니다."; break; }
            Stash.AddGold(st, -cost);
            spent += cost;
            // 성공은 스크롤 수의 확률(chanceBy), 실패하면 breakFrom 단계부터 breakBy 확률로 터진다 (화면의 막대와 같은 셈)
            var chances = st["chanceBy"] as JsonArray;
            int use = chances == null || chances.Count == 0 ? 0 : Math.Clamp(scrolls, 0, chances.Count - 1);
            if (!tut && Rng.NextDouble() >= Stash.F(chances, use))
            {
                int breakFrom = Stash.I(st["breakFrom"]);
                float bchance = breakFrom > 0 && plus >= breakFrom ? Stash.F(st["breakBy"], scrolls) : 0f;
                broken = bchance > 0 && Rng.NextDouble() < bchance;
                last = new JsonObject
                {
                    ["ok"] = false, ["attempted"] = true, ["mode"] = mode, ["slot"] = slot, ["plus"] = plus, ["scrolls"] = scrolls, ["cost"] = cost,
                    ["breakChance"] = bchance, ["broken"] = broken,
                };
                if (broken)
                {
                    // 터진 장비는 사라지고, 곡괭이 칸에는 기본 곡괭이가 들어간다
                    last["brokenId"] = (string)eq["itemId"];
                    last["brokenPlus"] = plus;
                    var eqs = (JsonArray)st["equipped"];
                    eqs.Remove(eq);
                    if (slot == 0) eqs.Add(new JsonObject { ["slot"] = 0, ["itemId"] = "eq_pick_basic" });
                }
                all.Add(last.DeepClone());
                continue;
            }
            wins++;
            // 곡괭이는 옵션을 무게(weights)대로 뽑고, 부위는 제 옵션 하나를 올린다.
            // 상승치: 일반 강화는 고정값, 랜덤 강화는 범위 안 아무 값.
            var ws = st["weights"] as JsonArray;
            int o = slot == 0 ? Roll(Enumerable.Range(0, 3).Select(i => (double)Stash.F(ws, i))) : GearOpt((string)eq["itemId"]);
            float lo = Stash.F(st["gainMin"], o), hi = Stash.F(st["gainMax"], o);
            float gain = mode == "plain" ? Stash.F(st["gainFixed"], o) : (float)Math.Round(lo + Rng.NextDouble() * (hi - lo), 2);
            var opt = Stash.Floats(eq, "opt");
            opt[o] = Stash.F(opt, o) + gain;
            if (eq["cnt"] is not JsonArray cnt) eq["cnt"] = cnt = new JsonArray(0, 0, 0);
            while (cnt.Count < 3) cnt.Add(0);
            cnt[o] = Stash.I(cnt[o]) + 1;
            eq["plus"] = plus + 1;
            eq["spent"] = Stash.L(eq["spent"]) + cost;
            last = new JsonObject
            {
                ["ok"] = true, ["attempted"] = true, ["mode"] = mode, ["slot"] = slot, ["plus"] = plus + 1, ["opt"] = o,
                ["optName"] = OptNames[o], ["unit"] = OptUnits[o], ["gain"] = gain, ["value"] = Stash.F(opt, o), ["scrolls"] = scrolls, ["cost"] = cost,
                ["t"] = mode == "plain" || hi <= lo ? -1f : (gain - lo) / (hi - lo),
            };
            all.Add(last.DeepClone());
        }
        // news: the last success of the request that reached +news.enhanceFrom or more, and a break
        string eid = (string)eq["itemId"];
        JsonObject Card(JsonObject r, params string[] ks) { var c = new JsonObject { ["kind"] = "enhance", ["item"] = eid }; foreach (var k in ks) c[k] = r[k]?.DeepClone(); return c; }
        var won = all.OfType<JsonObject>().LastOrDefault(x => (bool)x["ok"]);
        if (won != null && Stash.I(won["plus"]) >= Stash.I(NewsCfg("enhanceFrom"), 1)) { var c = Card(won, "ok", "mode", "slot", "plus", "optName", "unit", "gain", "t"); c["card"] = CardOf(eq, eid); News(s, c); }
        if (broken) News(s, Card(last, "mode", "slot", "plus", "broken"));
        var outp = Did(a, "enhance", "enhance", last);
        if (times > 1)
        {
            outp["enhanceAll"] = all;
            outp["batch"] = new JsonObject
            {
                ["tried"] = all.Count, ["wins"] = wins, ["fails"] = all.Count - wins, ["plusFrom"] = plusFrom, ["plusTo"] = Stash.I(eq["plus"]),
                ["spent"] = spent, ["stopped"] = stopped ?? "", ["broken"] = broken,
            };
        }
        Send(s, outp);
    }

    /// <summary>A bag entry (at ≥ 0) or the equipped entry of slot.</summary>
    static JsonObject Target(JsonObject st, int at, int slot) => at >= 0 ? Stash.At(st, at) : Stash.Equipped(st, slot);

    [Req("refine")]
    void Refine(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var e = Target(st, Int(m, "at", -1), Int(m, "slot", -1));
        string id = Stash.Id(e);
        if (e == null || KindOf(id) != "equip") { Err(s, "재련할 장비가 없습니다."); return; }
        int star = Stash.I(e["star"]), max = Stash.I(st["refineMax"], 5);
        if (star >= max) { Err(s, "더는 재련할 수 없습니다."); return; }
        var ores = st["refineOreId"] as JsonArray;
        string ore = ores != null && ores.Count > 0 ? (string)ores[Math.Min(star, ores.Count - 1)] : "ore_copper";
        int oreN = (int)Stash.F(st["refineOreN"], star);
        long gold = (long)Stash.F(st["refineGold"], star);
        if (Stash.Gold(st) < gold) { Err(s, "골드가 모자랍니다."); return; }
        if (Stash.Count(st, ore) < oreN) { Err(s, NameOf(ore) + "이(가) 모자랍니다."); return; }
        Stash.Take(st, ore, oreN);
        Stash.AddGold(st, -gold);
        // 성공은 화면의 확률(별의 refineChance + 그 장비의 실패 수 sf × refinePity). 실패하면 별은 그대로, 재료는 사라지고 sf가 오른다
        float pity = (float)Stash.Num(st["refinePity"]);
        int sf = Stash.I(e["sf"]);
        float chance = Math.Min(1f, Stash.F(st["refineChance"], star) + sf * pity);
        bool ok = Rng.NextDouble() < chance;
        e["star"] = ok ? star + 1 : star;
        e["sf"] = ok ? 0 : sf + 1;
        Send(s, Did(a, "refineRes", "refineRes", new JsonObject
        {
            ["ok"] = true, ["success"] = ok, ["id"] = id, ["star"] = ok ? star + 1 : star, ["ore"] = ore, ["oreN"] = oreN, ["gold"] = gold,
            ["chance"] = chance, ["nextChance"] = ok ? Stash.F(st["refineChance"], star + 1) : Math.Min(1f, chance + pity),
        }));
    }

    [Req("resetoption")]
    void ResetOption(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var e = Target(st, Int(m, "at", -1), Int(m, "slot", -1));
        int o = Int(m, "opt");
        if (e == null || o < 0 || o > 2) { Err(s, "초기화할 장비가 없습니다."); return; }
        int count = Stash.I((e["cnt"] as JsonArray)?.ElementAtOrDefault(o));
        if (count <= 0) { Err(s, "그 옵션은 강화한 적이 없습니다."); return; }
        if (!Stash.Take(st, "tk_pick", 1)) { Err(s, "선택 초기화권이 없습니다."); return; }
        float value = Stash.F(e["opt"], o);
        int plus = Stash.I(e["plus"]);
        Stash.Floats(e, "opt")[o] = 0.0;
        ((JsonArray)e["cnt"])[o] = 0;
        e["plus"] = Math.Max(0, plus - count);
        Send(s, Did(a, "optreset", "optreset", new JsonObject
        {
            ["ok"] = true, ["id"] = Stash.Id(e), ["opt"] = o, ["optName"] = OptNames[o], ["unit"] = OptUnits[o], ["value"] = value,
            ["count"] = count, ["plusBefore"] = plus, ["plus"] = Math.Max(0, plus - count),
        }));
    }

    [Req("resetenhance")]
    void ResetEnhance(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var e = Target(st, Int(m, "at", -1), Int(m, "slot", -1));
        int plus = Stash.I(e?["plus"]);
        if (e == null || plus <= 0) { Err(s, "강화한 장비가 아닙니다."); return; }
        if (!Stash.Take(st, "tk_reset", 1)) { Err(s, "강화 초기화권이 없습니다."); return; }
        e["plus"] = 0;
        e["opt"] = new JsonArray(0.0, 0.0, 0.0);
        e["cnt"] = new JsonArray(0, 0, 0);
        Send(s, Did(a, "enhreset", "enhreset", new JsonObject { ["ok"] = true, ["id"] = Stash.Id(e), ["plusBefore"] = plus }));
    }

    /// <summary>The bag entries at those indices, all unlocked equipment of one rarity; null (and err sent) otherwise.</summary>
    List<JsonObject> SameRarity(Session s, JsonObject st, int[] ats, int need)
    {
        var b = Stash.Bag(st);
        if (ats.Length != need || ats.Distinct().Count() != need || ats.Any(i => i < 0 || i >= b.Count)) { Err(s, "같은 등급 장비 " + need + "개를 고르세요."); return null; }
        var list = ats.Select(i => (JsonObject)b[i]).ToList();
        if (list.Any(e => KindOf(Stash.Id(e)) != "equip" || Stash.Id(e) == "eq_pick_basic")) { Err(s, "장비만 넣을 수 있습니다."); return null; }
        if (list.Any(Stash.Locked)) { Err(s, "잠긴 장비는 쓸 수 없습니다."); return null; }
        if (list.Select(e => RarityOf(Stash.Id(e))).Distinct().Count() != 1) { Err(s, "같은 등급끼리만 됩니다."); return null; }
        return list;
    }

    static int[] Ints(JsonObject m, string k) => (m[k] as JsonArray)?.Select(x => Stash.I(x, -1)).ToArray() ?? Array.Empty<int>();

    static JsonArray Strs(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode)x).ToArray());

    [Req("recomb")]
    void Recomb(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var list = SameRarity(s, st, Ints(m, "ats"), 2);
        if (list == null) return;
        var used = list.Select(Stash.Id).ToArray();
        foreach (var e in list) Stash.Bag(st).Remove(e);
        // 재조합: 같은 등급의 아무 장비 하나 (같은 것이 나올 수도)
        string reward = EquipOfRarity(RarityOf(used[0]));
        GiveItem(st, reward, 1);
        Send(s, Did(a, "recombDone", "recombDone", new JsonObject { ["ok"] = true, ["used"] = Strs(used), ["reward"] = reward }));
    }

    // 장비 합성: 같은 등급 셋 → 화면의 확률대로 한 등급 위 · 아래 · 터짐, 나머지는 같은 등급 하나 (전설은 fuseEquipUpMythic, 일반의 아래 몫은 위로)
    JsonObject FuseThree(JsonObject st, List<JsonObject> list)
    {
        var used = list.Select(Stash.Id).ToArray();
        int r = RarityOf(used[0]);
        foreach (var e in list) Stash.Bag(st).Remove(e);
        double up = Stash.Num(st[r == 4 ? "fuseEquipUpMythic" : "fuseEquipUp"]), down = Stash.Num(st["fuseEquipDown"]), burst = Stash.Num(st["fuseEquipBurst"]);
        int k = Roll(new[] { up + (r == 0 ? down : 0), r > 0 ? down : 0, burst, Math.Max(0, 1 - up - down - burst) });
        string reward = k == 2 ? null : EquipOfRarity(Math.Clamp(r + (k == 0 ? 1 : k == 1 ? -1 : 0), 0, 8));
        if (k != 2) GiveItem(st, reward, 1);
        return new JsonObject { ["used"] = Strs(used), ["reward"] = reward, ["tier"] = reward == null ? 0 : RarityOf(reward) - r, ["rarity"] = RarityOf(reward), ["burst"] = k == 2 };
    }

    [Req("fuseequip")]
    void FuseEquip(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var list = SameRarity(s, st, Ints(m, "ats"), 3);
        if (list == null) return;
        var r = FuseThree(st, list);
        NewsFuse(s, r);
        r.Remove("rarity");
        r["ok"] = true;
        Send(s, Did(a, "fuseEquipDone", "fuseEquipDone", r));
    }

    [Req("fuseequipall")]
    void FuseEquipAll(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var groups = new List<List<JsonObject>>();
        // 일반~유니크를 셋씩, 강화·감정이 덜 된 것부터 (화면의 일괄 합성과 같은 순서). 묶음은 모두 합성 전의 가방에서 만든다
        for (int r = 0; r <= 3; r++)
        {
            var cand = Stash.Bag(st).OfType<JsonObject>()
                .Where(e => KindOf(Stash.Id(e)) == "equip" && Stash.Id(e) != "eq_pick_basic" && !Stash.Locked(e) && RarityOf(Stash.Id(e)) == r)
                .OrderBy(e => Stash.I(e["plus"]) * 2 + (e["graded"] is JsonValue g && g.TryGetValue(out bool gb) && gb ? 1 : 0)).ToList();
            for (int i = 0; i + 3 <= cand.Count; i += 3) groups.Add(cand.GetRange(i, 3));
        }
        var results = new JsonArray(groups.Select(x => (JsonNode)FuseThree(st, x)).ToArray());
        if (results.Count == 0) { Err(s, "같은 등급이 셋 모인 장비가 없습니다."); return; }
        foreach (var r in results.OfType<JsonObject>()) NewsFuse(s, r);
        Send(s, Did(a, "fuseEquipAllDone", "fuseEquipAllDone", new JsonObject { ["ok"] = true, ["n"] = results.Count, ["results"] = results }));
    }

    [Req("fuse")]
    void Fuse(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        string id = Str(m, "id");
        int n = Math.Max(1, Int(m, "n", 1)), per = Math.Max(1, Stash.I(st["fuseCount"], 5));
        if (KindOf(id) != "ore") { Err(s, "광석만 조합할 수 있습니다."); return; }
        if (!Stash.Take(st, id, per * n)) { Err(s, NameOf(id) + "이(가) 모자랍니다. " + per * n + "개가 필요합니다."); return; }
        // 조합: 그 광석 등급의 장비 하나씩 (등급은 그대로, 터지지 않는다)
        var all = new JsonArray();
        for (int i = 0; i < n; i++)
        {
            string reward = EquipOfRarity(RarityOf(id));
            GiveItem(st, reward, 1);
            all.Add(new JsonObject { ["id"] = id, ["used"] = per, ["reward"] = reward, ["tier"] = 0, ["burst"] = false });
        }
        var one = (JsonObject)all[0].DeepClone();
        one["used"] = per * n;
        if (n > 1) Send(s, Did(a, "fuse", "fuse", one, "fuseAll", all, "fuseN", n));
        else Send(s, Did(a, "fuse", "fuse", one));
    }

    /// <summary>Legend-up, ascend, taecho: `need` unlocked items of rarity `from` in bag order (the one at `at` first)
    /// (+ ore) → one of rarity `to`, at the chance the card shows (legend/ascend/taecho + "Chance"). A failure loses them (ascend gives a
    /// prism back, taecho half the ore), counts in its "Fail" and raises the chance by 0.1, as the client shows; a success resets both.</summary>
    void Promote(Session s, JsonObject m, int from, int to, string needKey, string ore, int oreN, string act)
    {
        var a = s.Account; var st = a.State;
        string key = act.Replace("Res", "");
        int need = Math.Max(1, Stash.I(st[needKey], 3));
        var b = Stash.Bag(st);
        var cand = b.OfType<JsonObject>().Where(e => KindOf(Stash.Id(e)) == "equip" && !Stash.Locked(e) && RarityOf(Stash.Id(e)) == from).ToList();
        var at = Stash.At(st, Int(m, "at", -1));
        if (at != null && cand.Remove(at)) cand.Insert(0, at);
        if (cand.Count < need) { Err(s, "재료 장비가 모자랍니다. " + need + "개가 필요합니다."); return; }
        if (ore != null && Stash.Count(st, ore) < oreN) { Err(s, NameOf(ore) + "이(가) 모자랍니다."); return; }
        var list = cand.Take(need).ToList();
        var used = list.Select(Stash.Id).ToArray();
        foreach (var e in list) b.Remove(e);
        if (ore != null) Stash.Take(st, ore, oreN);
        float chance = (float)Stash.Num(st[key + "Chance"]), next = Math.Min(1f, chance + 0.1f);
        bool ok = Rng.NextDouble() < chance;
        st[key + "Chance"] = ok ? _data["start.forge"]?[key + "Chance"]?.DeepClone() : next;
        st[key + "Fail"] = ok ? 0 : Stash.I(st[key + "Fail"]) + 1;
        string reward = ok ? EquipOfRarity(to) : null;
        int prism = !ok && key == "ascend" ? 1 : 0, refund = !ok && ore != null ? oreN / 2 : 0;
        if (ok) GiveItem(st, reward, 1);
        GiveItem(st, "prism", prism);
        GiveItem(st, ore, refund);
        Send(s, Did(a, act, act, new JsonObject
        {
            ["ok"] = true, ["burst"] = !ok, ["used"] = Strs(used), ["reward"] = reward, ["nextChance"] = ok ? 0 : next, ["prism"] = prism, ["refund"] = refund,
        }));
    }

    [Req("legendup")]
    void LegendUp(Session s, JsonObject m) => Promote(s, m, 4, 5, "legendNeed", null, 0, "legendRes");

    [Req("ascend")]
    void Ascend(Session s, JsonObject m) => Promote(s, m, 5, 6, "ascendNeed", null, 0, "ascend");

    [Req("taecho")]
    void Taecho(Session s, JsonObject m) => Promote(s, m, 6, 8, "taechoNeed", "ore_moon", Math.Max(0, Stash.I(s.Account.State["taechoOre"])), "taechoRes");
}
