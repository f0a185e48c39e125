/*
 * Builds the title section of the chat window: coloured title tags, their animations and the sheet
 * where titles are listed, claimed and equipped. TitleTag makes a tag and hands tier 3 and 4 tags
 * to AnimateTag; tier 5 tags go through AnimateSpecial, which picks a per-title effect. Most
 * effects run on FxLoop, a repeating scheduler job, and spawn short-lived FxSpark particles; every
 * job checks the tag's panel and pauses once the tag is detached. OpenTitleSheet and OpenTitles
 * rebuild the whole sheet from _s.titles on every tab change, claim or equip. RewardText, Compact
 * and FillEmptyCells are small text and grid helpers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using Rng = System.Random;
using JsonUtility = UnityEngine.JsonUtility;
using Time = UnityEngine.Time;
using Mathf = UnityEngine.Mathf;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---------------- 칭호 ----------------

        // 칭호 태그를 모든 화면에서 같은 모양으로 — 등급 색 바탕 + 앞뒤 간격.
        // 칭호 태그 이펙트 — 상위 칭호의 태그가 살아 있게 움직인다.

        VisualElement TitleTag(string name, int tier, bool big = false, bool anim = true)
        {
            // The tag is a plain element with a white label on the tier colour. The label ignores
            // picking, so clicks land on the tag or the row holding it. Tiers below 3 return here
            // static; anim false also returns a static tag, for any tier.
            var tg = new VisualElement();
            tg.AddToClassList("title-tag");
            if (big) tg.AddToClassList("title-tag-big");
            var lb = new Label(name);
            lb.AddToClassList("title-tag-txt");
            lb.pickingMode = PickingMode.Ignore;
            tg.Add(lb);
            tg.style.backgroundColor = TierColor(tier);
            lb.style.color = Color.white;
            // Both branches give 12, so big does not change the label size here; only tier 3 and
            // above get the bold font.
            if (tier >= 3) { lb.style.fontSize = big ? 12f : 12f; lb.style.unityFontDefinition = BoldFont; }
            // Every effect below rewrites backgroundColor on its own ticks, replacing the
            // TierColor set above.
            if (!anim) return tg;
            // 1~2등급은 넘치는 수식이 없다 — 가만히 둔다.
            if (tier >= 5) AnimateSpecial(tg, lb, name);
            else if (tier >= 3) AnimateTag(tg, lb, tier);
            return tg;
        }

        // 전설(5등급) — 칭호마다 다른 움직임. 목록에 없는 칭호는 은은한 반짝임.

        void AnimateSpecial(VisualElement tg, Label lb, string name)
        {
            // Matching is exact string equality on the displayed name. Any tier 5 name not listed
            // falls to the default: AnimateSpecialTag's bursts.
            switch (name)
            {
                case "불사의 곡괭이": FxEmbers(tg, lb); break;
                case "광산의 유령": FxGhost(tg, lb); break;
                case "채굴 마스터": FxSweep(tg, lb); break;
                case "전설의 광부": FxRainbow(tg, lb); break;
                case "불타는 손": FxFire(tg, lb); break;
                case "행운아": FxLucky(tg, lb); break;
                case "천재": FxLightning(tg, lb); break;
                case "탐욕": FxCoins(tg, lb); break;
                case "블록 광부": FxSteve(tg, lb); break;
                case "자격": FxStorm(tg, lb); break;
                case "슈퍼스타": FxStars(tg, lb); break;
                case "완벽한 균형": FxEcg(tg, lb); break;
                case "4차원": FxWarp(tg, lb); break;
                case "용의 천적": FxDragon(tg, lb); break;
                case "보물에 홀린 자": FxRing(tg, lb); break;
                case "거래왕": FxAgamotto(tg, lb); break;
                case "탐굴가": FxAbyss(tg, lb); break;
                case "음속": FxSonic(tg, lb); break;
                case "명탐정": FxKick(tg, lb); break;
                case "해적왕 지망생": FxSea(tg, lb); break;
                case "바리스타": FxCoffee(tg, lb); break;
                default: AnimateSpecialTag(tg); break;
            }
        }

        /// <summary>
        /// The job is captured by its own lambda so the lambda can pause itself. The lambda first
        /// runs on a later scheduler tick, after job has been assigned. The step gets
        /// Time.realtimeSinceStartup, which is unscaled real time, so effects keep running when
        /// timeScale changes. The default 33 ms is about 30 steps a second. Once the tag leaves its
        /// panel the job pauses and nothing here resumes it, so reattaching the same tag does not
        /// restart the effect.
        /// </summary>
        static void FxLoop(VisualElement tg, Action<float> step, long everyMs = 33)
        {
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() =>
            {
                if (tg.panel == null) { job.Pause(); return; }
                step(Time.realtimeSinceStartup);
            }).Every(everyMs);
        }

        // 작은 입자 하나 — 떠오르거나 떨어지며 사라진다.

        static void FxSpark(VisualElement tg, float x, float y, float vx, float vy,
                            float life, Color col, float size = 4f, bool round = true)
        {
            // Motion is linear because a * life is the elapsed time in seconds, which makes vx and
            // vy pixels per second. Opacity is 1 - a². Example: life 0.9 at 0.45 s gives a = 0.5,
            // an offset of (vx*0.45, vy*0.45) and an opacity of 0.75.
            var sp = new VisualElement();
            sp.AddToClassList("tag-spark");
            sp.pickingMode = PickingMode.Ignore;
            sp.style.width = sp.style.height = size;
            sp.style.backgroundColor = col;
            // With round false, all four corner radii are set to zero.
            if (!round)
            {
                sp.style.borderTopLeftRadius = sp.style.borderTopRightRadius =
                    sp.style.borderBottomLeftRadius = sp.style.borderBottomRightRadius = 0f;
            }
            tg.Add(sp);
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem fly = null;
            fly = tg.schedule.Execute(() =>
            {
                float a = (Time.realtimeSinceStartup - t0) / life;
                // Reaching the end of the lifetime, or losing the panel, both removes the element
                // and stops its 16 ms job, so sparks do not pile up.
                if (a >= 1 || tg.panel == null) { sp.RemoveFromHierarchy(); fly.Pause(); return; }
                sp.style.left = x + vx * a * life;
                sp.style.top = y + vy * a * life;
                sp.style.opacity = 1 - a * a;
            }).Every(16);
        }

        // 불사의 곡괭이 🔥 — 붉은 바탕이 끓고 불똥이 튄다.

        void FxEmbers(VisualElement tg, Label lb)
        {
            // Seeding with the element's hash gives each tag its own random sequence. last lives
            // in the closure, so an ember spawns at most every 0.22 s, and only after layout has
            // given the tag a width. Embers rise at 18–32 px/s for 0.9 s, about 16–29 px.
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.86f, 0.8f);
            float last = 0f;
            FxLoop(tg, t =>
            {
                // w swings between 0 and 1 with a period of 2π/2.1, about 3 s, and blends the two
                // reds.
                float w = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);
                tg.style.backgroundColor = Color.Lerp(new Color(0.23f, 0.06f, 0.06f), new Color(0.48f, 0.11f, 0.11f), w);
                if (t - last > 0.22f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width, H = tg.layout.height;
                    FxSpark(tg, (float)rnd.NextDouble() * W, H - 3f,
                        (float)(rnd.NextDouble() - 0.5) * 10f, -18f - (float)rnd.NextDouble() * 14f,
                        0.9f, rnd.NextDouble() < 0.5 ? new Color(1f, 0.45f, 0.1f) : new Color(1f, 0.75f, 0.2f), 3f);
                }
            });
        }

        // 광산의 유령 👻 — 옅은 바탕이 숨쉬고, 입김이 새어 나온다.

        void FxGhost(VisualElement tg, Label lb)
        {
            // One w drives both colour and opacity (0.55–1), so the tag fades as it darkens. Every
            // 0.5 s a 6 px puff starts in the left 60% at 70% height. It drifts 14 px/s right and
            // 9 px/s up for 1.4 s, about 20 px right and 13 px up.
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(0.87f, 0.9f, 1f);
            float last = 0f;
            FxLoop(tg, t =>
            {
                float w = 0.5f + 0.5f * Mathf.Sin(t * 1.4f);
                tg.style.backgroundColor = Color.Lerp(new Color(0.17f, 0.18f, 0.27f), new Color(0.3f, 0.33f, 0.5f), w);
                tg.style.opacity = 0.55f + 0.45f * w;
                if (t - last > 0.5f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width, H = tg.layout.height;
                    FxSpark(tg, (float)rnd.NextDouble() * W * 0.6f, H * 0.7f, 14f, -9f,
                        1.4f, new Color(1f, 1f, 1f, 0.55f), 6f);
                }
            });
        }

        // 채굴 마스터 ⛏ — 금빛 바탕 위로 빛 띠가 지나간다.

        void FxSweep(VisualElement tg, Label lb)
        {
            lb.style.color = new Color(1f, 0.95f, 0.7f);
            tg.style.backgroundColor = new Color(0.42f, 0.3f, 0.02f);
            // Hidden overflow clips the tall, rotated band to the tag's box.
            tg.style.overflow = Overflow.Hidden;
            var band = new VisualElement();
            band.AddToClassList("tag-spark");
            band.pickingMode = PickingMode.Ignore;
            band.style.width = 10f;
            band.style.height = 40f;
            band.style.top = -10f;
            band.style.backgroundColor = new Color(1f, 1f, 0.85f, 0.35f);
            band.style.rotate = new Rotate(new Angle(18f));
            tg.Add(band);
            FxLoop(tg, t =>
            {
                float W = tg.layout.width;
                // Before the first layout the width is 0 and the band position would be
                // meaningless.
                if (W <= 0) return;
                // ph is the fraction of a 2.4 s cycle. Clamp01(ph*1.6) reaches 1 at ph 0.625, so
                // the band crosses during the first 62.5% and is hidden from 0.62 on. Example with
                // W = 60: at ph 0.3, left = -14 + 84*0.48 ≈ 26.3.
                float ph = t % 2.4f / 2.4f;
                band.style.left = -14f + (W + 24f) * Mathf.Clamp01(ph * 1.6f);
                band.style.opacity = ph < 0.62f ? 1f : 0f;
                tg.style.backgroundColor = Color.Lerp(
                    new Color(0.42f, 0.3f, 0.02f), new Color(0.6f, 0.45f, 0.08f), 0.5f + 0.5f * Mathf.Sin(t * 1.8f));
            });
        }

        // 전설의 광부 ⛏ — 무지개가 흐르고 반짝임이 떠다닌다.

        void FxRainbow(VisualElement tg, Label lb)
        {
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = Color.white;
            float last = 0f;
            FxLoop(tg, t =>
            {
                // The hue advances 0.12 per second, so the background runs through the full
                // rainbow about every 8.3 s.
                tg.style.backgroundColor = Color.HSVToRGB((t * 0.12f) % 1f, 0.7f, 0.85f);
                if (t - last > 0.35f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width, H = tg.layout.height;
                    FxSpark(tg, (float)rnd.NextDouble() * W, (float)rnd.NextDouble() * H,
                        0f, -6f, 0.6f, Color.white, 3f);
                }
            });
        }

        // 불타는 손 ⛏ — 밝은 바탕이 일렁이며 불꽃이 솟는다.

        void FxFire(VisualElement tg, Label lb)
        {
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.97f, 0.85f);
            float last = 0f;
            FxLoop(tg, t =>
            {
                // A new random blend is drawn on every 33 ms tick, so the background flickers
                // instead of pulsing smoothly.
                float n = (float)rnd.NextDouble();
                tg.style.backgroundColor = Color.Lerp(new Color(0.76f, 0.25f, 0.05f), new Color(0.98f, 0.45f, 0.09f), 0.4f + 0.6f * n);
                if (t - last > 0.11f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width, H = tg.layout.height;
                    // Flames spawn every 0.11 s, kept 2 px from each side edge. They rise 34–54
                    // px/s for 0.5 s, about 17–27 px.
                    FxSpark(tg, 2f + (float)rnd.NextDouble() * (W - 4f), H - 2f,
                        (float)(rnd.NextDouble() - 0.5) * 8f, -(34f + (float)rnd.NextDouble() * 20f),
                        0.5f, rnd.NextDouble() < 0.4 ? new Color(1f, 0.9f, 0.3f) : new Color(1f, 0.55f, 0.1f), 3f);
                }
            });
        }

        // 행운아 🍀 — 초록 바탕에 금빛 반짝임이 스친다.

        void FxLucky(VisualElement tg, Label lb)
        {
            // The background is set once. Sparks have zero velocity, so each one fades in place
            // over 0.7 s, at most one every 0.45 s.
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(0.95f, 1f, 0.9f);
            tg.style.backgroundColor = new Color(0.09f, 0.4f, 0.2f);
            float last = 0f;
            FxLoop(tg, t =>
            {
                if (t - last > 0.45f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width, H = tg.layout.height;
                    FxSpark(tg, (float)rnd.NextDouble() * W, (float)rnd.NextDouble() * H, 0f, 0f, 0.7f, new Color(1f, 0.85f, 0.25f));
                }
            });
        }

        // 천재 💡 — 전기가 튄다.

        void FxLightning(VisualElement tg, Label lb)
        {
            // next starts at 1.2 s of real time since startup, so on a tag created later the first
            // strike fires on the first tick. After that, strikes come 1.2–3.4 s apart.
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(0.9f, 0.95f, 1f);
            float next = 1.2f, flashUntil = 0f;
            FxLoop(tg, t =>
            {
                if (t >= next)
                {
                    // Each strike flashes for 0.09 s and drops a 2 px square spark, which falls 22
                    // px/s for 0.25 s, about 5.5 px.
                    flashUntil = t + 0.09f;
                    next = t + 1.2f + (float)rnd.NextDouble() * 2.2f;
                    if (tg.layout.width > 0f)
                    {
                        float W = tg.layout.width;
                        FxSpark(tg, (float)rnd.NextDouble() * W, -3f, 0f, 22f, 0.25f, Color.white, 2f, round: false);
                    }
                }
                // During the flash the colours swap: a light background and a dark label. Both are
                // reset on every tick.
                bool fl = t < flashUntil;
                tg.style.backgroundColor = fl ? new Color(0.55f, 0.75f, 1f) : new Color(0.12f, 0.23f, 0.55f);
                lb.style.color = fl ? new Color(0.1f, 0.15f, 0.35f) : new Color(0.9f, 0.95f, 1f);
            });
        }

        // 탐욕 🪙 — 동전이 떨어진다.

        void FxCoins(VisualElement tg, Label lb)
        {
            // Coins start 4 px above the tag and fall 14–24 px/s for 1.1 s, about 15–26 px, with a
            // slight sideways drift.
            var rnd = new Rng(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.83f, 0.3f);
            tg.style.backgroundColor = new Color(0.07f, 0.07f, 0.09f);
            float last = 0f;
            FxLoop(tg, t =>
            {
                if (t - last > 0.3f && tg.layout.width > 0f)
                {
                    last = t;
                    float W = tg.layout.width;
                    FxSpark(tg, (float)rnd.NextDouble() * W, -4f,
                        (float)(rnd.NextDouble() - 0.5) * 6f, 14f + (float)rnd.NextDouble() * 10f,
                        1.1f, new Color(1f, 0.8f, 0.2f));
                }
            });
        }

        // 그 밖의 전설 칭호 — 은은한 반짝임을 얹어 넘치지 않게.

        void AnimateSpecialTag(VisualElement tg)
        {
            // Every 380 ms this starts a burst of 10 particles at a random point, all in one
            // random fully bright hue. Each burst runs its own 16 ms job for 0.55 s, so
            // consecutive bursts overlap and up to about 20 particles exist at once. The outer job
            // stops when the tag is detached; each inner job removes its own particles.
            var rnd = new Rng(tg.GetHashCode());
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() =>
            {
                if (tg.panel == null) { job.Pause(); return; }
                float W = tg.layout.width, H = tg.layout.height;
                // Before layout there is no area to place a burst, so this tick is skipped.
                if (W <= 0) return;
                float cx = (float)rnd.NextDouble() * W, cy = (float)rnd.NextDouble() * H;
                Color col = Color.HSVToRGB((float)rnd.NextDouble(), 0.75f, 1f);
                const int N = 10;
                var bits = new VisualElement[N];
                var ang = new float[N];
                for (int i = 0; i < N; i++)
                {
                    var sp = new VisualElement();
                    sp.AddToClassList("tag-spark");
                    sp.style.backgroundColor = col;
                    sp.pickingMode = PickingMode.Ignore;
                    // The base angles are spaced 2π/10, 36°, apart, plus up to 0.4 rad of jitter,
                    // so the ring stays roughly even.
                    ang[i] = i * Mathf.PI * 2 / N + (float)rnd.NextDouble() * 0.4f;
                    bits[i] = sp;
                    tg.Add(sp);
                }
                float t0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem fly = null;
                fly = tg.schedule.Execute(() =>
                {
                    float f = (Time.realtimeSinceStartup - t0) / 0.55f;
                    if (f >= 1 || tg.panel == null)
                    {
                        foreach (var s in bits) s.RemoveFromHierarchy();
                        fly.Pause(); return;
                    }
                    // Distance grows with √f, fast at first and easing out, from 4 px to 20 px at
                    // the end. Opacity falls as 1 - f².
                    float dist = 4f + 16f * Mathf.Sqrt(f);
                    for (int i = 0; i < N; i++)
                    {
                        bits[i].style.left = cx + Mathf.Cos(ang[i]) * dist - 2f;
                        bits[i].style.top = cy + Mathf.Sin(ang[i]) * dist - 2f;
                        bits[i].style.opacity = 1 - f * f;
                    }
                }).Every(16);
            }).Every(380);
        }

        // 낮은 등급 칭호 — 3등급부터 바탕이 숨 쉬고, 4등급부터 테두리에 빛이 돈다.
        void AnimateTag(VisualElement tg, Label lb, int tier)
        {
            // hi is gold for tier 4 and purple for tier 3. The 1 px border is added here, for
            // these tiers only.
            Color baseC = TierColor(tier);
            Color hi = tier >= 4 ? new Color(1f, 0.86f, 0.25f) : new Color(0.83f, 0.55f, 1f);
            tg.style.borderTopWidth = tg.style.borderBottomWidth =
                tg.style.borderLeftWidth = tg.style.borderRightWidth = 1f;
            // A phase of 0–0.99 s from the name's hash shifts each tag's pulse, so tags with
            // different names do not pulse in step.
            float phase = (Mathf.Abs((lb.text ?? "").GetHashCode()) % 100) * 0.01f;
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() =>
            {
                if (tg.panel == null) { job.Pause(); return; }
                float now = Time.realtimeSinceStartup + phase;
                // Tier 4 pulses at 4.2 rad/s, about 1.5 s per cycle; tier 3 at 3 rad/s, about 2.1
                // s.
                float wave = 0.5f + 0.5f * Mathf.Sin(now * (tier >= 4 ? 4.2f : 3f));
                // The background moves at most 35% of the way toward hi at the peak.
                Color c = Color.Lerp(baseC, hi, wave * 0.35f);
                tg.style.backgroundColor = c;
                // 테두리가 한 바퀴 도는 대신 눈에 띄게 깜박인다.
                var bc = new Color(1f, 1f, 1f, 0.25f + wave * 0.65f);
                tg.style.borderTopColor = tg.style.borderBottomColor =
                    tg.style.borderLeftColor = tg.style.borderRightColor = bc;
                // Only tier 4 tints the label; tier 3 keeps the white set in TitleTag.
                if (tier >= 4) lb.style.color = Color.Lerp(Color.white, new Color(1f, 0.97f, 0.8f), wave);
            }).Every(33);
        }
        // 보상 — "이름 ×개수"를 " + "로 잇는다.

        static string RewardText(RewardItem[] rw) => rw == null ? "" :
            string.Join(" + ", Array.ConvertAll(rw, x => Items.NameOf(x.id) + (x.n > 1 ? " ×" + x.n : "")));

        // 만 단위로 줄인 숫자 — 868200 → "86.8만".

        static string Compact(long v)
        {
            // The value is divided as a float and formatted with "0.#", one rounded decimal.
            // Example: 123456789 gives "1.2억", and 99999 gives 9.9999, shown as "10만". Below
            // 10000, N0 adds the culture's thousands separator.
            return v >= 100000000 ? (v / 100000000f).ToString("0.#") + "억"
                 : v >= 10000 ? (v / 10000f).ToString("0.#") + "만" : v.ToString("N0");
        }

        // 빈 칸으로 7칸 줄을 채운다 — 비어 있는 자리를 보여 준다.

        static void FillEmptyCells(VisualElement grid, int shown, int minCells)
        {
            // shown is rounded up to a whole number of 7-cell rows, with minCells as the floor.
            // Example: shown 9 rounds to 14, and minCells 21 raises it to 21, so 12 empty cells
            // are added. minCells is used as given and is not rounded to a full row.
            int total = Math.Max(minCells, (shown + 6) / 7 * 7);
            for (int i = (total - shown); i > 0; i--)
            {
                var e = new VisualElement();
                e.AddToClassList("bag-cell2"); e.AddToClassList("bag-cell2-empty");
                e.pickingMode = PickingMode.Ignore;
                grid.Add(e);
            }
        }

        // ---------------- 칭호 ----------------

        void OpenTitleSheet()
        {
            // It stores itself in _reopen so the sheet can be rebuilt through that field. Every
            // tab click, claim and equip here calls it again, rebuilding the whole sheet rather
            // than patching rows.
            OpenSheet("칭호", null);
            _reopen = OpenTitleSheet;
            OpenTitles();
        }


        // 칭호 목록에서 등급별 카운트를 센다(새로고침마다 변하니 캐시하지 않음).

        void OpenTitles()
        {
            // Until the title data arrives, only a loading hint is shown. Nothing here retries;
            // the sheet has to be opened again.
            var tv = _s.titles;
            if (tv == null || tv.list == null)
            { _sheetBody.Add(HintRow("칭호를 불러오는 중…")); return; }

            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("rank-tabs");
            tabs.style.marginTop = 2;
            bool any = false;
            // Tiers are walked from 5 down to 0, so the highest tier's tab comes first, and tiers
            // with no titles get no tab. The first tab built becomes the selection only when
            // _titleTab is outside 0..5.
            for (int t = 5; t >= 0; t--)
            {
                int total = 0, got = 0;
                foreach (var q in tv.list)
                    if (q.tier == t) { total++; if (q.got) got++; }
                if (total == 0) continue;
                if (!any) { any = true; if (_titleTab < 0 || _titleTab > 5) _titleTab = t; }
                // A for loop shares t across all iterations, so the button needs its own copy;
                // capturing t would give every tab -1.
                int at = t;
                // The text is the tier name followed by owned/total, for example 3 of 7 shown as
                // "3/7".
                var tb = new Button(() => { _titleTab = at; OpenTitleSheet(); }) { text = TierNames[t] + " " + got + "/" + total };
                tb.AddToClassList("bag-tab");
                if (_titleTab == t) tb.AddToClassList("bag-tab-on");
                tb.style.color = TierColor(t);
                // 받을 칭호가 기다리면 탭 옆에 점을 붙인다.
                bool goldReady = false;
                // A title is claimable when ok is set and got is not. A tab with one gets a
                // tier-dot beside it, and the extra right padding leaves space for the dot inside
                // the wrapper.
                foreach (var q in tv.list) if (q.tier == t && q.ok && !q.got) { goldReady = true; break; }
                if (!goldReady) tabs.Add(tb);
                else
                {
                    tb.style.paddingRight = 15;
                    var box = new VisualElement(); box.style.flexShrink = 0;
                    box.Add(tb);
                    var d = new VisualElement(); d.AddToClassList("tier-dot"); d.pickingMode = PickingMode.Ignore;
                    box.Add(d);
                    tabs.Add(box);
                }
            }
            _sheetBody.Add(tabs);

            // This loop draws only the tier matching _titleTab; the other tiers are skipped.
            for (int t = 5; t >= 0; t--)
            {
                if (t != _titleTab) continue;
                bool any2 = false;
                foreach (var q in tv.list) if (q.tier == t) { any2 = true; break; }
                if (!any2) continue;

                var hd = new VisualElement(); hd.AddToClassList("title-tier");
                var tn = new Label(TierNames[t]); tn.AddToClassList("title-tier-name");
                tn.style.color = TierColor(t); hd.Add(tn);
                RewardItem[] rw = null;
                // The header shows the reward of the first title in this tier as the tier's
                // reward.
                foreach (var q in tv.list) if (q.tier == t) { rw = q.reward; break; }
                var rewLb = new Label("보상  " + RewardText(rw));
                rewLb.AddToClassList("title-tier-reward");
                hd.Add(rewLb);
                _sheetBody.Add(hd);

                var grid = new VisualElement(); grid.AddToClassList("title-list");
                foreach (var q in tv.list)
                {
                    if (q.tier != t) continue;
                    var row = new VisualElement(); row.AddToClassList("title-row");
                    bool on = q.id == tv.title;
                    // A row looks locked only when the title is neither reachable nor owned.
                    if (!q.ok && !q.got) row.AddToClassList("title-locked");
                    if (on) row.AddToClassList("title-on");
                    row.Add(TitleTag(q.name, q.tier, big: true));

                    // For tiers 3 and up, an unreached title hides its description as "???". When
                    // the goal is above 1, its progress appears as a bar instead of numbers.
                    bool secret = q.tier >= 3 && !q.ok && !q.got;
                    var col = new VisualElement(); col.AddToClassList("title-col");
                    string desc = secret ? "???" : q.desc;
                    // Progress is capped at the goal and compacted, so a current value of 12000
                    // against a goal of 10000 reads "1만/1만".
                    if (!secret && !q.got && q.goal > 0) desc += "  " + Compact(System.Math.Min(q.cur, q.goal)) + "/" + Compact(q.goal);
                    if (on) desc += " · 달고 있음";
                    var dl = new Label(desc); dl.AddToClassList("title-desc"); col.Add(dl);
                    if (secret && q.goal > 1)
                    {
                        // Example: cur 3 and goal 8 give 0.375, a fill width of 37.5% and the
                        // label "37%", since it is floored.
                        float pct = Mathf.Clamp01(q.goal > 0 ? (float)q.cur / q.goal : 0f);
                        var frame = new VisualElement(); frame.AddToClassList("title-bar");
                        var fill = new VisualElement(); fill.AddToClassList("title-fill");
                        fill.style.width = Length.Percent(pct * 100f);
                        frame.Add(fill);
                        var pctl = new Label(Mathf.FloorToInt(pct * 100f) + "%"); pctl.AddToClassList("title-pct");
                        frame.Add(pctl);
                        col.Add(frame);
                    }
                    row.Add(col);

                    // A local copy of the id lets the button and click lambdas keep this row's id.
                    string id = q.id;
                    if (q.ok && !q.got)
                    {
                        // 기다리는 칭호 — 바깥을 금빛 같은 틀로 감싸고, '받기'를 품고 오른쪽에 버튼으로 붙는다.
                        row.AddToClassList("title-ready");
                        // The claim and a sheet rebuild are both handed to Act, so the row and tab
                        // states are redrawn from fresh data.
                        var go = new Button(() => Act(() => _chat.TitleClaim(id), () => OpenTitleSheet())) { text = "받기" };
                        go.AddToClassList("title-get");
                        row.Add(go);
                    }
                    else if (q.got)
                    {
                        // Clicking an owned row toggles it. If it is already worn, an empty string
                        // goes to SetTitle; otherwise this id does. on is fixed when the row is
                        // built, which holds because the sheet is rebuilt afterwards.
                        // StopPropagation keeps the click from reaching handlers on parent
                        // elements.
                        row.RegisterCallback<ClickEvent>(_ =>
                        {
                            _.StopPropagation();
                            Act(() => _chat.SetTitle(on ? "" : id), () => OpenTitleSheet());
                        });
                    }
                    grid.Add(row);
                }
                _sheetBody.Add(grid);
            }
        }
    }
}
