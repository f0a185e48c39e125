/*
 * Builds the refine sheet and drives a refine request from click to result. BuildRefineStage draws
 * the anvil stage, the star sockets and the value comparison, then starts a 16 ms timer that
 * animates hammering while _refBusy is set and a success or failure effect for 2.6 seconds after
 * _refFxAt is stamped. BuildRefineNeed shows the ore and gold cost and the button that calls
 * RefineStart. RefineStart checks the cost again, then either calls RefineGo directly or plays
 * RefineFx first. The server result comes back through RefineGot or RefineFail; if the effect is
 * still running, the result is held until it finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    /// <summary>ChatWindowUI 의 부분 클래스 — 재련.</summary>
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ─── 재련 ────────────────────────────────────────────────

        private void BuildRefineStage(RefTarget cur)
        {
            // Floored at 1 so the socket row, the comparison and the need panel always have at
            // least one star slot, even when refineMax is 0 or negative.
            int maxStar = Mathf.Max(1, _s.refineMax);
            VisualElement st = new VisualElement();
            st.AddToClassList("rf-stage");

            VisualElement glow = new VisualElement();
            glow.AddToClassList("rf-glow");
            glow.pickingMode = PickingMode.Ignore;
            glow.style.backgroundImage = new StyleBackground(FxSoft());
            glow.style.unityBackgroundImageTintColor = new Color(1f, 0.45f, 0.18f, 0.55f);
            st.Add(glow);
            // The anvil image is optional; if the resource is missing, the stage is built without
            // it.
            Texture2D anvil = Resources.Load<Texture2D>("forge/anvil");
            if (anvil != null)
            {
                VisualElement an = new VisualElement();
                an.AddToClassList("rf-anvil");
                an.pickingMode = PickingMode.Ignore;
                an.style.backgroundImage = new StyleBackground(anvil);
                st.Add(an);
            }
            ItemArt art = new ItemArt(cur.id, 76f);
            art.AddToClassList("rf-art");
            st.Add(art);

            // 별 — 새긴 별은 채워지고, 다음에 새길 자리는 따로 표시된다.
            VisualElement row = new VisualElement();
            row.AddToClassList("rf-socks");
            List<VisualElement> sockEls = new List<VisualElement>();
            // Example with star 2 and maxStar 5: sockets 0 and 1 are filled, socket 2 is marked
            // next, and 3 and 4 stay plain. At max star no socket gets the next mark.
            for (int i = 0; i < maxStar; i++)
            {
                VisualElement cra = new VisualElement();
                cra.AddToClassList("rf-sock");
                if (i < cur.star) cra.AddToClassList("rf-sock-on");
                else if (i == cur.star) cra.AddToClassList("rf-sock-next");
                // Copied per iteration because the C# for-loop variable is shared, so every
                // closure would otherwise see the final value.
                int idx = i;
                VisualElement star = new VisualElement();
                star.AddToClassList("rf-sock-star");
                star.pickingMode = PickingMode.Ignore;
                // The star is drawn again on each repaint from the element's current size, with
                // outer radius 0.46 and inner radius 0.2 of its width.
                star.generateVisualContent += (MeshGenerationContext mgc) =>
                {
                    Rect r = star.contentRect;
                    Vector2 c = r.center;
                    Painter2D pa = mgc.painter2D;
                    StarRow.StarPath(pa, c, r.width * 0.46f, r.width * 0.2f);
                    bool on = idx < cur.star;
                    // Filled stars are solid gold, the next slot is a faint orange and the rest
                    // are a faint white.
                    pa.fillColor = on ? new Color32(255, 200, 46, 255) : (idx == cur.star ? new Color(1f, 0.72f, 0.2f, 0.22f) : new Color(1f, 1f, 1f, 0.07f));
                    pa.Fill();
                };
                cra.Add(star);
                row.Add(cra);
                sockEls.Add(cra);
            }
            st.Add(row);

            Label nm = new Label(Items.NameOf(cur.id) + (cur.plus > 0 ? " +" + cur.plus : ""));
            nm.AddToClassList("rf-name");
            NameColor(nm, Items.RarityOf(cur.id));
            st.Add(nm);

            VisualElement cmp = new VisualElement();
            cmp.AddToClassList("rf-cmp");
            foreach (PickOption o in PickOptions.All)
            {
                // A missing or too-short roll array counts as 0, and the next line skips that
                // option.
                float v = cur.roll != null && (int)o < cur.roll.Length ? cur.roll[(int)o] : 0f;
                if (v <= 0f) continue;
                VisualElement box = new VisualElement();
                box.AddToClassList("rf-cmp-box");
                Label k = new Label(ShortOpt(o) + " 감정값");
                k.AddToClassList("rf-cmp-k");
                box.Add(k);
                // The current value is the base roll scaled by StarMul for the present star. The
                // second label shows the gain of one more star as roll × refineMul, so roll 100
                // with refineMul 0.1 shows ▲10.
                Label v0 = new Label(RfText(o, v * StarMul(cur.star)));
                v0.AddToClassList("rf-cmp-v");
                box.Add(v0);
                Label v1 = new Label(cur.star >= maxStar ? "최고 단계" : "▲" + RfText(o, v * _s.refineMul) + " (★" + (cur.star + 1) + ")");
                v1.AddToClassList("rf-cmp-u");
                box.Add(v1);
                cmp.Add(box);
            }
            st.Add(cmp);

            // Example: with star 3 and refineMul 0.1 the caption shows +30%. At star 0 it shows
            // the gain per star instead.
            string cap = cur.star > 0 ? "재련 ★" + cur.star + " · 감정값 +" + Mathf.RoundToInt(cur.star * _s.refineMul * 100f) + "%" : "별을 새길 때마다 감정값 +" + Mathf.RoundToInt(_s.refineMul * 100f) + "%";
            Label cp = new Label(cap);
            cp.AddToClassList("rf-cap");
            st.Add(cp);
            _sheetBody.Add(st);

            // Every rebuild makes new elements, so the previous timer is paused to stop it
            // animating elements that have been replaced.
            _refTick?.Pause();
            // Sparks are only made for the same item and within 2.2 s of the result, so a rebuild
            // long after the result shows no burst.
            bool burstOn = _refFxId == cur.id && _refFxAt >= 0f && Time.realtimeSinceStartup - _refFxAt < 2.2f;
            List<(VisualElement el, Vector2 vel, float rot)> burst = new List<(VisualElement, Vector2, float)>();
            // On success _refFxStar is the new star count, so the spark target is socket star−1.
            // For example, ★3 lands on sockEls[2].
            if (burstOn && _refFxOk && _refFxStar >= 1 && _refFxStar <= sockEls.Count)
            {
                VisualElement hit = sockEls[_refFxStar - 1];
                for (int i = 0; i < 14; i++)
                {
                    VisualElement s = new VisualElement();
                    s.AddToClassList("rf-spark");
                    s.pickingMode = PickingMode.Ignore;
                    hit.Add(s);
                    // 14 sparks are spaced evenly around a circle with ±0.2 rad jitter, fly 26–48
                    // px and start with a random 0–90° spin.
                    float ang = i * Mathf.PI * 2f / 14f + UnityEngine.Random.Range(-0.2f, 0.2f);
                    float dist = UnityEngine.Random.Range(26f, 48f);
                    burst.Add((s, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist, UnityEngine.Random.Range(0f, 90f)));
                }
            }

            Label status = new Label();
            status.AddToClassList("rf-status");
            st.Add(status);
            // Runs every 16 ms, roughly 60 frames per second, until the next rebuild pauses it.
            _refTick = st.schedule.Execute(() =>
            {
                float now = Time.realtimeSinceStartup;
                if (_refBusy)
                {
                    // 두드리는 중 — 위아래로 흔들리고, 불빛이 뛴다.
                    float ph = Mathf.Repeat(now * 2.6f, 1f);
                    // The phase loops 2.6 times a second. k drops from 1 to 0 over the first 18%
                    // of each loop and then stays 0. For example, ph 0.09 gives k 0.5: a
                    // half-strength jolt and glow pulse.
                    float k = ph < 0.18f ? (1f - ph / 0.18f) : 0f;
                    art.style.translate = new StyleTranslate(new Translate(UnityEngine.Random.Range(-1.5f, 1.5f) * k, 3f * k));
                    glow.style.unityBackgroundImageTintColor = new Color(1f, 0.5f, 0.2f, 0.55f + 0.4f * k);
                    status.text = "두드리는 중…";
                    status.style.opacity = 1f;
                    return;
                }
                art.style.translate = new StyleTranslate(new Translate(0f, 0f));
                // The status is hidden when there is no pending effect or the effect belongs to
                // another item.
                if (_refFxAt < 0f || _refFxId != cur.id) { status.style.opacity = 0f; return; }
                float at = now - _refFxAt;
                if (_refFxOk)
                {
                    if (_refFxStar >= 1 && _refFxStar <= sockEls.Count)
                    {
                        VisualElement hit = sockEls[_refFxStar - 1];
                        // The scale pops from 2.1 down to 0.9 by 0.18 s, overshoots to 1.08 by
                        // 0.34 s and settles at 1 by 0.54 s.
                        float pop = at < 0.18f ? Mathf.Lerp(2.1f, 0.9f, at / 0.18f) : (at < 0.34f ? Mathf.Lerp(0.9f, 1.08f, (at - 0.18f) / 0.16f) : Mathf.Lerp(1.08f, 1f, Mathf.Clamp01((at - 0.34f) / 0.2f)));
                        hit.style.scale = new StyleScale(new Scale(new Vector2(pop, pop)));
                        float gl = Mathf.Clamp01(1f - at / 0.45f);
                        // The new socket flashes white and fades back to gold over 0.45 s.
                        hit.style.backgroundColor = Color.Lerp(new Color(0.36f, 0.27f, 0.05f), Color.white, gl);
                        foreach (var sp in burst)
                        {
                            VisualElement s = sp.el;
                            Vector2 dir = sp.vel;
                            float rot = sp.rot;
                            float k = Mathf.Clamp01(at / 0.7f);
                            // Cubic ease-out over 0.7 s. The added 10·k² term makes each spark
                            // sink as if under gravity while it fades.
                            float e = 1f - Mathf.Pow(1f - k, 3f);
                            s.style.translate = new StyleTranslate(new Translate(dir.x * e, dir.y * e + 10f * k * k));
                            s.style.rotate = new StyleRotate(new Rotate(rot + 200f * k));
                            s.style.opacity = 1f - k;
                        }
                    }
                    glow.style.unityBackgroundImageTintColor = new Color(1f, 0.62f, 0.2f, 0.55f + 0.45f * Mathf.Clamp01(1f - at / 0.8f));
                    status.text = "★" + _refFxStar + " 성공!";
                    status.RemoveFromClassList("rf-status-bad"); status.AddToClassList("rf-status-good");
                }
                else
                {
                    float k = Mathf.Clamp01(1f - at / 0.5f);
                    art.style.translate = new StyleTranslate(new Translate(Mathf.Sin(at * 60f) * 5f * k, 0f));
                    // On failure _refFxStar is the unchanged star count, which is the index of the
                    // socket that stayed empty. It is clamped so it always indexes a socket.
                    int hit = Mathf.Clamp(_refFxStar, 0, sockEls.Count - 1);
                    if (hit < sockEls.Count)
                    {
                        VisualElement sk = sockEls[hit];
                        sk.style.backgroundColor = Color.Lerp(new Color(0.17f, 0.21f, 0.25f), new Color(0.85f, 0.22f, 0.2f), k);
                    }
                    glow.style.unityBackgroundImageTintColor = Color.Lerp(new Color(1f, 0.45f, 0.18f, 0.55f), new Color(0.9f, 0.15f, 0.15f, 0.7f), k);
                    status.text = "실패… 별은 그대로예요";
                    status.RemoveFromClassList("rf-status-good"); status.AddToClassList("rf-status-bad");
                }
                // The label stays fully visible until 1.6 s, then fades to nothing by 2.6 s.
                status.style.opacity = Mathf.Clamp01(2.6f - at);
                // Clearing the stamp ends the effect, so later ticks hide the status and later
                // rebuilds skip the spark burst.
                if (at > 2.6f) _refFxAt = -1f;
            }).Every(16);
        }

        private void BuildRefineNeed(RefTarget cur)
        {
            int maxStar = Mathf.Max(1, _s.refineMax);
            // At max star only the hint is shown, with no cost and no button.
            if (cur.star >= maxStar) { _sheetBody.Add(HintRow("★" + maxStar + " — 더 새길 별이 없어요.")); return; }
            // The ore and count are looked up by the current star index. A missing or short array
            // falls back to ore_moon and a count of 0.
            string oreId = _s.refineOreId != null && cur.star < _s.refineOreId.Length ? _s.refineOreId[cur.star] : "ore_moon";
            int need = _s.refineOreN != null && cur.star < _s.refineOreN.Length ? _s.refineOreN[cur.star] : 0;
            int have = BagCount(oreId);
            long gold = RefineGold(cur.id, cur.star);
            // The button is enabled only when both costs are covered and no hammering is in
            // progress.
            bool ok = have >= need && _s.gold >= gold && !_refBusy;
            float chance = RefineChance(cur.star, cur.sf);
            VisualElement need2 = new VisualElement();
            need2.AddToClassList("rf-need");
            // 재료 칩 — 누르면 그 돌의 카드
            VisualElement chip = new VisualElement();
            chip.AddToClassList("rf-chip");
            if (have < need) chip.AddToClassList("rf-chip-bad");
            chip.Add(new ItemArt(oreId, 18f));
            Label ch = new Label(Items.NameOf(oreId) + " " + have + "/" + need);
            ch.AddToClassList("rf-chip-t");
            chip.Add(ch);
            // StopPropagation keeps the click from reaching parent handlers. The ore's card pops
            // up anchored at the chip.
            chip.RegisterCallback<ClickEvent>((e) => { e.StopPropagation(); Place(MakePop(oreId, 0, null, true), chip); });
            need2.Add(chip);
            VisualElement gchip = new VisualElement();
            gchip.AddToClassList("rf-chip");
            if (_s.gold < gold) gchip.AddToClassList("rf-chip-bad");
            Label gt = new Label(GoldShort(gold) + " 골드");
            gt.AddToClassList("rf-chip-t");
            gchip.Add(gt);
            need2.Add(gchip);
            Label chv = new Label("성공 " + Pct(chance) + (cur.sf > 0 ? "  (실패 " + cur.sf + "번 → 올랐음)" : ""));
            chv.AddToClassList("rf-chance");
            need2.Add(chv);
            _sheetBody.Add(need2);

            // Label priority: missing ore count first, then too little gold, then the next star
            // with its chance.
            string btn = have < need ? Items.NameOf(oreId) + " " + (need - have) + "개 더" : (_s.gold < gold ? "골드가 모자라요" : "★" + (cur.star + 1) + " 재련 · " + Pct(chance));
            VisualElement row = new VisualElement();
            row.AddToClassList("confirm-btns");
            // The values from this build are passed on, and RefineStart checks the cost again
            // against the state at click time.
            Button go = PopButton(btn, () => RefineStart(cur.id, cur.star, cur.plus, cur.roll, cur.slot, cur.at));
            go.AddToClassList("rf-go");
            go.SetEnabled(ok);
            row.Add(go);
            _sheetBody.Add(row);
            string moon = oreId == "ore_nebula" ? " · 성운석은 230층부터" : (oreId == "ore_prime" ? " · 태초석은 250층부터" : (oreId == "ore_moon" ? " · 월장석은 " + Mathf.Max(1, _s.moonFloor) + "층부터" : ""));
            // The pity hint shows refinePity as a percentage point, so 0.05 reads as +5%p.
            _sheetBody.Add(HintRow("실패해도 별은 그대로 — 재료만 사라지고 그 장비의 다음 성공률이 +" + Mathf.RoundToInt(_s.refinePity * 100f) + "%p 올라요" + moon + "."));
        }

        /// <summary>골드를 짧게 — 450만 / 1.4억.</summary>
        private static string GoldShort(long g)
        {
            // Example: 140,000,000 becomes 1.4억 and 4,500,000 becomes 450만. Below 10,000 the
            // number is printed with digit grouping.
            if (g >= 100000000L) return (g / 100000000f).ToString("0.#") + "억";
            if (g >= 10000L) return (g / 10000f).ToString("0.#") + "만";
            return g.ToString("N0");
        }

        private void RefineStart(string id, int star, int plus, float[] roll, int slot, int at)
        {
            int maxStar = Mathf.Max(1, _s.refineMax);
            // Bag and gold may have changed since the sheet was built, so every requirement is
            // checked again and any failure is reported with OnlyMe.
            if (star >= maxStar) { OnlyMe("이미 ★" + maxStar + " 입니다."); return; }
            string oreId = _s.refineOreId != null && star < _s.refineOreId.Length ? _s.refineOreId[star] : "ore_moon";
            int need = _s.refineOreN != null && star < _s.refineOreN.Length ? _s.refineOreN[star] : 0;
            if (BagCount(oreId) < need) { OnlyMe(Items.NameOf(oreId) + " " + need + "개가 필요합니다. (지금 " + BagCount(oreId) + "개)"); return; }
            long gold = RefineGold(id, star);
            if (_s.gold < gold) { OnlyMe("골드가 모자랍니다. (" + gold.ToString("N0") + " 골드 필요)"); return; }
            _refSlot = slot; _refAt = at;
            // Tab 0 is used for a target in a slot (slot ≥ 0); any other target uses tab 1.
            _refId = id; _refTab = slot >= 0 ? 0 : 1;
            if (Simple)
            {
                RefineGo(new RefTarget { id = id, star = star, plus = plus, roll = roll, slot = slot, at = at });
                return;
            }
            // RefineFx plays first. Its callback hands Act the refine request together with a
            // reopen of the refine sheet.
            RefineFx(id, star, plus, roll, slot, at, () => Act(() => _chat.Refine(at, slot), () => OpenRefineAt(-2, -1)));
        }

        /// <summary>장비를 두드린다 — 잠시 뒤 서버에 재련을 요청한다. 결과는 RefineGot 가 받는다.</summary>
        private void RefineGo(RefTarget cur)
        {
            // Blocks a second request while one is already waiting.
            if (_refBusy) return;
            _refBusy = true;
            // Clears the last result so the timer shows only the hammering.
            _refFxAt = -1f;
            int slot = cur.slot, at = cur.at;
            // Delayed 550 ms so the hammering is visible before the request goes out.
            _root.schedule.Execute(() => Act(() => _chat.Refine(at, slot), () => OpenRefineAt(-2, -1))).ExecuteLater(550);
            // Watchdog: if no result or failure has cleared busy within 8 s, busy is released and
            // the sheet rebuilt.
            _root.schedule.Execute(() => { if (_refBusy) { _refBusy = false; OpenRefineAt(-2, -1); } }).ExecuteLater(8000);
            // The immediate rebuild shows the busy state, with the button disabled.
            OpenRefineAt(-2, -1);
        }

        /// <summary>결과 통보 — 연출 중이면 보관하고, 아니면 바로 기록한다.</summary>
        private void RefineGot(RefineResult r)
        {
            // While the effect runs, the result is held and logged later through the stored
            // action.
            if (RefineFxTake(() => RefineLog(r), r)) return;
            RefineLog(r);
        }

        private void RefineLog(RefineResult r)
        {
            _refBusy = false;
            // Stamping the time starts the 2.6 s result effect the next time the stage is built.
            _refFxAt = Time.realtimeSinceStartup;
            _refFxOk = r.success; _refFxStar = r.success ? r.star : r.star; _refFxId = r.id;
            string nm = Items.NameOf(r.id);
            AlertAdd(r.success ? "재련 성공 — " + nm + " ★" + r.star : "재련 실패 — " + nm + " ★" + r.star + " 그대로 (" + Items.NameOf(r.ore) + " " + r.oreN + "개 · " + r.gold.ToString("N0") + " 골드)", false);
        }

        /// <summary>요청 실패 — 연출을 멈추고 두드림을 푼다.</summary>
        private void RefineFail()
        {
            RefineFxFail();
            if (_refBusy)
            {
                _refBusy = false;
                // The sheet is rebuilt only if the refine sheet is the one open.
                if (_sheetKey == "재련") OpenRefineAt(-2, -1);
            }
        }

        /// <summary>
        /// The effect counts as running while _gacha carries the rfx class.
        /// </summary>
        private bool RefineFxRunning => _gacha != null && _gacha.ClassListContains("rfx");

        /// <summary>재련 연출 중이면 결과를 보관한다.</summary>
        private bool RefineFxTake(Action handle, RefineResult r)
        {
            if (!RefineFxRunning) return false;
            // The flag marks that a result arrived, which stops a later failure from aborting the
            // effect.
            _rfxHold = handle; _rfxRes = r; _rfxGot = true;
            return true;
        }

        private void RefineFxFail()
        {
            // Aborts only a running effect that has no result yet, so a result already held is not
            // dropped.
            if (RefineFxRunning && !_rfxGot) _rfxAbort?.Invoke();
        }
    }
}
