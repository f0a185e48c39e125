// Stands in for the game server: the exchange (view, post, buy, cancel, history) and the ore prices.
// Listings live in memory for every account; a sale pays the seller at once, less the fee.
using System.Text.Json.Nodes;

namespace TalleNo.Server;

public sealed partial class GameServer
{
    readonly List<JsonObject> _mkListings = new();    // {id, lot, price, sellerName, sellerUid, until}
    readonly List<JsonObject> _mkHist = new();        // MkHistRec + sellerUid/buyerUid
    int _mkNext = 1;

    int MkMax => Stash.I(_data["exchange"]?["maxListings"], 10);
    int MkHours => Stash.I(_data["exchange"]?["hours"], 24);
    double MkFee => Stash.Num(_data["exchange"]?["fee"], 0.05);

    // 시세: 떨어지는 광석마다 기본 판매가 × 배율. moveMin분마다 배율이 그동안 상점에서 산 수 − 판 수 × push 만큼
    // 움직이고 ±swing 안에서 한 번 굴린다. 움직이면 모두에게 새 시세와, 가장 크게 움직인 광석의 소식 카드가 간다.
    sealed class MkPrice { public long Base, Price, Prev; public double Mult = 1; public int Net; public readonly List<long> Hist = new(); }
    readonly Dictionary<string, MkPrice> _prices = new();
    long _mkMoveAt;
    System.Threading.Timer _mkClock;   // moves the prices when due, once a second

    JsonObject MkCfg => _data["exchange"] as JsonObject ?? new JsonObject();

    /// <summary>A shop trade of an ore: bought (n &gt; 0) pushes its price up at the next move, sold (n &lt; 0) down.</summary>
    void MkTrade(string id, int n)
    {
        if (_prices.TryGetValue(id, out var p)) p.Net += n;
    }

    JsonObject MarketView()
    {
        _mkClock ??= new System.Threading.Timer(_ => { lock (_gate) { if (_http != null) MarketDue(); } }, null, 1000, 1000);
        if (_prices.Count == 0) MarketDue();
        var rows = new JsonArray();
        foreach (var (id, p) in _prices)
            rows.Add(new JsonObject
            {
                ["id"] = id, ["price"] = p.Price, ["prev"] = p.Prev, ["basePrice"] = p.Base,
                ["hist"] = new JsonArray(p.Hist.Select(x => (JsonNode)x).ToArray()),
                ["depth"] = 100, ["eff"] = (double)p.Price / p.Base, ["mult"] = (double)p.Price / p.Base,
            });
        return new JsonObject
        {
            ["rows"] = rows, ["minMult"] = Stash.Num(MkCfg["minMult"], 0.5), ["maxMult"] = Stash.Num(MkCfg["maxMult"], 2), ["impact"] = 0,
            ["buyMul"] = Stash.Num(MkCfg["buyMul"], 1.1), ["next"] = _mkMoveAt,
        };
    }

    void MarketDue()
    {
        long every = Math.Max(1, Stash.I(MkCfg["moveMin"], 10)) * 60_000L;
        if (_prices.Count == 0)
        {
            foreach (var d in (_data["items"] as JsonArray).OfType<JsonObject>())
            {
                long price = Stash.L(d["price"]);
                if ((string)d["kind"] != "ore" || price <= 0 || Stash.Num(d["drop"]) <= 0) continue;
                var p = new MkPrice { Base = price, Price = price, Prev = price };
                p.Hist.Add(price);
                _prices[(string)d["id"]] = p;
            }
            _mkMoveAt = NowMs + every;
        }
        if (NowMs < _mkMoveAt) return;
        _mkMoveAt = NowMs + every;
        double push = Stash.Num(MkCfg["push"], 0.002), swing = Stash.Num(MkCfg["swing"], 0.05);
        string top = null;
        double topMove = 0;
        foreach (var (id, p) in _prices)
        {
            p.Mult = Math.Clamp(p.Mult * Math.Exp(push * p.Net) * (1 + swing * (2 * Rng.NextDouble() - 1)), Stash.Num(MkCfg["minMult"], 0.5), Stash.Num(MkCfg["maxMult"], 2));
            p.Net = 0;
            p.Prev = p.Price;
            p.Price = Math.Max(1, (long)Math.Round(p.Base * p.Mult));
            p.Hist.Add(p.Price);
            if (p.Hist.Count > Stash.I(MkCfg["histKeep"], 144)) p.Hist.RemoveAt(0);
            double move = Math.Abs(p.Price - p.Prev) / (double)p.Prev;
            if (move > topMove) { top = id; topMove = move; }
        }
        var mv = MarketView();
        mv.Insert(0, "t", "market");
        SendAll(mv);
        if (top == null) return;
        var t = _prices[top];
        SendAll(P("sys", "shout", new JsonObject
        {
            ["kind"] = "market", ["item"] = top, ["up"] = t.Price > t.Prev, ["mult"] = (double)t.Price / t.Base, ["price"] = t.Price, ["until"] = _mkMoveAt,
        }));
    }

    JsonObject ListingFor(JsonObject l, Account viewer) => new()
    {
        ["id"] = l["id"]?.DeepClone(), ["lot"] = l["lot"]?.DeepClone(), ["price"] = l["price"]?.DeepClone(),
        ["sellerName"] = l["sellerName"]?.DeepClone(), ["until"] = l["until"]?.DeepClone(), ["mine"] = (string)l["sellerUid"] == viewer.Uid,
    };

    JsonObject MkPacketFor(Account a)
    {
        var all = _mkListings.Select(l => (JsonNode)ListingFor(l, a)).ToArray();
        var mine = _mkListings.Where(l => (string)l["sellerUid"] == a.Uid).Select(l => (JsonNode)ListingFor(l, a)).ToArray();
        var last = _mkHist.TakeLast(10).Reverse().Select(h => (JsonNode)new JsonObject
        {
            ["id"] = h["id"]?.DeepClone(), ["plus"] = h["plus"]?.DeepClone(), ["price"] = h["price"]?.DeepClone(), ["at"] = h["at"]?.DeepClone(),
        }).ToArray();
        return P("mk", "listings", new JsonArray(all), "mine", new JsonArray(mine), "maxListings", MkMax, "hours", MkHours, "fee", MkFee, "last", new JsonArray(last));
    }

    IEnumerable<Session> SessionsOf(Account a) => _sessions.Where(x => x.Account == a);

    // 거래소가 바뀌면 다른 사람들에게 알린다 (열어 둔 사람만 다시 받아 간다)
    void MkChanged(Session except)
    {
        foreach (var x in _sessions.Where(x => x.Account != null && x != except)) Send(x, P("mk-changed"));
    }

    [Req("mkview")]
    void MkView(Session s, JsonObject m)
    {
        Send(s, MkPacketFor(s.Account));
        var mv = MarketView();
        mv.Insert(0, "t", "market");
        Send(s, mv);
    }

    [Req("mkhist")]
    void MkHist(Session s, JsonObject m)
    {
        var a = s.Account;
        JsonNode Rec(JsonObject h)
        {
            var r = (JsonObject)h.DeepClone();
            r.Remove("sellerUid"); r.Remove("buyerUid");
            return r;
        }
        var mine = _mkHist.Where(h => (string)h["sellerUid"] == a.Uid || (string)h["buyerUid"] == a.Uid).Reverse().Take(30).Select(Rec).ToArray();
        var all = _mkHist.AsEnumerable().Reverse().Take(30).Select(Rec).ToArray();
        Send(s, P("mkhist", "mine", new JsonArray(mine), "all", new JsonArray(all)));
    }

    [Req("mkpost")]
    void MkPost(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var e = Stash.At(st, Int(m, "at", -1));
        int n = Int(m, "n", 1);
        long price = Stash.L(m["price"]);
        string id = Stash.Id(e);
        var def = ItemRowOf(id);
        if (e == null || def == null) { Err(s, "올릴 물건이 가방에 없습니다."); return; }
        if (Stash.Locked(e)) { Err(s, "잠긴 아이템은 올릴 수 없습니다."); return; }
        if (((bool?)def["noSell"] ?? false) || id == "eq_pick_basic") { Err(s, "거래소에 올릴 수 없는 물건입니다."); return; }
        if (n < 1 || n > Stash.N(e)) { Err(s, "가진 것보다 많이 올릴 수 없습니다."); return; }
        if (price <= 0) { Err(s, "값을 적어 주세요."); return; }
        if (_mkListings.Count(l => (string)l["sellerUid"] == a.Uid) >= MkMax) { Err(s, "거래소에는 " + MkMax + "개까지 올릴 수 있습니다."); return; }
        JsonObject lot;
        if (n >= Stash.N(e)) { lot = (JsonObject)e.DeepClone(); Stash.Bag(st).Remove(e); }
        else { e["count"] = Stash.N(e) - n; lot = (JsonObject)e.DeepClone(); }
        lot["count"] = n;
        lot.Remove("lock");
        _mkListings.Add(new JsonObject
        {
            ["id"] = "L" + _mkNext++, ["lot"] = lot, ["price"] = price, ["sellerName"] = a.Nick, ["sellerUid"] = a.Uid,
            ["until"] = NowMs + MkHours * 3600_000L,
        });
        News(s, new JsonObject { ["kind"] = "mkpost", ["item"] = id, ["plus"] = Stash.I(lot["plus"]), ["count"] = n, ["price"] = price, ["lot"] = (string)_mkListings[^1]["id"], ["card"] = CardOf(lot, id) });   // news: every post
        Send(s, Did(a, "mkpost", "mkpost", new JsonObject { ["id"] = id, ["count"] = n, ["price"] = price, ["seller"] = a.Nick }));
        Send(s, MkPacketFor(a));
        MkChanged(s);
    }

    [Req("mkcancel")]
    void MkCancel(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var l = _mkListings.FirstOrDefault(x => (string)x["id"] == Str(m, "id"));
        if (l == null) { Err(s, "이미 팔렸거나 내려간 물건입니다."); return; }
        if ((string)l["sellerUid"] != a.Uid) { Err(s, "내가 올린 물건만 내릴 수 있습니다."); return; }
        _mkListings.Remove(l);
        var lot = (JsonObject)l["lot"];
        PutLot(st, lot);
        Send(s, Did(a, "mkcancel", "mkcancel", new JsonObject { ["id"] = Stash.Id(lot), ["count"] = Stash.N(lot), ["price"] = l["price"]?.DeepClone(), ["seller"] = a.Nick }));
        Send(s, MkPacketFor(a));
        MkChanged(s);
    }

    // 묶음을 가방에 넣는다 — 장비는 그 모습 그대로 한 칸, 나머지는 쌓는다
    void PutLot(JsonObject st, JsonObject lot)
    {
        string id = Stash.Id(lot);
        if (KindOf(id) == "equip") Stash.Bag(st).Add(lot.DeepClone());
        else GiveItem(st, id, Stash.N(lot));
    }

    [Req("mkbuy")]
    void MkBuy(Session s, JsonObject m)
    {
        var a = s.Account; var st = a.State;
        var l = _mkListings.FirstOrDefault(x => (string)x["id"] == Str(m, "id"));
        if (l == null) { Err(s, "이미 팔렸거나 내려간 물건입니다."); return; }
        if ((string)l["sellerUid"] == a.Uid) { Err(s, "내가 올린 물건은 살 수 없습니다. 내리기를 쓰세요."); return; }
        long price = Stash.L(l["price"]);
        if (Stash.Gold(st) < price) { Err(s, "골드가 모자랍니다."); return; }
        var seller = _byName.Values.FirstOrDefault(x => x.Uid == (string)l["sellerUid"]);
        _mkListings.Remove(l);
        var lot = (JsonObject)l["lot"];
        string id = Stash.Id(lot);
        int n = Stash.N(lot);
        long gain = (long)Math.Floor(price * (1m - (decimal)(float)MkFee));   // 클라이언트의 등록 창이 보여 주는 그대로 (float 수수료)
        Stash.AddGold(st, -price);
        PutLot(st, lot);
        if (seller != null) Stash.AddGold(seller.State, gain);
        _mkHist.Add(new JsonObject
        {
            ["id"] = id, ["plus"] = Stash.I(lot["plus"]), ["count"] = n, ["price"] = price, ["gain"] = gain,
            ["seller"] = (string)l["sellerName"], ["buyer"] = a.Nick, ["at"] = NowMs, ["card"] = new JsonObject
            {
                ["id"] = id, ["plus"] = Stash.I(lot["plus"]), ["graded"] = (bool?)lot["graded"] ?? false,
                ["roll"] = lot["roll"]?.DeepClone(), ["opt"] = lot["opt"]?.DeepClone(), ["bon"] = lot["bon"]?.DeepClone(),
            },
            ["sellerUid"] = (string)l["sellerUid"], ["buyerUid"] = a.Uid,
        });
        var trade = new JsonObject { ["id"] = id, ["count"] = n, ["price"] = price, ["gain"] = gain, ["seller"] = (string)l["sellerName"], ["buyer"] = a.Nick };
        Send(s, Did(a, "mkbuy", "mkbuy", trade));
        Send(s, MkPacketFor(a));
        if (seller != null)
            foreach (var x in SessionsOf(seller)) Send(x, Did(seller, "mksold", "mksold", trade.DeepClone()));
        MkChanged(s);
    }
}
