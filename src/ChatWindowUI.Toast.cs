/*
 * Builds the chat window's pop-up effects: a shaking reward reveal that runs a callback when it
 * ends, a result card that closes when clicked, and a layered celebration that plays behind the
 * card. Gacha and Toast both call CloseToast first, and CloseToast calls CloseWow, so at most one
 * card and one celebration are on screen, tracked through the shared fields _toast, _wow, _wowRays
 * and _wowJob. Toast picks an effect level from the caller or from the item's rarity and passes it
 * to Celebrate. Celebrate runs a 16 ms burst for 1.5 s, then switches its background to a 33 ms
 * loop that stops once that layer leaves the panel. All timing reads Time.realtimeSinceStartup, so
 * the animations follow real time and ignore Time.timeScale.
 */
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>뽑기 — 어떤 것이 나올지 모르는 보상. 흔들리며 차오르다 번쩍 — 1.45초 뒤(또는 건너뛰기) send를 부른다. 간편 모드면 연출 없이 바로 send.</summary>
        void Gacha(string itemId, string caption, System.Action send)
        {
            // A call made while a reveal is still on screen is dropped, and its send never runs.
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            // In simple mode the callback runs at once and no overlay is built.
            if (Simple) { send?.Invoke(); return; }
            var over = new VisualElement(); over.AddToClassList("gacha");
            // Stops clicks on the overlay from reaching the elements behind it.
            over.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            var art = new ItemArt(itemId, 72f); art.AddToClassList("gacha-art"); over.Add(art);
            var cap = new Label(caption); cap.AddToClassList("gacha-cap"); over.Add(cap);
            var sparks = new VisualElement[8];
            for (int i = 0; i < sparks.Length; i++)
            {
                var sp = new VisualElement(); sp.AddToClassList("gacha-spark");
                over.Add(sp); sparks[i] = sp;
            }
            // _gacha marks the reveal as active until Finish clears it.
            _gacha = over; _sheet.Add(over);
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            bool sent = false;
            // Both the skip button and the timer can reach Finish. The sent flag makes it run
            // once, so send is invoked once even if both fire, and pausing the job stops further
            // ticks.
            void Finish()
            {
                if (sent) return;
                sent = true; job?.Pause();
                over.RemoveFromHierarchy(); _gacha = null;
                send.Invoke();
            }
            var skip = new Button(Finish) { text = "건너뛰기" };
            skip.AddToClassList("reel-skip"); skip.AddToClassList("gacha-skip");
            over.Add(skip);
            // Ticks about every 16 ms. k rises from 0 to 1 over 1.45 s and drives every curve
            // below.
            job = over.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - t0;
                float k = Mathf.Clamp01(t / 1.45f);
                // Shake amplitude grows with k squared: 3 at the start, 6.5 at k = 0.5 and 17 at
                // the end.
                float amp = 3f + 14f * k * k;                         // 갈수록 세게 흔들린다
                // Shake frequency rises from 18 to 58 radians per second as k goes from 0 to 1.
                float ang = Mathf.Sin(t * (18f + 40f * k)) * amp;
                // Scale grows slowly to 1.1275 at k = 0.85 and then steeply to 1.5775 at k = 1.
                // Both branches give 1.1275 at 0.85, so there is no jump.
                float sc = k < 0.85f ? 1f + 0.15f * k : 1.1275f + (k - 0.85f) * 3f;
                art.style.rotate = new Rotate(ang);
                art.style.scale = new Scale(new Vector2(sc, sc));
                // The overlay's layout is read on every tick, so the spark ring follows the
                // overlay's current size.
                var r = over.layout;
                float cx = r.width / 2f, cy = r.height / 2f - 10f;
                float rad = 46f + 30f * k;
                for (int i = 0; i < sparks.Length; i++)
                {
                    // The eight sparks sit 2π/8 apart and circle together at 3 radians per second,
                    // on a radius that grows from 46 to 76.
                    float a = t * 3f + i * Mathf.PI * 2f / sparks.Length;
                    // Each spark flickers between 3 and 8 in size, and the offset i keeps the
                    // sparks out of step with each other.
                    float sz = 3f + 5f * Mathf.Abs(Mathf.Sin(t * 9f + i));
                    var st = sparks[i].style;
                    // Half the size is subtracted so the spark's centre, not its corner, lies on
                    // the circle.
                    st.left = cx + Mathf.Cos(a) * rad - sz / 2f;
                    st.top = cy + Mathf.Sin(a) * rad - sz / 2f;
                    st.width = sz; st.height = sz;
                    st.opacity = 0.35f + 0.65f * k;
                }
                // Over the last 10% the backdrop becomes white, with alpha rising from 0 at k =
                // 0.9 to 0.9 at k = 1. Before that it is a dark tint whose alpha goes from 0.55 to
                // 0.775.
                over.style.backgroundColor = k > 0.9f ? new Color(1f, 1f, 1f, (k - 0.9f) * 9f)   // 끝에 번쩍
                                                      : new Color(0.06f, 0.1f, 0.16f, 0.55f + 0.25f * k);
                // When 1.45 s have passed, Finish removes the overlay and runs send.
                if (t >= 1.45f) Finish();
            }).Every(16);
        }
        /// <summary>
        /// The celebration is closed on every call, even when no card is open.
        /// </summary>
        void CloseToast()
        {
            CloseWow();
            if (_toast == null) return;
            _toast.RemoveFromHierarchy(); _toast = null;
            var a = _afterToast; _afterToast = null; a?.Invoke();   // 닫힌 뒤에 — 이 안에서 또 연 알림이 덮이지 않는다
        }
        // ---- 강화 보너스 옵션 ----
        static bool HasBonus(EnhanceBonus b) => b != null && b.plus > 0 && b.gain > 0;
        void TellBonus(EnhanceBonus b)   // 강화 성공인데 보너스가 붙었을 때 — 채팅 + 창이 열려 있을 때만 알림
        {
            // The option number is cast to PickOption so PickOptions.Text can format the gain with
            // its unit.
            var s = b.optName + " +" + PickOptions.Text((PickOption)b.opt, b.gain, b.unit);
            // The chat line is written whether or not the sheet is open; only the card depends on
            // the check below.
            Sys("+" + b.plus + " 보너스 — " + s);
            if (_sheet.ClassListContains("open"))
                Toast("보너스!", s + "\n곡괭이의 보너스 옵션에 쌓였습니다", true,
                    new Color(1f, 0.6f, 0.1f),
                    _s.GetEquipped(EquipSlot.Pickaxe), wow: 2);   // 장착한 곡괭이 얼굴 + 2단계 연출
        }
        /// <summary>
        /// Maps an enhancement jump to an effect level, and the first matching rule wins. +28→+31
        /// gives 4, +18→+22 gives 3, +9→+10 gives 2. +40→+41 gives 1, because 41/10 equals 40/10
        /// and the +20 and +10 thresholds were already passed.
        /// </summary>
        static int WowOfPlus(int plusFrom, int plusTo)
        {
            if (plusTo >= 30 && plusFrom < 30) return 4;      // +30
            // Integer division means any crossing of a multiple of ten counts once at or above
            // 40. For example, +39 → +41 gives 4 > 3.
            if (plusTo >= 40 && plusTo / 10 > plusFrom / 10) return 4;   // 루팡 구간 10단위 돌파
            if (plusTo >= 20 && plusFrom < 20) return 3;      // +20
            if (plusTo >= 10 && plusFrom < 10) return 2;      // +10
            return 1;
        }
        /// <summary>지급 아이템 희귀도 → 연출 단계(0~4).</summary>
        static int WowOfRarity(Rarity r) => r switch
        {
            Rarity.일반 => 0,             // 연출 없음
            Rarity.매직 => 1,
            Rarity.레어 => 2,
            Rarity.유니크 => 3,
            _ => 4,                       // 스페셜
        };
        // broken = 강화 실패(파괴) — 폭발/재 2종 중 하나로 보여준다: 문구는 받은 그대로, 재일 때만 서술어를 여기서 갈아끼운다.
        void Toast(string big, string small, bool good = false, Color? tint = null, string itemId = null, int wow = -1,
                   List<ToastLine> list = null, int auraPlus = 0, bool broken = false)
        {
            // Nothing is shown while the sheet is closed, and any toast already open stays as it
            // is.
            if (!_sheet.ClassListContains("open")) return;
            CloseToast();
            // A broken result randomly picks one of two styles: 0 keeps the text, and 1 rewrites
            // it to the ash wording. mourn stays -1 when the result is not broken.
            int mourn = broken ? _mournRnd.Next(2) : -1;
            if (mourn == 1)
            {
                // big is used without a null check, so callers must pass it; small may be null.
                big = big.Replace("터졌다", "재가 되었다");
                small = small?.Replace("사라졌습니다", "타 버렸습니다");
            }
            // A negative wow means the caller chose no level. Only a good card with an item gets a
            // level from its rarity, so a good Unique item gives 3 and any bad result gives 0.
            if (wow < 0)
            {
                wow = 0;
                if (good && !string.IsNullOrEmpty(itemId)) wow = WowOfRarity(Items.RarityOf(itemId));
            }
            // Colour priority is the tint, then the item's rarity colour, then gold. The result is
            // used only for the celebration.
            Color c = tint ?? (!string.IsNullOrEmpty(itemId) ? Rarities.Color(Items.RarityOf(itemId)) : new Color(1f, 0.85f, 0.3f));
            var t = new VisualElement();
            t.AddToClassList("toast"); t.AddToClassList(good ? "toast-good" : "toast-bad");
            // The card and the inner elements ignore picking, so clicks land on t and close it.
            var card = new VisualElement(); card.AddToClassList("toast-card"); card.pickingMode = PickingMode.Ignore; t.Add(card);
            t.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); CloseToast(); });
            // Registered on the trickle-down phase, so a right button press is caught on its way
            // down before any child sees it.
            t.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 1) { e.StopPropagation(); CloseToast(); }   // 우클릭으로도 닫는다
            }, TrickleDown.TrickleDown);
            _toast = t;
            VisualElement col = t;
            // With a list, the card becomes two columns: art and text go into the left column and
            // the lines into a scroll view on the right. Without a list, col is the card itself.
            if (list != null)
            {
                t.AddToClassList("toast-wide");
                var cols = new VisualElement(); cols.AddToClassList("toast-cols"); cols.pickingMode = PickingMode.Ignore; t.Add(cols);
                col = new VisualElement(); col.AddToClassList("toast-left"); col.pickingMode = PickingMode.Ignore; cols.Add(col);
                var scroll = new ScrollView(ScrollViewMode.Vertical);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.AddToClassList("toast-right");
                foreach (var ln in list)
                {
                    var row = new VisualElement(); row.AddToClassList("toast-line-row"); row.pickingMode = PickingMode.Ignore;
                    if (!string.IsNullOrEmpty(ln.id))
                    {
                        var ic = new ItemArt(ln.id, 16f); ic.AddToClassList("toast-line-art"); ic.pickingMode = PickingMode.Ignore;
                        row.Add(ic);
                    }
                    var lb = new Label(ln.text); lb.AddToClassList("toast-line");
                    lb.style.color = ln.color; lb.pickingMode = PickingMode.Ignore;
                    if (ln.rainbow)
                    {
                        lb.AddToClassList("toast-line-rainbow");
                        float r0 = Time.realtimeSinceStartup;
                        IVisualElementScheduledItem rj = null;
                        // A rainbow line cycles its hue once every 1/0.6 ≈ 1.67 s and pulses its
                        // scale by ±6%. The job stops once the label leaves the panel, which
                        // happens when the card is removed.
                        rj = lb.schedule.Execute(() =>
                        {
                            if (lb.panel == null) { rj.Pause(); return; }
                            float s = Time.realtimeSinceStartup - r0;
                            lb.style.color = Color.HSVToRGB(s * 0.6f % 1f, 0.85f, 1f);
                            float u = 1f + 0.06f * Mathf.Sin(s * 5f);
                            lb.style.scale = new Scale(new Vector2(u, u));
                        }).Every(33);
                    }
                    row.Add(lb);
                    scroll.Add(row);
                }
                cols.Add(scroll);
            }
            ItemArt art = null;
            if (!string.IsNullOrEmpty(itemId))
            {
                art = new ItemArt(itemId, 56f); art.AddToClassList("toast-art");
                // A failed result shows the item dimmed, and only good results can get an aura.
                if (!good) art.style.opacity = 0.55f;
                if (good && AuraOn(itemId, auraPlus)) AddAura(col, art, auraPlus);
                col.Add(art);
            }
            var bigL = new Label(big); bigL.AddToClassList("toast-big");
            // The tint colours the title, but a Special item's name colouring is applied after it
            // and takes over.
            if (tint.HasValue) bigL.style.color = tint.Value;
            bool special = !string.IsNullOrEmpty(itemId) && Items.RarityOf(itemId) == Rarity.스페셜;
            if (special) NameColor(bigL, Rarity.스페셜);
            bigL.pickingMode = PickingMode.Ignore; col.Add(bigL);
            if (!string.IsNullOrEmpty(small))
            {
                var sm = new Label(small); sm.AddToClassList("toast-small"); sm.pickingMode = PickingMode.Ignore; col.Add(sm);
            }
            var tap = new Label("눌러서 닫기"); tap.AddToClassList("toast-tap"); tap.pickingMode = PickingMode.Ignore; t.Add(tap);
            // Simple mode turns off the celebration here, but the else branch below can still run
            // Mourn.
            if (Simple) wow = 0;
            if (wow > 0) Celebrate(wow, c, t);
            // The else pairs with this whole condition, so Mourn runs for a broken result whenever
            // this branch does not.
            if (wow > 0 && special && _wowRays != null)
            {
                var ry = _wowRays.Q<Rays>();
                if (ry != null)
                {
                    IVisualElementScheduledItem rr = null;
                    // Every 66 ms the Special rays are given the Special colour again. The job
                    // stops once the rays leave the panel.
                    rr = ry.schedule.Execute(() =>
                    {
                        if (ry.panel == null) { rr.Pause(); return; }
                        ry.Tint = Rarities.Color(Rarity.스페셜);
                    }).Every(66);
                }
            }
            else if (mourn >= 0) Mourn(mourn, t, art, card, bigL, itemId);
            // The card is added after the celebration layers, so it sits above the background.
            // Then _wow is brought to the front so the burst particles draw over the card.
            _root.Add(t);
            _wow?.BringToFront();
            float t0 = Time.realtimeSinceStartup;
            // The near-zero duration in simple mode makes k reach 1 on the first tick, so the card
            // appears at full size at once.
            float dur = Simple ? 0.001f : wow > 0 ? 0.32f : 0.18f;
            float peak = wow >= 2 ? 1.22f : wow == 1 ? 1.12f : 1f;   // 튀어 오르는 정도
            IVisualElementScheduledItem job = null;
            job = t.schedule.Execute(() =>
            {
                float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / dur);
                // For the first 60% the scale eases from 0.6 to the peak along a quarter sine,
                // then moves linearly back to 1. With peak 1.22, k = 0.3 gives about 1.04 and k =
                // 0.8 gives 1.11.
                float sc = k < 0.6f ? Mathf.Lerp(0.6f, peak, Mathf.Sin(k / 0.6f * Mathf.PI * 0.5f))
                                    : Mathf.Lerp(peak, 1f, (k - 0.6f) / 0.4f);
                t.style.scale = new Scale(new Vector2(sc, sc));
                if (k >= 1f) job.Pause();
            }).Every(16);
        }
        /// <summary>연출 1~4단계 — 배경(베일·광선·글로우·별·가루)은 알림이 닫힐 때까지 돌고, 파편·링·플래시·흔들림은 1.5초.</summary>
        void Celebrate(int level, Color tint, VisualElement toast)
        {
            // Any running celebration is closed first, so only one plays at a time.
            CloseWow();
            // Clamped because level is used as the index into the Wow tables below.
            level = Mathf.Clamp(level, 1, 4);
            var gold = new Color(1f, 0.85f, 0.3f);
            var back = new VisualElement(); back.AddToClassList("wow-back"); back.pickingMode = PickingMode.Ignore;
            var veil = new VisualElement(); veil.AddToClassList("wow-veil"); veil.pickingMode = PickingMode.Ignore; back.Add(veil);
            float veilA = WowVeil[level];
            var rays = new Rays(WowRayN[level], WowRayA[level], tint);
            rays.AddToClassList("wow-rays"); rays.pickingMode = PickingMode.Ignore; back.Add(rays);
            Rays rays2 = null;
            if (level >= 2)
            {
                rays2 = new Rays(16, WowRay2A[level], gold);
                rays2.AddToClassList("wow-rays"); rays2.pickingMode = PickingMode.Ignore; back.Add(rays2);
            }
            var glow = new Glow(gold, WowGlowA[level]);
            glow.AddToClassList("wow-glow"); glow.pickingMode = PickingMode.Ignore; back.Add(glow);
            int starN = WowStars[level], dustN = WowDust[level];
            var stars = new Spark[starN];
            var starPh = new float[starN];
            var starSp = new float[starN];
            var dust = new VisualElement[dustN];
            var dustX = new float[dustN];
            var dustY = new float[dustN];
            var dustV = new float[dustN];
            var dustPh = new float[dustN];
            // The fixed seed gives the same backdrop every time. The burst below uses the unseeded
            // rnd, so the fragments differ on each run.
            var seeded = new System.Random(7);   // 배경 별·가루 배치는 매번 같다
            // Minimums of 380 by 640 keep the stars and dust spread out even if the root has not
            // been laid out yet.
            float w = Mathf.Max(380f, _root.layout.width);
            float h = Mathf.Max(640f, _root.layout.height);
            for (int i = 0; i < starN; i++)
            {
                var st = new Spark(2f + (float)seeded.NextDouble() * 3f);
                st.AddToClassList("wow-star"); st.pickingMode = PickingMode.Ignore;
                st.style.left = (float)seeded.NextDouble() * w;
                st.style.top = (float)seeded.NextDouble() * h;
                starPh[i] = (float)seeded.NextDouble() * 6.28f;
                starSp[i] = 1.5f + (float)seeded.NextDouble() * 2f;
                back.Add(st); stars[i] = st;
            }
            for (int i = 0; i < dustN; i++)
            {
                var p = new VisualElement(); p.AddToClassList("wow-p"); p.pickingMode = PickingMode.Ignore;
                float sz = 3f + (float)seeded.NextDouble() * 4f;
                p.style.width = sz; p.style.height = sz;
                p.style.borderTopLeftRadius = p.style.borderTopRightRadius =
                    p.style.borderBottomLeftRadius = p.style.borderBottomRightRadius = sz / 2f;
                p.style.backgroundColor = gold;
                dustX[i] = (float)seeded.NextDouble() * w;
                dustY[i] = (float)seeded.NextDouble() * h;
                dustV[i] = 12f + (float)seeded.NextDouble() * 20f;
                dustPh[i] = (float)seeded.NextDouble() * 6.28f;
                back.Add(p); dust[i] = p;
            }
            // back is stored in _wowRays so Toast can find its Rays and CloseWow can remove it,
            // and over is stored in _wow.
            _wowRays = back;
            _root.Add(back);
            var over = new VisualElement(); over.AddToClassList("wow"); over.pickingMode = PickingMode.Ignore;
            _wow = over;
            _root.Add(over);
            var rnd = new System.Random();
            int n = WowParts[level];
            var parts = new VisualElement[n];
            var vel = new Vector2[n];
            var spin = new float[n];
            var palette = new[] { tint, gold, Color.white, tint, new Color(1f, 0.55f, 0.25f) };
            for (int i = 0; i < n; i++)
            {
                var u = new VisualElement(); u.AddToClassList("wow-p");
                float sz = 4f + (float)rnd.NextDouble() * (3f + level * 1.2f);
                u.style.width = sz; u.style.height = sz;
                u.style.backgroundColor = palette[rnd.Next(palette.Length)];
                if (rnd.Next(3) == 0)   // 셋 중 하나는 동그랗게
                    u.style.borderTopLeftRadius = u.style.borderTopRightRadius =
                        u.style.borderBottomLeftRadius = u.style.borderBottomRightRadius = sz / 2f;
                u.pickingMode = PickingMode.Ignore;
                over.Add(u); parts[i] = u;
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Fragment speed at level 1 ranges from 250 to 550, and each level adds to both
                // ends. The -120 on the vertical velocity throws the fragments upward.
                float sp = 200f + level * 50f + (float)rnd.NextDouble() * (240f + level * 60f);
                vel[i] = new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp - 120f);
                spin[i] = ((float)rnd.NextDouble() - 0.5f) * 720f;
            }
            int ringN = WowRings[level];
            var rings = new VisualElement[ringN];
            for (int i = 0; i < ringN; i++)
            {
                var z = new VisualElement(); z.AddToClassList("wow-ring");
                z.style.borderTopColor = z.style.borderBottomColor =
                    z.style.borderRightColor = z.style.borderLeftColor = i % 2 == 1 ? gold : tint;
                z.pickingMode = PickingMode.Ignore;
                over.Add(z); rings[i] = z;
            }
            VisualElement flash = null;
            float flashA = WowFlash[level];
            if (flashA > 0f)
            {
                flash = new VisualElement(); flash.AddToClassList("wow-flash"); flash.pickingMode = PickingMode.Ignore;
                over.Add(flash);
            }
            var c = new Vector2(_root.layout.width / 2f, _root.layout.height * 0.36f + 80f);   // 알림이 배치되기 전 임시 중심
            bool placed = false;
            float t0 = Time.realtimeSinceStartup;
            _wowJob = over.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - t0;
                // The provisional centre is swapped, once only, for the card's real centre as soon
                // as the card has a width.
                if (!placed && toast.layout.width > 0f) { c = RootCenterOf(toast); placed = true; }
                BackStep(t, c, veilA, rays, rays2, glow, stars, starPh, starSp, dust, dustX, dustY, dustV, dustPh, level);
                const float life = 1.5f;
                float k = Mathf.Clamp01(t / life);
                for (int i = 0; i < n; i++)
                {
                    var st = parts[i].style;
                    st.left = c.x + vel[i].x * t;
                    // A 450 px/s² downward pull makes the fragments rise and then fall. Opacity
                    // fades with k squared and reaches zero at 1.5 s.
                    st.top = c.y + vel[i].y * t + 450f * t * t;   // 중력
                    st.rotate = new Rotate(new Angle(spin[i] * t));
                    st.opacity = 1f - k * k;
                }
                for (int i = 0; i < ringN; i++)
                {
                    // The rings start 0.14 s apart and each expands for 0.9 s, so ring 2 runs from
                    // 0.28 s to 1.18 s. At level 4 the final scale is 0.15 + 2.4 + 2.4 = 4.95.
                    float rk = Mathf.Clamp01((t - i * 0.14f) / 0.9f);
                    float rs = 0.15f + rk * (2.4f + level * 0.6f);
                    var st = rings[i].style;
                    st.left = c.x - 60f;
                    st.top = c.y - 60f;
                    st.scale = new Scale(new Vector2(rs, rs));
                    // A ring is invisible before it starts and then fades from 0.9 to 0.
                    st.opacity = rk <= 0f ? 0f : (1f - rk) * 0.9f;
                }
                // The flash fades at 1.6 per second, so a starting alpha of 0.8 is gone by 0.5 s.
                if (flash != null) flash.style.opacity = Mathf.Max(0f, flashA - t * 1.6f);
                // At level 3 and above the root shakes for 0.4 s. The offset starts at up to 5 px,
                // or 7 px at level 4, and shrinks linearly to zero. On every other tick the offset
                // is reset to zero.
                if (level >= 3 && t < 0.4f)   // 화면 흔들림
                {
                    float shake = (0.4f - t) / 0.4f * (level >= 4 ? 7f : 5f);
                    _root.style.translate = new Translate(((float)rnd.NextDouble() - 0.5f) * 2f * shake,
                                                          ((float)rnd.NextDouble() - 0.5f) * 2f * shake);
                }
                else _root.style.translate = new Translate(0f, 0f);
                // After 1.5 s the burst layer is removed and a slower 33 ms loop keeps only the
                // background moving. s0 is set back by t so the background's time carries on
                // without a jump.
                if (t >= life)
                {
                    over.RemoveFromHierarchy();
                    // The field is cleared only if it still points at this layer, so a newer
                    // celebration is not lost.
                    if (_wow == over) _wow = null;
                    _wowJob = null;
                    IVisualElementScheduledItem spinJob = null;
                    float s0 = Time.realtimeSinceStartup - t;
                    spinJob = back.schedule.Execute(() =>
                    {
                        if (back.panel == null) { spinJob.Pause(); return; }
                        BackStep(Time.realtimeSinceStartup - s0, c, veilA, rays, rays2, glow, stars, starPh, starSp, dust, dustX, dustY, dustV, dustPh, level);
                    }).Every(33);
                    // The new loop is stored in _wowJob, so CloseWow pauses it instead of the
                    // finished burst job.
                    _wowJob = spinJob;
                }
            }).Every(16);
        }
        /// <summary>
        /// Pauses whichever job is current and removes both layers. The root offset is also reset,
        /// in case the close happens in the middle of a shake.
        /// </summary>
        void CloseWow()
        {
            _wowJob?.Pause(); _wowJob = null;
            _wow?.RemoveFromHierarchy(); _wow = null;
            _wowRays?.RemoveFromHierarchy(); _wowRays = null;
            _root.style.translate = new Translate(0f, 0f);
        }
    }
}
