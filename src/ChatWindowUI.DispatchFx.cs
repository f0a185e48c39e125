/*
 * Plays two dispatch animations and runs the countdown helpers for the dispatch sheet.
 * DispatchReturnFx merges a batch of finished dispatches into one full-screen overlay. Its camera
 * layer holds the tunnel, rails, cart and a particle canvas, and its UI layer holds the titles,
 * event stamp, reward cells and fill card. A 16 ms scheduled tick advances a scene clock and
 * drives every element from it. The overlay occupies _gacha, so a later return waits until it
 * closes. DispSendFx lays a short departure clip over the sent job's row, or returns false so the
 * caller switches instantly. The remaining helpers format times, update per-second countdowns on
 * the sheet body's schedule, and throttle cart requests to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===================================================================
        // 파견 시트
        // ===================================================================
        void DispatchReturnFx(TalleNo.Core.DispatchDone[] list)
        {
            // Orders event codes: jack 4, rich 3, cavein 2, find 1; any other code ranks 0 and
            // counts as no event.
            int Rank(string bs) { return bs == "jack" ? 4 : bs == "rich" ? 3 : bs == "cavein" ? 2 : bs == "find" ? 1 : 0; }
            if (list == null || list.Length == 0) return;
            // While another overlay holds _gacha, the whole call is retried every 400 ms until the
            // slot is free.
            if (_gacha != null) { _root.schedule.Execute(() => DispatchReturnFx(list)).ExecuteLater(400); return; }
            CloseToast();
            var loot = new List<TalleNo.Core.CartItem>();
            string evId = "none", evName = "", evDesc = ""; int evRank = 0;
            // Items are merged by id with summed counts, so ore×3 in one result and ore×2 in
            // another give a single ore×5. The highest-ranked event wins, and the strict
            // comparison keeps the earliest one on ties.
            foreach (var r in list)
            {
                if (r.items != null) foreach (var it in r.items)
                {
                    var hit = loot.Find(x => x.id == it.id);
                    if (hit != null) hit.n += it.n; else loot.Add(new TalleNo.Core.CartItem { id = it.id, n = it.n });
                }
                if (Rank(r.@event) > evRank) { evRank = Rank(r.@event); evId = r.@event; evName = r.eventName; evDesc = r.eventDesc; }
            }
            // Only the first four merged items, in first-seen order, get reward cells and flying
            // icons.
            if (loot.Count > 4) loot.RemoveRange(4, loot.Count - 4);
            var d0 = list[0];
            // With one result, the subtitle shows its duration: min 45 gives "45분" and 150 gives
            // "2시간" by integer division. A rounded pet bonus is added only when petPct is above
            // zero.
            string title = list.Length <= 1 ? d0.name + "에서 돌아왔다" : list.Length + "곳에서 돌아왔다";
            string sub = list.Length <= 1
                ? (d0.min < 60 ? d0.min + "분" : (d0.min / 60) + "시간") + (d0.petPct > 0 ? " · 동행 펫 +" + Mathf.RoundToInt(d0.petPct) + "%" : "")
                : "파견 " + list.Length + "개가 한꺼번에";
            // ---- 연출 감도(마인/브라운 다크 톤) + 두 화면(카메라/UI) -----------
            Color evC = evId == "jack" ? new Color32(255, 120, 200, 255) : evId == "rich" ? new Color32(255, 201, 60, 255)
                : evId == "cavein" ? new Color32(170, 150, 130, 255) : evId == "find" ? new Color32(120, 200, 255, 255) : new Color32(200, 210, 220, 255);
            // Glow and sparkles are for jack, rich and find; cavein instead gets a stronger shake
            // and falling rocks.
            bool shine = evId == "jack" || evId == "rich" || evId == "find", cave = evId == "cavein";
            bool hasEv = evRank > 0;
            var bgT = Resources.Load<Texture2D>("hatch/bg_tunnel");
            var cartT = Resources.Load<Texture2D>("dispatch/cart_full");
            var railT = Resources.Load<Texture2D>("dispatch/rail");
            var softTex = FxSoft();
            var fullWhite = FxWhite(cartT); // 광차를 하얗게 덮는 틴트용

            // TL is the point a skip jumps to and where the fill card appears; rewards start one
            // second earlier, and END adds the OK button. With an event this gives 2.9 and 4.2 s,
            // without one 2.2 and 3.5 s.
            float TL = hasEv ? 2.9f : 2.2f, END = TL + 1.3f;
            // The cart is 200 px wide and keeps its texture aspect, falling back to 168 px high.
            // bgTop puts the point 77% down the 440 px-wide background at y 350, just above the
            // rail line at 352.
            float CH = cartT != null ? 200f * cartT.height / cartT.width : 168f;
            float bw = 440f, bh = bgT != null ? bw * bgT.height / bgT.width : 660f;
            float bgTop = 350f - 0.77f * bh;

            // Carries the same "gacha" class and is stored in _gacha, the slot that the defer
            // check above reads.
            var _over = new VisualElement();
            _over.AddToClassList("gacha"); _over.AddToClassList("dispfx");
            _over.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f);
            _over.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
            // 카메라 뷰포트 = 광산 집 내부(로비) 화면 영역. 그 위로 UI(HUD·보상) 뷰포트가 덮인다.
            var cam = FxEl(_over, null);
            // The camera origin sits at the top-left of the 380×640 viewport; the tick shakes it
            // through translate.
            cam.style.transformOrigin = new TransformOrigin(0, 0);
            FxPlace(cam, 0, 0, 380f, 640f);
            FxPlace(FxEl(cam, bgT), -30f, bgTop, bw, bh);
            // 하단 페이드: 집 터널 아래쪽을 배경색으로 서서히.
            var fadeT = new Texture2D(1, 32, TextureFormat.RGBA32, false);
            fadeT.wrapMode = TextureWrapMode.Clamp; fadeT.filterMode = FilterMode.Bilinear;
            { var fc = new Color32[32]; for (int i = 0; i < 32; i++) fc[i] = new Color32(12, 10, 9, (byte)(Mathf.Clamp01(1f - i / 31f) * 255));
              fadeT.SetPixels32(fc); fadeT.Apply(); }
            // The fade strip overlaps the last 60 px of the background, and a solid block
            // continues 400 px below it.
            FxPlace(FxEl(cam, fadeT), -30f, bgTop + bh - 60f, bw, 61f);
            { var bEl = FxEl(cam, null); FxPlace(bEl, -30f, bgTop +bh, bw, 400f);
              bEl.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f); }
            // 저조도: 배경보다 위에 덮는 어둠 막
            var dim = FxEl(cam, null);
            // Sized far past the 380×640 viewport on every side.
            FxPlace(dim, -300f, -300f, 980f, 1240f);
            dim.style.backgroundColor = new Color(4 / 255f, 5 / 255f, 10 / 255f, 1f);

            float RW = 130f;
            float RH = railT != null ? RW * railT.height / railT.width : 34f;
            // Six tiles start at x −120 and overlap by 10 px; each one's bottom edge lies on y
            // 352, the ground line for the cart, shadow, dust and rocks.
            for (int i = -1; i < 5; i++) FxPlace(FxEl(cam, railT), i * (RW - 10f), 352f - RH, RW, RH);

            var evGlow = FxEl(cam, softTex);
            // Stays hidden unless a shine event fades it in during the tick.
            evGlow.style.opacity = 0f;

            // 그림자 (광차보다 뒤·아래)
            var cartSh = FxEl(cam, softTex);
            cartSh.style.unityBackgroundImageTintColor = new Color(0, 0, 0, .70f);
            // Bottom-centre origin; the base art and a white tint copy both stretch to fill the
            // box, and the tint flashes at the event.
            var cartBox = FxEl(cam, null); cartBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            var cartBase = FxEl(cartBox, cartT); cartBase.style.left = 0; cartBase.style.top = 0; cartBase.style.right = 0; cartBase.style.bottom = 0;
            var cartTint = FxEl(cartBox, fullWhite); cartTint.style.left = 0; cartTint.style.top = 0; cartTint.style.right = 0; cartTint.style.bottom = 0;
            cartTint.style.opacity = 0f;

            // 캔버스(파티클)는 카메라 위, UI 아래
            var fxCv = new FxCanvas();
            // Children of cam shake with it, while the vignette and UI added to _over afterwards
            // draw above and stay still.
            cam.Add(fxCv);
            // 비네트
            var vig = FxEl(_over, FxVignette());
            vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;

            // ---- UI 계층(로비 문구·보상카드·스킵 안내) ----
            var ui = FxEl(_over, null);
            ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;

            var tl = new Label(title); tl.AddToClassList("dfx-title"); tl.pickingMode = PickingMode.Ignore; ui.Add(tl);
            var sl = new Label(sub); sl.AddToClassList("dfx-sub"); sl.pickingMode = PickingMode.Ignore; ui.Add(sl);
            // These exist only when there is an event; the tick checks stamp for null before using
            // either.
            Label stamp = null, evL = null;
            if (hasEv)
            {
                stamp = new Label(evName + (evId == "jack" ? "!!" : cave ? "…" : "!"));
                stamp.AddToClassList("dfx-stamp"); stamp.pickingMode = PickingMode.Ignore;
                stamp.style.color = evC;
                stamp.style.borderTopColor = stamp.style.borderBottomColor = stamp.style.borderLeftColor = stamp.style.borderRightColor = evC;
                stamp.style.opacity = 0f; ui.Add(stamp);
                evL = new Label(evDesc); evL.AddToClassList("dfx-ev"); evL.pickingMode = PickingMode.Ignore;
                evL.style.opacity = 0f; ui.Add(evL);
            }
            var row = new VisualElement(); row.AddToClassList("dfx-row"); row.pickingMode = PickingMode.Ignore; ui.Add(row);
            // Each cell starts at scale 0 showing "×0", keeping its target count for the tick to
            // count up to.
            var cells = new List<(VisualElement c, Label n, int target)>();
            foreach (var it in loot)
            {
                var c = new VisualElement(); c.AddToClassList("dfx-cell"); c.pickingMode = PickingMode.Ignore;
                c.Add(new ItemArt(it.id, 36)); var n = new Label("×0"); n.AddToClassList("dfx-n"); c.Add(n);
                c.style.scale = new Scale(Vector2.zero); row.Add(c);
                cells.Add((c, n, it.n));
            }
            // 날아오는 아이템은 카메라 뷰포트 안에 그린다
            var fly = new List<VisualElement>();
            // Built in the same loot order as cells, so index i pairs a cell with its flying icon;
            // each starts hidden and off-screen.
            foreach (var it in loot)
            {
                var tex = ItemArt.Tex(it.id);
                var v = FxEl(cam, tex);
                FxPlace(v, -100f, -100f, 34f, 34f);
                v.style.display = DisplayStyle.None;
                fly.Add(v);
            }

            // 결과 행 밑에 '채우기 막대' 카드
            var mat = new VisualElement(); mat.AddToClassList("dfx-mat"); mat.pickingMode = PickingMode.Ignore;
            mat.style.opacity = 0f; ui.Add(mat);
            // Hours come from cart.matureMin, or 120 minutes when it is missing or not positive;
            // 120 / 60 gives "2시간".
            var matTitle = new Label("광차에 실렸어요 · " + Mathf.RoundToInt((_s.dispatch != null && _s.dispatch.cart != null && _s.dispatch.cart.matureMin > 0 ? _s.dispatch.cart.matureMin : 120) / 60f) + "시간 뒤 100%");
            matTitle.AddToClassList("dfx-mat-t"); mat.Add(matTitle);
            var matBar = new VisualElement(); matBar.AddToClassList("dfx-mat-bar"); mat.Add(matBar);
            var matFill = new VisualElement(); matFill.AddToClassList("dfx-mat-fill"); matBar.Add(matFill);

            var cap = new Label("");
            cap.AddToClassList("fx-cap"); cap.pickingMode = PickingMode.Ignore;
            _over.Add(cap);
            cap.style.opacity = 0f;
            var skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore;
            _over.Add(skipTip);

            // Registered before the tick starts, so Close and the detach check can compare _gacha
            // against it.
            _gacha = _over;
            _root.Add(_over);
            var rnd = new System.Random();
            var parts = new List<FxQ>();
            var puffs = new List<Vector4>(); var rocks = new List<Vector4>(); var shakes = new List<(float, float, float)>();
            // t is the scene clock in seconds; stopUntil is a real-time moment before which t
            // stays frozen.
            float t = 0, stopUntil = 0;

            float lastReal = Time.realtimeSinceStartup;
            bool done = false, skipped = false; VisualElement btns = null;
            // A click only raises a flag, and the next tick acts on it.
            _over.RegisterCallback<ClickEvent>(evt => { if (!skipped) skipped = true; }, TrickleDown.NoTrickleDown);
            fxCv.Draw = (p, _w, _h) => FxDraw(p);
            bool evFired = false, stopFired = false; int popped = 0;
            // The handle is captured so Close and the detach path can pause the repeating tick.
            IVisualElementScheduledItem job = null; job = _over.schedule.Execute(FxTick).Every(16);

            // 입자 그리기: 먼지(puffs: x, y, 난 때, 크기) · 낙석(rocks: x, y, 난 때, 낙하 속도) · 반짝이(parts).
            void FxDraw(Painter2D p)
            {
                foreach (var v in puffs)
                {
                    // A puff lives 0.7 s; at k 0.5 it has risen 7 px, its radius is 1.5× and its
                    // alpha is 0.25.
                    float k = (t - v.z) / 0.7f; if (k < 0f || k >= 1f) continue;
                    p.fillColor = new Color(0.79f, 0.72f, 0.63f, 0.5f * (1f - k));
                    p.BeginPath(); p.Arc(new Vector2(v.x, v.y - 14f * k), v.w * (1f + k), 0f, 360f); p.Fill();
                }
                foreach (var v in rocks)
                {
                    float a = t - v.z; if (a < 0f || a > 1.2f) continue;
                    // Falls as y0 + v·a + 450·a²; with v 60 at a 0.5 that is y0 + 30 + 112.5. It
                    // is skipped once below the rail line or after 1.2 s.
                    float y = v.y + v.w * a + 0.5f * 900f * a * a; if (y > 352f) continue;
                    p.fillColor = new Color(0.33f, 0.29f, 0.25f, 1f);
                    p.BeginPath(); p.Arc(new Vector2(v.x, y), 3f, 0f, 360f); p.Fill();
                }
                foreach (var q in parts)
                {
                    // Sparks fade linearly over their life and stay in the list afterwards,
                    // skipped here.
                    if (q.age >= q.life) continue;
                    p.fillColor = new Color(q.c.r, q.c.g, q.c.b, q.c.a * (1f - q.age / q.life));
                    p.BeginPath(); p.Arc(new Vector2(q.x, q.y), q.sz, 0f, 360f); p.Fill();
                }
            }

            // 시간표: 0~0.8초 광차가 왼쪽에서 굴러 들어와 멈춘다 · 사건이 있으면 1.2초에 도장과 효과(반짝이·
            // 낙석) · TL−1초부터 보상 칸이 차례로 튀어나와 개수가 오른다 · TL에 채우기 카드 · END에 닫기 버튼.
            // 누르면 TL로 건너뛰고, 끝난 뒤에 누르면 닫는다.
            void Close()
            {
                // _gacha is cleared only when it still points at this overlay, and then
                // ReopenAfterFx runs.
                job?.Pause(); _over.RemoveFromHierarchy();
                if (_gacha == _over) _gacha = null;
                ReopenAfterFx();
            }
            void FxTick()
            {
                // If the overlay was detached some other way, the tick stops and frees the slot
                // without calling ReopenAfterFx.
                if (_over.panel == null) { job?.Pause(); if (_gacha == _over) _gacha = null; return; }
                // dt is capped at 0.05 s, so a frame stall cannot jump the timeline.
                float now = Time.realtimeSinceStartup, dt = Mathf.Min(0.05f, now - lastReal); lastReal = now;
                // A click before TL jumps to TL, and one after END closes; a click in between has
                // no visible effect.
                if (skipped) { skipped = false; if (done) { Close(); return; } if (t < TL) t = TL; }
                // While a hit-stop is running, t does not advance but the rest of the scene keeps
                // redrawing.
                if (now >= stopUntil) t += dt;
                // The cart eases from x −220 to 90 over 0.8 s and bobs up to 2 px while rolling.
                float cartX = Mathf.Lerp(-220f, 90f, FOut(t / 0.8f)), cartY = 352f - CH;
                float shx = 0f, shy = 0f;
                // Walks backwards so expired shakes can be removed; each active one adds sine and
                // cosine offsets that decay linearly over its duration.
                for (int i = shakes.Count - 1; i >= 0; i--)
                {
                    var (a, s0, d) = shakes[i]; float k = (t - s0) / d;
                    if (k >= 1f) { shakes.RemoveAt(i); continue; }
                    if (k >= 0f) { shx += Mathf.Sin(t * 71f + i) * a * (1f - k); shy += Mathf.Cos(t * 53f + i) * a * (1f - k); }
                }
                cam.style.translate = new Translate(shx, shy);
                FxPlace(cartBox, cartX, cartY + (t < 0.8f ? Mathf.Abs(Mathf.Sin(t * 30f)) * -2f : 0f), 200f, CH);
                FxPlace(cartSh, cartX - 10f, 352f - 22f, 220f, 30f);
                tl.style.opacity = sl.style.opacity = Mathf.Clamp01(t / 0.4f);
                // Fires once at 0.8 s: a 3 px shake for 0.25 s and six dust puffs spaced 32 px
                // along the cart.
                if (!stopFired && t >= 0.8f)
                {
                    stopFired = true; shakes.Add((3f, t, 0.25f));
                    for (int i = 0; i < 6; i++) puffs.Add(new Vector4(cartX + 20f + i * 32f, 350f, t, 8f + (float)rnd.NextDouble() * 8f));
                }
                if (hasEv && !evFired && t >= 1.2f)
                {
                    // An event at 1.2 s freezes t for 80 ms of real time. Cavein drops 14 rocks
                    // starting 20–100 px above the top, staggered over 0.4 s; shine sends 30
                    // sparks from the cart centre, every third one white.
                    evFired = true; shakes.Add((cave ? 6f : 2.5f, t, cave ? 0.6f : 0.3f)); stopUntil = now + 0.08f;
                    if (cave) for (int i = 0; i < 14; i++) rocks.Add(new Vector4(cartX + (float)rnd.NextDouble() * 200f, -20f - (float)rnd.NextDouble() * 80f, t + (float)rnd.NextDouble() * 0.4f, 60f));
                    if (shine) for (int i = 0; i < 30; i++)
                    {
                        float an = (float)rnd.NextDouble() * Mathf.PI * 2f, sp = 80f + (float)rnd.NextDouble() * 160f;
                        parts.Add(new FxQ { x = cartX + 100f, y = cartY + 30f, vx = Mathf.Cos(an) * sp, vy = Mathf.Sin(an) * sp - 60f, g = 260f, life = 0.8f + (float)rnd.NextDouble() * 0.5f, sz = 1.5f + (float)rnd.NextDouble() * 2f, c = i % 3 == 0 ? Color.white : evC });
                    }
                }
                if (stamp != null)
                {
                    // The stamp shrinks from 1.6× to 1× while fading in over 0.2 s; the
                    // description fades in from 1.4 s over 0.3 s.
                    float k = Mathf.Clamp01((t - 1.2f) / 0.2f), s = Mathf.Lerp(1.6f, 1f, FOut(k));
                    stamp.style.opacity = k; stamp.style.scale = new Scale(new Vector2(s, s));
                    evL.style.opacity = Mathf.Clamp01((t - 1.4f) / 0.3f);
                }
                if (evGlow != null && shine) { FxPlace(evGlow, cartX - 60f, cartY - 80f, 320f, 320f); evGlow.style.unityBackgroundImageTintColor = evC; evGlow.style.opacity = 0.55f * Mathf.Clamp01((t - 1.2f) / 0.3f); }
                // The white flash peaks at 0.6 at 1.25 s and is zero outside 1.10–1.40 s.
                cartTint.style.opacity = hasEv ? 0.6f * Mathf.Clamp01(1f - Mathf.Abs(t - 1.25f) / 0.15f) : 0f;
                // Explicit Euler step: gravity adds to vy, then position moves by velocity.
                for (int i = 0; i < parts.Count; i++) { var q = parts[i]; q.age += dt; q.vy += q.g * dt; q.x += q.vx * dt; q.y += q.vy * dt; parts[i] = q; }
                // 보상: 칸마다 0.12초 간격으로 튀어나오고 0.5초 동안 개수가 오른다. 나는 그림은 광차에서 솟았다가 사라진다.
                float lootAt = TL - 1f;
                for (int i = 0; i < cells.Count; i++)
                {
                    // Cell i starts at lootAt + 0.12·i and pops over 0.3 s with overshoot. Its
                    // count reaches the target 0.5 s after start, truncated, so a target of 5
                    // shows ×2 at 0.25 s.
                    float k = (t - lootAt - i * 0.12f) / 0.3f;
                    var (c, nl, target) = cells[i];
                    c.style.scale = new Scale(Vector2.one * (k <= 0f ? 0f : FBack(Mathf.Clamp01(k))));
                    nl.text = "×" + (int)Mathf.Lerp(0, target, Mathf.Clamp01((k * 0.3f) / 0.5f));
                    // popped ensures each cell spawns only one dust puff at the cart.
                    if (k > 0f && i >= popped) { popped = i + 1; puffs.Add(new Vector4(cartX + 100f, cartY, t, 10f)); }
                    // The icon flies for 0.48 s, rising 200 px and fanning out around the cart
                    // centre while fading.
                    float fk = Mathf.Clamp01(k / 1.6f);
                    fly[i].style.display = k > 0f && fk < 1f ? DisplayStyle.Flex : DisplayStyle.None;
                    FxPlace(fly[i], cartX + 83f + (i - cells.Count / 2f) * 26f * fk, cartY - 200f * FOut(fk), 34f, 34f);
                    fly[i].style.opacity = 1f - fk;
                }
                mat.style.opacity = Mathf.Clamp01((t - TL) / 0.4f);
                // The caption reads "returning" until 0.8 s, then the event name or "unloading",
                // and is cleared from TL on.
                cap.text = t < 0.8f ? "광차가 돌아온다…" : t < TL ? (hasEv ? evName : "짐을 내리는 중") : "";
                cap.style.opacity = string.IsNullOrEmpty(cap.text) ? 0f : 0.92f;
                skipTip.style.opacity = !done && t > 0.6f ? 0.9f : 0f;
                // Runs once at END; the OK button closes through the same Close path as a late
                // click.
                if (!done && t >= END)
                {
                    done = true;
                    btns = new VisualElement(); btns.AddToClassList("ap-btns");
                    var ok = new Button(Close) { text = "확인" }; ok.AddToClassList("ap-btn"); ok.AddToClassList("ap-ok");
                    btns.Add(ok); ui.Add(btns);
                }
                fxCv.MarkDirtyRepaint();
            }
        }
        /// <summary>
        /// Returns false whenever the clip cannot run, so the caller falls back to an instant
        /// switch; true means the animation has taken over.
        /// </summary>
        bool DispSendFx(TalleNo.Net.DispatchSentResult r)
        {
            if (Simple || _root == null || r == null || _s == null || _s.dispatch == null || _s.dispatch.jobs == null) return false;
            TalleNo.Core.DispatchJob jb = null;
            // The job is matched by its due time, and the last match wins.
            foreach (var j in _s.dispatch.jobs) if (j != null && j.due == r.due) jb = j;
            if (jb == null) return false;
            VisualElement row = _root.Q("dispjob-" + jb.id);
            // 시트가 이미 닫혔거나 렌더 전: 즉시 전환으로 폴백
            if (row == null || row.panel == null || row.worldBound.width <= 0f) return false;
            // For example, a 760 px-wide root gives U 2; the floor of 300 px keeps U at or above
            // about 0.79.
            float U = Mathf.Max(300f, _root.layout.width) / 380f; // 캔버스 폭 → 에뮬↔실기기 배율
            // The clip covers exactly the row in root coordinates, using the row's radius or 12U.
            Rect rr = RootRect(row);
            var clip = new VisualElement { pickingMode = PickingMode.Ignore };
            clip.style.position = Position.Absolute; clip.style.left = rr.x; clip.style.top = rr.y; clip.style.width = rr.width; clip.style.height = rr.height;
            clip.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
            clip.style.backgroundColor = new Color(244 / 255f, 239 / 255f, 230 / 255f);
            float rad = row.resolvedStyle.borderTopLeftRadius;
            clip.style.borderTopLeftRadius = clip.style.borderTopRightRadius = clip.style.borderBottomLeftRadius = clip.style.borderBottomRightRadius = rad > 0 ? rad : 12f * U;
            _root.Add(clip); clip.BringToFront();

            // The rail strip is thr high and sits 4U above the bottom, tiled at widths that keep
            // the texture aspect.
            float thr = 18f * U, railY = rr.height - thr - 4f * U;
            var railT = Resources.Load<Texture2D>("dispatch/rail");
            if (railT != null) { float v = thr * railT.width / railT.height; for (float x0 = 0f; x0 < rr.width; x0 += v) MakeBox(clip, x0, railY, v, thr).style.backgroundImage = new StyleBackground(railT); }
            var cartT = Resources.Load<Texture2D>("dispatch/cart_full");
            float CW = 76f * U; // 슬림 카드에 맞춤
            // fillF is the share of the cart texture height above 58 texture pixels. clip0 below
            // crops off that top share, so only the lower part shows, with its bottom at cBase.
            float fillF = cartT != null ? 58f / cartT.height : 0.3f;
            float CW2 = cartT != null ? CW * cartT.height / cartT.width : CW * 0.84f, ceilY = CW2 * (1f - fillF);
            float cx0 = 90f * U;  // 광차 고정 x
            float cBase = railY + 6f * U; // 레일 정상 표면
            var cartBox = MakeBox(clip, cx0 - CW / 2f, cBase - ceilY, CW, ceilY + 1f);
            // 동행 펫
            string petKey = null;
            // The pet texture key comes from the pet whose u matches the job's pet; the last match
            // wins, and no texture means no pet.
            if (!string.IsNullOrEmpty(jb.pet) && _s.pet != null && _s.pet.list != null)
                foreach (var pp in _s.pet.list) if (pp != null && pp.u == jb.pet) petKey = pp.sp;
            VisualElement petEl = null;
            if (petKey != null) { var pt = Resources.Load<Texture2D>("pets/" + petKey);
                // The pet is centred and sits 62% of its height above the cart box, outside the
                // cropped slice.
                if (pt != null) { float pw = CW * 0.55f; petEl = MakeBox(cartBox, (CW - pw) / 2f, -pw * 0.62f, pw, pw); petEl.style.backgroundImage = new StyleBackground(pt); } }
            // 광차는 잘린 슬라이스로.
            { var clip0 = MakeBox(cartBox, 0f, 0f, CW, ceilY + 1f); clip0.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
              var cartIn = MakeBox(clip0, 0f, -CW2 * fillF, CW, CW2);
              if (cartT != null) cartIn.style.backgroundImage = new StyleBackground(cartT); }
            // 레일을 지나가는 풍경선.
            var lines = new List<(VisualElement e, float y, float ph)>();
            var lr = new System.Random();
            { for (int i = 0; i < 7; i++) {
                // Seven lines get random widths, heights between 14U and railY − 6U, and random
                // phases.
                var ln = MakeBox(clip, 0f, 0f, (30f + (float)lr.NextDouble() * 50f) * U, 2f * U);
                ln.style.backgroundColor = new Color(120 / 255f, 100 / 255f, 80 / 255f, .35f); ln.style.opacity = 0f;
                lines.Add((ln, 14f * U + (float)lr.NextDouble() * (railY - 20f * U), (float)lr.NextDouble() * 40f * U)); } }
            // 연기: 피어오르는 회색 뭉게.
            var puffs = new List<(VisualElement e, float ph, float dx, float dy, float sz)>();
            { for (int i = 0; i < 9; i++) {
                float ps = (10f + (float)lr.NextDouble() * 12f) * U;
                var pe = MakeBox(clip, 0f, 0f, ps, ps); pe.style.backgroundImage = new StyleBackground(FxSoft());
                pe.style.unityBackgroundImageTintColor = new Color(0.79f, 0.72f, 0.63f); pe.style.opacity = 0f;
                // Nine puffs start at 1.15 s plus 0.05 s each and drift up to 80U back and 18U up.
                puffs.Add((pe, 1.15f + i * .05f, -(20f + (float)lr.NextDouble() * 60f) * U, -(float)lr.NextDouble() * 18f * U, ps)); } }
            var pill = new Label((string.IsNullOrEmpty(r.name) ? "파견" : r.name) + "로 출발!") { pickingMode = PickingMode.Ignore };
            pill.AddToClassList("dsfx-pill"); pill.style.position = Position.Absolute;
            pill.style.right = 12f * U; pill.style.top = 10f * U; pill.style.opacity = 0f;
            clip.Add(pill);

            // Timing uses real time from t0, not a scaled game clock.
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem jb0 = null; jb0 = clip.schedule.Execute(DispSendTick).Every(16);
            // 출발 장면: 풍경선이 오른쪽에서 왼쪽으로 흘러 광차가 달리는 듯 보이고, 광차는 덜컹이며,
            // 1.15초부터 연기가 피어오른다. 2.4초 뒤 0.3초 동안 흐려지고 사라진다.
            void DispSendTick()
            {
                float t = Time.realtimeSinceStartup - t0;
                // Ends at 2.7 s or as soon as the clip is detached.
                if (clip.panel == null || t >= 2.7f) { jb0?.Pause(); clip.RemoveFromHierarchy(); return; }
                pill.style.opacity = Mathf.Clamp01(t / 0.3f);
                cartBox.style.translate = new Translate(0f, Mathf.Abs(Mathf.Sin(t * 26f)) * -1.5f * U);
                // Lines speed up over the first 0.6 s to 420U px/s.
                float run = 420f * U * (t < 0.6f ? t * t / 1.2f : t - 0.3f);
                foreach (var (e, y, ph) in lines)
                {
                    float w = e.resolvedStyle.width, span = rr.width + w;
                    // Wrapping by span lets a line enter at the right edge, leave fully past the
                    // left, then repeat.
                    e.style.left = rr.width - ((run + ph * 7f) % span);
                    e.style.top = y;
                    e.style.opacity = Mathf.Clamp01(t / 0.4f);
                }
                foreach (var (e, ph, dx, dy, sz) in puffs)
                {
                    // Each puff lives 0.8 s from its phase, drifting back and up while it grows
                    // and fades.
                    float k = (t - ph) / 0.8f;
                    if (k < 0f || k >= 1f) { e.style.opacity = 0f; continue; }
                    float g = 1f + k;
                    // Each puff stays centred on a point 0.3 CW left of the cart centre at the
                    // cart top, plus its drift, while growing to 2×.
                    e.style.left = cx0 - CW * 0.3f + dx * k - sz * g / 2f; e.style.top = cBase - ceilY + dy * k - sz * g / 2f;
                    e.style.width = sz * g; e.style.height = sz * g;
                    e.style.opacity = 0.7f * (1f - k);
                }
                // The clip fades out between 2.4 and 2.7 s.
                clip.style.opacity = t > 2.4f ? 1f - (t - 2.4f) / 0.3f : 1f;
            }
            return true;
        }
        // ===================================================================
        // 시트 도우미(시각·카운트다운)
        // ===================================================================
        static Icon IcoT(IconKind k, float size, Color32 c) { var ic = new Icon(k, size); ic.Tint = c; return ic; }
        /// <summary>
        /// Uses a 12-hour clock: hour 0 gives "오전 12:05" and hour 13 gives "오후 1:05".
        /// </summary>
        static string Clock(long ms)
        {
            // 항상 한국시간(KST 고정)
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(System.TimeSpan.FromHours(9));
            int h = dt.Hour; return (h < 12 ? "오전 " : "오후 ") + ((h % 12 == 0 ? 12 : h % 12)) + ":" + dt.Minute.ToString("00");
        }
        static string Clock(int sec)
        {
            // For example, 3725 gives "1:02:05", 125 gives "2:05", and anything not positive gives
            // "0:00".
            if (sec <= 0) return "0:00";
            int h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }
        // 살아 있는 카운트다운 도우미들. 시트 본문(_sheetBody) 스케줄로 돌고, 시트가 닫히면(패널 분리) 알아서 멈춘다.
        void CdReset() { _dispCd.Clear(); if (_dispCdJob != null) { _dispCdJob.Pause(); _dispCdJob = null; } }
        void Cd(VisualElement ve, int sec, int kind = 0, float whole = 0f, string tail = null, string head = null, System.Action zero = null)
        {
            // Stores the start time, so each tick recomputes what is left from elapsed real time
            // instead of counting down.
            _dispCd.Add(new DispCd { ve = ve, sec0 = sec, t0 = Time.realtimeSinceStartup, whole = whole, kind = kind, tail = tail, head = head, zero = zero });
            // One shared job serves every countdown and is created on the first Cd while
            // _sheetBody exists.
            if (_dispCdJob == null && _sheetBody != null) _dispCdJob = _sheetBody.schedule.Execute(CdTick).Every(1000);
        }
        void CdTick()
        {
            for (int i = 0; i < _dispCd.Count; i++)
            {
                var c = _dispCd[i];
                // Entries whose element is null or detached are skipped; only CdReset removes
                // entries.
                if (c.ve == null || c.ve.panel == null) continue;
                int left = Mathf.Max(0, c.sec0 - Mathf.FloorToInt(Time.realtimeSinceStartup - c.t0));
                // The zero callback is cleared and the element nulled before the call, so it fires
                // exactly once.
                if (c.kind == 0) { if (c.ve is Label lb) lb.text = c.head + Clock(left) + c.tail; if (left <= 0 && c.zero != null) { var f = c.zero; c.zero = null; c.ve = null; _dispCd[i] = c; f(); } }
                else { float p = c.whole > 0f ? Mathf.Clamp01(left / c.whole) : 0f; c.ve.style.width = Length.Percent((c.kind == 1 ? p : 1f - p) * 100f); }
            }
        }
        static string Span(int sec)
        {
            // For example, 59 gives "59초", 125 gives "2분", and 3725 gives "1시간 2분".
            if (sec <= 0) return "0초";
            if (sec < 60) return sec + "초";
            if (sec < 3600) return (sec / 60) + "분";
            return (sec / 3600) + "시간 " + ((sec % 3600) / 60) + "분";
        }
        /// <summary>
        /// The sheet is drawn first, then an unforced cart request is subject to the throttle.
        /// </summary>
        void OpenDispatch() { DrawDispatch(); CartsAsk(false); }
        void CartsAsk(bool force)
        {
            // Runs only on tab 1, while logged in and not frozen.
            if (_dispTab != 1 || !_loggedIn || _frozen) return;
            // 능동 스로틀/재시도 — 자동(틱) 호출만. 수동(mineCarts()/채울 슬롯 탭)은 force 로 항상 통과.
            float now = Time.realtimeSinceStartup;
            // A forced call skips only this freshness check; the 3.2 s gate below still applies.
            if (!force && _s.carts != null && now - _cartsAt < 15f) return; // 15초 내 최신이면 생략
            // Only one retry is queued, set for 3.3 s after the last request; asked 1 s ago means
            // a retry in 2300 ms, run forced and only if the dispatch sheet is still open.
            if (now - _cartsAskAt < 3.2f) // 서버 스로틀(~3초)에 걸리면 한 번 예약 재시도
            { if (_cartsRetry) return; _cartsRetry = true;
              _root.schedule.Execute(() => { _cartsRetry = false; if (_sheetKey == "disp") CartsAsk(true); }
                 ).ExecuteLater((long)((3.3f - (now - _cartsAskAt)) * 1000)); return; }
            // The request time is recorded before sending, so the gate above counts from the
            // moment of sending.
            _cartsAskAt = now;
            _chat.Carts();
        }
    }
}
