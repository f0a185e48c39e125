/*
 * Handles three UI effects: revealing the server's pick-three chest result, flying quest rewards
 * into the bag button, and showing world-raid status on the dungeon tab. Pick3Resolve reveals the
 * card at the server's index and animates it, and Pick3Close tears the overlay down; both
 * pick-three effects use the Anim tween. QfxMark records a source rectangle and a timestamp, which
 * QuestFx uses only within 12 seconds and then closes. OnRaid stores parsed raid JSON in _raid,
 * which RaidTab and RaidShort-style helpers format. In Simple mode every effect jumps straight to
 * its final state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// The chat line is written in every case; the card overlay is only animated when it is
        /// still open, otherwise a toast shows the reward.
        /// </summary>
        private void Pick3Resolve(Pick3Done r)
        {
            var rr = Items.RarityOf(r.reward);
            var rc = Rarities.Color(rr);
            // A null candidate list becomes an empty array, so the chat line then shows empty
            // parentheses rather than failing.
            var cands = string.Join(" · ", System.Array.ConvertAll(r.cands ?? new string[0], Items.NameOf));
            var rn = Items.NameOf(r.reward);
            Sys(Items.NameOf(_pick3Chest) + "에서 " + rn + Josa.Eul(rn) + " 골랐습니다. (후보: " + cands + ")");

            // The overlay was closed or never built, so the toast is the only visible result.
            if (_pick3 == null || _pick3Cards == null)
            {
                Toast(rn, Rarities.Name(rr), true, rc, r.reward);
                return;
            }

            _pick3Done = _pick3Sent = true;

            // 3장 다 같은 뒷면이라 누른 게 몇 번째여도 상관없어요 — 서버가 뽑아 둔 한 장(r.i)만 드러냅니다.
            var win = _pick3Cards[Mathf.Clamp(r.i, 0, _pick3Cards.Length - 1)];

            if (!(win.userData is string)) Pick3ShowFront(win, r.reward); // 정면이 아직 안 그려졌으면 보강

            // 고른 카드는 정가운데로 — 각자 제 위치에서 솟구치도록 필요한 만큼만 밀어요.
            var field = win.parent.layout.width;
            // Horizontal shift that brings the card's centre to the field's centre; e.g. field
            // 300, card x 200 and width 80 gives a centre of 240, so cx = 150 - 240 = -90.
            var cx = field / 2f - (win.layout.x + win.layout.width / 2f);

            // 나머진 치우고 안 고른 건 다시는 못 누르게 굳혀요
            foreach (var card in _pick3Cards)
            {
                if (card == win) continue;
                card.pickingMode = PickingMode.Ignore;
                // Children are also set to ignore, because otherwise a click on a card's inner
                // element could still register.
                foreach (var x in card.Children()) x.pickingMode = PickingMode.Ignore;
                // Simple mode hides the card at once; otherwise it fades out and slides 40px down
                // over 0.6s.
                if (Simple) card.style.opacity = 0f;
                else Anim(card, 0.6f, 0, t =>
                {
                    card.style.opacity = 1f - t;
                    card.style.translate = new Translate(0, 40 * t);
                });
            }

            // 고른 카드: 가운데로 솟으며 커져요.
            // 간편 모드 = 연출 스킵: 최종 상태로 바로 붙이기.
            if (Simple)
            {
                // These equal the animation's end values: at k = 1, -10 + 6 = -4 and 1.1 + 0.2 =
                // 1.3.
                win.style.translate = new Translate(cx, -4);
                win.style.scale = new Scale(Vector2.one * 1.3f);
            }
            else
                Anim(win, 0.5f, 0.35f, t =>
                {
                    // Ease-out cubic; e.g. t = 0.5 gives k = 1 - 0.125 = 0.875, so most of the
                    // movement happens early. The 0.35s delay lets the other cards start fading
                    // first.
                    float k = 1 - Mathf.Pow(1 - t, 3f);
                    win.style.translate = new Translate(cx * k, -10 + 6 * k);
                    float z = 1.1f + 0.2f * k;
                    win.style.scale = new Scale(Vector2.one * z);
                });

            _pick3Cap.text = "획득!";
            _pick3Cap.style.color = rc;
            _pick3Cap.style.fontSize = 24;
            _pick3Sub.style.visibility = Visibility.Hidden;
            _pick3Hint.text = "";
            if (!Simple) Anim(_pick3Cap, 0.35f, 0.35f, t =>
            {
                float k = 1 - Mathf.Pow(1 - t, 3f);
                // The caption shrinks from 1.6x to 1x; its opacity stays 0 for the first 5% so the
                // oversized first frame is not seen.
                float z = 1.6f - 0.6f * k;
                _pick3Cap.style.scale = new Scale(Vector2.one * z);
                _pick3Cap.style.opacity = t < 0.05f ? 0 : 1f;
            });
            _pick3Ok.text = "눌러서 닫기";
            _pick3Ok.RemoveFromClassList("p3-ok");
            _pick3Ok.AddToClassList("reel-skip");
            _pick3Ok.AddToClassList("reel-skip-close");
            _pick3Ok.SetEnabled(true);
            // The button ignores the pointer, so clicks pass through to whatever lies beneath it.
            _pick3Ok.pickingMode = PickingMode.Ignore;
            _pick3Ok.style.display = DisplayStyle.Flex;
            _pick3Ok.style.marginTop = 46;

            // The celebration only runs when the rarity has a positive wow level.
            if (!Simple && WowOfRarity(rr) > 0)
            {
                var origin = new VisualElement();
                origin.style.position = Position.Absolute;
                origin.style.width = 2;
                origin.style.height = 2;
                origin.pickingMode = PickingMode.Ignore;
                // A 2x2 anchor placed at the field's horizontal centre, where the card ends up,
                // and 4px above the card's vertical centre.
                origin.style.left = field / 2f - 1;
                origin.style.top = win.layout.y + win.layout.height / 2f - 4;
                win.parent.Add(origin);
                Celebrate(WowOfRarity(rr), rc, origin);
                // Inserting at the overlay's own index places the rays just before it in the root,
                // so they draw beneath the overlay.
                if (_wowRays != null) _root.Insert(_root.IndexOf(_pick3), _wowRays);
                if (_wow != null) _wow.BringToFront();
            }
        }

        private void Pick3Close()
        {
            // Closing twice is harmless; after the first call _pick3 is null.
            if (_pick3 == null) return;
            _pick3.RemoveFromHierarchy();
            _pick3 = null;
            _pick3Cards = null;
            _pick3Dim?.RemoveFromHierarchy();
            _pick3Dim = null;
            CloseWow();
        }

        /// <summary>스케줄 기반 간이 트윈: dur 초 동안 t(0→1)를 밀어 줘요. 이탈된 요소는 알아서 멈춰요.</summary>
        private void Anim(VisualElement el, float dur, float delay, System.Action<float> step,
            System.Action done = null)
        {
            // The start time is taken on the first tick, so any delay does not eat into the
            // duration.
            float t0 = -1;
            IVisualElementScheduledItem job = null;
            job = el.schedule.Execute(() =>
            {
                // If the element has left the panel, the job stops and the done callback is never
                // invoked.
                if (el.panel == null) { job.Pause(); return; }
                if (t0 < 0) t0 = Time.realtimeSinceStartup;
                // Max(0.001) keeps a zero duration from dividing by zero, so k becomes 1 on the
                // first tick.
                float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / Mathf.Max(0.001f, dur));
                step(k);
                if (k >= 1) { job.Pause(); done?.Invoke(); }
            }).Every(16);
            // StartingIn postpones the first tick by the delay converted to milliseconds.
            if (delay > 0) job.StartingIn((long)(delay * 1000));
        }

        // ===== 보상 방출 =====

        /// <summary>방출 연출이 시작될 사각형을 기록해요 — cell이면 슬롯 칸.</summary>
        private void QfxMark(VisualElement target, bool cell = false)
        {
            // A NaN width means layout has not run yet; the previous mark is kept unchanged.
            if (target == null || float.IsNaN(target.worldBound.width)) return;
            _qfxRect = target.worldBound;
            _qfxAt = Time.realtimeSinceStartup;
            _qfxCell = cell;
        }

        /// <summary>
        /// Applies the same 12-second window as QuestFx, so callers can check in advance whether a
        /// reward flight would start.
        /// </summary>
        private bool QfxReady() => !Simple && _root != null && Time.realtimeSinceStartup - _qfxAt <= 12f;

        /// <summary>보상이 가방으로 날아가는 트윈 — 연출을 시작하면 true.</summary>
        private bool QuestFx(string stampText, List<(string id, int n, string label, bool minus)> gifts)
        {
            if (Simple || _root == null || Time.realtimeSinceStartup - _qfxAt > 12f || gifts == null || gifts.Count ==
                0)
                return false;
            // The mark is consumed before the bag check, so a missing bag also uses up this
            // chance.
            _qfxAt = -10f; // 한 팝 = 한 트윈 — 다음 기록 전까지 다시 안 서게 닫아 둬요
            var bag = _root.Q("btn-bag");
            // The flight needs a laid-out bag button as its target.
            if (bag == null || float.IsNaN(bag.worldBound.width) || bag.worldBound.width <= 0) return false;
            var r = _qfxRect;

            // 연출 — 아이템이 떠올라 가방으로 아치를 그리며 날아가요
            var lay = new VisualElement {pickingMode = PickingMode.Ignore};
            // A full-root layer holds every piece of the effect, so removing it cleans everything
            // up at once.
            lay.style.position = Position.Absolute;
            lay.style.left = 0;
            lay.style.top = 0;
            lay.style.right = 0;
            lay.style.bottom = 0;
            _root.Add(lay);

            var stamp = new Label(stampText);
            stamp.AddToClassList("qfx-stamp");
            if (_qfxCell) stamp.AddToClassList("qfx-stamp-s");
            stamp.pickingMode = PickingMode.Ignore;
            // Stamp size is 40x20 for a slot cell and 64x28 otherwise.
            float sw = _qfxCell ? 40 : 64, shh = _qfxCell ? 20 : 28;
            var sp = _qfxCell ? new Vector2(r.center.x - sw / 2, r.center.y - shh / 2) // 슬롯 칸은 칸 한가운데에
                : new Vector2(r.xMax - sw - 22, r.center.y - shh / 2); // 팩 평면은 오른쪽 가장자리 바로 안쪽에
            stamp.style.left = sp.x;
            stamp.style.top = sp.y;
            stamp.style.width = sw;
            stamp.style.height = shh;
            stamp.style.opacity = 0f;
            lay.Add(stamp);

            var bagBox = bag.worldBound;
            // The target sits 40% down the bag's box, not at its centre.
            Vector2 bc = new Vector2(bagBox.center.x, bagBox.yMin + bagBox.height * 0.4f); // 아이콘 중심
            var chip = new VisualElement();
            chip.AddToClassList("qfx-bag");
            chip.pickingMode = PickingMode.Ignore;
            chip.style.left = bc.x - 22;
            chip.style.top = bc.y - 22;
            chip.style.opacity = 0f;
            var chipIcon = new Icon(IconKind.Inventory, 22) {Tint = new Color32(43, 51, 61, 0xFF)};
            chipIcon.pickingMode = PickingMode.Ignore;
            chip.Add(chipIcon);
            lay.Add(chip);

            // Each gift rises for 0.5s, flies for 0.72s, and its caption holds for 1.1s.
            // Successive gifts start 0.45s apart.
            const float fly = 0.72f, gap = 0.45f, hold = 1.1f; // 한 장: 떠오름 0.5s + 날기 fly + 닿자마자 bump 0.25s
            var flies = new List<(VisualElement item, Label cap, float t, bool minus)>(); // 선물마다 따로 날려요
            for (int i = 0; i < gifts.Count; i++)
            {
                var g = gifts[i];
                var it = g.id == "gold" ? GoldCoin(30) : new ItemArt(g.id, 30);
                it.pickingMode = PickingMode.Ignore;
                it.style.position = Position.Absolute;
                it.style.opacity = 0f;
                lay.Add(it);
                var cap = new Label(g.label);
                cap.AddToClassList("qfx-cap");
                if (g.minus) cap.AddToClassList("qfx-cap-x");
                cap.pickingMode = PickingMode.Ignore;
                cap.style.opacity = 0f;
                lay.Add(cap);
                // Each gift gets its own start time: gift 0 at 0.5s, gift 1 at 0.95s, gift 2 at
                // 1.4s.
                flies.Add((it, cap, 0.5f + i * gap, g.minus));
            }

            // Total run time; e.g. with 3 gifts, 0.5 + 2 × 0.45 + 0.72 + 1.1 = 3.22s.
            float end = 0.5f + (gifts.Count - 1) * gap + fly + hold;
            // Flights start from the top centre of the stamp.
            Vector2 from = new Vector2(sp.x + sw / 2f, sp.y);
            var rnd = new System.Random();
            bool dusted = false;
            var bumps = new HashSet<int>();
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = lay.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - t0;
                // The layer removes itself once the timeline ends or it is detached from the
                // panel.
                if (t > end || lay.panel == null)
                {
                    job?.Pause();
                    lay.RemoveFromHierarchy();
                    return;
                }

                float up = Mathf.Clamp01(t / 0.26f);
                // The stamp slams from 2.6x down to 0.92x over the first 70% of 0.26s, then
                // settles to 1x.
                float sc = up < 0.7f ? Mathf.Lerp(2.6f, 0.92f, up / 0.7f) : Mathf.Lerp(0.92f, 1f, (up - 0.7f) / 0.3f);
                stamp.style.scale = new Scale(Vector2.one * sc);
                stamp.style.rotate = new Rotate(-14);
                // The stamp fades in over 0.13s and fades out during the last 0.5s.
                stamp.style.opacity = Mathf.Clamp01(up / 0.5f) * Mathf.Clamp01((end - t) / 0.5f);
                // The dust burst fires once, at the moment the stamp lands.
                if (!dusted && t >= 0.26f)
                {
                    dusted = true;
                    for (int i = 0; i < 12; i++) // 찍히는 순간 먼지
                    {
                        float a = (float) rnd.NextDouble() * Mathf.PI * 2f, speed = 30 + (float) rnd.NextDouble() * 40;
                        FxSpark(lay, sp.x + sw / 2f, sp.y + shh / 2f, Mathf.Cos(a) * speed,
                            Mathf.Sin(a) * speed * 0.6f + 8, 0.5f, new Color(0.72f, 0.64f, 0.54f, 0.9f), 4f, true);
                    }
                }

                // The bag chip fades in between 0.32s and 0.52s and fades out in the final 0.35s.
                float ciUp = Mathf.Clamp01((t - 0.32f) / 0.2f), ciGo = Mathf.Clamp01((end - t) / 0.35f);
                chip.style.opacity = ciUp * ciGo;
                float sq = Mathf.Lerp(0.5f, 1f, 1 - Mathf.Pow(1 - ciUp, 3f));
                float bump = 0f;
                foreach (var f in flies)
                {
                    float bt = t - (f.t + fly);
                    // Each arrival gives a 0.25s sine pulse; overlapping pulses take the larger
                    // value rather than adding up.
                    if (bt >= 0 && bt < 0.25f) bump = Mathf.Max(bump, Mathf.Sin(bt / 0.25f * Mathf.PI));
                }

                // With a full pulse the chip peaks at 1.28 times its settled scale.
                float pp = sq * (1 + 0.28f * bump);

                chip.style.scale = new Scale(Vector2.one * pp);

                for (int i = 0; i < flies.Count; i++)
                {
                    var f = flies[i];
                    // ft is the flight progress, from 0 at launch to 1 at the bag; negative means
                    // the gift has not launched yet.
                    float ft = (t - f.t) / fly;
                    if (ft < 0) continue;
                    if (ft < 1)
                    {
                        // Smoothstep easing, so the flight starts and ends slowly.
                        float e = ft * ft * (3 - 2 * ft);
                        Vector2 arc = new Vector2((from.x + bc.x) / 2, Mathf.Min(from.y, bc.y) - 80);
                        // A quadratic Bezier whose control point is midway across and 80px above
                        // the higher endpoint, which produces the arch.
                        Vector2 p = Vector2.Lerp(Vector2.Lerp(from, arc, e), Vector2.Lerp(arc, bc, e), e);
                        float boost = 1f + 0.35f * Mathf.Sin(ft * Mathf.PI);
                        float shrink = Mathf.Lerp(1f, 0.45f, e); // 가방에 다가가며 작아져요
                        f.item.style.left = p.x - 15;
                        f.item.style.top = p.y - 15;
                        f.item.style.scale = new Scale(Vector2.one * (boost * shrink));
                        // The item fades over the last 10% of its flight; e.g. ft = 0.95 gives
                        // opacity 0.5.
                        f.item.style.opacity = ft > 0.9f ? (1 - ft) * 10 : 1;
                    }
                    else
                    {
                        f.item.style.opacity = 0;
                        // 아이템이 가방에 들어가고 +N이 거기서 떠올라요
                        if (bumps.Add(i))
                        {
                            // Adding the index to bumps succeeds only once per gift, so its spark
                            // burst fires a single time.
                            for (int s = 0; s < 8; s++)
                            {
                                float a = (float) rnd.NextDouble() * Mathf.PI * 2;
                                FxSpark(lay, bc.x, bc.y, Mathf.Cos(a) * 36, Mathf.Sin(a) * 36 - 10, 0.45f,
                                    f.minus ? new Color(1f, 0.6f, 0.25f) : new Color(1f, 0.83f, 0.3f), 4f, true);
                            }
                        }

                        // fu runs 0→1 over the hold time as the caption rises 22px. Minus captions
                        // start 20px higher.
                        float fu = Mathf.Clamp01((t - (f.t + fly)) / hold);
                        f.cap.style.left = bc.x - 90;
                        f.cap.style.width = 180;
                        f.cap.style.top = bc.y - 40 - (f.minus ? 20 : 0) - 22 * fu;
                        // The caption fades in over the first 20% of fu and fades out after 60%.
                        f.cap.style.opacity = fu < 0.2f ? fu / 0.2f : 1 - Mathf.Clamp01((fu - 0.6f) / 0.4f);
                    }
                }
            }).Every(16);
            // True only means the flight was scheduled; it keeps running on its own timer after
            // the return.
            return true;
        }

        /// <summary>
        /// e.g. an item with n = 3 gives "+Name ×3", while n = 1 shows no count.
        /// </summary>
        private string QfxLabel(string id, int n) =>
            "+" + (id == "gold" ? "골드 " + n.ToString("N0") : Items.NameOf(id) + (n > 1 ? " ×" + n : ""));

        private int RaidTabIndex
        {
            get
            {
                // The count of dungeon entries, or 3 when the list is missing.
                var list = _s.dungeon?.list;
                return (list != null ? list.Length : 3);
            }
        }

        private void OnRaid(string raw)
        {
            RaidView v;
            try
            {
                // Malformed JSON is ignored, and the previous _raid is kept.
                v = JsonUtility.FromJson<RaidView>(raw);
            }
            catch
            {
                return;
            }

            if (v == null) return;
            _raid = v;
            RefreshRaidBar();
            // 던전 화면이 열려 있으면 레이드 탭(그리드)도 살아 있게 다시 그려요.
            if (_sheetTitleText == "던전" && _dgTab == 2) OpenDungeons();
        }

        private static string RaidLeftText(long untilMs)
        {
            // A past deadline clamps to zero, so the result becomes "1분" through Max(1) below.
            var ts = System.TimeSpan.FromMilliseconds(System.Math.Max(0, untilMs -
                                                                          System.DateTimeOffset.UtcNow
                                                                              .ToUnixTimeMilliseconds()));
            // e.g. 26 hours left gives "1일 2시간" and 90 minutes gives "1시간 30분".
            if (ts.TotalDays >= 1) return ((int) ts.TotalDays) + "일 " + ts.Hours + "시간";
            if (ts.TotalHours >= 1) return ts.Hours + "시간 " + ts.Minutes + "분";
            return System.Math.Max(1, ts.Minutes) + "분";
        }

        /// <summary>큰 수 축약 — 1,234 / 12.3k / 4.5M.</summary>
        private static string RaidShort(long v)
        {
            // e.g. 9,999 gives "9,999", 12,345 gives "12.3k", and 4,500,000 gives "4.5M".
            if (v < 1_000_000) return v < 10_000 ? v.ToString("N0") : (v / 1000f).ToString("0.#") + "k";
            return (v / 1_000_000f).ToString("0.#") + "M";
        }

        private Button RaidTab()
        {
            bool alive = _raid != null && _raid.alive;
            // The badge shows HP percent while the raid is alive; e.g. hp 250 of 1000 gives "25%".
            // Max(1) guards against a zero hpMax.
            var b = DungeonTabButton("raid", "월드 레이드",
                alive ? Mathf.RoundToInt(100f * _raid.hp / Mathf.Max(1f, _raid.hpMax)) + "%" : "잠듦",
                _raidSel == 0, () =>
                {
                    // Clicking selects tab 2, which OnRaid checks before redrawing.
                    _dgTab = 2;
                    _raidSel = 0;
                    OpenDungeons();
                }, alive ? "dg-tab-b-raid" : null);
            b.AddToClassList("dg-tab-raid");
            b.style.marginRight = 0;
            return b;
        }
    }
}
