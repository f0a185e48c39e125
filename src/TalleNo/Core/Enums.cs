using System;

namespace TalleNo.Core
{
    /// <summary>등급 — 서버의 rarity 정수(0~8)와 같은 순서. 이름이 곧 표시 이름이다.</summary>
    public enum Rarity { 일반, 매직, 레어, 유니크, 전설, 신화, 아티팩트, 스페셜, 태초 }

    /// <summary>아이템 종류 — ItemDef.kind 문자열에서 온다.</summary>
    public enum ItemKind { Unknown, Ore, Chest, Scroll, Equip, Costume, Pet, Ticket, Egg, Lotto, Cash }

    /// <summary>장비 칸 — ItemDef.slot 정수와 같은 순서 (도감의 칸 이름표 순서).</summary>
    public enum EquipSlot { Pickaxe, Glove, Helmet, Belt, Necklace, Pet, Costume, Boots }

    /// <summary>곡괭이 옵션 — baseOpt/optMin/optMax 배열의 칸 번호. Count는 옵션 수.</summary>
    public enum PickOption { Gold, Crit, Farm, Count }

    /// <summary>보상 한 칸 (아이템 id · 개수; id "gold"면 골드).</summary>
    [Serializable] public class RewardItem { public string id; public int n; }

    /// <summary>핫타임 — 배율과 끝나는 서버 시각.</summary>
    [Serializable] public class HotInfo { public float mult; public long until; }

    /// <summary>펫 한 마리 (펫 화면 · 대표 펫).</summary>
    [Serializable] public class PetRow
    {
        public string u;            // UID
        public string sp, name;     // 종류 · 이름
        public int r, lv;           // 등급 · 레벨
        public long xp, need;       // 경험치 · 다음 레벨까지 필요치
        public string label, unit;  // 특기 이름 · 단위
        public float eff, effMax;   // 특기 값 · 최대값
        public float value, max;    // 특기 현재값 · 최대값
        public float pv, pvMax;     // 보유 효과 현재값 · 최대값
        public bool active;         // 효과가 켜져 있나
        public bool own;            // 보유 효과인가
        public bool away;           // 파견 나가 있나
    }
}
