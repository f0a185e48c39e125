/*
 * Builds the chat feed's announcement card as a tree of UI Toolkit elements and attaches whatever
 * animation its flags and the item's rarity call for. NewsCard is the entry point: it lays out the
 * accent bar, the optional kind badge, the item tile, the headline and chips, and then the cheer
 * control unless the card is small. It then layers effects on top. Broken cards get NcFire's ember
 * canvas. Rarity.아티팩트 and Rarity.태초 items get a night-sky canvas and expanding rings. Rarity.스페셜
 * items get a 66 ms recolouring job. Big cards get a light sweep and a pulsing cheer button.
 * Outside history and Simple modes, every card also gets a short entry animation. Each scheduled
 * job pauses itself, either when the card leaves its panel or when its effect ends.
 */
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        // 미완 카드: 바닥 잔광 + 밑에서 솟는 불똥 + 주기적 불씨.
        private void NcFire(VisualElement card) {
            // The canvas is inserted at index 0 so it paints beneath the bar, badge, tile and text
            // that NewsCard adds later.
            var cv = new FxCanvas();
            card.Insert(0, cv);
            float now = 0;
            // The fixed seed gives every broken card the same ember layout; only the timing
            // differs between cards.
            var rnd = new System.Random(3);
            float last = 0;
            // These hold per-ember constants: horizontal position as a fraction of the width, a
            // phase offset, a rise speed in px/s, and a base radius of 7–15 px.
            var x0 = new float[70]; var ph = new float[70]; var sp = new float[70]; var sz = new float[70];
            for (int i = 0; i < 70; i++) {
                x0[i] = (float)rnd.NextDouble(); ph[i] = (float)rnd.NextDouble() * 100;
                sp[i] = 16f + (float)rnd.NextDouble() * 18;
                sz[i] = 7f + (float)rnd.NextDouble() * 8; }
            var yellow = new Color(1f, 0.9f, 0.45f); var orange = new Color(1f, 0.5f, 0.12f); var red = new Color(0.85f, 0.15f, 0.05f);
            // 잉걸 잔광: 밑에서 솟는 불똥 + 바닥 은은한 주황
            cv.Draw = (p, W, H) => {
                // `now` is written by the FxLoop callback below, so this draw only changes when
                // that loop requests a repaint. Embers travel up a column c that is 85% of the
                // card height.
                float t = now, c = H * 0.85f;
                // Five overlapping 18 px strips, each 3.5 px lower than the last, build up the
                // floor glow. Each strip's alpha flickers between 0.03 and 0.09 with its own
                // phase.
                for (int b = 0; b < 5; b++) { float e = 0.06f + 0.03f * Mathf.Sin(t * 7 + b); p.fillColor = new Color(1f, 0.35f, 0.08f, e); FxRect(p, 0, H - 18 + b * 3.5f, W, 18); }
                for (int i = 0; i < 70; i++) {
                    // g is the ember's progress up the column and wraps back to 0 at the top.
                    // Example with H=100 (so c=85), sp=20, ph=10 and t=2: 50 % 85 = 50, which
                    // gives g ≈ 0.588.
                    float g = (t * sp[i] + ph[i]) % c / c; // 0=방금 솟음 → 1=지점
                    float x = x0[i] * W + Mathf.Sin(t * 2.5f + ph[i]) * 3 * (0.3f + g);
                    // Continuing that example, y = 103 − 50 = 53. An ember starts 3 px below the
                    // bottom edge and reaches 85% of the height at g=1.
                    float y = H + 3 - g * c;
                    float rr = sz[i] * (1 - 0.75f * g) * (0.85f + 0.15f * Mathf.Sin(t * 9 + ph[i])); // 지점에서 작아짐
                    // The colour blends yellow→orange over the first 35% of the rise and
                    // orange→red after that. At g=0.588 it is orange blended 37% toward red.
                    Color col = g < 0.35f ? Color.Lerp(yellow, orange, g / 0.35f) : Color.Lerp(orange, red, (g - 0.35f) / 0.65f);
                    // Alpha falls off quadratically with the rise, from 0.23 down to a 0.03 floor.
                    // At g=0.588 it is about 0.064.
                    col.a = 0.2f * (1 - g) * (1 - g) + 0.03f; // 밑이 흐림(어두운 보호막 위)
                    p.fillColor = col; p.BeginPath(); p.Arc(new Vector2(x, y), rr, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                    // Only in the lowest 30% of the rise does the ember get a smaller yellow core,
                    // drawn slightly below its centre and fading to nothing by g=0.3.
                    if (g < 0.3f) { var core = yellow; core.a = 0.12f * (1 - g / 0.3f); p.fillColor = core; p.BeginPath(); p.Arc(new Vector2(x, y + rr * 0.3f), rr * 0.55f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill(); }
                }
                return;
            };
            FxLoop(card, t => {
                now = t;
                cv.MarkDirtyRepaint();
                // A spark is emitted at most once per 0.35 s, and only after the card has a
                // non-zero layout width. Sparks start 4 px above the bottom edge, drift sideways
                // within ±5, rise at 14–30, and are coloured either orange or yellow.
                if (t - last > 0.35f && card.layout.width > 0) {
                    last = t;
                    float w = card.layout.width, h = card.layout.height;
                    FxSpark(card, (float)rnd.NextDouble() * w, h - 4, ((float)rnd.NextDouble() - 0.5f) * 10, -14 - (float)rnd.NextDouble() * 16, 1.1f,
                        rnd.NextDouble() < 0.5 ? new Color(1f, 0.55f, 0.15f, 0.8f) : new Color(1f, 0.85f, 0.35f, 0.8f), 2f, true);
                }
            }, 40);
        }

        /// <summary>선언 num-card. kind=전광판(대형)/습작/테마/지역/밑작/null, c=테마색,
        /// chips={색 칸 항목명}, itemId=타일 아이템 아이콘(널=—). UX-LOG △37 배지+광휘, △38 전광판 대형 카드.
        /// broken=미완(폐기의 잉걸 진화): 깨진 타일·칙칙한 테두리/광휘·브롤 파티클 한 줌.</summary>
        VisualElement NewsCard(string kind, Color c, string itemId, string headRich, IList<VisualElement> chips, Shout sh, bool big = false, bool broken = false, bool small = false, Color? tileColor = null) {
            // When tileColor is given it overrides the theme colour c for the tile's border and
            // background tint. The card's own border still uses c.
            Color border = tileColor ?? c; // 타일(아이템 동심원) 테두리색 — 장비 2줄·위탁 전용(강화 단수 등급색)
            var card = new VisualElement();
            card.AddToClassList("shout"); card.AddToClassList("nc");
            if (big) card.AddToClassList("nc-big");
            if (broken) card.AddToClassList("nc-broken");
            if (small) card.AddToClassList("nc-small");
            if (broken) NcFire(card);
            // Big cards get a border in the theme colour at 0.7 alpha; all other cards get a faint
            // white border.
            card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor =
                big ? new Color(c.r, c.g, c.b, 0.7f) : new Color(1, 1, 1, 0.14f);
            // When IsLight(c) holds, the card uses a fixed dark slate instead of blending c into
            // the dark background.
            if (big) card.style.backgroundColor = IsLight(c) ? new Color(0.16f, 0.19f, 0.26f, 0.9f) : Color.Lerp(new Color(0.04f, 0.07f, 0.12f, 0.8f), c, 0.28f);
            var bar = new VisualElement(); bar.AddToClassList("nc-bar"); bar.style.backgroundColor = c;
            bar.pickingMode = PickingMode.Ignore;
            card.Add(bar);
            if (!string.IsNullOrEmpty(kind)) {
                var badge = new Label(kind); badge.AddToClassList("nc-kind");
                badge.style.backgroundColor = KindColor(kind);
                badge.pickingMode = PickingMode.Ignore;
                card.Add(badge);
            }
            var tileWrap = new VisualElement(); tileWrap.AddToClassList("nc-tilewrap");
            if (small) tileWrap.AddToClassList("nc-tilewrap-s");
            tileWrap.pickingMode = PickingMode.Ignore;
            if (big) {
                var tg = new VisualElement(); tg.AddToClassList("nc-tileglow");
                tg.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
                tg.pickingMode = PickingMode.Ignore; tileWrap.Add(tg);
            }
            // 타일(아이템 동심원) 테두리: 장비=2줄 등급색 / 강화=단수 등급색(tileColor) / 그 외=테마 테두리
            var tile = new VisualElement(); tile.AddToClassList("nc-tile");
            if (small) tile.AddToClassList("nc-tile-s");
            tile.style.backgroundColor = Color.Lerp(NcDark, border, 0.22f);
            tile.style.borderTopColor = tile.style.borderBottomColor = tile.style.borderLeftColor = tile.style.borderRightColor = border;
            // Art is added only for a non-empty id that Items.Get resolves. Otherwise the bordered
            // tile stays empty.
            if (!string.IsNullOrEmpty(itemId) && Items.Get(itemId) != null) {
                var art = new ItemArt(itemId, small ? 18 : 24); art.pickingMode = PickingMode.Ignore;
                if (broken) art.style.opacity = 0.5f;
                tile.Add(art);
            }
            tileWrap.Add(tile); card.Add(tileWrap);
            var txt = new VisualElement(); txt.AddToClassList("shout-col"); txt.AddToClassList("nc-txt"); txt.pickingMode = PickingMode.Ignore;
            var head = new Label(headRich); head.AddToClassList("nc-head");
            if (small) head.AddToClassList("nc-head-s");
            head.pickingMode = PickingMode.Ignore;
            txt.Add(head);
            // Chip elements come from the caller and are moved into this card's row. Small cards
            // and empty or null lists get no chip row.
            if (!small && chips != null && chips.Count > 0) { // 소형(대기 바구니)은 화합 칸 생략(UTXT-LOG §17)
                var chipsRow = new VisualElement(); chipsRow.AddToClassList("nc-chips");
                chipsRow.pickingMode = PickingMode.Ignore;
                foreach (var ch in chips) chipsRow.Add(ch);
                txt.Add(chipsRow);
            }
            card.Add(txt);
            // The later cheer-button pulse looks up a Button with class "cheer" inside the card.
            // Small cards skip this call, so for them the pulse finds nothing.
            if (!small) AddCheer(card, sh, broken);
            // 아티팩트/태초: 세계 하늘 바와 같은 팔레트(진청·주황)·무지개 나선, 태초 저주(붉은 숨결) (UTXT-LOG §17)
            var srr = string.IsNullOrEmpty(itemId) ? Rarity.일반 : Items.RarityOf(itemId);
            if (!small && (srr == Rarity.아티팩트 || srr == Rarity.태초)) {
                card.AddToClassList("nc-art");
                Color maint = srr == Rarity.태초 ? new Color32(255, 90, 31, 255) : new Color32(8, 145, 178, 255);
                Color seig = srr == Rarity.태초 ? new Color32(255, 154, 90, 255) : new Color32(95, 216, 240, 255);
                card.style.backgroundColor = new Color(0.027f, 0.043f, 0.086f, 0.97f);
                card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = new Color(seig.r, seig.g, seig.b, 0.7f);
                bar.style.backgroundColor = maint;
                // The badge exists only when kind was non-empty. If present, its text is replaced
                // by the rarity name.
                var kd = card.Q<Label>(className: "nc-kind");
                if (kd != null) { kd.text = Rarities.Name(srr); kd.style.backgroundColor = seig; }
                // This query runs on the card, so it only reaches chips because the chip row was
                // added above. Chips whose text equals the rarity name take the highlight colour.
                card.Query<Label>(className: "nc-chip").ForEach(ch => { if (ch.text == Rarities.Name(srr)) { ch.style.color = seig; ch.style.borderTopColor = ch.style.borderBottomColor = ch.style.borderLeftColor = ch.style.borderRightColor = new Color(seig.r, seig.g, seig.b, 0.6f); } });
                tile.style.borderTopWidth = tile.style.borderBottomWidth = tile.style.borderLeftWidth = tile.style.borderRightWidth = 2f;
                tile.style.borderTopColor = tile.style.borderBottomColor = tile.style.borderLeftColor = tile.style.borderRightColor = seig;
                tile.style.backgroundColor = Color.Lerp(NcDark, maint, 0.3f);
                // 은은한 빛무리→순수 무지개 글로우(최기신과 같은 연출, UTXT-LOG §17)
                var tgl = tileWrap.Q<VisualElement>(className: "nc-tileglow");
                // Only big cards created a glow element earlier. Otherwise one is inserted at
                // index 0 so it sits behind the tile.
                if (tgl == null) {
                    tgl = new VisualElement(); tgl.AddToClassList("nc-tileglow"); tgl.pickingMode = PickingMode.Ignore;
                    tileWrap.Insert(0, tgl);
                }
                tgl.style.backgroundColor = new Color(seig.r, seig.g, seig.b, 0.22f);
                // 하늘 파동(요구 2차, UX-LOG: 하늘 낮음+지표면 반짝임 / +50%): 밝은 광휘(메인 홀로 위) 연출 — 검은 하늘에 빛이 밑에서 흐름
                var sky = new FxCanvas();
                // Inserting the sky at index 0 places it beneath every existing child, including
                // an ember canvas when the card is also broken.
                card.Insert(0, sky);
                // Seeding from the card's hash gives each card its own star field.
                var watt = new System.Random(card.GetHashCode());
                var stx = new float[40]; var sty = new float[40]; var stp = new float[40];
                for (int starIndex = 0; starIndex < 40; starIndex++) { stx[starIndex] = (float)watt.NextDouble(); sty[starIndex] = (float)watt.NextDouble(); stp[starIndex] = (float)watt.NextDouble() * 6; }
                float skyT = Time.realtimeSinceStartup;
                sky.Draw = (p, W, H) => {
                    float t = skyT;
                    // There are three sine waves, each with five stacked bands filled down to the
                    // bottom edge. Each band sits 7% of the height lower than the one above, and
                    // its alpha steps down from 0.08 to 0.016. The overlaps build up toward the
                    // bottom of the card.
                    for (int b = 0; b < 3; b++) {
                        for (int band = 0; band < 5; band++) { // 바깥쪽이 더 희미
                            p.fillColor = new Color(seig.r, seig.g, seig.b, 0.08f * (1f - band / 5f));
                            p.BeginPath();
                            for (float x = 0; x <= W + 6; x += 6) {
                                float y = H * 0.5f + Mathf.Sin(x / 40f + t * (0.6f + b * 0.2f) + b) * H * 0.17f + b * H * 0.07f + band * H * 0.07f;
                                if (x == 0) p.MoveTo(new Vector2(x, y)); else p.LineTo(new Vector2(x, y));
                            }
                            p.LineTo(new Vector2(W + 6, H)); p.LineTo(new Vector2(0, H)); p.ClosePath();
                            p.Fill();
                        }
                    }
                    for (int i = 0; i < 40; i++) { // 별의 반짝임
                        // Star alpha oscillates between 0.3 and 1, and is then scaled by 0.85.
                        float a = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(t * 2 + stp[i]));
                        p.fillColor = new Color(1, 1, 1, 0.85f * a);
                        FxRect(p, stx[i] * W, sty[i] * H, 1.5f, 1.5f);
                    }
                    return;
                };
                // 요구 2차: 미완(순례 중)과 반대 방향 확산 파문 × 3. 파란 강조(요구 2차 2026-06-17)
                var rings = new VisualElement[3];
                for (int i = 0; i < 3; i++) {
                    var rr = new VisualElement(); rr.AddToClassList("nc-ring"); rr.pickingMode = PickingMode.Ignore;
                    rr.style.borderTopColor = rr.style.borderBottomColor = rr.style.borderLeftColor = rr.style.borderRightColor = seig;
                    // Each ring is inserted at index 0, so the rings end up beneath the glow and
                    // the tile.
                    tileWrap.Insert(0, rr); // 메인 동심원 아래
                    rings[i] = rr;
                }
                // In Simple mode the sky is drawn once with the creation time and no loop runs.
                if (Simple) sky.MarkDirtyRepaint(); // 간명한 모드: 정지(#12, UX-LOG △8·이은)
                else FxLoop(card, t => {
                    skyT = t;
                    sky.MarkDirtyRepaint();
                    for (int i = 0; i < 3; i++) { // 2.4s 주기로 한 바퀴, 링마다 0.8s 어긋남
                        // Example with t=1.0 and i=1: (1.8 % 2.4) / 2.4 = 0.75, which gives scale
                        // 1.675 and opacity 0.2. Each ring grows to 1.9× while fading out.
                        float ph = ((t + i * 0.8f) % 2.4f) / 2.4f;
                        float sc = 1f + 0.9f * ph;
                        rings[i].style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                        rings[i].style.opacity = 0.8f * (1f - ph);
                    }
                    tgl.style.opacity = 0.75f + 0.25f * Mathf.Sin(t * 2.6f); // 파동에 맥박 더
                }, 40);
            }
            // 스페셜: 타일 테두리·전광판 대형 카드 스트라이프(프라그마틱 무지개) 실시간
            if (!string.IsNullOrEmpty(itemId) && Items.RarityOf(itemId) == Rarity.스페셜) {
                var glowEl = tileWrap.Q<VisualElement>(className: "nc-tileglow");
                var rchips = new List<Label>();
                // Only Label chips whose text colour exactly equals c are collected. These are the
                // ones recoloured on every tick.
                if (chips != null) foreach (var ch in chips) if (ch is Label lc && lc.style.color.value == c) rchips.Add(lc);
                IVisualElementScheduledItem rj = null;
                rj = card.schedule.Execute(() => {
                    // Once the card is detached from a panel, the job pauses itself.
                    if (card.panel == null) { rj.Pause(); return; }
                    // The special colour and the rainbow border are fetched again on every tick,
                    // so the tile, bar, glow and collected chips follow them.
                    var sc = Rarities.Color(Rarity.스페셜);
                    bar.style.backgroundColor = sc;
                    Rarities.RainbowBorder(tile);
                    tile.style.backgroundColor = Color.Lerp(NcDark, sc, 0.22f); // 타일 배경 대칭(전광판 습작 5차)
                    if (big) {
                        card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = new Color(sc.r, sc.g, sc.b, 0.7f);
                        card.style.backgroundColor = Color.Lerp(new Color(0.04f, 0.07f, 0.12f, 0.8f), sc, 0.28f); // big 전파(요구 1차): 초기배경+글로우 분기 잠금
                    }
                    // For this rarity the glow exists only on big cards, because the artifact
                    // branch never runs here.
                    if (glowEl != null)
                        glowEl.style.backgroundColor = new Color(sc.r, sc.g, sc.b, 0.35f);
                    foreach (var chip in rchips) {
                        chip.style.color = sc;
                        chip.style.borderTopColor = chip.style.borderBottomColor = chip.style.borderLeftColor = chip.style.borderRightColor = new Color(sc.r, sc.g, sc.b, 0.6f);
                    }
                }).Every(66); // ~15fps: 33ms는 오버킬(UX-LOG, 선언당 2스케줄 누적 구간)
            }
            // 전광판 대형 카드의 환호 후광(UX-LOG △9-11)
            if (big && !Simple && !_historyMode) {
                var sweep = new VisualElement();
                sweep.AddToClassList("nc-sweep"); sweep.pickingMode = PickingMode.Ignore;
                card.Add(sweep);
                var cheer = card.Q<Button>(className: "cheer");
                float st = Time.realtimeSinceStartup;
                IVisualElementScheduledItem job = null;
                string shoutId = sh?.id;
                job = card.schedule.Execute(() => {
                    if (card.panel == null) { job.Pause(); return; }
                    // t is measured from the card's creation, not from when the card is first laid
                    // out.
                    float t = Time.realtimeSinceStartup - st, w = card.layout.width;
                    if (w <= 0) return; // 아직 레이아웃이 없음
                    float u = (t % 2.6f) / 2.6f;
                    // The sweep crosses from −70 to w+20 during the first 45% of each 2.6 s cycle,
                    // then waits at the right edge. Example with w=300 and t=0.585: u=0.225, which
                    // gives left = −70 + 390·0.5 = 125.
                    sweep.style.left = -70 + (w + 90) * Mathf.Clamp01(u / 0.45f);
                    sweep.style.display = t < 7.8f ? DisplayStyle.Flex : DisplayStyle.None; // 입장 3바퀴(2.6s×3=7.8s) 뒤 숨김
                    if (cheer != null) {
                        // A cheer recorded in _cheerDone for this shout stops the pulse. The card
                        // passes through the else branch instead, which resets the scale but
                        // leaves the border colour unchanged.
                        bool done = shoutId != null && _cheerDone.Contains(shoutId);
                        if (!done && t < 20) { // 환호 전이고 20s 안이면 맥박
                            // a runs from 0 to 1, so the button scales between 1 and 1.08 and its
                            // gold border alpha runs between 0.4 and 1.
                            float a = 0.5f + 0.5f * Mathf.Sin(t * 4.5f);
                            float sc = 1f + 0.08f * a;
                            cheer.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                            cheer.style.borderTopColor = cheer.style.borderBottomColor = cheer.style.borderLeftColor = cheer.style.borderRightColor =
                                new Color(1f, 0.85f, 0.3f, 0.4f + 0.6f * a);
                        } else {
                            cheer.style.scale = new StyleScale(new Scale(Vector2.one));
                            if (!done) cheer.style.borderTopColor = cheer.style.borderBottomColor = cheer.style.borderLeftColor = cheer.style.borderRightColor = new Color(1, 1, 1, 0.3f);
                        }
                    }
                    // Pausing after 20 s also freezes the sweep, which was already hidden after
                    // 7.8 s.
                    if (t > 20) job.Pause(); // 20s가 지나면 정지(#14, UX-LOG △23)
                }).Every(33);
            }
            // 전광판 입장: 아래에서 밀려 올라옴→살짝 부풂→안착. 이력 모드 생략(큐 일괄 배치)
            if (!_historyMode && !Simple) {
                float st0 = Time.realtimeSinceStartup; // 입장 애니 전용
                IVisualElementScheduledItem js = null;
                // Opacity starts at 0 so the card does not show at full size before the first
                // tick. In history mode or Simple mode it appears immediately.
                card.style.opacity = 0f;
                js = card.schedule.Execute(() => {
                    // The entry animation lasts 0.28 s. Halfway through, the scale is 0.98 × 1.06
                    // ≈ 1.039 and the card sits 5 px below its final place.
                    float u = Mathf.Clamp01((Time.realtimeSinceStartup - st0) / 0.28f);
                    float bump = 1f + 0.06f * Mathf.Sin(u * Mathf.PI);
                    float s = Mathf.Lerp(0.96f, 1f, u) * bump;
                    card.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                    card.style.translate = new StyleTranslate(new Translate(0, (1 - u) * 10f));
                    card.style.opacity = u;
                    // At the end the scale, offset and opacity are written exactly, so the card
                    // does not rest slightly off its final state, and the job stops.
                    if (u >= 1f) { card.style.scale = new StyleScale(new Scale(Vector2.one)); card.style.translate = new StyleTranslate(new Translate(0, 0)); card.style.opacity = 1f; js.Pause(); }
                }).Every(16);
            }
            // The card is returned fully built and unattached. Its scheduled jobs run only after
            // the caller adds it to a panel.
            return card;
        }
    }
}
