// Stands in for the game server: pets (hatch, feed, fuse, lead, free) and dispatch (send, cancel,
// return). The pet view (`pet`) and the dispatch view (`dispatch`) live in the account's state.
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    static readonly string[] PetRarNames = { "일반", "고급", "희귀", "영웅", "전설", "신화", "고대", "스페셜" };

    static long NowSec => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // 펫 화면은 처음 상태를 보낼 때 "pets" 기본값으로 생긴다
    JsonObject PetView(JsonObject st)
    {
        if (st["pet"] is not JsonObject p) st["pet"] = p = new JsonObject();
        if (_data["pets"] is JsonObject d) FillMissing(p, d);
        Stash.Arr(p, "list");
        return p;
    }

    static JsonObject DispView(JsonObject st)
    {
        if (st["dispatch"] is not JsonObject d) st["dispatch"] = d = new JsonObject();
        Stash.Arr(d, "jobs");
        return d;
    }

    JsonObject PetOf(JsonObject st, string uid)
        => string.IsNullOrEmpty(uid) ? null : PetView(st)["list"].AsArray().OfType<JsonObject>().FirstOrDefault(x => (string)x["u"] == uid);

    static bool PetAway(JsonObject st, string uid)
        => DispView(st)["jobs"].AsArray().Any(j => !string.IsNullOrEmpty(uid) && (string)j?["pet"] == uid);

    static JsonObject SpeciesOf(JsonObject pv, JsonObject pet)
        => pv["species"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == (string)pet["sp"]);

    // 특기 값: 종의 등급별 값에 레벨마다 +10%
    static float PetEff(JsonObject pv, JsonObject pet, int lv)
        => Stash.F(SpeciesOf(pv, pet)?["vals"], Stash.I(pet["r"])) * (1f + 0.1f * (lv - 1));

    // 보유 효과(mode "own")는 종마다 가장 좋은 펫 하나만 켜진다 (같으면 먼저 들인 펫)
    static void PetNumbers(JsonObject pv, JsonObject pet, bool away)
    {
        var sp = SpeciesOf(pv, pet);
        int lv = Math.Max(1, Stash.I(pet["lv"], 1)), lvMax = Math.Max(1, Stash.I(pv["lvMax"], 30));
        pet["label"] = (string)sp?["label"] ?? "";
        pet["unit"] = (string)sp?["unit"] ?? "";
        float eff = PetEff(pv, pet, lv), effMax = PetEff(pv, pet, lvMax);
        pet["eff"] = eff; pet["value"] = eff;
        pet["effMax"] = effMax; pet["max"] = effMax;
        pet["pv"] = eff; pet["pvMax"] = effMax;
        pet["need"] = 100L * lv;
        var best = Stash.Arr(pv, "list").OfType<JsonObject>().Where(x => (string)x["sp"] == (string)pet["sp"])
            .OrderByDescending(x => PetEff(pv, x, Math.Max(1, Stash.I(x["lv"], 1)))).FirstOrDefault();
        pet["active"] = best == null || best == pet;
        if (best != null && best != pet) pet["eff"] = 0f;   // eff is the effect in force; pv and value stay the pet's own (shown "+pv (꺼짐)")
        pet["own"] = (string)pv["mode"] == "own";
        pet["away"] = away;
    }

    /// <summary>Keeps the pet view's counts and each pet's numbers in step, and the pets free to dispatch.</summary>
    void PetsInStep(JsonObject st)
    {
        var pv = PetView(st);   // 펫 화면은 펫이 없어도 보인다 (알 칸·부화)
        pv["eggs"] = Stash.Count(st, "pet_egg");
        pv["eggsOdd"] = Stash.Count(st, "pet_egg_odd");
        var free = new JsonArray();
        foreach (var pet in Stash.Arr(pv, "list").OfType<JsonObject>())
        {
            bool away = PetAway(st, (string)pet["u"]);
            PetNumbers(pv, pet, away);
            if (!away) free.Add(new JsonObject { ["u"] = pet["u"]?.DeepClone(), ["sp"] = pet["sp"]?.DeepClone(), ["r"] = pet["r"]?.DeepClone(), ["pct"] = 5f * (Stash.I(pet["r"]) + 1) });
        }
        // 파밍 배율: 1 + (장비의 파밍률 + 레벨 파밍 + 켜진 파밍 펫) %
        float farm = (float)Stash.Num(st["opts"]?[2]?["total"]) + (float)Stash.Num(st["level"]?["farm"])
            + Stash.Arr(pv, "list").OfType<JsonObject>().Where(x => (string)SpeciesOf(pv, x)?["skill"] == "farm" && (bool?)x["active"] == true)
                .Sum(x => (float)Stash.Num(x["eff"]));
        st["farmRate"] = 1 + farm / 100f;
        if (st["dispatch"] is JsonObject d)
        {
            d["pets"] = free;
            foreach (var j in Stash.Arr(d, "jobs").OfType<JsonObject>()) j["leftSec"] = Math.Max(0, Stash.L(j["due"]) - NowSec);
        }
    }

    [Req("hatch")]
    void Hatch(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        string egg = Str(m, "id") ?? "pet_egg";
        var pv = PetView(st);
        var species = pv["species"]?.AsArray();
        if (KindOf(egg) != "egg") { Err(s, "알이 아닙니다."); return; }
        if (species == null || species.Count == 0) { Err(s, "부화할 수 있는 펫이 없습니다."); return; }
        if (pv["list"].AsArray().Count >= Stash.I(pv["max"], 10)) { Err(s, "사육장이 가득 찼습니다."); return; }
        if (!Stash.Take(st, egg, 1)) { Err(s, NameOf(egg) + "이(가) 없습니다."); return; }
        // 종은 표에서 아무 하나, 등급은 알의 가장 낮은 등급 (펫 알 일반 · 이상한 알 희귀)
        int nth = Stash.I(st["petHatched"]);
        st["petHatched"] = nth + 1;
        var sp = (JsonObject)species[Rng.Next(species.Count)];
        var pet = new JsonObject
        {
            ["u"] = "p" + (nth + 1), ["sp"] = (string)sp["id"], ["name"] = (string)sp["name"], ["r"] = egg == "pet_egg_odd" ? 2 : 0, ["lv"] = 1, ["xp"] = 0,
        };
        pv["list"].AsArray().Add(pet);
        PetNumbers(pv, pet, false);
        if (Stash.I(pet["r"]) >= Stash.I(NewsCfg("petRarity"), 2)) News(s, new JsonObject { ["kind"] = "pet", ["title"] = (string)pet["name"], ["rarity"] = Stash.I(pet["r"]), ["sp"] = (string)pet["sp"] });   // news: a pet of news.petRarity or higher
        Send(s, Did(a, "hatched", "hatched", new JsonObject { ["ok"] = true, ["egg"] = egg, ["pet"] = pet.DeepClone() }));
    }

    [Req("petfeed")]
    void PetFeed(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var pv = PetView(st);
        var pet = PetOf(st, Str(m, "uid"));
        if (pet == null) { Err(s, "그 펫이 없습니다."); return; }
        var food = (m["food"] as JsonArray)?.OfType<JsonObject>().Select(x => (id: (string)x["id"], n: Stash.I(x["n"]))).Where(x => x.n > 0).ToList() ?? new();
        if (food.Count == 0) { Err(s, "먹일 광석을 고르세요."); return; }
        foreach (var f in food)
        {
            if (KindOf(f.id) != "ore") { Err(s, "광석만 먹일 수 있습니다."); return; }
            if (Stash.Count(st, f.id) < f.n) { Err(s, NameOf(f.id) + "이(가) 모자랍니다."); return; }
        }
        long value = 0;
        foreach (var f in food) { Stash.Take(st, f.id, f.n); value += Stash.L(ItemRowOf(f.id)?["price"]) * f.n; }
        int lvFrom = Math.Max(1, Stash.I(pet["lv"], 1)), lv = lvFrom, lvMax = Stash.I(pv["lvMax"], 30);
        long xp = Stash.L(pet["xp"]) + value;
        while (lv < lvMax && xp >= 100L * lv) { xp -= 100L * lv; lv++; }
        pet["lv"] = lv; pet["xp"] = xp;
        PetNumbers(pv, pet, PetAway(st, (string)pet["u"]));
        Send(s, Did(a, "petFed", "petFed", new JsonObject { ["ok"] = true, ["pet"] = pet.DeepClone(), ["lvFrom"] = lvFrom, ["lvTo"] = lv, ["value"] = value }));
    }

    [Req("petfuse")]
    void PetFuse(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var pv = PetView(st);
        var uids = (m["uids"] as JsonArray)?.Select(x => (string)x).Distinct().ToList() ?? new();
        var pets = uids.Select(u => PetOf(st, u)).ToList();
        if (pets.Count != 3 || pets.Any(x => x == null)) { Err(s, "같은 등급 펫 셋을 고르세요."); return; }
        if (pets.Select(x => Stash.I(x["r"])).Distinct().Count() != 1) { Err(s, "같은 등급끼리만 합성할 수 있습니다."); return; }
        if (pets.Any(x => (string)x["u"] == (string)pv["on"] || PetAway(st, (string)x["u"]))) { Err(s, "데리고 다니거나 파견 나간 펫은 쓸 수 없습니다."); return; }
        int r = Stash.I(pets[0]["r"]);
        if (r >= 7) { Err(s, "더 올릴 등급이 없습니다."); return; }
        foreach (var p in pets) pv["list"].AsArray().Remove(p);
        // 합성은 fuseUp[등급] 확률로 한 등급 위, 실패해도 같은 등급 하나 — 첫 펫의 종으로
        bool up = Rng.NextDouble() < Stash.F(pv["fuseUp"], r);
        int nth = Stash.I(st["petHatched"]);
        st["petHatched"] = nth + 1;
        var pet = new JsonObject
        {
            ["u"] = "p" + (nth + 1), ["sp"] = pets[0]["sp"]?.DeepClone(), ["name"] = pets[0]["name"]?.DeepClone(), ["r"] = up ? r + 1 : r, ["lv"] = 1, ["xp"] = 0,
        };
        pv["list"].AsArray().Add(pet);
        PetNumbers(pv, pet, false);
        Send(s, Did(a, "petFused", "petFused", new JsonObject { ["ok"] = true, ["up"] = up, ["pet"] = pet.DeepClone() }));
    }

    [Req("petequip")]
    void PetEquip(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var pv = PetView(st);
        string uid = Str(m, "uid") ?? "";
        if (uid.Length == 0)
        {
            pv["on"] = "";
            Send(s, Did(a, "petEquipped", "petEquipped", new JsonObject { ["ok"] = true, ["pet"] = null }));
            return;
        }
        var pet = PetOf(st, uid);
        if (pet == null) { Err(s, "그 펫이 없습니다."); return; }
        if (PetAway(st, uid)) { Err(s, "파견 나간 펫은 데려갈 수 없습니다."); return; }
        pv["on"] = uid;
        PetNumbers(pv, pet, false);
        Send(s, Did(a, "petEquipped", "petEquipped", new JsonObject { ["ok"] = true, ["pet"] = pet.DeepClone() }));
    }

    [Req("petfree")]
    void PetFree(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var pv = PetView(st);
        string uid = Str(m, "uid");
        var pet = PetOf(st, uid);
        if (pet == null) { Err(s, "그 펫이 없습니다."); return; }
        if (PetAway(st, uid)) { Err(s, "파견 나간 펫은 보낼 수 없습니다."); return; }
        pv["list"].AsArray().Remove(pet);
        if ((string)pv["on"] == uid) pv["on"] = "";
        Send(s, Did(a, "petFreed", "petFreed", new JsonObject { ["ok"] = true, ["pet"] = pet }));
    }

    // ───────── dispatch ─────────

    // 파견의 몫(골드어치): 화면과 같은 셈 — 기본 × 시간 × 시간 배율 × 장소 배율 × 파밍 배율(farmRate ÷ farmRef) × 펫 보너스
    static double DispWorth(JsonObject st, JsonObject d, JsonObject place, JsonObject time, float petPct)
        => Stash.Num(d["base"], 100) * (Stash.Num(time?["min"]) / 60.0) * Stash.Num(time?["k"], 1) * Stash.Num(place?["mul"], 1)
            * Math.Max(0.001, Stash.Num(st["farmRate"], 1)) / Math.Max(0.001, Stash.Num(d["farmRef"], 1)) * (1 + petPct / 100.0);

    [Req("dispatch")]
    void Dispatch(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var d = DispView(st);
        string placeId = Str(m, "place"), petU = Str(m, "pet") ?? "";
        int min = Int(m, "min");
        var place = d["places"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == placeId);
        var time = d["times"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => Stash.I(x["min"]) == min);
        if (place == null || !((bool?)place["open"] ?? false)) { Err(s, "갈 수 없는 곳입니다."); return; }
        if (time == null) { Err(s, "고를 수 없는 시간입니다."); return; }
        if (d["jobs"].AsArray().Count >= Stash.I(d["slots"], 1)) { Err(s, "파견 칸이 가득 찼습니다."); return; }
        var pet = PetOf(st, petU);
        if (petU.Length > 0 && pet == null) { Err(s, "그 펫이 없습니다."); return; }
        if (pet != null && PetAway(st, petU)) { Err(s, "이미 파견 나간 펫입니다."); return; }
        float petPct = pet == null ? 0f : 5f * (Stash.I(pet["r"]) + 1);
        // 선금: 몫 × costRate (무료 장소는 0)
        double worth = DispWorth(st, d, place, time, petPct);
        long cost = ((bool?)place["free"] ?? false) ? 0 : (long)Math.Round(worth * Stash.Num(d["costRate"], 0.1));
        if (Stash.Gold(st) < cost) { Err(s, "골드가 모자랍니다."); return; }
        Stash.AddGold(st, -cost);
        int nth = Stash.I(st["dispSent"]);
        st["dispSent"] = nth + 1;
        long now = NowSec, due = now + min * 60L;
        string name = (string)place["name"];
        d["jobs"].AsArray().Add(new JsonObject
        {
            ["id"] = "d" + (nth + 1), ["place"] = placeId, ["name"] = name, ["pet"] = petU, ["min"] = min, ["petPct"] = petPct,
            ["at"] = now, ["due"] = due, ["leftSec"] = min * 60,
        });
        Send(s, Did(a, "dispatchSent", "dispatchSent", new JsonObject
        {
            ["place"] = placeId, ["name"] = pet != null ? (string)pet["name"] : name, ["min"] = min, ["due"] = due, ["cost"] = cost,
        }));
    }

    [Req("dispcancel")]
    void DispCancel(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var jobs = DispView(st)["jobs"].AsArray();
        var j = jobs.OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == Str(m, "id"));
        if (j == null) { Err(s, "이미 돌아왔거나 없는 파견입니다."); return; }
        jobs.Remove(j);
        Send(s, Did(a, "dispcancel", "dispCanceled", new JsonObject { ["id"] = j["id"]?.DeepClone(), ["name"] = j["name"]?.DeepClone(), ["min"] = j["min"]?.DeepClone() }));
    }

    /// <summary>Finishes the dispatches that are due: their loot goes onto the cart (`dispatch.cart.items`).
    /// Loot: the dispatch's worth (as its cost reckons it) split evenly over the place's loot, in ores at their price.</summary>
    JsonArray DispatchDue(JsonObject st)
    {
        var done = new JsonArray();
        if (st["dispatch"] is not JsonObject d || d["jobs"] is not JsonArray jobs) return done;
        long now = NowSec;
        foreach (var j in jobs.OfType<JsonObject>().Where(x => Stash.L(x["due"]) <= now).ToList())
        {
            jobs.Remove(j);
            var place = d["places"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == (string)j["place"]);
            var time = d["times"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => Stash.I(x["min"]) == Stash.I(j["min"]));
            var loots = (place?["loot"] as JsonArray)?.Select(x => (string)x).ToList() ?? new();
            if (loots.Count == 0) loots.Add("ore_stone");
            double share = DispWorth(st, d, place, time, (float)Stash.Num(j["petPct"])) / loots.Count;
            if (d["cart"] is not JsonObject cart)
                d["cart"] = cart = new JsonObject { ["items"] = new JsonArray(), ["at"] = now, ["mature"] = 0, ["matureMin"] = 120, ["agedSec"] = 0, ["robbable"] = false };
            var items = Stash.Arr(cart, "items");
            var got = new JsonArray();
            foreach (var loot in loots)
            {
                int n = (int)Math.Round(share / Math.Max(1, Stash.Num(ItemRowOf(loot)?["price"], 1)));
                if (n <= 0 && (got.Count > 0 || loot != loots[^1])) continue;
                n = Math.Max(1, n);
                var row = items.OfType<JsonObject>().FirstOrDefault(x => (string)x["id"] == loot);
                if (row != null) row["n"] = Stash.I(row["n"]) + n;
                else items.Add(new JsonObject { ["id"] = loot, ["n"] = n });
                got.Add(new JsonObject { ["id"] = loot, ["n"] = n });
            }
            done.Add(new JsonObject
            {
                ["id"] = j["id"]?.DeepClone(), ["place"] = j["place"]?.DeepClone(), ["name"] = j["name"]?.DeepClone(), ["pet"] = j["pet"]?.DeepClone(),
                ["min"] = j["min"]?.DeepClone(), ["petPct"] = j["petPct"]?.DeepClone(), ["at"] = now,
                ["items"] = got,
            });
        }
        return done;
    }
}
