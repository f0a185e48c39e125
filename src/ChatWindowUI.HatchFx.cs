/*
 * Plays a full-screen mining-and-hatching animation while a hatch request is in flight, then shows
 * the hatched pet with buttons to close or equip it. HatchFx builds a HatchFxRun, which holds the
 * element layers, the particle and shake lists and the timeline marks. It sends the result and
 * failure callbacks to that run and starts a 16 ms repeating Tick before it invokes send. Tick
 * works out scene time from real time and fires each one-shot event when now crosses its mark. It
 * holds at RevealAt until a result arrives and closes itself if the wait runs too long.
 * PetFeedFxRun holds state for a separate feeding animation, with a helper for adding positioned
 * boxes.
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
        // ── 부화 연출: 광석 바위를 세 번 캐면 알이 나오고, 결과가 오면 펫이 깨어난다 ──
        void HatchFx(Action send, string eggId)
        {
            // 한 번에 연출 하나. 다른 연출이 떠 있으면 요청도 보내지 않는다.
            if (_gacha != null) return;
            // Any open toast or popup is closed first, so the overlay is the only thing on screen
            // while it plays.
            CloseToast(); ClosePop();
            // 간단 모드는 연출 없이 보내기만 한다(결과는 토스트로).
            if (Simple) { send?.Invoke(); return; }
            // made collects every texture this run creates, so they can be destroyed on close.
            // chips, dust and shakes are time-stamped entries that the canvases and the shake step
            // read each frame.
            var fx = new HatchFxRun();
            fx.owner = this;
            fx.rnd = new System.Random();
            fx.parts = new List<FxP>();
            fx.made = new List<Texture2D>();
            fx.chips = new List<(float x, float y, float vx, float vy, float t0, float sz, float spin, Color col)>();
            fx.dust = new List<(float x, float y, float vx, float vy, float t0, float r)>();
            fx.shakes = new List<(float a, float t0, float d)>();
            fx.rockShards = new List<(VisualElement el, float vx, float vy, float ang)>();
            // 타임라인(초): 세 번 내리치기 → 바위가 부서짐 → 빛 → 금 두 번 → 공개(RevealAt)
            fx.hitAt = new[] { 0.75f, 1.45f, 2.25f };
            // upFor is how long the pick winds up before each hit in hitAt. tgt is each hit's
            // offset from the rock centre, in pixels.
            fx.upFor = new[] { 0.35f, 0.35f, 0.5f };
            fx.tgt = new[] { new Vector2(-38f, -24f), new Vector2(34f, -8f), new Vector2(-2f, -36f) };
            // The later marks are chained from the last hit: 2.25 gives TCrumble 2.37, TGlow 3.27,
            // TC1 3.87 and TC2 4.47.
            fx.TCrumble = fx.hitAt[2] + 0.12f;
            fx.TGlow = fx.TCrumble + 0.9f;
            fx.TC1 = fx.TGlow + 0.6f;
            fx.TC2 = fx.TC1 + 0.6f;

            // over is the opaque backdrop that takes clicks. stage ignores picking so clicks fall
            // through to over, and stage is also the element that shakes.
            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha"); fx.over.AddToClassList("hatchfx");
            fx.over.style.position = Position.Absolute;
            fx.over.style.left = 0; fx.over.style.top = 0; fx.over.style.right = 0; fx.over.style.bottom = 0;
            fx.over.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f);
            fx.over.style.overflow = Overflow.Hidden;
            fx.stage = new VisualElement { pickingMode = PickingMode.Ignore };
            fx.stage.style.position = Position.Absolute;
            fx.stage.style.left = 0; fx.stage.style.top = 0; fx.stage.style.right = 0; fx.stage.style.bottom = 0;
            fx.over.Add(fx.stage);

            // Each AddLayer result stacks in add order, so later layers draw on top: background,
            // shadow, back canvas, egg, rock, shards, pick, pet, top canvas, plate. The egg sits
            // under the rock so it stays hidden until the rock crumbles.
            fx.bgT = Resources.Load<Texture2D>("hatch/bg_tunnel");
            fx.bg = fx.AddLayer(fx.bgT);
            fx.rockShadow = fx.AddLayer(null);
            fx.cvBack = new FxCanvas(); fx.stage.Add(fx.cvBack);
            // 바위는 캘 때마다 픽셀을 지우므로 읽을 수 있는 사본을 만든다(닫을 때 지운다).
            var rockSrc = Resources.Load<Texture2D>("hatch/rock");
            if (rockSrc != null)
            {
                try
                {
                    // GetPixels32 throws when the source texture is not readable. The catch then
                    // leaves rockT null, the rock layer gets no image, and the size fallbacks
                    // below apply.
                    var px = rockSrc.GetPixels32();
                    fx.rockT = new Texture2D(rockSrc.width, rockSrc.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    fx.rockT.SetPixels32(px); fx.rockT.Apply();
                    fx.rockPx = px; fx.made.Add(fx.rockT);
                }
                catch { fx.rockT = null; }
            }
            // RW and RH fall back to 1 so no division by zero can happen. The rock is drawn 200
            // wide with its source aspect kept; a 400×340 source gives BH 170, which is also the
            // height used when there is no rock art.
            fx.RW = fx.rockT != null ? fx.rockT.width : 1;
            fx.RH = fx.rockT != null ? fx.rockT.height : 1;
            fx.BW = 200f;
            fx.BH = fx.rockT != null ? fx.BW * fx.RH / fx.RW : 170f;
            // Egg art is looked up under pets/ first, then under items/. The crack texture is
            // optional and is only swapped in at TC1 when it exists.
            var eggT = Resources.Load<Texture2D>("pets/" + eggId) ?? Resources.Load<Texture2D>("items/" + eggId);
            fx.crackT = Resources.Load<Texture2D>("pets/" + eggId + "_crack");
            fx.egg = fx.AddLayer(eggT);
            fx.egg.style.width = 118f; fx.egg.style.height = 118f;
            // The pivot is at the bottom centre, so the squash and stretch in Tick keeps the egg's
            // base on the ground.
            fx.egg.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            fx.rock = fx.AddLayer(fx.rockT);
            fx.shardBox = fx.AddLayer(null);
            fx.shardBox.style.left = 0; fx.shardBox.style.top = 0; fx.shardBox.style.right = 0; fx.shardBox.style.bottom = 0;
            fx.pick = fx.AddLayer(Resources.Load<Texture2D>("hatch/pick"));
            fx.pick.style.width = 110f; fx.pick.style.height = 110f;
            // The pick rotates about a point slightly right of and below its centre, and it stays
            // hidden until a swing window opens.
            fx.pick.style.transformOrigin = new TransformOrigin(Length.Percent(55), Length.Percent(56));
            fx.pick.style.display = DisplayStyle.None;
            fx.petArt = fx.AddLayer(null);
            fx.petArt.style.display = DisplayStyle.None;
            fx.cvTop = new FxCanvas(); fx.stage.Add(fx.cvTop);
            fx.plate = fx.AddLayer(null);
            fx.plate.AddToClassList("hatch-plate");
            fx.plate.style.width = 236f; fx.plate.style.display = DisplayStyle.None;
            fx.plate.style.paddingTop = fx.plate.style.paddingBottom = 8f; fx.plate.style.paddingLeft = fx.plate.style.paddingRight = 8f;
            fx.plate.style.borderTopWidth = fx.plate.style.borderBottomWidth = fx.plate.style.borderLeftWidth = fx.plate.style.borderRightWidth = 2f;
            fx.plate.style.borderTopLeftRadius = fx.plate.style.borderTopRightRadius = fx.plate.style.borderBottomLeftRadius = fx.plate.style.borderBottomRightRadius = 8f;
            fx.banner = new Label { pickingMode = PickingMode.Ignore };
            fx.banner.AddToClassList("hatch-banner");
            fx.banner.style.position = Position.Absolute; fx.banner.style.left = 0; fx.banner.style.right = 0;
            fx.banner.style.unityTextAlign = TextAnchor.MiddleCenter; fx.banner.style.fontSize = 30f;
            fx.banner.style.display = DisplayStyle.None;
            fx.stage.Add(fx.banner);
            fx.btnRow = new VisualElement();
            fx.btnRow.style.position = Position.Absolute; fx.btnRow.style.left = 0; fx.btnRow.style.right = 0;
            fx.btnRow.style.flexDirection = FlexDirection.Row; fx.btnRow.style.justifyContent = Justify.Center;
            fx.btnRow.style.display = DisplayStyle.None;
            fx.stage.Add(fx.btnRow);
            fx.cap = new Label("") { pickingMode = PickingMode.Ignore };
            fx.cap.AddToClassList("gacha-cap");
            fx.cap.style.position = Position.Absolute; fx.cap.style.width = 240f;
            fx.cap.style.unityTextAlign = TextAnchor.MiddleCenter;
            fx.stage.Add(fx.cap);

            // The back canvas paints behind the egg and rock, and the top canvas paints over the
            // pet but under the plate and buttons.
            fx.cvBack.Draw = fx.PaintBurst;
            fx.cvTop.Draw = fx.PaintImpact;
            // A click anywhere on the backdrop goes to OnSkip, because every child that takes part
            // in picking ignores it, except the buttons added later.
            fx.over.RegisterCallback<ClickEvent>(fx.OnSkip);
            // 결과와 실패는 연출이 받는다(HatchTake / HatchFxFail).
            _hatchHold = fx.OnResult;
            _hatchFail = fx.OnFail;
            // Setting _gacha makes the guard at the top of HatchFx reject new runs until this one
            // clears it.
            _gacha = fx.over;
            _root.Add(fx.over);
            // t0 is the real-time origin, and now is seconds since t0. Tick moves t0 forward to
            // freeze the scene.
            fx.t0 = Time.realtimeSinceStartup;
            fx.lastReal = fx.t0;
            fx.now = 0f;
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
            // send is invoked last, so a reply that comes back at once already finds the result
            // and failure callbacks pointing at this run.
            send?.Invoke();
        }

        private sealed partial class HatchFxRun
        {
            internal void Tick()
            {
                // If the overlay has been detached from its panel, the run tears itself down
                // instead of animating an element nobody sees.
                if (over.panel == null) { Close(); return; }
                // dt is capped at 0.05 s, so after a hitch a freeze pushes t0 by at most one
                // frame. While realNow is before stopUntil, t0 grows by dt and now stays still,
                // which gives the hit-stop.
                float realNow = Time.realtimeSinceStartup; float dt = Mathf.Min(0.05f, realNow - lastReal); lastReal = realNow;
                if (realNow < stopUntil) t0 += dt;
                float prev = now; now = realNow - t0;
                // Once now passes TC2+0.45 with no result, each frame adds its step to wait and
                // the threshold moves with it, so wait keeps growing. At more than 6 s the run
                // closes.
                if (res == null && now >= TC2 + 0.45f + wait) { wait += now - prev; if (wait > 6f) { Close(); return; } }
                float W = over.layout.width, H = over.layout.height;
                if (W <= 0) return;   // 아직 레이아웃 전
                // cyr, at 60% of the height, is the rock's vertical centre. rl and rt are the
                // rock's top-left corner, raised 6 px.
                float cx = W / 2, cyr = H * 0.60f;
                float rl = cx - BW / 2, rt = cyr - BH / 2 - 6;

                // ===== 배경 (어두운 광산 + 단계별 밝기) =====
                float bgW = W + 48, bgH = bgW * (bgT != null ? (float)bgT.height / bgT.width : 1.5f);
                bg.style.left = -24; bg.style.width = bgW; bg.style.height = bgH;
                bg.style.top = cyr + BH / 2 - 12 - 0.77f * bgH;   // 바위가 서 있는 지평선=그림 77%. 바위 아래가 허공이 안 되게
                // The tint moves from light grey toward a darker grey, starting at TGlow.
                bg.style.unityBackgroundImageTintColor = Color.Lerp(new Color(.80f, .80f, .80f), new Color(.50f, .50f, .52f), FK(now, TGlow, .6f));

                // ===== 바위 =====
                rock.style.left = rl; rock.style.top = rt; rock.style.width = BW; rock.style.height = BH;
                // As the rock crumbles, the shadow shrinks from 96% of the rock width to 96 px,
                // grows thinner and rises 12 px.
                float e2 = FOut(FK(now, TCrumble, .45f));
                float shW = Mathf.Lerp(BW * .96f, 96f, e2), shH = Mathf.Lerp(22, 14, e2);
                rockShadow.style.left = cx - shW / 2; rockShadow.style.top = cyr + BH / 2 - 11 - shH / 2 - 12 * e2;
                rockShadow.style.width = shW; rockShadow.style.height = shH;
                rockShadow.style.backgroundColor = new StyleColor(new Color(0, 0, 0, Mathf.Lerp(.45f, .38f, e2)));
                rockShadow.style.borderTopLeftRadius = rockShadow.style.borderTopRightRadius = rockShadow.style.borderBottomLeftRadius = rockShadow.style.borderBottomRightRadius = 11;
                // The shadow fades over 0.3 s, starting at the hatch time RevealAt().
                rockShadow.style.opacity = 1 - FK(now, RevealAt(), .3f);
                cap.style.top = H - 64; cap.style.left = (W - 240) / 2; cap.style.right = StyleKeyword.Auto;

                // ===== 곡괭이 =====
                pick.style.display = DisplayStyle.None;
                // Hit windows run from up = h − upFor − 0.08 to dn = h + 0.22. For the first hit
                // that is 0.32 to 0.97 s. The third hit is the heavy one.
                for (int i = 0; i < 3; i++)
                {
                    float h = hitAt[i], up = h - upFor[i] - .08f, dn = h + .22f;
                    bool bomb = i == 2;
                    // The prev < h ≤ now test fires each hit exactly once, even if a frame step
                    // jumps past h.
                    if (prev < h && now >= h)
                    {
                        var p = new Vector2(cx, cyr) + tgt[i];
                        // The hit point is turned into rock-local pixels by subtracting the rock's
                        // corner. The heavy hit carves with 44 and the others with 32.
                        CarveRock(p.x - rl, p.y - rt, bomb ? 44 : 32);
                        // Every fifth chip (k = 0, 5, 10) is blue and the rest are grey-brown. The
                        // vertical speed is flattened by 0.6 and pushed 160 upward.
                        for (int k = 0; k < 12; k++) { float a2 = Rand() * 6.283f, s2 = 80 + Rand() * 220; chips.Add((p.x, p.y, Mathf.Cos(a2) * s2, Mathf.Sin(a2) * s2 * .6f - 160, now, 3 + Rand() * 4, RandSigned() * 14, (k % 5 == 0 ? new Color(.23f, .56f, .91f) : new Color(.54f + Rand() * .1f, .51f + Rand() * .08f, .48f + Rand() * .06f)))); }
                        for (int k = 0; k < 7; k++) dust.Add((p.x + RandSigned() * 20, p.y, RandSigned() * 60f, -15 - Rand() * 30, now, 8 + Rand() * 8));
                        for (int k = 0; k < 16; k++) AddParticle(p.x, p.y, RandSigned() * 440, -(60f + Rand() * 240), .35f + Rand() * .3f, k % 3 == 0 ? Color.white : new Color(1, .85f + Rand() * .1f, .45f), 1.4f + Rand() * 1.6f, 700);
                        // stopUntil is in real time (realNow), so the freeze lasts its full length even
                        // though now stops advancing.
                        shakes.Add((bomb ? 5 : 3, now, .2f)); stopUntil = realNow + (bomb ? .08f : .05f);
                    }
                    // The pick only shows inside its window and never after the rock has crumbled.
                    if (now >= up && now <= dn && !rocksDown)
                    {
                        var hp = new Vector2(cx, cyr) + tgt[i] + new Vector2(50, 32);
                        float far = bomb ? 80 : 60f;
                        float a;
                        // During wind-up the angle rises from 10 to 60, or to 80 on the heavy hit,
                        // and reaches it at about 71% of the wind-up because u is scaled by 1.4
                        // and clamped. The heavy hit jitters ±2° after 70%. The last 0.08 s swings
                        // down to 0, and after the hit it recoils to 18 over 0.22 s.
                        if (now < h - .08f) { float u = FK(now, up, upFor[i]); a = Mathf.Lerp(10f, far, FOut(Mathf.Min(1, u * 1.4f))) + (bomb && u > .7f ? Mathf.Sin(now * 60f) * 2 : 0); }
                        else if (now < h) a = Mathf.Lerp(far, 0, (now - (h - .08f)) / .08f);
                        else a = Mathf.Lerp(0, 18, FOut((now - h) / .22f));
                        pick.style.display = DisplayStyle.Flex; pick.style.left = hp.x - 60f; pick.style.top = hp.y - 62; pick.style.rotate = new Rotate(a);
                        // The fade starts 0.14 s after the hit and lasts 0.08 s, ending just as
                        // the window closes at h+0.22.
                        pick.style.opacity = now > h + .14f ? 1 - (now - h - .14f) / .08f : 1;
                    }
                }

                // ===== 깨짐 → 껍질 분리 =====
                if (!rocksDown && now >= TCrumble)
                {
                    rocksDown = true;
                    Build(rl, rt);
                    for (int k = 0; k < 24; k++) { float a = Rand() * 6.283f, s = 100 + Rand() * 240; chips.Add((cx + RandSigned() * 150, cyr + RandSigned() * 130, Mathf.Cos(a) * s, Mathf.Sin(a) * s * .6f - 150, now, 4 + Rand() * 5, RandSigned() * 14, new Color(.5f + Rand() * 0.12f, .47f + Rand() * .1f, .44f + Rand() * .08f))); }
                    for (int k = 0; k < 12; k++) dust.Add((cx + RandSigned() * 180, cyr + 40 + RandSigned() * 60f, RandSigned() * 80, -10 - Rand() * 30, now, 14 + Rand() * 12));
                    shakes.Add((5, now, .35f));
                }
                // 껍질 조각
                if (rockShards.Count > 0)
                {
                    // Shards speed up from 30 to 220, fade out between 0.45 and 0.9 s, and fall as
                    // 520·u². After 1 s the shard elements are dropped.
                    float u = now - TCrumble;
                    foreach (var r in rockShards)
                    {
                        float sp = 30 + 190 * FOut(FK(u, 0, .8f)), fade = 1 - FK(u, .45f, .45f);
                        r.el.style.opacity = fade; r.el.style.display = fade > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                        r.el.style.translate = new StyleTranslate(new Translate(Mathf.Cos(r.ang) * sp, Mathf.Sin(r.ang) * sp * .6f + 520 * u * u));
                        r.el.style.rotate = new Rotate(r.ang * 2 * u * Mathf.Rad2Deg);
                    }
                    if (u > 1f) { shardBox.Clear(); rockShards.Clear(); }
                }

                // ===== 빛 → 알 =====
                if (prev < TCrumble + .32f && now >= TCrumble + .32f)
                {
                    for (int k = 0; k < 8; k++) dust.Add((cx + RandSigned() * 70, cyr + 56 + 44, RandSigned() * 90, -8 - Rand() * 14, now, 8 + Rand() * 8));
                    shakes.Add((2.5f, now, .15f));
                }
                // The first crack swaps in the cracked egg art when it exists. The second crack
                // adds more sparks and a stronger shake.
                if (prev < TC1 && now >= TC1)
                {
                    if (crackT != null) egg.style.backgroundImage = new StyleBackground(crackT);
                    for (int k = 0; k < 10; k++) AddParticle(cx + RandSigned() * 30, cyr + 34, RandSigned() * 180, -(40 + Rand() * 120), .6f, Color.Lerp(RarityColor(), Color.white, .5f), 2, 300);
                    shakes.Add((2, now, .15f));
                }
                if (prev < TC2 && now >= TC2)
                {
                    for (int k = 0; k < 16; k++) AddParticle(cx + RandSigned() * 30, cyr + 34, RandSigned() * 240, -(50 + Rand() * 160), .6f, Color.Lerp(RarityColor(), Color.white, .5f), 2.2f, 300);
                    shakes.Add((3, now, .2f));
                }

                // ===== 알: 금이 간 다음부터 떨림 + 은은한 빛 + 천천히 숨쉬듯 커짐 =====
                if (fxFellHold() && now >= TC1 && !revealed && Rand() < .6f)   // 빛 알갱이가 알 쪽으로 빨려 듦
                {
                    float ang = Rand() * 6.283f, rad = 150 + Rand() * 90, life = .42f + Rand() * 0.12f;
                    float px = cx + Mathf.Cos(ang) * rad, py = cyr + Mathf.Sin(ang) * rad;
                    AddParticle(px, py, (cx - px) / life, (cyr - py) / life, life, Color.Lerp(fxHoldColor(now), Color.white, .4f), 1.6f + Rand() * 1.6f, 0);
                }
                if (!revealed)
                {
                    // The tremble amplitude grows from 0° at TC1 to 3° at RevealAt. The pulse
                    // speeds up from 6 to 16 rad/s over the same stretch that starts at TGlow.
                    float tt = now > TGlow ? Mathf.Sin(now * 30) * 3 * FK(now, TC1, RevealAt() - TC1) : 0;   // 세게 금이 간 동안만
                    float pu = now > TGlow ? 1 + .03f * Mathf.Sin(now * (6 + 10f * FK(now, TGlow, RevealAt() - TGlow))) : 1;
                    egg.style.left = cx - 59; egg.style.top = cyr - 62 + burstSway(now); egg.style.rotate = new Rotate(tt);
                    // The scale is (2−pu, pu), so width and height trade off. pu 1.03 gives 0.97 ×
                    // 1.03.
                    egg.style.scale = new Scale(new Vector2(2 - pu, pu));
                    egg.style.unityBackgroundImageTintColor = now > TGlow ? Color.Lerp(Color.white, Color.Lerp(RarityColor(), Color.white, .55f), .35f * FK(now, TGlow, .6f)) : Color.white;
                }

                // ===== 글씨 =====
                int nh = 0; for (int i = 0; i < 3; i++) if (now >= hitAt[i]) nh++;
                cap.text = now < TCrumble ? "광석 바위 속에 뭔가 있다…  " + nh + " / 3"
                         : now < TGlow ? "알이다!"
                         : now < RevealAt() ? (res == null && wait > .3f ? "…" : "빛이 새어 나온다…") : "";
                cap.style.opacity = cap.text.Length > 0 ? 1 : 0;

                // ===== 알까기 → 펫 =====
                if (now >= RevealAt())
                {
                    // Without a result the scene stops here. The canvases keep repainting, but the
                    // stage offset is not updated.
                    if (res == null) { cvBack.MarkDirtyRepaint(); cvTop.MarkDirtyRepaint(); return; }   // 반응 기다리는 중
                    // revealed makes the pet, plate, banner and buttons get built once only.
                    if (!revealed)
                    {
                        revealed = true; egg.style.display = DisplayStyle.None;
                        var rc = RarityColor();
                        for (int k = 0; k < 16; k++) AddParticle(cx, cyr + 40, RandSigned() * 340, -(80 + Rand() * 220), .9f, new Color(.86f, .88f, .93f), 2.5f + Rand() * 2.5f, 900);
                        // Rarity 5 and above counts as big: r = 5 gives 120+80 = 200 sparks with
                        // wider speed. Otherwise r = 2 gives 24+20 = 44.
                        bool big = res.pet.r >= 5; int cc = big ? 120 + res.pet.r * 16 : 24 + res.pet.r * 10;
                        for (int k = 0; k < cc; k++) AddParticle(cx, cyr, RandSigned() * (big ? 900 : 460), RandSigned() * (big ? 900 : 460) - 40, .55f + Rand() * (big ? .9f : .5f), k % 2 == 0 ? Color.white : Color.Lerp(rc, Color.white, .35f), 1.5f + Rand() * (big ? 3f : 2f), big ? 120 : 240);
                        if (big) confettiUntil = now + 3.2f;
                        shakes.Add((big ? 7 : 4, now, .35f));
                        var art = PetTexBig(res.pet.sp);
                        petArt.style.display = DisplayStyle.Flex; petArt.style.width = 116; petArt.style.height = 116;
                        if (art != null) { petArt.style.backgroundImage = new StyleBackground(art); petArt.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
                        petArt.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(88)));
                        plate.Clear(); plate.style.display = DisplayStyle.Flex;
                        plate.style.backgroundColor = Color.Lerp(NcDark, rc, .2f);
                        plate.style.borderLeftColor = plate.style.borderRightColor = plate.style.borderTopColor = plate.style.borderBottomColor = rc;
                        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, justifyContent = Justify.Center } };
                        var nm = new Label(res.pet.name); nm.AddToClassList("hatch-name"); nm.style.color = rc; row.Add(nm);
                        // The rarity index is clamped to 0–7 before it indexes PetRarNames, so
                        // out-of-range values show the end names.
                        var tag = new Label(PetRarNames[Mathf.Clamp(res.pet.r, 0, 7)]); tag.AddToClassList("forge-tag");
                        // Rarity 6 gets dark tag text, and every other rarity gets white.
                        tag.style.backgroundColor = rc; tag.style.color = res.pet.r == 6 ? new Color(0.12f, .14f, .18f) : Color.white;
                        if (res.pet.r >= 7) owner.RarityBg(tag, Rarity.스페셜);
                        row.Add(tag);
                        if (res.pet.r >= 7) owner.NameColor(nm, Rarity.스페셜);
                        plate.Add(row);
                        var eff = new Label(PetEffRich(res.pet)); eff.AddToClassList("hatch-skill"); plate.Add(eff);
                        // The level cap falls back to 10 when owner._s.pet is null.
                        var sub = new Label("Lv.1 · 먹이로 Lv." + (owner._s.pet != null ? owner._s.pet.lvMax : 10) + " 까지 · 최대 +" + PetPvMax(res.pet).ToString("0.#") + res.pet.unit + PetOffNote(res.pet));
                        sub.AddToClassList("hatch-sub"); plate.Add(sub);
                        if (res.pet.r >= 5) // 전설 이상 — 화면에 뜨는 등급 글씨
                        {
                            banner.style.display = DisplayStyle.Flex; banner.text = PetRarNames[Mathf.Clamp(res.pet.r, 0, 7)] + "!"; banner.style.color = res.pet.r >= 7 ? Color.white : rc; shakeUntil = now + .7f;
                        }
                        btnRow.Clear(); btnRow.style.display = DisplayStyle.Flex; btnRow.style.alignItems = Align.Center;
                        // The pet's u is copied into a local so the equip lambda does not read res
                        // later. The button closes the overlay before calling owner.Act.
                        var u = res.pet.u;
                        var equip = new Button(() => { Close(); owner.Act(() => { owner._chat.PetEquip(u); }, owner.OpenPetSheet); });
                        equip.text = owner._s.pet != null && owner._s.pet.mode == "own" ? "대표로" : "데리고 다니기"; equip.AddToClassList("reel-skip"); equip.style.marginTop = 0; equip.style.marginLeft = 6;
                        var close = new Button(Close); close.text = "닫기"; close.AddToClassList("reel-skip"); close.AddToClassList("reel-skip-close"); close.style.marginTop = 0; close.style.marginRight = 6; close.style.height = 30;
                        btnRow.Add(close); btnRow.Add(equip);   // 닫기가 앞, 대표로가 맨 오른쪽
                    }
                    // u0 is seconds since reveal. The pet fades in over 0.18 s and rises 40 px
                    // over 0.32 s, its bump peaks at 1.35× near 0.225 s, and the bob starts at 0.5
                    // s. The plate enters from 0.22 s and the buttons from 0.5 s.
                    float u0 = now - RevealAt();
                    float pop = FOut(Mathf.Clamp01(u0 / .32f));
                    float bump = u0 < .45f ? 1 + .35f * Mathf.Sin(Mathf.Clamp01(u0 / .45f) * Mathf.PI) : 1;
                    float bob = 1 + .03f * Mathf.Sin(Mathf.Max(0, u0 - .5f) * 4.2f);
                    petArt.style.left = cx - 58; petArt.style.top = cyr - 70 + (1 - pop) * 40;
                    petArt.style.scale = new Scale(new Vector2(bump * bob, bump * (2 - bob)));
                    petArt.style.opacity = Mathf.Clamp01(u0 / .18f);
                    float ap = FOut(Mathf.Clamp01((u0 - .22f) / .35f));
                    plate.style.left = cx - 118; plate.style.top = cyr + 56 + (1 - ap) * 18; plate.style.opacity = ap;
                    btnRow.style.top = cyr + 172; btnRow.style.opacity = FOut(Mathf.Clamp01((u0 - .5f) / .3f));
                    if (banner.style.display == DisplayStyle.Flex)
                    {
                        float bp = FOut(Mathf.Clamp01(u0 / .4f));
                        banner.style.top = cyr - 180 - (1 - bp) * 26; banner.style.opacity = bp;
                        // The banner starts at 1.5× and eases to 1× by 0.35 s, with a ±6% wobble
                        // on top.
                        float bs = 1 + .06f * Mathf.Sin(u0 * 4.4f) + (u0 < .35f ? .5f * (1 - u0 / .35f) : 0);
                        banner.style.scale = new Scale(new Vector2(bs, bs));
                        if (ResultRarity() >= 7) banner.style.color = fxHoldColor(now);
                    }
                    // Confetti falls from just above the top edge at random x until confettiUntil,
                    // which is 3.2 s after a big reveal.
                    if (now < confettiUntil && Rand() < .85f)
                    {
                        float fx = Rand() * W; var cc = Rand() < .5f ? Color.white : Color.Lerp(fxHoldColor(now), Color.white, .25f);
                        AddParticle(fx, -8, RandSigned() * 26, 60f + Rand() * 70, 1.9f + Rand() * .8f, cc, 1.4f + Rand() * 2.2f, 26);
                    }
                    // A short shake is re-added every frame. Its strength falls linearly from
                    // 10 to 0 over the 0.7 s window.
                    if (now < shakeUntil) shakes.Add((10f * (shakeUntil - now) / .7f, now, .05f));
                }
                // Each shake decays linearly over its duration, and the strongest active one wins.
                // (5, t0, 0.35) read 0.175 s later gives 2.5, so the stage jitters up to ±5 px.
                float amp = 0;
                foreach (var s in shakes) { float p = (now - s.t0) / s.d; if (p < 0 || p >= 1) continue; amp = Mathf.Max(amp, s.a * (1 - p)); }
                // Entries are appended in time order, so trimming the front keeps the newest
                // 40.
                if (shakes.Count > 40) shakes.RemoveRange(0, shakes.Count - 40);
                stage.style.translate = new StyleTranslate(new Translate(RandSigned() * 2 * amp, RandSigned() * 2 * amp));
                cvBack.MarkDirtyRepaint(); cvTop.MarkDirtyRepaint();
            }
        }

        private sealed partial class PetFeedFxRun
        {
            public VisualElement layer;
            public IVisualElementScheduledItem job;
            public VisualElement pic;
            public Label lvL;
            public PetFeedResult r;
            public VisualElement tile;
            public float t0;
            public List<(VisualElement el, float y, Vector2 tr, float ang)> ores;
            public float U;
            public Vector2 pc;
            public List<(VisualElement el, Vector2 pos, float vr)> crumbs;
            public System.Random rnd;
            public float END;
            public VisualElement barBg;
            public VisualElement barFill;
            public bool up;
            public float LV;
            public float before;
            public int n;
            public float after;
            public float bw;
            public bool bumped;
            public VisualElement glowFrame;
            public Label upL;
            public Label pill;
            public FxCanvas canvas;

            /// <summary>
            /// AddBox places an absolutely positioned, non-picking box at the given left, top,
            /// width and height, adds it to layer and returns it.
            /// </summary>
            internal VisualElement AddBox(float l, float t, float w, float h)
            {
                var e = new VisualElement { pickingMode = PickingMode.Ignore };
                e.style.position = Position.Absolute; e.style.left = l; e.style.top = t; e.style.width = w; e.style.height = h;
                layer.Add(e); return e;
            }
        }
    }
}
