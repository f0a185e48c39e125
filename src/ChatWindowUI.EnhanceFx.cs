/*
 * Plays the upgrade effects for the enhancement board in the chat window. EnhCharge runs a timed
 * hammer animation on a full-screen overlay and only then invokes the send callback; a second
 * press during it skips straight to sending. EnhFxDraw later draws the result held in _enhFx as
 * particles on the hero element and a stamp box under it. Both paths end in FireBonus, which hands
 * out a pending bonus at most once per result. _enhCharging, _enhSkip and _enhStamp are shared
 * between calls and tie the two stages together, while the static helpers build cached shade
 * textures and easing curves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
using PickOptions = TalleNo.Core.PickOptions;
using PickOption = TalleNo.Core.PickOption;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---------------------------------------------------------
        //  강화 연출 — 망치가 오르고 내리친 뒤에 강화를 보낸다.
        //  연출 중에 다시 누르면 스킵되어 바로 보낸다.
        // ---------------------------------------------------------
        void EnhCharge(VisualElement hero, VisualElement big, bool risky, Action send)
        {
            // _enhSkip belongs to the animation currently running, so a second press ends it early
            // and sends at once instead of starting another animation.
            if (_enhCharging) { _enhSkip?.Invoke(); return; }   // 보는 중이면 누르기 = 스킵
            CloseToast();
            ClosePop();
            // Without a board attached to a panel there is nowhere to place the hammer, so the
            // request is sent with no animation; Simple mode takes the same path.
            if (Simple || big == null || big.panel == null || hero == null) { send?.Invoke(); return; }
            // 남아 있는 도장은 이전 강화 결과의 것이므로 지운다
            // The stamp's timer stops once it is detached, so its bonus is handed out first.
            if (_enhStamp != null) FireBonus(_enhFx);
            _enhStamp?.RemoveFromHierarchy();
            _enhStamp = null;
            // Set only after the early exits, so a direct send never leaves the flag on.
            _enhCharging = true;

            // 전체화면 오버레이: 강화판 위로 망치가 나와야 해서 따로 둔다
            var ov = new VisualElement();
            // The overlay ignores picking, so clicks pass through to the elements beneath it while
            // the hammer plays.
            ov.pickingMode = PickingMode.Ignore;
            ov.style.position = Position.Absolute;
            ov.style.left = ov.style.top = ov.style.right = ov.style.bottom = 0;
            var cv = new FxCanvas();
            ov.Add(cv);

            var ham = new VisualElement();
            ham.pickingMode = PickingMode.Ignore;
            ham.style.position = Position.Absolute;
            ham.style.width = 58;
            ham.style.height = 58;
            var tex = Resources.Load<Texture2D>("forge/hammer");
            if (tex != null)
            {
                ham.style.backgroundImage = new StyleBackground(tex);
                ham.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            }
            // The pivot sits near the bottom-right of the 58 px box, so every rotation swings the
            // head around that point.
            ham.style.transformOrigin = new TransformOrigin(Length.Percent(85), Length.Percent(85));
            ov.Add(ham);

            _root.Add(ov);

            var flash = new VisualElement();
            flash.pickingMode = PickingMode.Ignore;
            flash.AddToClassList("enh-fx-layer");
            flash.style.opacity = 0f;
            hero.Add(flash);

            // A risky upgrade gets three swings and a longer pause with the hammer raised before
            // the last one.
            int n = risky ? 3 : 2;
            float hold = risky ? 0.42f : 0.25f;
            var upAt = new float[n];
            var swAt = new float[n];
            var hitAt = new float[n];
            // Example with n=2: the hits land at 0.45 and 1.37, so total is
            // 1.53 seconds.
            float t = 0.18f;
            // Each swing is a raise, a 0.07 s drop to impact, then a pause. Earlier swings raise
            // in 0.2 s and pause 0.18 s; the last raises in 0.42 s and then holds for hold. For
            // risky n=3 the hits land at 0.45, 0.90 and 1.99, and total is 2.15 s.
            for (int i = 0; i < n; i++)
            {
                bool last = i == n - 1;
                upAt[i] = t;
                t += last ? 0.42f : 0.2f;
                if (last) t += hold;
                swAt[i] = t;
                t += 0.07f;
                hitAt[i] = t;
                t += 0.12f + (last ? 0f : 0.06f);
            }
            // The extra 0.16 s lets the final 0.15 s flash finish before the overlay is removed
            // and the request is sent.
            float total = hitAt[n - 1] + 0.16f;

            var sparks = new List<(float t, float x, float y, float r, float a, float da, Color c)>();
            var rnd = new System.Random();
            float t0 = Time.realtimeSinceStartup;
            int hits = 0;
            bool done = false;

            // 망치와 불꽃 — 망치는 강화판(big) 오른쪽 위에서 들렸다가 내리친다. 새 타격마다 불꽃 한 줌과
            // 판 번쩍임. sparks는 (난 때, x, y, 반지름, 방향, 속도, 색).
            int painted = 0;
            // Runs on each repaint of the canvas and recomputes every pose from elapsed real time,
            // so a missed frame skips a pose rather than slowing the animation.
            void EnhPaint(FxCanvas c, Painter2D p, float gw, float gh)
            {
                float el = Time.realtimeSinceStartup - t0;
                // The board centre is read on every paint in overlay coordinates, so the hammer
                // follows the board if it moves or resizes.
                Vector2 at = ov.WorldToLocal(big.worldBound.center);
                // The angle is 0 at rest, −55° when raised and +18° at impact; lift raises the
                // whole hammer while it is up.
                float ang = 0f, lift = 0f;
                for (int i = 0; i < n; i++)
                {
                    // For the last swing the held time is taken out, so the raise eases over 0.42
                    // s. After that, k clamps at 1 and keeps the hammer raised until swAt.
                    float raise = swAt[i] - upAt[i] - (i == n - 1 ? hold : 0f);
                    // The phases of all swings tile the timeline without overlap, so at most one
                    // branch sets ang and lift. Before the first raise, and 0.12 s after the last
                    // impact, both stay 0.
                    if (el >= upAt[i] && el < swAt[i]) { float k = FfEaseOut((el - upAt[i]) / Mathf.Max(0.01f, raise)); ang = -55f * k; lift = 18f * k; }
                    else if (el >= swAt[i] && el < hitAt[i]) { float k = FfEaseIn((el - swAt[i]) / (hitAt[i] - swAt[i])); ang = Mathf.Lerp(-55f, 18f, k); lift = 18f * (1f - k); }
                    else if (el >= hitAt[i] && (i == n - 1 || el < upAt[i + 1])) ang = Mathf.Lerp(18f, 0f, Mathf.Clamp01((el - hitAt[i]) / 0.12f));
                }
                // The head sits near the top-left of the 58 px box, so the box is placed to bring
                // it onto the board centre.
                ham.style.left = at.x - 9f; ham.style.top = at.y - 9f - lift;
                ham.style.rotate = new Rotate(ang);
                // The hammer fades in over the first 0.15 s.
                ham.style.opacity = Mathf.Clamp01(el / 0.15f);
                // hits is advanced by the scheduled job, not here. painted catches up to it so
                // each impact spawns its sparks exactly once, timed from the impact rather than
                // from this paint.
                while (painted < hits)
                {
                    // The last swing of a risky upgrade throws more sparks.
                    int m = risky && painted == n - 1 ? 18 : 10;
                    // Every third spark is white and the rest gold, so 4 of 10 or 6 of 18. Radius
                    // is 1.5–3.5 px and speed 120–280 px/s, in a random direction.
                    for (int j = 0; j < m; j++)
                        sparks.Add((hitAt[painted], at.x, at.y, 1.5f + (float)rnd.NextDouble() * 2f, (float)rnd.NextDouble() * Mathf.PI * 2f,
                            120f + (float)rnd.NextDouble() * 160f, j % 3 == 0 ? Color.white : FxGold));
                    painted++;
                }
                float fl = 0f;
                // The flash follows the freshest impact, fading from 0.6 to 0 over 0.15 s. For
                // example, 0.05 s after a hit it is 0.6 × 0.667 = 0.4.
                for (int i = 0; i < hits; i++) fl = Mathf.Max(fl, 1f - (el - hitAt[i]) / 0.15f);
                flash.style.opacity = 0.6f * Mathf.Clamp01(fl);
                // Sparks live 0.4 s, fall a little and fade out.
                for (int i = sparks.Count - 1; i >= 0; i--)
                {
                    var s = sparks[i]; float age = el - s.t;
                    if (age >= 0.4f) { sparks.RemoveAt(i); continue; }
                    p.fillColor = new Color(s.c.r, s.c.g, s.c.b, 1f - age / 0.4f);
                    p.BeginPath();
                    // Straight outward travel plus 200·age² px of drop: at age 0.2 s, a 200 px/s
                    // spark is 40 px out and 8 px lower.
                    p.Arc(new Vector2(s.x + Mathf.Cos(s.a) * s.da * age, s.y + Mathf.Sin(s.a) * s.da * age + 200f * age * age), s.r, 0f, 360f);
                    p.Fill();
                }
            }
            cv.Draw = (p, gw, gh) => EnhPaint(cv, p, gw, gh);

            IVisualElementScheduledItem job = null;
            // The single exit for both a skip press and normal completion. done stops a tick that
            // is already queued, and the overlay and flash are removed before send runs.
            _enhSkip = () =>
            {
                done = true;
                job?.Pause();
                job = null;
                ov.RemoveFromHierarchy();
                flash.RemoveFromHierarchy();
                _enhCharging = false;
                send?.Invoke();
            };

            // A 16 ms tick drives the timeline by counting the impacts already passed and asking
            // for a repaint; the drawing itself happens in EnhPaint.
            job = ov.schedule.Execute(() =>
            {
                if (done) return;
                float el = Time.realtimeSinceStartup - t0;
                while (hits < n && el >= hitAt[hits]) hits++;
                cv.MarkDirtyRepaint();
                if (el < total) return;
                // Completion goes through _enhSkip so that finishing and skipping share the same
                // cleanup and the single send.
                _enhSkip?.Invoke();
            }).Every(16);
        }

        /// <summary>
        /// Draws the stored result onto the given board elements. Timing is read from fx.at, so
        /// calling it again for the same result resumes the effect at its current age.
        /// </summary>
        void EnhFxDraw(VisualElement hero, VisualElement big, Label plusLabel, Dictionary<int, VisualElement> lines)
        {
            var fx = _enhFx;
            if (fx == null)
                return;

            float age = Time.realtimeSinceStartup - fx.at;
            // A result older than 600 s is dropped and draws nothing, not even the line highlight.
            if (age > 600f)
            {
                _enhFx = null;
                return;
            }
            if (fx.opt >= 0 && lines.TryGetValue(fx.opt, out var value))
            {
                // A non-negative gain counts as an increase; jackpot only changes the class used
                // for an increase.
                value.AddToClassList((fx.gain >= 0f) ? ((fx.jackpot) ? "enh-line-jack" : "enh-line-up") : "enh-line-down");
                // The delta label shows the absolute gain with an arrow for the sign, formatted by
                // PickOptions.Text for that option and unit.
                var delta = new Label(((fx.gain >= 0f) ? "▲" : "▼") + PickOptions.Text((PickOption)fx.opt, Mathf.Abs(fx.gain), fx.unit));
                delta.AddToClassList((fx.gain >= 0f) ? "enh-hero-up" : "enh-hero-down");
                value.Add(delta);
            }
            if (fx.kind == 3)
            {
                plusLabel.AddToClassList("enh-hero-plus-drop");
            }
            bool hasStrip = fx.strip != null && fx.strip.Count > 0;
            float stripT = (hasStrip ? ((float)fx.strip.Count * 0.08f) : 0f);
            // A result with a strip of marks stays longer: 3.2 s plus 0.08 s per mark, so 5 marks
            // give 3.6 s. Without a strip it lasts 1.6 s.
            float dur = (hasStrip ? (3.2f + stripT) : 1.6f);
            // Past that time, or in Simple mode, only the line highlight remains and the bonus is
            // handed out directly.
            if (Simple || age >= dur)
            {
                FireBonus(fx);
                return;
            }
            // Kind 1 is gold (orange on a jackpot), 3 red, 4 blue, and any other kind gray.
            Color col = ((fx.kind == 1) ? (fx.jackpot ? FxOrange : FxGold) : ((fx.kind == 3) ? FxRed : ((fx.kind != 4) ? FxGray : FxBlue)));
            // Seeded from the result time in milliseconds, so every redraw of the same result gets
            // the same particle directions, speeds and sizes.
            System.Random random = new System.Random((int)(fx.at * 1000f));
            // Success throws 22 particles (34 on a jackpot), kind 2 throws 10, and every other
            // kind 14.
            int nP = ((fx.kind == 1) ? (fx.jackpot ? 34 : 22) : ((fx.kind != 2) ? 14 : 10));
            var pdir = new Vector2[nP];
            var pspd = new float[nP];
            var psz = new float[nP];
            for (int i = 0; i < nP; i++)
            {
                float f = (float)(random.NextDouble() * Math.PI * 2.0);
                pdir[i] = new Vector2(Mathf.Cos(f), Mathf.Sin(f));
                pspd[i] = 90f + (float)random.NextDouble() * 160f;
                psz[i] = 1.5f + (float)random.NextDouble() * 2.5f;
            }
            var layer = new VisualElement();
            layer.pickingMode = PickingMode.Ignore;
            layer.AddToClassList("enh-fx-layer");
            layer.generateVisualContent += mgc =>
            {
                Painter2D painter = mgc.painter2D;
                float el = Time.realtimeSinceStartup - fx.at;
                // k runs from 0 to 1 over dur, so particles fade out and shrink to half size while
                // the whole burst drifts up 3.5 px per second.
                float k = Mathf.Min(1f, el / dur);
                float rise = 3.5f * el;
                float cx = layer.contentRect.width * 0.5f;
                float cy = layer.contentRect.height * 0.5f;
                painter.fillColor = new Color(col.r, col.g, col.b, 1f - k);
                for (int i = 0; i < nP; i++)
                {
                    float r = psz[i] * (1f - 0.5f * k);
                    painter.BeginPath();
                    painter.Arc(new Vector2(cx + pdir[i].x * pspd[i] * el, cy + pdir[i].y * pspd[i] * el - rise), r, 0f, 360f);
                    painter.Fill();
                }
            };
            hero.Add(layer);

            string title = (fx.kind == 1) ? (fx.jackpot ? "대박!" : "성공!") : ((fx.kind == 3) ? "하락 ▼" : ((fx.kind != 4) ? "실패" : "방어!"));
            var stampBox = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            stampBox.AddToClassList("enh-stamp-box");
            var stamp = new Label(title);
            stamp.AddToClassList("enh-stamp");
            stamp.AddToClassList("enh-stamp-" + fx.kind);
            if (fx.jackpot)
            {
                stamp.AddToClassList("enh-stamp-jack");
            }
            stampBox.Add(stamp);
            var sub = new Label(fx.text ?? "");
            sub.AddToClassList("enh-stamp-sub");
            sub.AddToClassList("enh-stamp-sub-" + fx.kind);
            stampBox.Add(sub);
            VisualElement strip = null;
            Label sum = null;
            if (hasStrip)
            {
                strip = new VisualElement();
                strip.AddToClassList("enh-strip");
                foreach (int tk in fx.strip)
                {
                    // Mark codes: 1 ✓, 3 ▼, 4 ★, 5 방, and any other code −.
                    string text = ((tk == 5) ? "방" : ((tk == 4) ? "★" : ((tk == 3) ? "▼" : ((tk != 1) ? "−" : "✓"))));
                    var mark = new Label(text);
                    mark.AddToClassList("enh-tk");
                    mark.AddToClassList("enh-tk-" + tk);
                    strip.Add(mark);
                }
                stampBox.Add(strip);
                if (!string.IsNullOrEmpty(fx.summary))
                {
                    sum = new Label(fx.summary);
                    sum.AddToClassList("enh-sum");
                    stampBox.Add(sum);
                }
                stampBox.AddToClassList("enh-stamp-box-strip");
            }
            stampBox.style.position = Position.Absolute;
            stampBox.style.right = StyleKeyword.Auto;
            stampBox.style.bottom = StyleKeyword.Auto;
            stampBox.AddToClassList("enh-stamp-box-under");
            // Only one stamp exists at a time. The previous box is detached, and _enhStamp now
            // holds this one until the next upgrade or result replaces it.
            _enhStamp?.RemoveFromHierarchy();
            _enhStamp = stampBox;
            // Added to _root rather than hero and positioned by hand below the board.
            _root.Add(stampBox);
            // Kept hidden until hero reports its geometry, so the box is never seen at a position
            // computed before layout.
            stampBox.style.visibility = Visibility.Hidden;

            // 도장 상자를 강화판 아래 가운데에 둔다
            void Place()
            {
                Rect r = hero.worldBound;
                // The board's bottom centre in _root coordinates. The box is shifted left by half
                // its resolved width to centre it there.
                Vector2 p = _root.WorldToLocal(new Vector2(r.center.x, r.yMax));
                stampBox.style.left = p.x - stampBox.resolvedStyle.width * 0.5f;
                stampBox.style.top = p.y;
            }

            EventCallback<GeometryChangedEvent> onGeom = null;
            // Runs once. It unregisters itself, places the box again after layout, shows it and
            // starts the stamp burst.
            onGeom = e =>
            {
                hero.UnregisterCallback(onGeom);
                Place();
                stampBox.style.visibility = Visibility.Visible;
                EnhStampBurst(stampBox, fx);
            };
            hero.RegisterCallback(onGeom);
            Place();
            // Success or jackpot shakes the board with the hit class; a drop (kind 3) gets the
            // hurt class.
            if (fx.jackpot || fx.kind == 1)
            {
                hero.AddToClassList("enh-hero-hit");
            }
            if (fx.kind == 3)
            {
                hero.AddToClassList("enh-hero-hurt");
            }
            IVisualElementScheduledItem job = null;
            VisualElement ghost = null;
            // Runs on the stamp box's scheduler. After dur it removes the particle layer and the
            // hero classes and hands out the bonus, but leaves the stamp itself in place.
            job = stampBox.schedule.Execute(() =>
            {
                float el = Time.realtimeSinceStartup - fx.at;
                layer.MarkDirtyRepaint();
                if (el < dur) return;
                job?.Pause();
                job = null;
                layer.RemoveFromHierarchy();
                ghost?.RemoveFromHierarchy();
                ghost = null;
                hero.RemoveFromClassList("enh-hero-hit");
                hero.RemoveFromClassList("enh-hero-hurt");
                FireBonus(fx);
            }).Every(16);
        }

        void FireBonus(EnhFx fx)
        {
            // bonusFired makes repeat calls harmless. EnhCharge, the expired path of EnhFxDraw and
            // the end of the stamp timer may all call this for one result, but only the first call
            // hands out the bonus.
            if (fx == null || fx.bonus == null || fx.bonusFired) return;
            fx.bonusFired = true;
            var bonus = fx.bonus;
            // 판이 완성된 직후 모습을 잠깐 먼저 봐야 보상이 선물로 보임
            // (바로 섞어 버리면 덤인지 어디서 온 건지 모른다)
            _root.schedule.Execute(() => BonusRoulette(bonus, () =>
            {
                TellBonus(bonus);
            })).ExecuteLater(200);
        }

        // ---- 파괴 방지권 한 줄 ----
        VisualElement GuardRow(int have, bool canBreak)
        {
            var row = new VisualElement();
            row.AddToClassList("enh-guard");
            var ic = new ItemArt("tk_guard", 16f);
            ic.style.marginRight = 5;
            row.Add(ic);
            var t = new Label("파괴 방지권 " + have + "장");
            t.AddToClassList("enh-guard-t");
            row.Add(t);
            // With tickets, the note says whether this attempt can break; without any, it tells
            // the exchange price.
            var s = new Label(have > 0 ? (canBreak ? "· 터질 때만 1장" : "· 지금은 안 터짐") : "· 파편 60개로 교환");
            s.AddToClassList("enh-guard-s");
            row.Add(s);
            _tip.Attach(row, have > 0
                ? "켜 두면 강화가 터질 판에서만 1장을 써서 막습니다. 그 판은 그냥 실패로 끝납니다."
                : "상점 구매 칸에서 강화의 파편 60개로 바꿉니다. 파편은 강화가 터지면 나옵니다.");
            // The toggle appears only with at least one ticket.
            if (have > 0)
            {
                var tog = Switch(_enhGuard, () =>
                {
                    _enhGuard = !_enhGuard;
                    // The choice is saved under enhGuard as 1 or 0 before OpenPickaxe is called.
                    PlayerPrefs.SetInt("enhGuard", _enhGuard ? 1 : 0);
                    OpenPickaxe();
                });
                tog.style.marginLeft = StyleKeyword.Auto;
                row.Add(tog);
            }
            return row;
        }

        // ---- 강화판 전용 메서드 ----
        static Texture2D FfVignette()
        {
            // Built once and kept in a static field; later calls return the same texture.
            if (_ffVig != null) return _ffVig;
            const int S = 64;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float nx = (x + 0.5f) / S - 0.5f;
                    // The vertical distance is shifted so the clear centre sits a little below the
                    // middle (row 0 is the bottom) and scaled by 0.85, stretching the clear area
                    // vertically.
                    float ny = ((y + 0.5f) / S - 0.47f) * 0.85f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny) / 0.62f;
                    // Alpha is 0 out to r = 0.28 and reaches full at r = 1. A corner pixel has r ≈
                    // 1.07, so it gets alpha 198.
                    float k = Mathf.Clamp01((r - 0.28f) / 0.72f);
                    px[y * S + x] = new Color32(0, 0, 0, (byte)(198.9f * k));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return _ffVig = tex;
        }

        static Texture2D FfTopShade()
        {
            if (_ffTop != null) return _ffTop;
            var tex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[64];
            for (int y = 0; y < 64; y++)
            {
                float t = (y + 0.5f) / 64f;                      // 0(아래) → 1(위)
                // Alpha rises from 1 at the bottom row to 197 at the top row.
                px[y] = new Color32(0, 0, 0, (byte)(198.9f * Mathf.Clamp01(t)));
            }
            tex.SetPixels32(px);
            tex.Apply();
            return _ffTop = tex;
        }

        // 오버슛 없는 감속
        static float FfEaseOut(float k)
        {
            k = Mathf.Clamp01(k);
            // Cubic ease-out: 0.5 maps to 0.875.
            return 1f - (1f - k) * (1f - k) * (1f - k);
        }

        static float FfEaseIn(float k)
        {
            k = Mathf.Clamp01(k);
            // Cubic ease-in, so the swing speeds up into the impact: 0.5 maps to 0.125.
            return k * k * k;
        }

        static float FfBack(float k)
        {
            k = Mathf.Clamp01(k) - 1f;
            // With k shifted to −1..0, the curve gives 0 at the start and 1 at the end but passes
            // above 1 in between, e.g. 1.1 at k = 0.5.
            return k * k * (2.8f * k + 1.8f) + 1f;
        }

        // 도장이 찍히는 순간 — 크게 나타났다가 제 크기로 눌려 앉는다. 성공은 더 크게, 대박은 눌린 뒤 잠깐 떤다.
        void EnhStampBurst(VisualElement box, EnhFx fx)
        {
            // The stamp starts at 1.9× scale for a jackpot, 1.6× for a success, and 1.35× for any
            // other result.
            float from = fx.jackpot ? 1.9f : fx.kind == 1 ? 1.6f : 1.35f, t0 = Time.realtimeSinceStartup;
            box.style.scale = new Scale(new Vector2(from, from));
            box.style.opacity = 0f;
            IVisualElementScheduledItem job = null;
            job = box.schedule.Execute(() =>
            {
                float el = Time.realtimeSinceStartup - t0;
                // Scale settles from from to 1 over 0.22 s, while opacity reaches 1 within the
                // first 0.08 s.
                float k = Mathf.Clamp01(el / 0.22f), s = Mathf.Lerp(from, 1f, FfBack(k));
                box.style.scale = new Scale(new Vector2(s, s));
                box.style.opacity = Mathf.Clamp01(el / 0.08f);
                // The jackpot shake runs 0.3 s after landing and fades out.
                float sh = fx.jackpot ? Mathf.Clamp01(1f - (el - 0.22f) / 0.3f) * (el > 0.22f ? 3f : 0f) : 0f;
                // The jackpot shake peaks at 3 px when the stamp lands at 0.22 s and fades
                // linearly to 0 by 0.52 s, following a sine at 80 rad/s.
                box.style.translate = new Translate(Mathf.Sin(el * 80f) * sh, 0f);
                // The animation stops at 0.6 s, or as soon as the box leaves the panel, and clears
                // the offset so the stamp rests in place.
                if (el >= 0.6f || box.panel == null) { job?.Pause(); box.style.translate = new Translate(0f, 0f); }
            }).Every(16);
        }
    }
}
