// Stands in for the game server: the profile — nickname, picture, titles, attendance, daily quests,
// ranking and the codex. Definitions come from gamedata.json ("profile", "attend", "quests", "titles").
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    static DateTimeOffset KNow => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));

    /// <summary>A new day: attendance can be stamped again, quests start over.</summary>
    void ProfileDayTurn(Account a, bool first)
    {
        var at = WObj(a.State, "attend");
        var k = KNow;
        if (WL(at["month"]) != k.Month)
        {
            at["month"] = k.Month;
            at["count"] = 0;
            at["perfectOk"] = true;
        }
        // A day without a stamp ends the streak and this month's perfect run.
        string yesterday = k.AddDays(-1).ToString("yyyy-MM-dd");
        if (!first && WS(at["last"]) != yesterday && WS(at["last"]) != KDay)
        {
            at["streak"] = 0;
            at["perfectOk"] = false;
        }
        a.State["questClaimed"] = new JsonArray();
    }

    void ProfileFresh(Account a)
    {
        var pc = WCfg("profile");
        a.State["renameCost"] = WL(pc["renameCost"], 500);
        if (a.State["avatar"] == null) a.State["avatar"] = 0;
        if (a.State["avatarOwned"] == null) a.State["avatarOwned"] = new JsonArray();

        // 출석
        var ac = WCfg("attend");
        var at = WObj(a.State, "attend");
        var k = KNow;
        var cycle = ac["table"] as JsonArray ?? new JsonArray();
        int cells = (int)WL(ac["cells"], 28);
        at["cells"] = cells;
        at["dayOfMonth"] = k.Day;
        at["daysInMonth"] = DateTime.DaysInMonth(k.Year, k.Month);
        at["every"] = 1;
        at["streakEvery"] = WL(ac["streakEvery"], 7);
        at["today"] = WS(at["last"]) == KDay;
        if (at["streak"] == null) at["streak"] = 0;
        if (at["count"] == null) at["count"] = 0;
        at["table"] = new JsonArray(Enumerable.Range(0, cells).Select(i => cycle.Count == 0 ? (JsonNode)new JsonObject { ["id"] = "gold", ["n"] = 100 } : cycle[i % cycle.Count].DeepClone()).ToArray());
        at["streakBonus"] = ac["streakBonus"]?.DeepClone();
        at["perfectBonus"] = ac["perfectBonus"]?.DeepClone();

        // 일일 퀘스트 — 한 일은 오늘 것만 센다
        var qc = WCfg("quests");
        var claimed = WArr(a.State, "questClaimed").Select(x => WS(x)).ToHashSet();
        var list = new JsonArray();
        bool allDone = true;
        if (qc["list"] is JsonArray qs)
            foreach (var q in qs.OfType<JsonObject>())
            {
                long goal = WL(q["goal"], 1), cur = Math.Min(goal, QuestStat(a, WS(q["stat"])));
                bool got = claimed.Contains(WS(q["id"]));
                allDone &= got;
                list.Add(new JsonObject
                {
                    ["id"] = WS(q["id"]), ["name"] = WS(q["name"]), ["art"] = WS(q["art"]), ["cur"] = cur, ["goal"] = goal,
                    ["unit"] = WS(q["unit"]) ?? "", ["claimed"] = got, ["reward"] = WS(q["reward"]), ["rewardCount"] = WL(q["rewardCount"], 1),
                });
            }
        a.State["quest"] = new JsonObject
        {
            ["list"] = list, ["allDone"] = list.Count > 0 && allDone, ["allClaimed"] = claimed.Contains("all"),
            ["allReward"] = WS(qc["allReward"]), ["allRewardCount"] = WL(qc["allRewardCount"], 1),
        };

        // 칭호
        var gotT = WArr(a.State, "titlesGot").Select(x => WS(x)).ToHashSet();
        var rows = new JsonArray();
        int claimable = 0;
        if (_data["titles"] is JsonArray ts)
            foreach (var t in ts.OfType<JsonObject>())
            {
                long goal = WL(t["goal"], 1), cur = TitleStat(a, WS(t["stat"]));
                bool ok = cur >= goal, got = gotT.Contains(WS(t["id"]));
                if (ok && !got) claimable++;
                rows.Add(new JsonObject
                {
                    ["id"] = WS(t["id"]), ["name"] = WS(t["name"]), ["desc"] = WS(t["desc"]), ["tier"] = WL(t["tier"]),
                    ["ok"] = ok, ["got"] = got, ["cur"] = Math.Min(cur, goal), ["goal"] = goal, ["reward"] = t["reward"]?.DeepClone(),
                });
            }
        var tv = WObj(a.State, "titles");
        tv["list"] = rows;
        tv["claimable"] = claimable;
        if (tv["title"] == null) tv["title"] = "";

        // 도감 — 한 번이라도 가져 본 것
        var seen = WArr(a.State, "got");
        var have = seen.Select(x => WS(x)).ToHashSet();
        foreach (var st in WBag(a).OfType<JsonObject>())
            if (WS(st["id"]) is string id && have.Add(id)) seen.Add(id);
        if (a.State["equipped"] is JsonArray eq)
            foreach (var e in eq.OfType<JsonObject>())
                if (WS(e["itemId"]) is string id && have.Add(id)) seen.Add(id);
    }

    long QuestStat(Account a, string stat) => stat switch
    {
        "login" => 1,
        "attend" => WS(a.State["attend"]?["last"]) == KDay ? 1 : 0,
        "lotto" => LottoNow().Tickets.Count(t => t.a == a),
        "guild" => _guildOf.ContainsKey(a) ? 1 : 0,
        _ => 0,
    };

    static long Lv(Account a) => a.State["level"] is JsonObject lv ? WL(lv["lv"], 1) : WL(a.State["level"], 1);

    long TitleStat(Account a, string stat) => stat switch
    {
        "days" => WL(a.State["days"]),
        "level" => Lv(a),
        "gold" => WGold(a),
        "mined" => WL(a.State["totalMined"]),
        "attend" => WL(a.State["attend"]?["count"]),
        _ => 0,
    };

    [Req("rename")]
    void Rename(Session s, JsonObject m)
    {
        var a = s.Account;
        string name = (Str(m, "name") ?? "").Trim();
        if (name.Length < 2 || name.Length > 12) { Err(s, "닉네임은 2~12자로 정해 주세요."); return; }
        if (name == a.Nick && a.NickSet) { Err(s, "지금 쓰는 닉네임입니다."); return; }
        if (_byName.Values.Any(x => x != a && (string.Equals(x.Nick, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))))
        { Err(s, "이미 누가 쓰는 닉네임입니다."); return; }
        bool free = !a.NickSet;
        long cost = free ? 0 : WL(WCfg("profile")["renameCost"], 500);
        if (WGold(a) < cost) { Err(s, "골드가 모자랍니다. (" + cost.ToString("N0") + " 골드)"); return; }
        WAddGold(a, -cost);
        a.Nick = name;
        a.NickSet = true;
        Send(s, WProg(a, "renamed", new JsonObject { ["ok"] = true, ["free"] = free, ["name"] = name, ["cost"] = cost }));
        Who(s.Ch);
    }

    [Req("avatar")]
    void Avatar(Session s, JsonObject m)
    {
        var a = s.Account;
        int k = Int(m, "avatar", -1);
        bool plain = k >= 0 && k < WL(WCfg("profile")["avatars"], 10);
        bool owned = WArr(a.State, "avatarOwned").Any(x => WL(x, -1) == k);
        bool sponsor = Long(a.State, "sponsorUntil") > NowMs && WArr(WCfg("profile"), "sponsorAvatars").Any(x => WL(x, -1) == k);   // while the sponsorship runs
        if (!plain && !owned && !sponsor) { Err(s, "아직 가지지 않은 프로필 사진입니다."); return; }
        a.State["avatar"] = k;
        Send(s, WProg(a, "avatarSet", new JsonObject { ["ok"] = true, ["avatar"] = k }));
    }

    [Req("titleclaim")]
    void TitleClaim(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        ProfileFresh(a);
        var row = a.State["titles"]["list"].AsArray().OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
        if (row == null) { Err(s, "없는 칭호입니다."); return; }
        if (WTrue(row["got"])) { Err(s, "이미 받은 칭호입니다."); return; }
        if (!WTrue(row["ok"])) { Err(s, "아직 조건을 채우지 못했습니다."); return; }
        WArr(a.State, "titlesGot").Add(id);
        if (WL(row["tier"]) >= Stash.I(NewsCfg("titleTier"))) News(s, new JsonObject { ["kind"] = "title", ["title"] = WS(row["name"]), ["tier"] = WL(row["tier"]) });   // news: a title of news.titleTier or higher
        if (row["reward"] is JsonArray rw)
            foreach (var r in rw.OfType<JsonObject>()) WGive(a, WS(r["id"]), (int)WL(r["n"], 1));
        Send(s, WProg(a, "titleClaim", new JsonObject { ["ok"] = true, ["name"] = WS(row["name"]), ["tier"] = WL(row["tier"]), ["reward"] = row["reward"]?.DeepClone() }));
    }

    [Req("title")]
    void TitleSet(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id") ?? "";
        string name = "";
        if (id.Length > 0)
        {
            if (!WArr(a.State, "titlesGot").Any(x => WS(x) == id)) { Err(s, "받지 않은 칭호는 달 수 없습니다."); return; }
            name = WS((_data["titles"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id)?["name"]) ?? id;
        }
        WObj(a.State, "titles")["title"] = id;
        a.State["title"] = name;
        Send(s, WProg(a, "titleSet", new JsonObject { ["ok"] = true, ["title"] = id, ["name"] = name }));
    }

    [Req("attend")]
    void Attend(Session s, JsonObject m)
    {
        var a = s.Account;
        ProfileFresh(a);
        var at = a.State["attend"].AsObject();
        if (WTrue(at["today"])) { Err(s, "오늘은 이미 출석했습니다."); return; }
        int count = (int)WL(at["count"]), cells = (int)WL(at["cells"]);
        int streak = (int)WL(at["streak"]) + 1, every = (int)WL(at["streakEvery"], 7);
        at["last"] = KDay;
        at["streak"] = streak;
        var rewards = new JsonArray();
        int cell = 0;
        if (count < cells)
        {
            var r = at["table"][count].AsObject();
            WGive(a, WS(r["id"]), (int)WL(r["n"], 1));
            rewards.Add(r.DeepClone());
            at["count"] = count + 1;
            cell = count + 1;
        }
        var extras = new JsonArray();
        if (every > 0 && streak % every == 0 && at["streakBonus"] is JsonObject sb)
        {
            WGive(a, WS(sb["id"]), (int)WL(sb["n"], 1));
            extras.Add(new JsonObject { ["why"] = "streak", ["id"] = WS(sb["id"]), ["n"] = WL(sb["n"], 1) });
        }
        if (cell == cells && WTrue(at["perfectOk"]) && at["perfectBonus"] is JsonObject pb)
        {
            WGive(a, WS(pb["id"]), (int)WL(pb["n"], 1));
            extras.Add(new JsonObject { ["why"] = "perfect", ["id"] = WS(pb["id"]), ["n"] = WL(pb["n"], 1) });
        }
        Send(s, WProg(a, "attendDone", new JsonObject { ["ok"] = true, ["cell"] = cell, ["streak"] = streak, ["rewards"] = rewards, ["extras"] = extras }));
    }

    [Req("questclaim")]
    void QuestClaim(Session s, JsonObject m)
    {
        var a = s.Account;
        string id = Str(m, "id");
        ProfileFresh(a);
        var q = a.State["quest"].AsObject();
        var claimed = WArr(a.State, "questClaimed");
        string name, reward;
        int count;
        if (id == "all")
        {
            if (!WTrue(q["allDone"])) { Err(s, "퀘스트를 다 마쳐야 받을 수 있습니다."); return; }
            if (WTrue(q["allClaimed"])) { Err(s, "이미 받았습니다."); return; }
            name = "오늘 퀘스트 모두"; reward = WS(q["allReward"]); count = (int)WL(q["allRewardCount"], 1);
        }
        else
        {
            var row = q["list"].AsArray().OfType<JsonObject>().FirstOrDefault(x => WS(x["id"]) == id);
            if (row == null) { Err(s, "없는 퀘스트입니다."); return; }
            if (WTrue(row["claimed"])) { Err(s, "이미 받았습니다."); return; }
            if (WL(row["cur"]) < WL(row["goal"])) { Err(s, "아직 다 하지 못했습니다."); return; }
            name = WS(row["name"]); reward = WS(row["reward"]); count = (int)WL(row["rewardCount"], 1);
        }
        claimed.Add(id);
        WGive(a, reward, count);
        Send(s, WProg(a, "questDone", new JsonObject { ["ok"] = true, ["which"] = id, ["name"] = name, ["reward"] = reward, ["count"] = count }));
    }

    // 랭킹: gear (장비 판매가 합), lv, floor, plus, mined, artifact (끼고 있는 아티팩트 이상 수).
    long RankValue(Account a, string by)
    {
        var eq = (a.State["equipped"] as JsonArray)?.OfType<JsonObject>().Select(e => WDef(WS(e["itemId"]))).Where(d => d != null).ToList() ?? new();
        return by switch
        {
            "gear" => eq.Sum(d => WL(d["price"])),
            "lv" => Lv(a),
            "floor" => a.State["floor"] is JsonObject f ? WL(f["n"]) : WL(a.State["floor"]),
            "plus" => WL(a.State["plus"]),
            "mined" => WL(a.State["totalMined"]),
            "artifact" => eq.Count(d => WL(d["rarity"]) >= 6),
            _ => 0,
        };
    }

    [Req("rank")]
    void Rank(Session s, JsonObject m)
    {
        string by = Str(m, "by") ?? "gear";
        var all = _byName.Values.Select(x => (a: x, v: RankValue(x, by))).OrderByDescending(x => x.v).ThenBy(x => x.a.Nick).ToList();
        JsonObject Row(int i) => Face(all[i].a, new()
        {
            ["name"] = all[i].a.Nick, ["v"] = all[i].v, ["rank"] = i + 1, ["upV"] = i > 0 ? all[i - 1].v : all[i].v,
        });
        int me = all.FindIndex(x => x.a == s.Account);
        Send(s, P("rank", "by", by, "rows", new JsonArray(Enumerable.Range(0, Math.Min(50, all.Count)).Select(i => (JsonNode)Row(i)).ToArray()),
            "me", me >= 0 ? Row(me) : null, "total", all.Count, "rankAt", KNow.ToString("M/d HH:mm")));
    }
}
