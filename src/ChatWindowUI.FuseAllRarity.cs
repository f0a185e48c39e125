/*
 * Builds the equipment fuse screens: a confirm popup that groups fusable gear into lots of three
 * per rarity, the batch-fuse action itself, and a result popup that lists what each lot used and
 * produced. FuseCandidates is the shared source of truth: FuseLots counts lots from it,
 * ConfirmFuseAll previews its first three entries, and the confirm action draws its animation
 * items from it. It also holds the item cell builder and the rarity styling helpers. Those helpers
 * register elements in _rainbow, and RainbowTick then restyles them every frame until they have
 * been off-panel for more than two seconds.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {

        // 일괄 합성 결과 팝업 (무엇을 재료로, 뭐가 나왔나 — 한눈에)
        void FuseAllResultPop() {
            // The stored result is cleared as soon as it is read, so a second call falls back to
            // the fuse window instead of showing the same batch again.
            var r = _fuseAllLast; _fuseAllLast = null;
            if (r == null || r.results == null || r.results.Length == 0) { OpenFusePop(); return; }
            var p = NewPop(); p.AddToClassList("confirm");
            p.style.width = 312;
            var ti = new Label("일괄 합성 결과 · " + r.n + "묶음"); ti.AddToClassList("item-name"); p.Add(ti);
            var sv = new ScrollView(ScrollViewMode.Vertical); sv.AddToClassList("confirm-list");
            sv.style.maxHeight = 260;
            // 높은 등급부터
            var lots = new List<FuseEquipOne>(r.results);
            // Sorts descending by rarity, so the highest-grade lots come first.
            lots.Sort((a, b) => b.rarity.CompareTo(a.rarity));
            foreach (var o in lots) {
                var row = new VisualElement(); row.AddToClassList("fuseall-row");
                TalleNo.Core.Rarities.Color((TalleNo.Core.Rarity)Mathf.Clamp(o.rarity, 0, 6));
                for (int k = 0; k < 3; k++) {
                    // Each lot shows three input slots; a lot with fewer than three recorded
                    // inputs, or none, gets plain empty cells for the missing ones.
                    var c = MakeCell(o.used != null && k < o.used.Length ? o.used[k] : null, null, artSize: 20f);
                    c.AddToClassList("fuseall-cell"); c.pickingMode = PickingMode.Ignore;
                    c.style.opacity = 0.75f;
                    row.Add(c);
                }
                var ar = new Label("→"); ar.AddToClassList("fuseall-arrow");
                ar.style.marginLeft = 3;
                row.Add(ar);
                // A burst, or a lot with no reward id, is drawn as a grey "×" cell with a grey
                // "터짐…" label instead of a result item.
                if (o.burst || string.IsNullOrEmpty(o.reward)) {
                    var cb = MakeCell(null, "×", artSize: 20f); cb.AddToClassList("fuseall-cell"); cb.AddToClassList("fuseall-res");
                    cb.pickingMode = PickingMode.Ignore;
                    cb.style.borderTopColor = cb.style.borderLeftColor = cb.style.borderRightColor = cb.style.borderBottomColor = new Color(.62f, .67f, .72f);
                    row.Add(cb);
                    var bl = new Label("터짐…"); bl.AddToClassList("fuseall-odds");
                    bl.style.color = new Color(.62f, .67f, .72f);
                    row.Add(bl);
                } else {
                    // The reward's own rarity colours its name through a rich-text colour tag. The
                    // tier sign picks the wording and the text colour: above zero is green, below
                    // zero is red, and zero keeps the default colour.
                    var c = TalleNo.Core.Items.RarityOf(o.reward);
                    var col = TalleNo.Core.Rarities.Color(c);
                    var f2 = MakeCell(o.reward, null, artSize: 20f); f2.AddToClassList("fuseall-cell"); f2.AddToClassList("fuseall-res");
                    f2.pickingMode = PickingMode.Ignore;
                    row.Add(f2);
                    string tag = o.tier > 0 ? "▲ 한 등급 위!"
                               : o.tier < 0 ? "▼ 한 등급 아래"
                               : "같은 등급";
                    var nm = new Label("<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + TalleNo.Core.Items.NameOf(o.reward) + "</color>\n" + tag);
                    nm.AddToClassList("fuseall-odds");
                    nm.style.fontSize = 10;
                    if (o.tier > 0) nm.style.color = new Color(.13f, .6f, .3f);
                    else if (o.tier < 0) nm.style.color = new Color(.85f, .25f, .25f);
                    row.Add(nm);
                }
                sv.Add(row);
            }
            p.Add(sv);
            var row2 = new VisualElement(); row2.AddToClassList("confirm-btns");
            var back = PopButton("합성창으로", OpenFusePop); back.AddToClassList("confirm-ok");
            row2.Add(back);
            var cls = PopButton("닫기", ClosePop); cls.AddToClassList("confirm-no");
            row2.Add(cls);
            p.Add(row2);
            CenterOnRoot(p);
        }

        // 지난 시각으로부터 — "N분 전" 꼴
        static string Ago(long atMs) {
            // Future timestamps are clamped to zero elapsed, so they read as "방금". Example: a time
            // 90 minutes ago has TotalMinutes 90 and TotalHours 1.5, but under one day, so it
            // gives "1시간 전".
            var s = TimeSpan.FromMilliseconds(Math.Max(0,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - atMs));
            if (s.TotalMinutes < 1) return "방금";
            if (s.TotalHours < 1) return ((int)s.TotalMinutes) + "분 전";
            if (s.TotalDays < 1) return ((int)s.TotalHours) + "시간 전";
            return ((int)s.TotalDays) + "일 전";
        }

        // 등급(0~3)마다 후보 수를 3으로 나눈 만큼 묶음을 만든다
        List<int> FuseLots() {
            var lots = new List<int>();
            // Only rarities 0 to 3 form lots. Seven candidates at level 1 give 7 / 3 = 2, so two
            // entries of 1; any leftover one or two items are never fused.
            for (int lv = 0; lv <= 3; lv++)
                for (int n = FuseCandidates(lv).Count / 3, i = 0; i < n; i++) lots.Add(lv);
            return lots;
        }
        void ConfirmFuseAll(List<int> lots) {
            // The histogram has five slots (0 to 4) and is read from the top down, so rows appear
            // from highest rarity to lowest.
            var cnt = new int[5];
            foreach (int lv in lots) cnt[lv]++;
            var pop = NewPop(); pop.AddToClassList("confirm");
            pop.style.width = 352;
            var title = new Label("일괄 합성 · " + lots.Count + "묶음"); title.AddToClassList("item-name"); pop.Add(title);
            for (int rr = 4; rr >= 0; rr--) {
                if (cnt[rr] == 0) continue;
                var r = (TalleNo.Core.Rarity)rr;
                var col = TalleNo.Core.Rarities.Color(r);
                var row = new VisualElement(); row.AddToClassList("fuseall-row");
                var tag = Chip(TalleNo.Core.Rarities.Name(r), col, true);
                tag.AddToClassList("fuseall-tag"); row.Add(tag);
                // The preview shows the first three candidates, which are the lowest-value items
                // because FuseCandidates sorts ascending.
                var cand = FuseCandidates((int)r);
                for (int k = 0; k < 3; k++) {
                    bool has = k < cand.Count;
                    var mc = MakeCell(has ? _s.bag[cand[k]].id : null, null,
                        artSize: 24f, plus: has ? _s.bag[cand[k]].plus : 0);
                    mc.AddToClassList("fuseall-cell");
                    mc.pickingMode = PickingMode.Ignore;
                    row.Add(mc);
                }
                var n = new Label("×" + cnt[rr]); n.AddToClassList("fuseall-n"); row.Add(n);
                var arr = new Label("→"); arr.AddToClassList("fuseall-arrow"); row.Add(arr);
                var res = MakeCell(null, "?", artSize: 24f); res.AddToClassList("fuseall-cell"); res.AddToClassList("fuseall-res");
                res.pickingMode = PickingMode.Ignore;
                res.style.borderTopColor = res.style.borderLeftColor = res.style.borderRightColor = res.style.borderBottomColor = col;
                row.Add(res);
                // The up chance is the mythic rate for rarity 4 and above, and the normal rate
                // otherwise. At rarity 0 there is no "down" line, so the down chance is added to
                // "up" instead. Example: up 0.30 plus down 0.10 displays "위 40%".
                float up = (rr >= 4 ? _s.fuseEquipUpMythic : _s.fuseEquipUp) + (rr == 0 ? _s.fuseEquipDown : 0f);
                var ctx = new Label("위 " + Mathf.RoundToInt(up * 100) + "%" +
                    (rr > 0 ? " · 아래 " + Mathf.RoundToInt(_s.fuseEquipDown * 100) + "%" : "") +
                    " · 터짐 " + Mathf.RoundToInt(_s.fuseEquipBurst * 100) + "%");
                ctx.AddToClassList("fuseall-odds"); row.Add(ctx);
                pop.Add(row);
            }
            pop.Add(HintRow("값이 낮은 장비부터 재료로 씁니다. 강화·감정값은 사라집니다. (잠근 장비는 빼고)"));
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var go = PopButton("합성", () => {
                // The selection is cleared and the popup closed before the effect starts.
                _fuseSel.Clear(); ClosePop();
                // 재료로 사라질 장비 가운데 몇 개를 무작위로 골라 연출에 쓴다
                var outc = new List<string>();
                var src = new List<string>();
                for (int r = 4; r >= 0; r--) {
                    var cand = FuseCandidates(r);
                    // Rounds each rarity's count down to a multiple of three, matching the items a
                    // lot consumes. With 8 candidates, the first 6 (lowest value) go into the
                    // pool.
                    var n = cand.Count / 3 * 3;
                    for (int k = 0; k < n; k++) src.Add(_s.bag[cand[k]].id);
                }
                var rnd = new System.Random();
                // Draws up to six ids at random without replacement. If the pool is empty, a
                // single "eq_pick_basic" keeps the effect from getting an empty array.
                while (src.Count > 0 && outc.Count < 6) {
                    int i = rnd.Next(src.Count);
                    outc.Add(src[i]); src.RemoveAt(i);
                }
                if (outc.Count == 0) outc.Add("eq_pick_basic");
                // The effect runs first and then calls Act with FuseEquipAll. Its completion opens
                // forge tab 0 and shows the result popup, or queues it in _afterToast while a
                // toast is still up.
                ForgeFx(outc.ToArray(), false, () => Act(() => _chat.FuseEquipAll(), () => {
                    // 결과 팝업 — 토스트가 떠 있으면 그 뒤에
                    OpenForgeAt(0);
                    if (_toast == null) FuseAllResultPop();
                    else _afterToast = FuseAllResultPop;
                }), lots.Count + "묶음 합성 중…", true);
            });
            go.AddToClassList("confirm-ok");
            btns.Add(go);
            // Cancel returns to the fuse window rather than just closing.
            var no = PopButton("취소", OpenFusePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        // 등급 합성 후보 — 같은 등급, 잠금·기초픽 제외.
        // 강화·감정이 낮은 것부터 — 재료가 남으면 좋은 것이 남는다
        List<int> FuseCandidates(int rarity) {
            var cand = new List<int>();
            // 강화 수치가 먼저, 같으면 감정한 것이 뒤 — 낮을수록 먼저 재료로 쓴다
            int adj(int i) => _s.bag[i].plus * 2 + (_s.bag[i].graded ? 1 : 0);
            for (int i = 0; i < _s.bag.Count; i++) {
                var st = _s.bag[i];
                var d = st == null ? null : Items.Get(st.id);
                // Skips null bag slots, unknown ids, non-equipment, the "eq_pick_basic" item,
                // locked items, and other rarities. The returned values are bag indices, not item
                // ids.
                if (d == null || d.Kind != ItemKind.Equip || st.id == "eq_pick_basic" ||
                    st.@lock || (int)d.Rarity != rarity)
                    continue;
                cand.Add(i);
            }
            cand.Sort((a, b) => adj(a).CompareTo(adj(b)));
            return cand;
        }

        // 잠금 배지 — 자물쇠 아이콘
        static VisualElement LockBadge() {
            var b = new VisualElement(); b.AddToClassList("cell-lock");
            // Both the badge and its icon ignore picking, so clicks reach the cell underneath.
            b.pickingMode = PickingMode.Ignore;
            var tag = new Icon(IconKind.Lock, 9f) { Tint = Color.white };
            tag.pickingMode = PickingMode.Ignore;
            b.Add(tag);
            return b;
        }

        // 등급 테두리 (+ 스페셜은 무지개 테두리, 태초는 붉게)
        void RarityBox(VisualElement ve, TalleNo.Core.Rarity r) {
            var col = TalleNo.Core.Rarities.Color(r);
            ve.style.borderTopColor = col;
            ve.style.borderBottomColor = col;
            ve.style.borderLeftColor = col;
            ve.style.borderRightColor = col;
            ve.style.backgroundColor = TalleNo.Core.Rarities.Tint(r);
            // 스페셜 gets the rainbow border right away and again every tick (code 0). 태초 only
            // registers code 10, which RainbowTick uses to reapply its border and tint.
            if (r == TalleNo.Core.Rarity.스페셜) {
                TalleNo.Core.Rarities.RainbowBorder(ve);
                _rainbow.Add((ve, -1, 0));
            }
            else if (r == TalleNo.Core.Rarity.태초) _rainbow.Add((ve, -1, 10));
        }

        // 등급 글자색 (+ 스페셜은 무지개 글씨, 태초는 붉게)
        void NameColor(VisualElement lb, TalleNo.Core.Rarity r) {
            lb.style.color = TalleNo.Core.Rarities.Color(r);
            // Text codes 1 and 11 make RainbowTick reapply the colour each frame.
            if (r == TalleNo.Core.Rarity.스페셜) _rainbow.Add((lb, -1, 1));
            else if (r == TalleNo.Core.Rarity.태초) _rainbow.Add((lb, -1, 11));
        }

        // 등급 바탕색 (+ 스페셜은 무지개 바탕, 태초는 붉게)
        void RarityBg(VisualElement ve, TalleNo.Core.Rarity r) {
            ve.style.backgroundColor = TalleNo.Core.Rarities.Color(r);
            // Background codes 2 and 12 are the background counterparts of the border and text
            // codes.
            if (r == TalleNo.Core.Rarity.스페셜) _rainbow.Add((ve, -1, 2));
            else if (r == TalleNo.Core.Rarity.태초) _rainbow.Add((ve, -1, 12));
        }

        /// <summary>
        /// Walks each _rainbow entry (element, k, code). k stays -1 while the element is on a
        /// panel. When the element detaches, k records the time; if it reattaches, k resets to -1,
        /// and if it stays detached for more than 2 seconds, the entry is dropped. Code 20 scrolls
        /// the band, 21 pulses opacity, 10 to 12 reapply the 태초 colours, 3 to 9 go to SkinTick, 1
        /// and 2 set text and background, and any other code redraws the rainbow border.
        /// </summary>
        void RainbowTick() {
            if (_rainbow.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet. Tuples are values, so changes must be written back by index.
            for (int i = _rainbow.Count - 1; i >= 0; i--) {
                var r = _rainbow[i];
                if (r.el.panel == null) {
                    if (r.k < 0) _rainbow[i] = (r.el, now, r.t);
                    else if (now - r.k > 2f) _rainbow.RemoveAt(i);
                    continue;
                }
                if (r.k >= 0) _rainbow[i] = (r.el, -1, r.t);   // 다시 그려졌다
                if (r.t >= 20) {               // 오로라 띠
                    // Scrolls at 26 px per second. Mathf.Repeat wraps at 64, the tile width, so
                    // the offset stays bounded and the loop is seamless.
                    if (r.t == 20)             // 띠가 옆으로 흐른다
                        r.el.style.backgroundPositionX = new StyleBackgroundPosition(
                            new BackgroundPosition(BackgroundPositionKeyword.Left,
                                new Length(-Mathf.Repeat(now * 26f, 64f), LengthUnit.Pixel)));
                    else                       // 아래 기운 — 옅어졌다 짙어진다
                        r.el.style.opacity = 0.55f + 0.45f * Mathf.Sin(now * 2.6f);
                } else if (r.t >= 10) {        // 태초
                    var c = TalleNo.Core.Rarities.Color(TalleNo.Core.Rarity.태초);
                    if (r.t == 11) r.el.style.color = c;
                    else if (r.t == 12) r.el.style.backgroundColor = c;
                    else { r.el.style.borderTopColor = r.el.style.borderBottomColor =
                           r.el.style.borderLeftColor = r.el.style.borderRightColor = c;
                           r.el.style.backgroundColor = TalleNo.Core.Rarities.Tint(
                               TalleNo.Core.Rarity.태초); }
                } else if (r.t >= 3) {       // 스킨 효과
                    SkinTick(r.el, r.t);
                } else if (r.t == 1) {         // 글씨 무지개
                    r.el.style.color = TalleNo.Core.Rarities.Color(TalleNo.Core.Rarity.스페셜);
                } else if (r.t == 2) {         // 배경 무지개
                    r.el.style.backgroundColor = TalleNo.Core.Rarities.Color(TalleNo.Core.Rarity.스페셜);
                }
                else TalleNo.Core.Rarities.RainbowBorder(r.el);
            }
        }

        // 띠 조각 하나(너비 64) — 두 색 사이를 사인파로 오간다
        static Texture2D BandTex(Color a, Color b) {
            // Textures are cached per colour pair. A cached entry that compares null, such as a
            // destroyed texture, is rebuilt.
            int key = ((Color32)a).GetHashCode() * 31 + ((Color32)b).GetHashCode();
            if (_bandTex.TryGetValue(key, out var ex) && ex != null) return ex;
            var t = new Texture2D(64, 1, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear
            };
            var px = new Color[64];
            for (int x = 0; x < 64; x++) {
                // One full sine period spans the 64-pixel width, so the repeating tile joins
                // cleanly. At x=0, v=0.5 (the midpoint), at x=16 the colour is b, and at x=48 it
                // is a.
                float v = 0.5f + 0.5f * Mathf.Sin(x / 64f * Mathf.PI * 2f);
                px[x] = Color.Lerp(a, b, v);
            }
            t.SetPixels(px); t.Apply();
            return _bandTex[key] = t;
        }

        // 세로 그라데이션 — 아래가 짙고 위로 갈수록 옅어진다
        static Texture2D FadeUpTex() {
            if (_fadeUpTex != null) return _fadeUpTex;
            var t = new Texture2D(1, 16, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var px = new Color[16];
            // Alpha falls quadratically, from 1 at row 0 to 0 at row 15; row 0 is the bottom of a
            // Unity texture. Example: y=5 gives (1-1/3)² ≈ 0.44.
            for (int y = 0; y < 16; y++) { float c = y / 15f; px[y] = new Color(1, 1, 1, (1 - c) * (1 - c)); }
            t.SetPixels(px); t.Apply();
            return _fadeUpTex = t;
        }

        // 오로라 띠 — 칸 밑에서 번진 기운이 위로 옅어지고, 그 위로 두 색 띠가 흐른다
        void AuroraBand(VisualElement cell, TalleNo.Core.Rarity r) {
            bool ether = r == TalleNo.Core.Rarity.태초;
            // 태초 uses a warm pair of colours. Every other rarity, which is 아티팩트 from MakeCell,
            // uses a cyan pair.
            Color A = r == TalleNo.Core.Rarity.태초 ? new Color32(255, 90, 31, 255) : new Color32(8, 145, 178, 255);
            Color B = ether ? new Color32(255, 194, 74, 255) : new Color32(95, 216, 240, 255);
            // This overrides the thick rarity-coloured bottom border that MakeCell has just set,
            // which is why AuroraBand must run after that styling.
            if (!ether) {                      // 아티팩트는 아래 테두리를 가늘고 회색으로
                var keep = new Color32(210, 219, 226, 255);
                cell.style.borderBottomWidth = 1;
                cell.style.borderBottomColor = (Color)keep;
            }
            // 아래가 밝고 위로 갈수록 옅어지는 기운
            var up = new VisualElement { pickingMode = PickingMode.Ignore };
            up.AddToClassList("cell-aglow");
            up.style.backgroundImage = new StyleBackground(FadeUpTex());
            up.style.unityBackgroundImageTintColor = new Color(A.r, A.g, A.b, .42f);
            var ab = new VisualElement { pickingMode = PickingMode.Ignore };
            ab.AddToClassList("cell-aband");
            ab.style.backgroundImage = new StyleBackground(BandTex(A, B));
            ab.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.NoRepeat));
            ab.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                new Length(64, LengthUnit.Pixel), new Length(100, LengthUnit.Percent)));
            cell.Add(up); cell.Add(ab);
            // The band and the glow register separately, so one scrolls (code 20) and the other
            // pulses (code 21).
            _rainbow.Add((ab, -1, 20));
            _rainbow.Add((up, -1, 21));
        }

        // 칸 하나 — itemId가 비면 emptyLabel만 얹은 빈 칸
        VisualElement MakeCell(string itemId, string emptyLabel, int count = 0,
                               float artSize = 32f, int plus = 0, bool unknown = false, int star = 0) {
            var cell = new VisualElement();
            cell.AddToClassList("cell");
            // An empty or null id returns an unstyled cell, with the placeholder text only if one
            // is given.
            if (string.IsNullOrEmpty(itemId)) {
                if (!string.IsNullOrEmpty(emptyLabel)) {
                    var e = new Label(emptyLabel); e.AddToClassList("cell-empty");
                    cell.Add(e);
                }
                return cell;
            }
            var r = TalleNo.Core.Items.RarityOf(itemId);
            // RarityBox colours all four sides and the background. The branches below then adjust
            // widths, and for ordinary rarities they repaint the top, left and right borders grey
            // and the background white, leaving only the bottom border in the rarity colour.
            RarityBox(cell, r);
            // 특수 등급(스페셜·태초)은 테두리를 두껍게
            if (r == TalleNo.Core.Rarity.스페셜 || r == TalleNo.Core.Rarity.태초) {
                cell.style.borderTopWidth = 2; cell.style.borderBottomWidth = 2;
                cell.style.borderLeftWidth = 2; cell.style.borderRightWidth = 2;
            } else {
                // 그 밖의 등급 — 회색 테두리, 아래는 등급색으로 두껍게, 바탕은 흰색
                var bd = (Color)new Color32(210, 219, 226, 255);
                cell.style.borderTopWidth = 1; cell.style.borderLeftWidth = 1; cell.style.borderRightWidth = 1;
                cell.style.borderBottomWidth = 3;
                cell.style.borderTopColor = cell.style.borderLeftColor = cell.style.borderRightColor = bd;
                cell.style.backgroundColor = Color.white;
            }
            // 아티팩트·태초는 오로라 띠
            if (r == TalleNo.Core.Rarity.아티팩트 || r == TalleNo.Core.Rarity.태초) AuroraBand(cell, r);
            var art = new ItemArt(itemId, artSize);
            cell.Add(art);
            if (count > 1) {
                var b = new Label(count.ToString()); b.AddToClassList("cell-badge");
                b.AddToClassList("cell-count");
                cell.Add(b);
            }
            if (unknown) {
                var veil = new VisualElement(); veil.AddToClassList("cell-veil");
                veil.pickingMode = PickingMode.Ignore;
                // The veil icon is sized at 72% of the art, for example about 23 px for 32-px art.
                var q = new Icon(IconKind.Search, artSize * 0.72f) { Tint = Color.white };
                q.pickingMode = PickingMode.Ignore;
                veil.Add(q);
                cell.Add(veil);
            }
            if (plus > 0) {
                var b = new Label("+" + plus); b.AddToClassList("cell-badge");
                b.AddToClassList("cell-plus");
                cell.Add(b);
            }
            TalleNo.Core.Items.Get(itemId);
            // 오라 — 강화가 높으면
            if (AuraOn(itemId, plus)) AddAura(cell, art, plus);
            if (star > 0) {
                // The star maximum is clamped to at least 1. Small cells, with art under 30, get
                // 7-px stars.
                var st = new StarRow(star, Mathf.Max(1, _s.refineMax), artSize >= 30 ? 8f : 7f);
                st.AddToClassList("cell-stars");
                cell.Add(st);
            }
            return cell;
        }

        static bool IsGear(string id) {
            var d = Items.Get(id);
            // Counts as true only for equipment outside the pickaxe slot; a missing definition
            // returns false.
            return d != null && d.Kind == ItemKind.Equip && d.Slot != TalleNo.Core.EquipSlot.Pickaxe;
        }

        // 오라가 도는가 — 장신구는 +11부터, 그 밖의 장비는 +15부터
        static bool AuraOn(string id, int plus) {
            var d = Items.Get(id);
            // Worn gear gets an aura from +11, and the pickaxe from +15.
            return d != null && d.Kind == ItemKind.Equip &&
                   plus >= (d.Slot == TalleNo.Core.EquipSlot.Pickaxe ? 15 : 11);
        }

        static int AuraTier(string id, int plus) {
            // 장신구는 +11부터 단계를 센다
            if (IsGear(id)) return Mathf.Clamp(plus - 11, 0, 4);
            return plus >= 30 ? 4 : plus >= 25 ? 3 : plus >= 20 ? 2 : 1;
        }

        static Color AuraColor(int tier, float t) {
            // Tier 4 cycles its hue, and t*0.25 wraps at 1, so one full cycle takes 4 units of t.
            // Lower tiers use fixed gold, violet or blue.
            if (tier >= 4) return Color.HSVToRGB((t * 0.25f) % 1f, 0.85f, 1f);
            if (tier == 3) return new Color(1f, 0.78f, 0.2f);
            if (tier == 2) return new Color(0.72f, 0.4f, 1f);
            return new Color(0.3f, 0.66f, 1f);
        }
    }
}
