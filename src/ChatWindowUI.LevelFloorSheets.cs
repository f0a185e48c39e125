/*
 * Builds two bottom sheets (player level and mine floor) from the current snapshot in _s, turns
 * growth responses (hatch, equip, feed, fuse, free) into system lines and toasts, and pushes floor
 * and pet news cards into the talk list. Each sheet calls OpenSheet, records itself in _reopen and
 * then appends rows to _sheetBody; it shows only a loading hint while its data is missing or
 * non-positive. GrowthResult consumes the five pet acts and hands hatch and fuse results to a
 * waiting effect when HatchTake or PetFuseTake accepts them. GrowEnqueue runs queued follow-ups
 * one at a time on a 200 ms pump, and GrowLayer provides a full-size overlay for growth effects
 * that never takes input.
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
        // ---- 플레이어 레벨 ------------------------------------------------

        private void OpenLevelSheet()
        {
            OpenSheet("광부 레벨", "level");
            // Assigned before the loading check, so the early return below still leaves this sheet
            // as the one in _reopen.
            _reopen = OpenLevelSheet;
            LevelView L = _s.level;
            // A level of 0 or below counts as not loaded yet, just like a null view.
            if (L == null || L.lv <= 0)
            {
                _sheetBody.Add(HintRow("레벨을 불러오는 중…"));
                return;
            }
            // Bar fraction: xp 150 with need 600 gives 0.25, drawn as 25 % width. The need > 0
            // guard avoids dividing by zero, and Clamp01 caps the bar at full when xp exceeds
            // need.
            float fill = L.need > 0 ? Mathf.Clamp01(L.xp / (float)L.need) : 0f;

            // 큰 숫자 카드 + 막대 + 내 수치
            VisualElement hero = new VisualElement();
            hero.AddToClassList("grow-big");
            Label big = new Label(L.lv.ToString());
            big.AddToClassList("grow-big-n");
            hero.Add(big);
            VisualElement spec = new VisualElement();
            spec.AddToClassList("grow-big-col");
            VisualElement hr = new VisualElement();
            hr.style.flexDirection = FlexDirection.Row;
            hr.style.justifyContent = Justify.SpaceBetween;
            // Remaining XP is floored at 0, so an overfilled level reads 0 rather than a negative.
            // The percentage comes from the clamped fill, so with 150/600 the label reads "450"
            // and "25%".
            Label hrL = new Label("다음 레벨까지 <b>" + Mathf.Max(0f, (float)(L.need - L.xp)).ToString("N0")
                                  + "</b> 경험치 (" + (fill * 100).ToString("0") + "%)");
            hrL.AddToClassList("grow-sub");
            hr.Add(hrL);
            Label hrR = new Label(L.xp.ToString("N0") + " / " + L.need.ToString("N0"));
            hrR.AddToClassList("grow-sub");
            hrR.style.color = new Color(0.54f, 0.59f, 0.64f);
            hr.Add(hrR);
            spec.Add(hr);
            VisualElement bar = new VisualElement();
            bar.AddToClassList("grow-bar");
            VisualElement fl = new VisualElement();
            fl.AddToClassList("grow-bar-fill");
            fl.style.width = Length.Percent(fill * 100);
            bar.Add(fl);
            spec.Add(bar);
            hero.Add(spec);
            _sheetBody.Add(hero);

            // 지금 보너스
            VisualElement grid = new VisualElement();
            grid.AddToClassList("grow-grid");
            // Gold bonus is formatted with at most one decimal and farm bonus with at most two,
            // each beside its per-level increment.
            grid.Add(GrowStat("채굴 골드 보너스", "+" + L.goldPct.ToString("0.#") + "%",
                              "레벨당 +" + L.perLvGold.ToString("0.#") + "%"));
            VisualElement f2 = GrowStat("파밍률 보너스", "+" + L.farm.ToString("0.##") + "%p",
                                        "레벨당 +" + L.perLvFarm.ToString("0.##"));
            f2.style.marginRight = 0;
            grid.Add(f2);
            _sheetBody.Add(grid);
            // The subtitle stays empty when nextMile is 0 or less.
            _sheetBody.Add(ForgeSec("10레벨마다",
                L.nextMile > 0 ? "다음: Lv." + L.nextMile : ""));
            VisualElement ms = new VisualElement();
            ms.AddToClassList("grow-miles");
            if (L.miles != null)
            {
                // Null entries are skipped. A milestone can carry both the done class and, when
                // its level equals nextMile, the next class.
                foreach (MileRow m in L.miles)
                {
                    if (m == null) continue;
                    VisualElement p = new VisualElement();
                    p.AddToClassList("grow-mile");
                    if (m.done) p.AddToClassList("grow-mile-done");
                    if (m.lv == L.nextMile) p.AddToClassList("grow-mile-next");
                    Label ml = new Label("Lv." + m.lv);
                    ml.AddToClassList("grow-mile-lv");
                    p.Add(ml);
                    // Art is added only when the milestone has a non-empty id that Items.Get
                    // resolves; otherwise the row shows just the level and text.
                    var d = !string.IsNullOrEmpty(m.id) ? Items.Get(m.id) : null;
                    if (d != null)
                    {
                        var art = new ItemArt(m.id, 22f);
                        art.pickingMode = PickingMode.Ignore;
                        p.Add(art);
                    }
                    // Claimed milestones read "받음". Otherwise the label is the item name, plus a
                    // count suffix only when n > 1, e.g. n = 3 gives " ×3".
                    Label n = new Label(m.done ? "받음"
                        : (Items.NameOf(m.id) + (m.n > 1 ? " ×" + m.n : "")));
                    n.AddToClassList("grow-mile-n");
                    p.Add(n);
                    ms.Add(p);
                }
            }
            _sheetBody.Add(ms);
            _sheetBody.Add(ForgeSec("경험치를 주는 일", "오늘 +" + L.today.ToString("N0")));
            // XpSrcNames drives the row order: Item1 is matched against XpSrc.k, Item2 is the
            // title and Item3 the subtitle. The inner scan keeps the last matching entry, and a
            // source with no match stays 0.
            foreach (var sc in XpSrcNames)
            {
                long n2 = 0;
                if (L.src != null)
                    foreach (XpSrc s in L.src)
                        if (s != null && s.k == sc.Item1) n2 = s.n;
                var row = new VisualElement();
                row.AddToClassList("forge-row");
                row.style.height = 34;
                var rc = new VisualElement();
                rc.AddToClassList("forge-row-col");
                rc.style.marginLeft = 2;
                Label rn = new Label(sc.Item2);
                rn.AddToClassList("forge-row-n");
                rc.Add(rn);
                Label rs = new Label(sc.Item3);
                rs.AddToClassList("forge-row-s");
                rc.Add(rs);
                row.Add(rc);
                // Zero or negative amounts show a dash and are greyed below, so every listed
                // source appears even if it gave nothing today.
                Label rv = new Label(n2 > 0 ? "+" + n2.ToString("N0") : "—");
                rv.AddToClassList("grow-src-v");
                if (n2 <= 0) rv.style.color = new Color(0.70f, 0.74f, 0.78f);
                row.Add(rv);
                _sheetBody.Add(row);
            }
            _sheetBody.Add(HintRow("필요 경험치는 레벨마다 늘어납니다 (100 × Lv^1.6). 초반엔 금방, 30레벨쯤부터 하루에 한 번꼴. 보너스는 영구입니다."));
        }

        /// <summary>
        /// Small stat card of three stacked labels: key, value and a subtitle. The caller can still
        /// restyle the returned element, as the farm card's margin shows.
        /// </summary>
        private VisualElement GrowStat(string k, string v, string sub)
        {
            VisualElement s = new VisualElement();
            s.AddToClassList("grow-stat");
            Label a = new Label(k);
            a.AddToClassList("grow-stat-k");
            s.Add(a);
            Label b = new Label(v);
            b.AddToClassList("grow-stat-v");
            s.Add(b);
            Label c = new Label(sub);
            c.AddToClassList("grow-stat-s");
            s.Add(c);
            return s;
        }

        // ---- 광산 층 ------------------------------------------------------

        private static Texture2D FloorTex(int n) { return FloorArt.Tex(n); }

        /// <summary>
        /// Returns an empty string for a missing or non-positive floor. Otherwise it gives
        /// "&lt;z&gt;구역 &lt;name&gt; · &lt;step&gt;단", e.g. z = 2, step = 7 gives "2구역 … · 7단".
        /// </summary>
        private static string FloorLabel(FloorView F)
        {
            if (F == null || F.n <= 0) return "";
            return F.z + "구역 " + F.name + " · " + F.step + "단";
        }

        private void OpenFloorSheet()
        {
            FloorView F = _s.floor;
            // The title includes the floor number only once a positive floor is known.
            OpenSheet(F != null && F.n > 0 ? "광산 " + F.n + "층" : "광산 층", "floor");
            _reopen = OpenFloorSheet;
            if (F == null || F.n <= 0)
            {
                _sheetBody.Add(HintRow("층을 불러오는 중…"));
                return;
            }
            // 픽셀 씬
            VisualElement scene = new VisualElement();
            scene.AddToClassList("floor-scene");
            // The background image is optional; when FloorArt has no texture the scene keeps only
            // its stylesheet look.
            Texture2D tex = FloorTex(F.n);
            if (tex != null)
            {
                scene.style.backgroundImage = new StyleBackground(tex);
                scene.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            // The shade and both labels ignore picking, so pointer events pass through the overlay
            // to the scene element.
            VisualElement shade = new VisualElement();
            shade.AddToClassList("floor-shade");
            shade.pickingMode = PickingMode.Ignore;
            scene.Add(shade);
            Label big = new Label(F.n + "층 · " + FloorLabel(F));
            big.AddToClassList("floor-lab");
            big.pickingMode = PickingMode.Ignore;
            scene.Add(big);
            Label desc = new Label(F.desc);
            desc.AddToClassList("floor-lab-s");
            desc.pickingMode = PickingMode.Ignore;
            scene.Add(desc);
            _sheetBody.Add(scene);
            // 진행
            if (F.next > 0)
            {
                // Progress is measured from this floor's threshold (need) to the next one, not
                // from zero. With need 1000, next 3000 and mined 2000, fl = 0.5. If next does not
                // exceed need, the bar is drawn full, and Clamp01 keeps mined below need at 0.
                long lo = F.need;
                float fl = F.next > lo ? Mathf.Clamp01((F.mined - lo) / (float)(F.next - lo)) : 1f;
                // The caption shows absolute totals (mined / next) even though the bar uses the
                // span between need and next.
                _sheetBody.Add(ForgeSec("다음 층 " + F.nextName + "까지",
                    Compact(F.mined) + " / " + Compact(F.next) + " 골드"));
                VisualElement bar = new VisualElement();
                bar.AddToClassList("grow-bar");
                bar.style.marginTop = 0;
                VisualElement f = new VisualElement();
                f.AddToClassList("grow-bar-fill");
                f.style.backgroundColor = FloorTeal;
                f.style.width = Length.Percent(fl * 100);
                bar.Add(f);
                _sheetBody.Add(bar);
            }
            else
            {
                // A non-positive next is treated as being on the deepest floor, so only the
                // lifetime total is shown.
                _sheetBody.Add(ForgeSec("가장 깊은 층", "총 채굴 " + Compact(F.mined) + " 골드"));
            }
            _sheetBody.Add(ForgeSec("구역", "25층마다 한 구역 · 구역 끝에서 큰 보너스"));
            if (F.zones != null)
                foreach (FloorZone Z in F.zones)
                {
                    if (Z == null) continue;
                    VisualElement zr = new VisualElement();
                    zr.AddToClassList("floor-row");
                    // Done zones get neither modifier class; only unfinished, non-current zones
                    // are styled as locked.
                    if (Z.cur) zr.AddToClassList("floor-row-cur");
                    else if (!Z.done) zr.AddToClassList("floor-row-lock");
                    Label zn = new Label(Z.z.ToString());
                    zn.AddToClassList("floor-num");
                    if (Z.cur) zn.style.backgroundColor = FloorTeal;
                    else if (Z.done) zn.style.backgroundColor = new Color(0.13f, 0.64f, 0.36f);
                    zr.Add(zn);
                    VisualElement zth = new VisualElement();
                    zth.AddToClassList("floor-thumb");
                    // The zone thumbnail texture is optional, like the scene texture above.
                    Texture2D ztex = FloorArt.Zone(Z.z);
                    if (ztex != null)
                    {
                        zth.style.backgroundImage = new StyleBackground(ztex);
                        zth.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                    }
                    zr.Add(zth);
                    VisualElement zc = new VisualElement();
                    zc.AddToClassList("forge-row-col");
                    VisualElement zh = new VisualElement();
                    zh.style.flexDirection = FlexDirection.Row;
                    zh.style.alignItems = Align.Center;
                    Label zn2 = new Label(Z.name);
                    zn2.AddToClassList("forge-row-n");
                    zh.Add(zn2);
                    Label zr2 = new Label(Z.from + "~" + Z.to + "층");
                    zr2.AddToClassList("forge-tag");
                    zr2.style.backgroundColor = new Color(0.95f, 0.96f, 0.97f);
                    zr2.style.color = new Color(0.50f, 0.55f, 0.60f);
                    zh.Add(zr2);
                    if (Z.cur)
                    {
                        Label zc2 = new Label("지금");
                        zc2.AddToClassList("forge-tag");
                        zc2.style.backgroundColor = FloorTeal;
                        zc2.style.color = Color.white;
                        zh.Add(zc2);
                    }
                    zc.Add(zh);
                    Label zd1 = new Label("구역 끝: " + Z.desc);
                    zd1.AddToClassList("forge-row-s");
                    zc.Add(zd1);
                    zr.Add(zc);
                    // Right-hand value: "지남" for passed zones, the player's current floor for the
                    // current zone, and the compacted gold requirement for zones ahead.
                    Label zv = new Label(Z.done ? "지남" : (Z.cur ? F.n + "층" : Compact(Z.need)));
                    zv.AddToClassList("floor-right");
                    if (Z.done) zv.style.color = new Color(0.13f, 0.64f, 0.36f);
                    else if (Z.cur) zv.style.color = FloorTeal;
                    zr.Add(zv);
                    _sheetBody.Add(zr);
                    // Individual floor rows are expanded only under the current zone, inline right
                    // after its row.
                    if (Z.cur && F.list != null)
                    {
                        // prev tracks the last drawn floor number. Starting at 0 suppresses a
                        // leading gap, and an ellipsis is added whenever numbers jump by more than
                        // one, e.g. 27 then 30. Null rows are skipped without resetting prev.
                        int prev = 0;
                        foreach (FloorRow r in F.list)
                        {
                            if (r == null) continue;
                            if (prev > 0 && r.n > prev + 1)
                            {
                                Label gap = new Label("⋯");
                                gap.AddToClassList("floor-gap");
                                _sheetBody.Add(gap);
                            }
                            prev = r.n;
                            // Exactly one of cur, passed and locked is true, from comparing the
                            // row's floor with F.n.
                            bool cur = r.n == F.n, passed = r.n < F.n, locked = r.n > F.n;
                            VisualElement row = new VisualElement();
                            row.AddToClassList("floor-row");
                            row.AddToClassList("floor-step");
                            if (cur) row.AddToClassList("floor-row-cur");
                            if (locked) row.AddToClassList("floor-row-lock");
                            VisualElement tick = new VisualElement();
                            tick.AddToClassList("floor-tick");
                            if (cur) tick.style.backgroundColor = FloorTeal;
                            else if (passed) tick.style.backgroundColor = new Color(0.13f, 0.64f, 0.36f);
                            row.Add(tick);
                            VisualElement c = new VisualElement();
                            c.AddToClassList("forge-row-col");
                            VisualElement ch = new VisualElement();
                            ch.style.flexDirection = FlexDirection.Row;
                            ch.style.alignItems = Align.Center;
                            Label n = new Label(r.n + "층");
                            n.AddToClassList("forge-row-n");
                            ch.Add(n);
                            if (r.notice)
                            {
                                Label tag = new Label("구역 끝");
                                tag.AddToClassList("forge-tag");
                                tag.style.backgroundColor = new Color(0.95f, 0.96f, 0.97f);
                                tag.style.color = new Color(0.50f, 0.55f, 0.60f);
                                ch.Add(tag);
                            }
                            c.Add(ch);
                            Label d = new Label(r.desc);
                            d.AddToClassList("forge-row-s");
                            c.Add(d);
                            row.Add(c);
                            // Passed rows read "지남", the current row shows the gold mined so far,
                            // and rows ahead show their own requirement.
                            Label v = new Label(passed ? "지남" : (cur ? Compact(F.mined) : Compact(r.need)));
                            v.AddToClassList("floor-right");
                            if (passed) v.style.color = new Color(0.13f, 0.64f, 0.36f);
                            else if (cur) v.style.color = FloorTeal;
                            row.Add(v);
                            _sheetBody.Add(row);
                        }
                    }
                }
            _sheetBody.Add(HintRow("층은 내려가기만 합니다. 한 층마다 채집 비중이 조금 오르고, 구역 끝(25단)에서 큰 보너스와 함께 방에 소식 카드가 뜹니다. 1000층까지 있습니다."));
        }

        // 성장 응답: 부화 · 장착 · 먹이 · 합성 · 보냄. 처리했으면 true.
        private bool GrowthResult(ProgPacket p)
        {
            // Every handled case returns true even when the payload is null or not ok, so failed
            // responses are consumed here and reach no other handler.
            switch (p.act)
            {
                case "hatched":
                    {
                        var h = p.hatched;
                        if (h == null || !h.ok || h.pet == null) return true;
                        // Falls back to the "pet_egg" item name when no egg id is given. Rarity is
                        // clamped to 0..7 before indexing PetRarNames.
                        Sys(Items.NameOf(string.IsNullOrEmpty(h.egg) ? "pet_egg" : h.egg) + "에서 " + h.pet.name
                            + " (" + PetRarNames[Mathf.Clamp(h.pet.r, 0, 7)] + ")이(가) 나왔습니다! " + PetEffText(h.pet));
                        // When HatchTake accepts the result, the toast is skipped; only the system
                        // line above is always written.
                        if (HatchTake(h)) return true;
                        // The last argument is a tier derived from rarity: r ≥ 6 → 4, r ≥ 4 → 3, r
                        // = 3 → 2, r = 2 → 1, else 0. For example r = 5 gives 3.
                        Toast(h.pet.name + " 부화!", PetRarNames[Mathf.Clamp(h.pet.r, 0, 7)] + " · " + PetEffText(h.pet),
                              true, Rarities.Color(PetRar(h.pet.r)), null, h.pet.r >= 6 ? 4 : (h.pet.r >= 4 ? 3 : (h.pet.r >= 3 ? 2 : (h.pet.r >= 2 ? 1 : 0))));
                        return true;
                    }
                case "petEquipped":
                    {
                        var r = p.petEquipped;
                        if (r == null || !r.ok) return true;
                        // A null pet means nothing is equipped now. The own flag picks the wording
                        // for setting a representative pet rather than taking one along.
                        if (r.pet != null)
                            Sys(r.pet.own ? r.pet.name + "을(를) 대표 펫으로 정했습니다."
                                          : r.pet.name + "을(를) 데리고 다닙니다. " + PetEffText(r.pet));
                        else Sys("펫을 사육장에 두고 갑니다.");
                        return true;
                    }
                case "petFed":
                    {
                        var r = p.petFed;
                        if (r == null || !r.ok || r.pet == null) return true;
                        // fr pins the result for the delayed lambda. After 60 ms PetFeedFx gets
                        // the first chance, and only if it returns false and the level rose is a
                        // level-up toast shown.
                        var fr = r;
                        _root.schedule.Execute(() =>
                        {
                            if (!PetFeedFx(fr) && fr.lvTo > fr.lvFrom)
                                Toast(fr.pet.name + " Lv." + fr.lvTo + "!", PetEffText(fr.pet), true,
                                      Rarities.Color(PetRar(fr.pet.r)));
                        }).ExecuteLater(60);
                        bool _q2 = _ascQuiet; if (!Simple) _ascQuiet = true; // tick 안 정산이라도 로컬 알림 억제
                        if (r.lvTo > r.lvFrom)
                            Sys(r.pet.name + " Lv." + r.lvFrom + " → Lv." + r.lvTo + "! " + PetEffText(r.pet));
                        else
                            Sys(r.pet.name + "에게 광석 " + r.value.ToString("N0") + " 골드치를 먹였습니다. 다음 레벨까지 " + (r.pet.need - r.pet.xp).ToString("N0"));
                        // Restored only after either Sys branch has run, so the quiet flag covers
                        // exactly these messages.
                        _ascQuiet = _q2;
                        return true;
                    }
                case "petFused":
                    {
                        var r = p.petFused;
                        if (r == null || !r.ok || r.pet == null) return true;
                        Sys(r.up ? "펫 합성 성공! " + r.pet.name + " (" + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")"
                                 : "펫 합성… 등급은 그대로 (" + r.pet.name + " " + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")");
                        // Same hand-off as HatchTake: when the fuse effect takes the result, no
                        // toast is shown.
                        if (PetFuseTake(r)) return true;
                        // The tier is 1 on a rank-up and 0 otherwise, and the third argument
                        // mirrors r.up.
                        Toast(r.up ? "한 등급 위!" : "그대로…",
                              r.pet.name + " (" + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")",
                              r.up, Rarities.Color(PetRar(r.pet.r)), null,
                              r.up ? 1 : 0);
                        return true;
                    }
                case "petFreed":
                    {
                        var r = p.petFreed;
                        if (r == null || !r.ok || r.pet == null) return true;
                        Sys(r.pet.name + "을(를) 보냈습니다.");
                        return true;
                    }
            }
            // Acts not listed above return false so the caller can route the packet elsewhere.
            return false;
        }

        private void FloorCard(Shout sh)
        {
            // Floors 6 and above count as big: the message gains "!" and NewsCard receives big =
            // true.
            bool big = sh.floor >= 6;
            List<VisualElement> tags = new List<VisualElement>();
            tags.Add(Chip(sh.floor + "층", FloorTeal, true));
            // The second chip appears only when the shout carries text.
            if (!String.IsNullOrEmpty(sh.text)) tags.Add(Chip(sh.text, new Color(0.84f, 0.87f, 0.91f), false));
            VisualElement el = NewsCard("광산", FloorTeal, null, sh.name + " 님이 <color=#" + Hex(FloorTeal)
                + ">" + sh.floor + "층 " + sh.title + "</color>에 도달" + (big ? "!" : ""), tags, sh, big, false, false, null);
            VisualElement tile = el.Q<VisualElement>(null, "nc-tile");
            // The mine icon is added only if the card has an "nc-tile" element to hold it.
            if (tile != null) tile.Add(new Icon(IconKind.Mine, 20f) { Tint = ToColor32(FloorTeal), pickingMode = PickingMode.Ignore });
            // Cleared before pushing, the same as PetCard does, so the card is not linked to the
            // previous talk sender.
            _lastTalkSender = null;
            Push(_talkRows, el, true);
        }

        // ---- 펫 부화 축하 카드 -----------------------------------

        private void PetCard(Shout sh)
        {
            // The card colour and the big flag both come from rarity; rarity 4 and above adds "!"
            // and enlarges the chip.
            Color col = CardColor(PetRar(sh.rarity));
            bool big = sh.rarity >= 4;
            List<VisualElement> tags = new List<VisualElement>();
            tags.Add(Chip(PetRarNames[Mathf.Clamp(sh.rarity, 0, 7)] + " 펫", col, big));
            VisualElement el = NewsCard("펫", col, null, sh.name + " 님이 <color=#" + Hex(col) + ">"
                + sh.title + "</color> 부화" + (big ? "!" : ""), tags, sh, big, false, false, null);
            VisualElement tile = el.Q<VisualElement>(null, "nc-tile");
            if (tile != null)
            {
                // The pet picture goes into the tile only when NewsCard built one.
                tile.Add(PetPic(sh.sp, sh.rarity, 30f, false));
            }
            _lastTalkSender = null;
            Push(_talkRows, el, true);
        }

        // ---- 성장 시트 큐 ---------------------------------------

        // 이 시트가 열려 있나.
        private bool GrowSheetOpen { get { return _sheet != null && _sheet.ClassListContains("open"); } }

        // 성장 뒤처리를 하나씩 줄 세운다(repeat 펌프) — 다른 창이 떠 있거나 연출 중이면 기다린다.
        private void GrowEnqueue(System.Action a)
        {
            // Actions run first-in, first-out.
            _growQ.Add(a);
            // The pump is created on first use and then runs every 200 ms. Each tick runs at most
            // one action, and does nothing while the queue is empty, a gacha view is set, or
            // realtimeSinceStartup is still before _growBusyUntil.
            if (_growPump == null) _growPump = _root.schedule.Execute(() =>
            {
                if (_growQ.Count == 0 || _gacha != null || Time.realtimeSinceStartup < _growBusyUntil) return;
                // The action is removed before it is invoked, so an action that throws or enqueues
                // more work is not run a second time from the head.
                System.Action next = _growQ[0];
                _growQ.RemoveAt(0);
                next();
            }).Every(200);
        }

        // 성장 연출용 맨 위 레이어 — 입력은 받지 않는다.
        private VisualElement GrowLayer()
        {
            // Created lazily once and stretched to all four edges of its parent through absolute
            // zero offsets.
            if (_growLayer == null)
            {
                _growLayer = new VisualElement();
                _growLayer.pickingMode = PickingMode.Ignore;
                _growLayer.style.position = Position.Absolute;
                _growLayer.style.left = 0;
                _growLayer.style.top = 0;
                _growLayer.style.right = 0;
                _growLayer.style.bottom = 0;
            }
            // Re-added whenever it is not a child of _root, so a detached layer comes back on the
            // next call.
            if (_growLayer.parent != _root) _root.Add(_growLayer);
            // Raised on every call so it stays above elements added to _root since the last call.
            _growLayer.BringToFront();
            return _growLayer;
        }

        // 펫 합성 결과가 왔다: 합성 연출이 기다리고 있으면 연출에 넘기고 true (부화의 HatchTake와 같은 약속).
        bool PetFuseTake(PetFuseResult r)
        {
            // Returns false unless a fuse effect is running and has registered a hold callback.
            // Otherwise the result goes to that callback, and the caller then skips its own toast.
            if (!PetFuseFxRunning || _petFuseHold == null) return false;
            _petFuseHold(r);
            return true;
        }
    }
}
