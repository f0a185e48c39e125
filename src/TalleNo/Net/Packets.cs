using System;
using TalleNo.Core;

namespace TalleNo.Net
{
    #region 소켓 패킷
    /// <summary>서버가 보내는 패킷 하나. t = 종류. 종류마다 쓰는 칸이 다르다.</summary>
    [Serializable] public class Packet
    {
        public string t;            // 종류 (hi, msg, sys, who, prog, ...)
        public string raw;          // JSON 원문 — prog·market·lotto 등은 핸들러가 다시 읽는다
        // hi (로그인) · loginfail
        public string uid, name, token, field;
        public bool fresh;
        public string notesTop;
        public NoteRow[] notes;
        public Msg[] log;
        public string version;
        public string[] chain;
        // msg · sys
        public string text;
        public ItemShow show;
        public long at;
        public string pet;
        public int pr;
        public string title;
        public int avatar, tt, lv, sp;
        public string ge;
        public int gc;
        public bool only;
        public Shout shout;
        // who · chmoved · blocked
        public string[] users;
        public WhoInfo[] info;
        public int channels, ch;
        public int[] counts;
        // inspect
        public EquipSlotEntry[] equipped;
        public InspectStats stats;
        public bool online;
        public InspectPet[] pets;
        // rank
        public string by;
        public RankRow[] rows;
        public RankRow me;
        public int total;
        public string rankAt;
        // state · maint
        public bool maintenance;
        public string reason;
        // cheer
        public string id;
        public int n;
    }

    /// <summary>채팅 한 줄 (로그인 때의 기록 포함).</summary>
    [Serializable] public class Msg
    {
        public string uid, name, text;
        public ItemShow show;
        public long at;
        public string title;
        public int avatar, tt, lv;
        public string pet;
        public int pr, sp;
        public string ge;
        public int gc;
        public Shout shout;
    }

    /// <summary>방 전체에 뜨는 소식 카드 (강화·상자·시세·핫타임·레이드·복권...). kind로 갈린다.</summary>
    [Serializable] public class Shout
    {
        public string kind;         // enhance/fuse/chest/dungeon/goldchest/mkpost/market/lotto/hot/hotme/title/floor/pet/raid
        public string id;           // 축하 버튼 id
        public int n;               // 축하 수
        public bool mine;           // 내가 축하했나
        public string name, text, title;
        public string item;
        public int slot, plus, cur;
        public bool ok, broken;
        public string mode;         // plain/random
        public string optName, unit;
        public float gain;
        public float t;             // 강화 값이 범위 안 어디쯤인가 (0~1, 모르면 -1)
        public int rarity;
        public string fromName;
        public float mult;
        public long price;
        public int count;
        public bool up;
        public long until;
        public int ticket;
        public string by;
        public int ch;
        public int tier;
        public int floor;
        public string sp;
        public ItemShow card;       // 그때의 장비 모습
        public string owner, lot;
        // raid
        public string ev, boss;
        public long hp, hpMax;
        public int phase, joined;
        public RaidTop[] top;
        public string last;
        public long nextAt;
        // lotto
        public string lwin, lcnt, lper;
        public int lbonus;
        public long lcarry;
        public string lnames2;
    }

    /// <summary>접속 중인 사람 한 명.</summary>
    [Serializable] public class WhoInfo { public string name, title; public int avatar, tt, sp; }

    /// <summary>채팅에 보여 준 아이템 한 개 (자랑).</summary>
    [Serializable] public class ItemShow
    {
        public string id;
        public int plus;
        public bool graded;
        public float[] roll, opt, bon;
        public string cheer;        // 축하 버튼 id
        public int n;               // 축하 수
        public bool mine;
    }

    /// <summary>패치 노트 한 편.</summary>
    [Serializable] public class NoteRow { public string id, title, date; public string[] lines; }

    /// <summary>남의 정보 — 능력치.</summary>
    [Serializable] public class InspectStats
    {
        public int lv;
        public long xp, need;
        public float gold, crit, farm;
        public int plus, bestPlus;
        public long mined;
        public DungeonBest[] dg;
        public int titles;
        public long cheerGot;
    }
    [Serializable] public class DungeonBest { public string name; public float best; }
    /// <summary>남의 정보 — 펫.</summary>
    [Serializable] public class InspectPet
    {
        public string sp, name;
        public int r, lv;
        public string label, unit;
        public float eff;
        public bool rep;
    }

    /// <summary>랭킹 한 줄.</summary>
    [Serializable] public class RankRow
    {
        public string name, title;
        public int tt, avatar, sp;
        public long v;              // 순위 기준 값
        public int rank;
        public long upV;            // 한 칸 위 사람의 값
    }

    /// <summary>거래소 기록 (mkhist).</summary>
    [Serializable] public class MkHistMsg { public MkHistRec[] mine, all; }
    [Serializable] public class MkHistRec
    {
        public string id;
        public int plus, count;
        public long price, gain;
        public string seller, buyer;
        public long at;
        public ItemShow card;
    }
    /// <summary>남의 장비 다시 보기 (peek).</summary>
    [Serializable] public class PeekMsg { public string key; public bool found; public ItemShow card; }
    #endregion

    #region 거래소
    [Serializable] public class MarketView
    {
        public MarketRow[] rows;
        public float minMult, maxMult;
        public float impact;        // 거래량이 시세를 미는 힘 (÷ depth)
        public float buyMul;        // 살 때 배율
        public long next;           // 다음 시세 갱신 (유닉스 ms)
        public MarketRow Row(string id)
        {
            if (rows == null) return null;
            foreach (var r in rows) if (r != null && r.id == id) return r;
            return null;
        }
    }
    [Serializable] public class MkPacket
    {
        public Listing[] listings, mine;
        public int maxListings;
        public int hours;
        public float fee;
        public MkLast[] last;
    }
    [Serializable] public class Listing
    {
        public string id;
        public ItemStack lot;
        public long price;
        public string sellerName;
        public long until;
        public bool mine;
    }
    [Serializable] public class MkLast { public string id; public int plus; public long price; public long at; }
    /// <summary>거래소 거래 한 건 (올림·내림·삼·팔림).</summary>
    [Serializable] public class MkTrade
    {
        public string id;
        public int count;
        public long price, gain;
        public string seller, buyer;
    }
    #endregion

    #region 가방
    /// <summary>가방 한 칸.</summary>
    [Serializable] public class ItemStack
    {
        public string id;
        public int count, plus;
        public bool graded;
        public float[] roll, opt, bon;
        public long spent;
        public int star;            // 재련 별
        public int sf;              // 재련 실패 누적
        public int[] cnt;           // 옵션별 강화 횟수
        public bool @lock;
        public int[] lt;            // 복권 번호
        public int lr;              // 복권 회차
        public int eLocked;         // 강화 보호가 걸린 개수(거래소에 못 올림)
    }
    [Serializable] public class Drop { public string id; public int count; }
    #endregion
}
