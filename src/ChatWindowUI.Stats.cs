/*
 * Builds the bottom-sheet pages for the online user list, channel picker, stats, ranking and
 * inquiry form, plus a per-frame background animation step and a small button helper. Each Open
 * method starts by calling OpenSheet, then stores itself in _reopen so the sheet can be rebuilt
 * later, then fills _sheetBody. Ranking tabs reset _rank, send a request through _chat and call
 * OpenStats again, which rebuilds the whole sheet. The stats, ranking and inquiry pages keep their
 * chosen tab or kind in fields, so a rebuild shows the same selection.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Positions and animates the background effect for elapsed time e around centre c; the
        /// parent's first child is faded in over the first 0.30 seconds and capped by veilA. The
        /// star and dust arrays are read by the same index, so each parallel array must be at least
        /// as long as stars or dust.
        /// </summary>
        void BackStep(float e, Vector2 c, float veilA,
            Rays rays, Rays rays2, Glow glow, Spark[] stars, float[] starPh, float[] starSp,
            VisualElement[] dust, float[] dustX, float[] dustY, float[] dustV, float[] dustPh, int level)
        {
            var p = rays.parent;
            // With no parent the veil cannot be reached, so the whole step is skipped.
            if (p == null) return;
            p[0].style.opacity = Mathf.Min(1f, e / 0.30f) * veilA;
            rays.style.left = c.x - 900f; rays.style.top = c.y - 900f;
            rays.style.rotate = new Rotate(new Angle(e * WowSpin[level]));
            // At level 4 and up the hue advances 0.12 per second, so the tint runs through every
            // colour about every 8.3 seconds.
            if (level >= 4) rays.Tint = Color.HSVToRGB(e * 0.12f % 1f, 0.7f, 1f);
            if (rays2 != null)
            {
                rays2.style.left = c.x - 900f; rays2.style.top = c.y - 900f;
                // The second ray layer turns the other way at two thirds of the main speed.
                rays2.style.rotate = new Rotate(new Angle(-e * WowSpin[level] * 0.66f));
            }
            // Scale swings between 0.88 and 1.12 at 3.2 radians per second.
            float pulse = 1f + 0.12f * Mathf.Sin(e * 3.2f);
            glow.style.left = c.x - 170f; glow.style.top = c.y - 170f;
            glow.style.scale = new Scale(new Vector2(pulse, pulse));
            for (int i = 0; i < stars.Length; i++)
            {
                // Negative sine is clamped to zero, so each star stays hidden for half its cycle
                // and its scale runs from 0.5 to 1.5.
                float a = Mathf.Max(0f, Mathf.Sin(e * starSp[i] + starPh[i]));
                stars[i].style.opacity = a;
                stars[i].style.rotate = new Rotate(new Angle(e * 30f));
                float sc = 0.5f + a;
                stars[i].style.scale = new Scale(new Vector2(sc, sc));
            }
            // The wrap height is at least 640 plus 60, so dust still cycles over a full
            // band when the root is shorter than 640.
            float lane = Mathf.Max(640f, _root.layout.height) + 60f;
            for (int i = 0; i < dust.Length; i++)
            {
                // Dust rises by dustV times 10 pixels per second. For example, with dustY 100,
                // dustV 5, e 3 and a root 500 high, y is -50 and lane is 700. The C# remainder
                // keeps the sign, giving -50, and the next step lifts it to 650, so top becomes
                // 620.
                float y = dustY[i] - e * dustV[i] * 10f;
                y %= lane;
                if (y < 0) y += lane;
                dust[i].style.left = dustX[i] + Mathf.Sin(e * 1.3f + dustPh[i]) * 8f;
                dust[i].style.top = y - 30f;
                dust[i].style.opacity = 0.5f + 0.4f * Mathf.Sin(e * 2f + dustPh[i]);
            }
        }

        /// <summary>
        /// Wraps the callback so a null onClick makes the button do nothing instead of throwing.
        /// </summary>
        Button PopButton(string text, Action onClick)
        {
            var b = new Button(() => { onClick?.Invoke(); });
            b.text = text;
            b.AddToClassList("item-btn");
            return b;
        }

        // 지금 접속 중인 사람
        void OpenUsers()
        {
            OpenSheet("접속 중  ·  " + _ch + "번 채널 " + _onlineNames.Length + "명", "접속 중");
            _reopen = OpenUsers;
            if (_onlineNames.Length == 0)
            {
                var none = new Label("아무도 없습니다."); none.AddToClassList("hint"); _sheetBody.Add(none);
            }
            foreach (var n in _onlineNames)
            {
                // Flags the player's own row, which gets a suffix and no click handler.
                string nm = n; bool me = nm == _chat.MyName;
                var row = new VisualElement();
                row.AddToClassList("list-row"); row.AddToClassList("user-row");
                // 그 사람의 모습 + (있으면) 칭호
                WhoInfo wi = null;
                // Takes the first info entry with a matching name, and it may stay null when the
                // server sent none.
                if (_onlineInfo != null)
                    foreach (var w in _onlineInfo) if (w != null && w.name == nm) { wi = w; break; }
                var av = new VisualElement(); av.AddToClassList("avatar"); av.AddToClassList("user-row-av");
                // Avatar choice goes from the server's avatar if positive, then the player's own
                // avatar (at least 1) on their own row, then 1 otherwise. Sponsor state uses the
                // server flag when info exists, and SponsorNow only for the player's own row.
                FillAvatar(av, wi != null && wi.avatar > 0 ? wi.avatar : (me ? Mathf.Max(1, _s.avatar) : 1),
                    30f, wi != null ? wi.sp == 1 : (me && SponsorNow));
                row.Add(av);
                if (wi != null && !string.IsNullOrEmpty(wi.title))
                    row.Add(TitleTag(wi.title, wi.tt, false, true));
                var nl = new Label(nm + (me ? "  (나)" : ""));
                nl.AddToClassList("list-name"); row.Add(nl);
                // StopPropagation keeps the click from reaching elements behind the row.
                if (!me) row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenProfile(nm); });
                _sheetBody.Add(row);
            }
        }

        // 채널 고르기
        void OpenChannels()
        {
            OpenSheet("채널", null);
            _reopen = OpenChannels;
            // Channels are numbered from 1, while _chCounts is indexed from 0.
            for (int c = 1; c <= _channels; c++)
            {
                int ch = c;
                // A missing or too-short count array shows 0 users instead of throwing.
                int cn = _chCounts != null && ch - 1 < _chCounts.Length ? _chCounts[ch - 1] : 0;
                bool here = ch == _ch;
                VisualElement right = null;
                if (here)
                {
                    var t = new Label("지금 여기"); t.AddToClassList("bag-tab"); t.AddToClassList("bag-tab-on");
                    right = t;
                }
                // The current channel gets a "now here" tag and a null action. Other rows switch
                // channel and close the sheet.
                var r = MenuRow(ch + "번 채널", cn + "명 접속 중", here ? (Action)null : () => { _chat.SetChannel(ch); CloseSheet(); }, right);
                if (c == _channels) r.style.borderBottomWidth = 0;
                _sheetBody.Add(r);
            }
        }

        // 통계
        void OpenStats()
        {
            OpenSheet(_statTab == 1 ? "랭킹" : "통계", null);
            _reopen = OpenStats;
            // The tool area is cleared on every rebuild so controls from the previous tab do not
            // pile up.
            _sheetTool.Clear();
            // 통계 / 랭킹
            if (_statTab == 1) { OpenRank2(); return; }
            var grid = new VisualElement(); grid.AddToClassList("st-grid");
            grid.Add(StatCard("지금 골드", _s.gold.ToString("N0"), "골드"));
            // The second and fourth cards are marked as row ends, which removes their right
            // margin.
            grid.Add(StatCard("총 채굴", _s.totalMined.ToString("N0"), "골드", true));
            grid.Add(StatCard("캔 광석", _s.totalOre.ToString("N0"), "개"));
            grid.Add(StatCard("연 보물상자", _s.totalChests.ToString("N0"), "개", true));
            _sheetBody.Add(grid);
            // 곡괭이 + 옵션
            var pk = _s.Pick();
            // The pick card is shown only when an equipped pick with a non-empty item id exists.
            // Otherwise a hint takes its place.
            if (pk != null && !string.IsNullOrEmpty(pk.itemId))
            {
                var hero = new VisualElement(); hero.AddToClassList("enh-hero"); hero.style.marginTop = 0;
                var big = new VisualElement(); big.AddToClassList("pop-big"); big.AddToClassList("enh-hero-big");
                Rarities.Color(Items.RarityOf(pk.itemId));
                RarityBox(big, Items.RarityOf(pk.itemId));
                big.Add(new ItemArt(pk.itemId, 38f));
                hero.Add(big);
                var htxt = new VisualElement(); htxt.AddToClassList("enh-hero-txt");
                var hn = new Label(Items.NameOf(pk.itemId)); hn.AddToClassList("enh-hero-name"); NameColor(hn, Items.RarityOf(pk.itemId)); htxt.Add(hn);
                // The gold option total is formatted with at most one decimal, so 2.0 shows as "2"
                // and 2.45 as "2.5".
                var hs = new Label(Rarities.Name(Items.RarityOf(pk.itemId)) + " 곡괭이 · 10초마다 " + _s.Opt(PickOption.Gold).total.ToString("0.#") + " 골드");
                hs.AddToClassList("enh-hero-sub"); htxt.Add(hs);
                hero.Add(htxt);
                var plus = new Label("+" + _s.plus); plus.AddToClassList("enh-hero-plus"); hero.Add(plus);
                _sheetBody.Add(hero);
            }
            else
            {
                var none = new Label("끼고 있는 곡괭이가 없습니다"); none.AddToClassList("hint"); _sheetBody.Add(none);
            }
            var opts = new VisualElement(); opts.AddToClassList("st-opts");
            int oi = 0;
            foreach (var opt in PickOptions.All)
            {
                var oi2 = _s.Opt(opt);
                var cell = new VisualElement(); cell.AddToClassList("st-opt");
                // The post-increment checks the old value, so only the third option cell loses its
                // right margin.
                if (oi++ == 2) cell.style.marginRight = 0;
                var ok = new Label(oi2.name); ok.AddToClassList("inv2-stat-k"); cell.Add(ok);
                var ov = new Label(PickOptions.Text(opt, oi2.total, oi2.unit)); ov.AddToClassList("inv2-stat-v"); cell.Add(ov);
                var dl = new List<string>();
                // Only positive sources are listed, joined with dots. When none is positive the
                // cell shows the default-value text.
                if (oi2.baseAmt > 0) dl.Add("감정 " + PickOptions.Text(opt, oi2.baseAmt, oi2.unit));
                if (oi2.refAmt > 0) dl.Add("재련 " + PickOptions.Text(opt, oi2.refAmt, oi2.unit));
                if (oi2.added > 0) dl.Add("강화 " + PickOptions.Text(opt, oi2.added, oi2.unit));
                if (oi2.bonus > 0) dl.Add("보너스 " + PickOptions.Text(opt, oi2.bonus, oi2.unit));
                if (oi2.gear > 0) dl.Add("장비 " + PickOptions.Text(opt, oi2.gear, oi2.unit));
                var od = new Label(dl.Count > 0 ? string.Join(" · ", dl) : "기본값"); od.AddToClassList("st-d"); cell.Add(od);
                opts.Add(cell);
            }
            _sheetBody.Add(opts);
            // 활동
            {
                var sec = new VisualElement(); sec.AddToClassList("inv2-sec");
                var t = new Label("활동"); t.AddToClassList("inv2-sec-t"); sec.Add(t);
                _sheetBody.Add(sec);
                // 던전
                var dr = new List<string>();
                if (_s.dungeon != null && _s.dungeon.list != null)
                    foreach (var di in _s.dungeon.list)
                        if (di.best > 0) dr.Add(di.name + " " + Mathf.RoundToInt(di.best * 100f) + "%");
                var row = MenuRow("던전 최고", dr.Count > 0 ? string.Join(" · ", dr) : "기록 없음", null, new VisualElement());
                _sheetBody.Add(row);
                // 출석·축하
                var at = _s.attend;
                // With no attendance data the row shows a dash.
                var arow = MenuRow("출석", at != null ? ("연속 " + at.streak + "일" + (at.today ? " · 오늘 완료" : " · 오늘 아직")) : "—", null, new VisualElement());
                _sheetBody.Add(arow);
                var crow = MenuRow("축하", "받은 " + _s.cheerGot.ToString("N0") + "번 · 누른 " + _s.cheerGiven.ToString("N0") + "번", null, new VisualElement());
                crow.style.borderBottomWidth = 0;
                _sheetBody.Add(crow);
            }
        }

        // 랭킹
        void OpenRank()
        {
            var bar = new VisualElement(); bar.AddToClassList("bag-tabs"); bar.AddToClassList("rank-tabs"); bar.style.marginTop = 2;
            string[][] kinds = { new[]{"gear","장비값"}, new[]{"lv","레벨"}, new[]{"floor","스테이지"}, new[]{"plus","강화"}, new[]{"mined","채굴"}, new[]{"artifact","아티팩트"} };
            foreach (var k in kinds)
            {
                string key = k[0]; string lb = k[1];
                // A tab click clears the cached result and requests fresh data before rebuilding,
                // so the old list is never shown under the new tab.
                var b = new Button(() => { _rankBy = key; _rank = null; _chat.Rank(key); OpenStats(); }) { text = lb };
                b.AddToClassList("bag-tab"); if (_rankBy == key) b.AddToClassList("bag-tab-on");
                bar.Add(b);
            }
            _sheetBody.Add(bar);
            // A result that is missing or belongs to another ranking key triggers a request and
            // shows a loading hint instead of the list.
            if (_rank == null || _rank.by != _rankBy)
            {
                _chat.Rank(_rankBy);
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            var list = new ScrollView(ScrollViewMode.Vertical); list.AddToClassList("rank-list");
            int no = 0;
            // Rows are numbered from 1 in the order received. The first three also get the top
            // style, and a null row array gives an empty list.
            foreach (var r in (_rank.rows ?? new RankRow[0]))
            {
                no++;
                var row = new VisualElement(); row.AddToClassList("rank-row");
                bool me = r.name == _chat.MyName;
                if (me) row.AddToClassList("rank-me");
                if (no <= 3) row.AddToClassList("rank-top");
                var n = new Label(no.ToString()); n.AddToClassList("rank-no"); row.Add(n);
                // A positive tier from the row is used as is. Otherwise the tier is worked out
                // from the title text.
                if (!string.IsNullOrEmpty(r.title)) row.Add(TitleTag(r.title, r.tt > 0 ? r.tt : TierOfTitle(r.title), false, true));
                var nm = new Label(r.name); nm.AddToClassList("rank-name"); row.Add(nm);
                var v = new Label(RankValue(_rankBy, r.v)); v.AddToClassList("rank-val"); row.Add(v);
                string who = r.name;
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); if (!me) OpenProfile(who); });
                list.Add(row);
            }
            _sheetBody.Add(list);
            // The player's own standing is shown only when the server gives a positive rank.
            if (_rank.me != null && _rank.me.rank > 0)
                _sheetBody.Add(HintRow("나: " + _rank.me.rank + "위 / " + _rank.total + "명 · " + RankValue(_rankBy, _rank.me.v)));
        }
        /// <summary>
        /// Formats a ranking value by key; "mined" and any unknown key use the gold format. For
        /// example, "floor" with 12 gives "12층", and "gear" with 1234567 gives "1,234,567 골드".
        /// </summary>
        static string RankValue(string by, long v)
        {
            if (by == "gear") return v.ToString("N0") + " 골드";
            if (by == "lv") return "Lv." + v;
            if (by == "floor") return v + "층";
            if (by == "plus") return "+" + v;
            if (by == "artifact") return v + "개";
            return v.ToString("N0") + " 골드";
        }

        // 통계 한 칸
        VisualElement StatCard(string k, string v, string unit, bool rowEnd = false)
        {
            // A card has its label on top and, below it, the value followed by an optional unit;
            // rowEnd drops the right margin.
            var c = new VisualElement(); c.AddToClassList("st-card");
            if (rowEnd) c.style.marginRight = 0;
            var kl = new Label(k); kl.AddToClassList("st-k"); c.Add(kl);
            var row = new VisualElement(); row.AddToClassList("st-row");
            var vl = new Label(v); vl.AddToClassList("st-v"); row.Add(vl);
            if (!string.IsNullOrEmpty(unit)) { var ul = new Label(unit); ul.AddToClassList("st-u"); row.Add(ul); }
            c.Add(row);
            return c;
        }

        // 문의하기 — 운영자에게
        void OpenInquiry()
        {
            OpenSheet("문의하기", null);
            _reopen = OpenInquiry;
            // The chosen kind lives in a field, so it survives a rebuild; it defaults to the first
            // kind.
            if (string.IsNullOrEmpty(_inqKind)) _inqKind = "문의";
            var kindRow = new VisualElement(); kindRow.AddToClassList("inv2-sec"); kindRow.style.marginTop = 2;
            var kt = new Label("분류"); kt.AddToClassList("inv2-sec-t"); kt.style.flexGrow = 0; kt.style.marginRight = 8; kindRow.Add(kt);
            var kbtns = new List<Button>();
            foreach (var k in new[]{"문의","건의"})
            {
                string kk = k;
                var b = new Button { text = k }; b.AddToClassList("bag-tab"); if (_inqKind == k) b.AddToClassList("bag-tab-on");
                b.style.marginRight = 4;
                // Every closure shares the same list, which is full once the loop ends, so a click
                // updates the highlight on every kind button.
                b.clicked += () => { _inqKind = kk; foreach (var z in kbtns) z.EnableInClassList("bag-tab-on", z.text == kk); };
                kbtns.Add(b); kindRow.Add(b);
            }
            _sheetBody.Add(kindRow);
            var tf = new TextField { multiline = true };
            tf.AddToClassList("inq-text");
            tf.value = "";
            _sheetBody.Add(tf);
            var hint = new Label("내용은 500자까지. 운영자만 봅니다."); hint.AddToClassList("hint"); _sheetBody.Add(hint);
            var go = new Button(() =>
            {
                // The text is trimmed first, so input made only of whitespace counts as empty and
                // the sheet stays open.
                string body = (tf.value ?? "").Trim();
                if (body.Length == 0) { Sys("내용을 적어주세요."); return; }
                // Longer text is cut to the first 500 UTF-16 characters, not refused.
                if (body.Length > 500) body = body.Substring(0, 500);
                _chat.Inquiry(_inqKind, body);
                tf.value = "";
                CloseSheet();
            }) { text = "전송" };
            go.AddToClassList("enh-go"); go.AddToClassList("shop-go");
            _sheetBody.Add(go);
            // 포커스
            tf.schedule.Execute(() => tf.Focus()).ExecuteLater(50);
        }

    }
}
