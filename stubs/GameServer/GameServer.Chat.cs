// Stands in for the game server: an item shown in chat (say with at/slot) and cheers on it (job 2).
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
        var show = new JsonObject { ["id"] = id, ["plus"] = Int(src, "plus"), ["graded"] = Bool(src, "graded") };
        foreach (var k in new[] { "roll", "opt", "bon" })
            if (src[k] != null) show[k] = src[k].DeepClone();
        string cheer = "c" + _nextCheer++;
        show["cheer"] = cheer;
        show["n"] = 0;
        _cheers[cheer] = (a, new HashSet<Account>(), show);
        return show;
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
