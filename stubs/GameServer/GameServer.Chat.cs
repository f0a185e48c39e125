// Stands in for the game server: an item shown in chat (say with at/slot), news cards of players' feats, cheers on
// them and a live card's peek at the item as it is now.
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    readonly Dictionary<string, (Account owner, HashSet<Account> by, JsonObject show)> _cheers = new();   // show: the copy kept in the chat history
    int _nextCheer = 1;

    /// <summary>The item a say shows (bag entry at, else the equipped slot), as the client's ItemShow; null when the
    /// say shows none. A named place that holds nothing answers err and gives null.</summary>
    JsonObject ShowOf(Session s, JsonObject m, out bool bad)
    {
        bad = false;
        var a = s.Account;
        int at = Int(m, "at", -1), slot = Int(m, "slot", -1);
        if (at < 0 && slot < 0) return null;
        var bag = Bag(a);
        JsonObject src = at >= 0
            ? (at < bag.Count ? bag[at] as JsonObject : null)
            : Arr(a.State, "equipped").OfType<JsonObject>().FirstOrDefault(e => Int(e, "slot", -1) == slot);
        string id = src == null ? null : Str(src, at >= 0 ? "id" : "itemId");
        if (id == null) { bad = true; Err(s, "보여줄 아이템이 없습니다."); return null; }
        var show = CardOf(src, id);
        string cheer = "c" + _nextCheer++;
        show["cheer"] = cheer;
        show["n"] = 0;
        _cheers[cheer] = (a, new HashSet<Account>(), show);
        return show;
    }

    /// <summary>A bag, equipped or listed entry as the client's ItemShow.</summary>
    static JsonObject CardOf(JsonObject src, string id)
    {
        var c = new JsonObject { ["id"] = id, ["plus"] = Int(src, "plus"), ["graded"] = Bool(src, "graded") };
        foreach (var k in new[] { "roll", "opt", "bon" })
            if (src[k] != null) c[k] = src[k].DeepClone();
        return c;
    }

    static readonly string[] RarNames = { "일반", "매직", "레어", "유니크", "전설", "신화", "아티팩트", "스페셜", "태초" };
    JsonNode NewsCfg(string k) => _data["news"]?[k];

    /// <summary>A news card (a Shout of ShoutRow's kinds) of s's player, sent where its event happens by the rule of the
    /// data file's "news": to everyone online but those who block the player, and into the channel's history; it can be
    /// cheered, and its owner's item peeked.</summary>
    void News(Session s, JsonObject shout)
    {
        var a = s.Account;
        string id = "c" + _nextCheer++;
        shout["id"] = id; shout["n"] = 0; shout["name"] = a.Nick; shout["owner"] = a.Uid;
        _cheers[id] = (a, new HashSet<Account>(), shout);
        var h = _history[s.Ch];
        h.Add(new JsonObject { ["uid"] = a.Uid, ["name"] = a.Nick, ["at"] = NowMs, ["shout"] = shout });
        if (h.Count > _keep) h.RemoveRange(0, h.Count - _keep);
        foreach (var x in _sessions.Where(x => x.Account != null && !Blocks(x.Account, a.Nick)).ToList())
        {
            var sh = (JsonObject)shout.DeepClone();
            sh["mine"] = x.Account == a;
            Send(x, P("sys", "shout", sh));
        }
    }

    // A chest, dungeon or fuse (kind) gives an item of rarity news.dropRarity or higher.
    void NewsDrop(Session s, string kind, string item, string from)
    {
        if (RarityOf(item) >= Stash.I(NewsCfg("dropRarity"), 3))
            News(s, new JsonObject { ["kind"] = kind, ["item"] = item, ["rarity"] = RarityOf(item), ["fromName"] = from });
    }

    // An equipment fuse that went a grade up: from the materials' rarity.
    void NewsFuse(Session s, JsonObject r)
    {
        if (Stash.I(r["tier"]) > 0) NewsDrop(s, "fuse", (string)r["reward"], RarNames[RarityOf((string)r["used"][0])]);
    }

    // A live card's tap: the listing (lot) while it is up, else the owner's item as it is now, in the card's slot or the
    // bag; not found when it is gone.
    [Req("peek")]
    void Peek(Session s, JsonObject m)
    {
        string id = Str(m, "id"), lot = Str(m, "lot");
        var a = _byName.Values.FirstOrDefault(x => x.Uid == Str(m, "owner"));
        var eq = a == null ? null : Stash.Equipped(a.State, Int(m, "slot"));
        var src = !string.IsNullOrEmpty(lot) ? _mkListings.FirstOrDefault(l => (string)l["id"] == lot)?["lot"] as JsonObject
            : Stash.Id(eq) == id ? eq : a == null ? null : Bag(a).OfType<JsonObject>().FirstOrDefault(x => Stash.Id(x) == id);
        Send(s, P("peek", "key", Str(m, "rid"), "found", src != null, "card", src == null ? null : CardOf(src, id)));
    }

    // A cheer counts once a player; everyone gets the new count, and the shower's cheerGot grows.
    [Req("cheer")]
    void Cheer(Session s, JsonObject m)
    {
        string id = Str(m, "id") ?? "";
        if (!_cheers.TryGetValue(id, out var c)) { Err(s, "응원할 수 없는 글입니다."); return; }
        if (c.owner == s.Account || !c.by.Add(s.Account)) return;
        c.owner.State["cheerGot"] = Long(c.owner.State, "cheerGot") + 1;
        c.show["n"] = c.by.Count;
        SendAll(P("cheer", "id", id, "n", c.by.Count));
    }
}
