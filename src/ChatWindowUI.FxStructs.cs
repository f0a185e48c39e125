/*
 * Declares plain data holders. The private structs nested in ChatWindowUI each keep one item's
 * numbers, colors and references. The serializable classes keep public fields for guilds, members,
 * applications, messages, alerts and raid standings. None of these types has methods or checks.
 * The packet classes nest one another: GuildPacket holds a GuildInfo and a GuildMe, and
 * GRaidPacket holds rank rows, members and a GRaidRw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Each struct here is a value type, so an element read out of a list or array is a copy,
        /// and changed fields have to be written back before the change takes effect.
        /// </summary>
        struct FxBeam { public float x, y, ang, len, w, at, life; }
        struct FxConf { public float x, y, vx, vy, r, w, at; public Color c; }
        struct FxP { public float x, y, vx, vy, life, at, g; public Color c; public float sz; public bool trail; }
        struct FxQ { public float x, y, vx, vy, g, age, life, sz, t0, r; public Color c, col, tint; public bool dull; public Texture2D spr; }
        struct FxSteam { public float x, y, vx, vy, r0, at, life; public bool dark; }
        struct ApConf { public float x, y, vx, rot, vr, at, life; public Color c; }
        /// <summary>
        /// The ve and zero fields are references, so every copy of a DispCd still points at the
        /// same element and the same callback.
        /// </summary>
        struct DispCd { public VisualElement ve; public int sec0; public float t0, whole; public int kind; public string tail, head; public Action zero; }

        struct PetGroup { public int r; public List<string> us, sps; }
        struct RefTarget { public int slot, at; public string id; public int plus, star, sf; public float[] roll; }
    }

    [Serializable] public class GuildPacket { public GuildInfo g; public GuildMe me; }
    [Serializable] public class GuildInfo
    {
        public string id, name, emblem, mode, notice;
        public int color, count, max, online;
        public long created;
        public GuildMember[] members;
        public GuildApply[] applies;
    }
    [Serializable] public class GuildMember { public string name, role, title; public int lv, avatar, tt; public bool online, me; }
    [Serializable] public class GuildApply { public string name; public long at; }
    [Serializable] public class GuildMe { public string role; public long coolMs; public long cost; public string[] pending; public int max; }
    [Serializable] public class GListPacket { public GListRow[] list; }
    [Serializable] public class GListRow { public string id, name, emblem, mode; public int color, count, max; public bool applied; }
    [Serializable] public class GMsg { public string i, uid, name, text, role, title, pet; public int tt, avatar, lv, pr; public bool sys; public long at; }
    [Serializable] public class GLogPacket { public GMsg[] log; }

    [Serializable] public class AlertEntry { public long at; public string text; public bool mine; }
    /// <summary>
    /// A newly constructed AlertStore starts with an empty list rather than null, so entries can be
    /// added to it straight away.
    /// </summary>
    [Serializable] public class AlertStore { public List<AlertEntry> list = new List<AlertEntry>(); }

    [Serializable] public class GRaidPacket
    {
        public bool open, inGuild, moved;
        public long openAt, closeAt, now, hp0, dmg, stageHp;
        public string boss, bossId, guildName;
        public float mul, pct;
        public int left, perDay, stage, myRank;
        public GRaidRow[] rank;
        public GRaidMember[] members;
        public GRaidRw rw;
    }
    [Serializable] public class GRaidRw
    {
        public GRaidItem[] join, rank1, rank23, top10, mvp;
        public float[] progress;
        public string perStage; public int stageCap;
    }
    [Serializable] public class GRaidItem { public string id; public int n; }
    [Serializable] public class GRaidRow { public string id, name, emblem; public int color, count, stage, rank; public float pct; public long dmg, last; public bool me; }
    [Serializable] public class GRaidMember { public string name; public long dmg; }
}
