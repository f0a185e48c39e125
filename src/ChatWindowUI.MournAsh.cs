using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App {
    // 메인 게임 화면 — design 2.jsx Mobile.2. [채팅|허브|거래소|창고] + 보스 배너 + 채팅/상세/토스트 + 하단 탭.
    // design/1.jsx·2.jsx 1:1 포팅. 단일 여백 --pad(16). 노란 경계선 카드는 semi 톤(#ffd6004d).
    public partial class ChatWindowUI : MonoBehaviour {
        // ─────────────────────────────────────────────────────────────
        // 획득 연출 — design/items.html ④ 강화 파괴 재현.
        //   점 흔들기(떨림→짧게 멈춤→펑, "끌끌…콰쾅") → 폰 번쩍+흔들림 → 유물 카드 폭발+화염 →
        //   카드 속 이미지가 검게 타서 꺼지고 잔불 한 점 → 떠오르는 먼지 → 검·방패 실루엣.
        //   "아이템이 사라지지 않게" — 그 검은색을 '그 아이템의 그 자리 모양'으로 남긴다.
        // ─────────────────────────────────────────────────────────────
        void MournAsh(VisualElement back, VisualElement over, VisualElement toast,
                      VisualElement art, VisualElement card, Label big, string itemId = null) {
            var rnd = _mournRnd;
            // Floors of 380×640 keep the initial fallback centre on screen before _root has been
            // laid out.
            float W = Mathf.Max(380f, _root.layout.width);
            float H = Mathf.Max(640f, _root.layout.height);

            // ① 화면·폰이 붉게 번쩍 + 5px 흔들림 그림자 — 손상·점화 표시
            var veil = new VisualElement();
            veil.AddToClassList("wow-veil"); veil.style.backgroundColor = new Color(0.03f, 0.016f, 0.008f);
            veil.pickingMode = PickingMode.Ignore; back.Add(veil);

            // ② 폰 가장자리의 짙은 화염 후광 (그 자리에서 맥박)
            var fire = new Glow(new Color(1f, 0.55f, 0.15f), 0.9f);
            fire.AddToClassList("wow-glow"); fire.style.scale = new Scale(new Vector2(1.6f, 1.6f));
            fire.pickingMode = PickingMode.Ignore; back.Add(fire);

            // ③ "펑!" 순간의 하얀 섬광
            var flash = new VisualElement();
            flash.AddToClassList("wow-flash");
            flash.style.backgroundColor = new Color(1f, 0.5f, 0.12f);
            flash.pickingMode = PickingMode.Ignore; over.Add(flash);

            // 유물 카드가 불탐 — 노란 테두리에 붉은 기, 타고 남은 글자는 붉게
            var g = new Color(0.94f, 0.55f, 0f);   // 유물(gold)
            if (card != null) {
                card.style.backgroundColor = new Color(0.09f, 0.086f, 0.10f);
                // A 2px border gives the per-tick glow colour something to show on.
                card.style.borderLeftWidth = card.style.borderRightWidth = card.style.borderTopWidth = card.style.borderBottomWidth = 2;
            }
            if (big != null) big.style.color = g;
            // ToList takes a snapshot of the matching labels before their styles change.
            foreach (var l in toast.Query<Label>(null, "toast-small").ToList()) l.style.color = new Color(0.6f, 0.6f, 0.6f);
            foreach (var l in toast.Query<Label>(null, "toast-tap").ToList()) l.style.color = new Color(0.45f, 0.42f, 0.4f);

            // ④ 그 아이템의 '검은색' — **칸은 오른쪽 도장처럼 정상 그대로 두고**, 아바타(✦ 등)만 검게 번쩍해 파편화한다.
            //   (예전엔 칸 전체가 어둡게 덮여 칸까지 꺼졌다.) 칸 배경·이름·시세·목표값은 건드리지 않는다.
            //   실루엣은 아바타 영역에만 — 이름·목표값·가격을 덮지 않도록 art 좌표에 맞춰 둔다.
            var burnt = new VisualElement();
            burnt.AddToClassList("wow-burnt"); burnt.pickingMode = PickingMode.Ignore; over.Add(burnt);
            // Without an itemId or a silhouette, burnt keeps whatever background its stylesheet
            // gives it.
            var shape = itemId != null ? ItemArt.Silhouette(itemId) : null;
            VisualElement silImg = null;
            if (shape != null) {
                // A clear background means only the tinted silhouette inside shows as char.
                burnt.style.backgroundColor = Color.clear;
                burnt.style.overflow = Overflow.Hidden;
                silImg = new VisualElement();
                // The 2px left offset matches the 2px margin the tick adds on each side of burnt
                // (left = c.x - artW/2 - 2, width artW + 4), so the silhouette lines up with art.
                silImg.style.position = Position.Absolute; silImg.style.left = 2f;
                silImg.style.backgroundImage = new StyleBackground(shape);
                silImg.style.unityBackgroundImageTintColor = new Color(0.12f, 0.09f, 0.09f);
                silImg.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                silImg.pickingMode = PickingMode.Ignore; burnt.Add(silImg);
            }

            // ⑤ 이글거리는 아주 짙은 붉은 잔불 (실루엣 가장자리를 채운다)
            var ember = new VisualElement();
            ember.AddToClassList("wow-ember"); ember.pickingMode = PickingMode.Ignore; over.Add(ember);

            // ⑥ 화염 — 하단·바닥치기 등의 낙하파편이 타며 짙은 붉은 불길. ⑦ 전격 파편(같은 자리)
            var flame = new Flame(rnd);
            flame.pickingMode = PickingMode.Ignore; over.Add(flame);

            // ⑧ 낙하 잔불 — 유물이 타고 남은 잔불
            int eN = 70;
            var embers = new VisualElement[eN];
            float[] ed = new float[eN], e0 = new float[eN], eph = new float[eN], elife = new float[eN];
            Vector2[] ev = new Vector2[eN];
            for (int i = 0; i < eN; i++) {
                var d = new VisualElement(); d.AddToClassList("wow-p");
                // Sizes range from 2.4 to 6.4px, and a radius of half the size makes each ember a
                // circle.
                float s = 2.4f + (float)rnd.NextDouble() * 4f;
                d.style.width = s; d.style.height = s; d.style.borderTopLeftRadius = d.style.borderTopRightRadius = d.style.borderBottomLeftRadius = d.style.borderBottomRightRadius = s / 2;
                d.style.opacity = 0; d.pickingMode = PickingMode.Ignore; over.Add(d);
                // Horizontal start offsets are spread ±28px around the centre.
                embers[i] = d; ed[i] = (float)rnd.NextDouble() * 1.5f; e0[i] = ((float)rnd.NextDouble() - 0.5f) * 56f;
                ev[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 40f, -70f - (float)rnd.NextDouble() * 110f);
                eph[i] = (float)rnd.NextDouble() * 6.28f; elife[i] = 0.7f + (float)rnd.NextDouble() * 0.8f;
            }

            // ⑨ 폭발로 튀는 잉걸불 — 작게
            int kN = 12;
            var sparks = new VisualElement[kN];
            float[] kd = new float[kN], kang = new float[kN], ksp = new float[kN];
            for (int i = 0; i < kN; i++) {
                var s2 = new VisualElement(); s2.AddToClassList("wow-sparkline");
                float w = 10f + (float)rnd.NextDouble() * 12f;
                s2.style.width = w; s2.style.opacity = 0; s2.pickingMode = PickingMode.Ignore; over.Add(s2);
                sparks[i] = s2; kd[i] = 0.1f + (float)rnd.NextDouble() * 1.2f;
                // Angles fall between -135° and -45°.
                kang[i] = -90f + ((float)rnd.NextDouble() - 0.5f) * 90f;   // 위쪽으로
                ksp[i] = 120f + (float)rnd.NextDouble() * 160f;
            }

            // ⑩ 검은 연기 — 기둥으로 오른다
            int mN = 16;
            var smoke = new VisualElement[mN];
            float[] md = new float[mN], m0 = new float[mN], mv = new float[mN], msz = new float[mN], mph = new float[mN];
            for (int i = 0; i < mN; i++) {
                var m = new VisualElement(); m.AddToClassList("wow-smoke");
                m.style.backgroundColor = new Color(0.2f, 0.17f, 0.17f); m.style.opacity = 0;
                m.pickingMode = PickingMode.Ignore; over.Add(m);
                smoke[i] = m; md[i] = (float)rnd.NextDouble() * 1.6f; m0[i] = ((float)rnd.NextDouble() - 0.5f) * 40f;
                mv[i] = ((float)rnd.NextDouble() - 0.5f) * 18f; msz[i] = 6f + (float)rnd.NextDouble() * 8f;
                mph[i] = (float)rnd.NextDouble() * 6.28f;
            }

            // ⑪ 검·방패의 썩은 파편이 소용돌이로 떨어짐 (실루엣이 남은 뒤에 이어 바닥에서)
            int aN = 40;
            var ash = new VisualElement[aN];
            Vector2[] a0 = new Vector2[aN], av = new Vector2[aN];
            float[] ar = new float[aN], avr = new float[aN], aph = new float[aN];
            for (int i = 0; i < aN; i++) {
                var a = new VisualElement(); a.AddToClassList("wow-ash");
                float s = 2f + (float)rnd.NextDouble() * 3.5f;
                a.style.width = s; a.style.height = s * 0.66f; a.style.opacity = 0; a.pickingMode = PickingMode.Ignore; over.Add(a);
                ash[i] = a;
                a0[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 50f, ((float)rnd.NextDouble() - 0.5f) * 46f);
                av[i] = new Vector2(25f + (float)rnd.NextDouble() * 55f, -15f - (float)rnd.NextDouble() * 45f);   // 우하향으로 낙하
                ar[i] = (float)rnd.NextDouble() * 360f; avr[i] = ((float)rnd.NextDouble() - 0.5f) * 460f;
                aph[i] = (float)rnd.NextDouble() * 6.28f;
            }
            // ⑫ 남은 시간 — 잔불 한 점
            var rest = new VisualElement[3];
            for (int i = 0; i < 3; i++) {
                var r = new VisualElement(); r.AddToClassList("wow-p");
                r.style.backgroundColor = new Color(1f, 0.4f, 0.08f); r.style.opacity = 0;
                r.style.width = 4; r.style.height = 4; r.style.borderTopLeftRadius = r.style.borderTopRightRadius =
                    r.style.borderBottomLeftRadius = r.style.borderBottomRightRadius = 2;
                r.pickingMode = PickingMode.Ignore; over.Add(r); rest[i] = r;
            }

            // ── 폭발의 중심 = 유물 카드 자리 (있을 때) — 표시 좌표(앱 캔버스)로 잡는다
            Vector2 c = new Vector2(W / 2f, H * 0.36f + 60f);   // 디자인 viewport용 이전 초기값 — 즉시 실제 카드 중심으로 덮는다.
            // artW defaults to 56, the width used when there is no art.
            float artTop = 0f, artBot = 0f, artW = 56f;
            bool placed = false;
            float t0 = Time.realtimeSinceStartup;
            float burnDur = 1.4f;   // 예전(비주얼)보다 오래 타게 — 그저 사라지는 것이 아니라 불타는 모습이 보이도록
            // Time comes from realtimeSinceStartup, so the effect ignores Time.timeScale. The job
            // ticks every 16ms and stops itself at burnDur + 3.
            _wowJob = over.schedule.Execute(() => {
                float t = Time.realtimeSinceStartup - t0;
                // Placement waits until the toast has a layout width, and happens only once. Until
                // then c is the fallback centre from W and H, and later layout changes do not move
                // the effect.
                if (!placed && toast.layout.width > 0f) {
                    // Without a laid-out art, the burn band is a fixed 56px, 28px above and below
                    // the toast centre.
                    if (art != null && art.layout.width > 0f) { c = RootCenterOf(art); artW = art.layout.width; artTop = c.y - art.layout.height / 2f; artBot = c.y + art.layout.height / 2f; }
                    else { c = RootCenterOf(toast); artTop = c.y - 28f; artBot = c.y + 28f; }   // 아바타가 없는 칸
                    placed = true;
                }
                // The product of the two sines stays in [-1, 1], so flick stays between 0.7 and
                // 1.0.
                float flick = 0.85f + 0.15f * Mathf.Sin(t * 23f) * Mathf.Sin(t * 7.3f + 1f);
                // burn goes from 0 to 1 over 1.4s, and burnY climbs from artBot to artTop. For a
                // 56px art at t = 0.7, burnY is artBot - 28.
                float burn = Mathf.Min(1f, t / burnDur);   // 바닥(artBot)에서부터 위로 타들어간다 (design: burnUp)
                float burnY = artBot - (artBot - artTop) * burn;

                // 배경 — 화면 가장자리에 번지는 붉은 불빛
                veil.style.opacity = Mathf.Min(1f, t / 0.25f) * 0.6f;
                // 1.1초 이후엔 빠르게 사라진다 (design: background로 페이드)
                bool live = t < burnDur + 0.1f;
                // fo holds 0.6 until 1.5s. After that it falls 0.35 per second from about 0.565
                // and reaches 0 near t = 3.1s.
                float fo = live ? 0.6f : Mathf.Max(0f, 0.6f - (t - burnDur) * 0.35f);
                fo *= flick;
                fire.style.opacity = fo;
                fire.style.left = c.x - 170f; fire.style.top = burnY - 170f;   // 불 속의 아바타가 타는 자리
                // The flash starts at 0.55 and is gone by 0.15s.
                flash.style.opacity = Mathf.Max(0f, (0.15f - t) / 0.15f * 0.55f);

                // 카드 유리의 튀는 금빛 테두리
                if (card != null) {
                    var glow = new Color(1f, 0.47f + 0.16f * flick, 0.08f, 0.6f + 0.4f * flick);
                    card.style.borderLeftColor = card.style.borderRightColor = card.style.borderTopColor = card.style.borderBottomColor = glow;
                }
                // The shake amplitude falls linearly from ±4px to 0 at 0.35s and is redrawn from
                // rnd every tick.
                if (t < 0.35f) { float sx = (0.35f - t) / 0.35f * 4f; _root.style.translate = new Translate(((float)rnd.NextDouble() - 0.5f) * 2f * sx, ((float)rnd.NextDouble() - 0.5f) * 2f * sx); }
                else _root.style.translate = new Translate(0, 0);

                // 이글거리는 잔불: 아이콘의 검은색 수치는 그대로 두고, 실루엣만 '타고 남은 것'으로 작게 줄인다.
                float bTop = artBot - (artBot - artTop) * burn;
                // burntAlpha is already 0.9 when live ends at 1.5s, and it reaches 0 at t = 2.4s.
                float burntAlpha = live ? 1f : Mathf.Max(0f, 1f - (t - burnDur));
                // 실루엣은 아바타와 겹치는 한 칸(로 유리 가운데의 art)에만 둔다 — 그 아래 능력치 두 줄(목표값·가격)을 덮지 않도록.
                burnt.style.left = c.x - artW / 2f - 2f; burnt.style.width = artW + 4f;
                burnt.style.top = bTop; burnt.style.height = Mathf.Max(0f, artBot - bTop + 2f);
                burnt.style.opacity = 0.95f;   // 실루엣을 그리는 상시 투명창. 보이는 숯은 그 아래의 silImg.
                // The silhouette is offset by artTop - bTop so it stays fixed in place while the
                // clipped window above it grows upward. This reveals the charred shape from the
                // bottom up instead of squashing it.
                if (silImg != null) { silImg.style.top = artTop - bTop; silImg.style.width = artW; silImg.style.height = artBot - artTop; }
                ember.style.left = c.x - artW / 2f - 2f; ember.style.width = artW + 4f;
                ember.style.top = bTop - 2f; ember.style.height = 6f;
                ember.style.backgroundColor = new Color(0.9f, 0.25f + 0.2f * flick, 0.05f);
                ember.style.opacity = burntAlpha * (burn < 1f ? 1f : 0.7f);

                // 화염 + 전격
                flame.style.left = c.x - 50f; flame.style.top = burnY - 48f - 20f;
                // Flames are hidden once the burn line reaches artTop.
                flame.style.display = burn < 1f ? DisplayStyle.Flex : DisplayStyle.None;
                flame.T = t;

                // ⑧ 낙하 잔불 — 유물이 타고 남은 잔불
                for (int i = 0; i < eN; i++) {
                    float a2 = t - ed[i];
                    // Each ember is visible only between its delay (0–1.5s) and delay plus its
                    // life (0.7–1.5s).
                    if (a2 < 0 || a2 > elife[i]) { embers[i].style.opacity = 0; continue; }
                    float k = 1f - a2 / elife[i];
                    float drift = Mathf.Sin(a2 * 8f + eph[i]) * 5f;
                    // An ember starts where the burn line was at its delay. Delays past burnDur
                    // clamp to artTop.
                    float from = artBot - (artBot - artTop) * Mathf.Min(1f, ed[i] / burnDur);   // 그 자리에서 떨어져 내림
                    embers[i].style.left = c.x + e0[i] + ev[i].x * a2 + drift;
                    // ev.y is always negative and UI y grows downward, so embers rise at 70–180
                    // px/s.
                    embers[i].style.top = from + ev[i].y * a2;
                    embers[i].style.backgroundColor = new Color(1f, 0.55f + 0.4f * k, 0.22f);
                    embers[i].style.opacity = k;
                }
                // ⑨ 튀는 잉걸불
                for (int i = 0; i < kN; i++) {
                    float a2 = t - kd[i];
                    if (a2 < 0 || a2 > 0.35f) { sparks[i].style.opacity = 0; continue; }
                    float sp = ksp[i] * a2;
                    float ang = kang[i] * Mathf.Deg2Rad;
                    sparks[i].style.left = c.x + Mathf.Cos(ang) * sp;
                    // The 200·a2² term pulls sparks back down. It is added to an initial direction
                    // between -135° and -45°, which points upward on screen.
                    sparks[i].style.top = burnY + Mathf.Sin(ang) * sp + 200f * a2 * a2;
                    sparks[i].style.rotate = new Rotate(kang[i]);
                    sparks[i].style.opacity = 1f - a2 / 0.35f;
                }
                // ⑩ 검은 연기
                for (int i = 0; i < mN; i++) {
                    float a2 = t - md[i];
                    // Smoke starts at opacity 0.22 and loses 0.07 per second, so each puff is gone
                    // about 3.1s after its delay.
                    float fade = a2 < 0 ? 0 : Mathf.Max(0, 0.22f - a2 * 0.07f);
                    if (fade <= 0) { smoke[i].style.opacity = 0; continue; }
                    // The radius grows 14px per second. Subtracting s from left and top keeps the
                    // puff centred.
                    float s = msz[i] * 0.6f + a2 * 14f;
                    smoke[i].style.width = s * 2f; smoke[i].style.height = s * 2f;
                    smoke[i].style.borderTopLeftRadius = smoke[i].style.borderTopRightRadius = smoke[i].style.borderBottomLeftRadius = smoke[i].style.borderBottomRightRadius = s;
                    smoke[i].style.left = c.x + m0[i] + mv[i] * a2 + Mathf.Sin(a2 * 1.5f + mph[i]) * 10f - s;
                    smoke[i].style.top = burnY - 26f - a2 * 60f - s;   // 타들어가는 자리에서 솟는다
                    smoke[i].style.opacity = fade;
                }
                // ⑪ 검·방패의 썩은 파편이 소용돌이로 떨어짐 + 먼지가 날아오름 (검은 실루엣이 먼저 남고, 이어 떨어진다)
                if (t > burnDur) {
                    float af = t - burnDur;   // 실루엣이 남은 뒤의 경과 시간
                    for (int i = 0; i < aN; i++) {
                        // Every ash piece shares one fade, from 0.85 down to 0 about 2.8s after
                        // burnDur.
                        float lup = Mathf.Max(0f, 0.85f - af * 0.30f);
                        ash[i].style.left = c.x + a0[i].x + av[i].x * af + Mathf.Sin(af * 2f + aph[i]) * 6f;
                        // av has a positive x and a negative y, so in UI coordinates the pieces
                        // drift right and up.
                        ash[i].style.top  = c.y + a0[i].y + av[i].y * af + Mathf.Sin(af * 3f + aph[i]) * 5f;
                        ash[i].style.rotate = new Rotate(ar[i] + avr[i] * af);
                        ash[i].style.opacity = lup;
                    }
                    for (int i = 0; i < 3; i++) {
                        float a2 = 0.5f + 0.5f * Mathf.Sin(t * (9f + i * 3f) + i);
                        rest[i].style.left = c.x - 12f + i * 12f;
                        rest[i].style.top = c.y + 20f - i * 6f;
                        // The three glowing dots fade out over 2.6s after burnDur.
                        rest[i].style.opacity = 0.55f * a2 * Mathf.Max(0f, 1f - af / 2.6f);
                        float ss = 2f + a2 * 2f; rest[i].style.width = ss * 2f; rest[i].style.height = ss * 2f;
                    }
                }

                // 쓰다 남은(주문서·재료) 연출은 타들어가 꺼지고(fo를 따라 흐려짐), 잠시 뒤 모두 걷어낸다
                if (t >= burnDur + 3.0f) {
                    // At 4.4s only the ember, smoke, ash and rest arrays leave the tree and fire
                    // is hidden. veil, flash, burnt, ember, flame and sparks stay where they are.
                    for (int i = 0; i < aN; i++) ash[i].RemoveFromHierarchy();
                    for (int i = 0; i < eN; i++) embers[i].RemoveFromHierarchy();
                    for (int i = 0; i < mN; i++) smoke[i].RemoveFromHierarchy();
                    for (int i = 0; i < 3; i++) rest[i].RemoveFromHierarchy();
                    fire.style.opacity = 0;
                    _wowJob.Pause(); _wowJob = null;
                }
            }).Every(16);
        }

        /// <summary>
        /// ToHtmlStringRGB drops alpha, so translucent colours come out opaque.
        /// </summary>
        static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);  // "RRGGBB" (# 없음, 투명도 없음)

        // 이름·회원명·큰 글씨가 놓이는 카드의 품종 색.
        static Color CardColor(Rarity r) => Rarities.Color(r);

        // 품종색이 밝아 흰 카드 위에서 묻힐 때 꽉 채운 칩 뒤에 까는 짙은 잉크 — 품종 글씨가 대비를 잃지 않게.
        static bool IsLight(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b > 0.75f;

        /// <summary>
        /// Any unlisted kind, including null, gets the neutral grey.
        /// </summary>
        static Color KindColor(string kind) => kind switch {    // 채팅 업적 칩 — design.js
            "강화" => new Color(0.55f, 0.76f, 1f),
            "터짐" => new Color(1f, 0.42f, 0.35f),
            "상자" => new Color(0.94f, 0.63f, 0.19f),
            "합성" => new Color(0.78f, 0.49f, 1f),
            "던전" => new Color(0.24f, 0.81f, 0.70f),
            "광산" => new Color(0.16f, 0.62f, 0.55f),
            "펫" => new Color(0.96f, 0.60f, 0.75f),
            "레이드" => new Color(0.66f, 0.56f, 1f),
            "거래소" => new Color(0.62f, 0.68f, 0.78f),
            "칭호" => new Color(0.35f, 0.85f, 0.55f),
            "시세" => new Color(0.84f, 0.87f, 0.91f),
            "핫타임" => new Color(1f, 0.54f, 0.24f),
            _ => new Color(0.6f, 0.66f, 0.71f),       // 일반
        };

        // ─────────────────────────────────────────────────────────────
        // 공용 — 낱말 칩 / 품종 명패 (design/shared.jsx RarityLabel는 숫자쌍, 화면별로 텍스트를 합성)
        // ─────────────────────────────────────────────────────────────

        // 낱말 칩: 단색 글씨 + semi(50%) 스트로크, 또는 품종색 칸에 rgba(2,6,23,.5) 채움 (Nc.Chip)
        static Label Chip(string text, Color? col = null, bool fill = false) {
            // With no col, the chip keeps the colours from its stylesheet classes.
            var l = new Label(text);
            l.AddToClassList("nc-chip"); l.pickingMode = PickingMode.Ignore;
            if (col.HasValue) {
                // A filled chip's border matches its fill so the border does not show. An outlined
                // chip uses the same colour at alpha 0.6 for its border.
                if (fill) { l.AddToClassList("nc-chip-fill"); l.style.backgroundColor = col.Value; l.style.borderTopColor = l.style.borderRightColor = l.style.borderBottomColor = l.style.borderLeftColor = col.Value; }
                else { l.style.color = col.Value; l.style.borderTopColor = l.style.borderRightColor = l.style.borderBottomColor = l.style.borderLeftColor = new Color(col.Value.r, col.Value.g, col.Value.b, 0.6f); }
            }
            return l;
        }
    }
}
