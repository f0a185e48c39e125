/*
 * Memory-probe routines and the failure effect for a chat window. MemStep and MemSnapChurn drive
 * the same twelve sheet openers from scheduled UI Toolkit jobs, log allocation figures through the
 * MemSnap helpers and then quit the application. Mourn clears any running effect, stacks a back
 * layer and an overlay layer on the root, and hands them to the glass or ash variant. MournGlass
 * animates everything from one 16 ms job that measures elapsed real time. At 1.5 s it removes the
 * overlay and swaps in a slower job that keeps only the vignette fading.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Opens each sheet in turn every 2.5 s for two full passes (24 opens), logging how many
        /// megabytes were allocated since the previous tick.
        /// </summary>
        void MemStep()
        {
            // Order matters: a tick's logged delta is credited to the entry at index i-1, the
            // opener from the tick before.
            var opens = new Action[]
            {
                OpenBag, OpenCodex, OpenTitles, OpenDispatch, OpenForge, OpenPetSheet,
                OpenMarket, OpenDungeons, OpenQuests2, OpenMenu, OpenLevelSheet, OpenFloorSheet,
            };
            int i = 0;
            // Baseline for the first delta; each later tick replaces it with the current total.
            long last = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
            MemSnapLog("하나씩 — 시작 " + MemSnapNow());
            IVisualElementScheduledItem job = null;
            // The lambda reads job, which is assigned only after Execute returns; the first run
            // comes after that assignment, so Pause sees the item.
            job = _root.schedule.Execute(() =>
            {
                // Tick 0 has no earlier opener to measure, so it only opens.
                if (i > 0)
                {
                    long a = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                    // Integer division truncates, so a 1.9 MB rise logs as 1MB and anything under
                    // 1 MB logs as 0.
                    MemSnapLog("  " + opens[(i - 1) % opens.Length].Method.Name + " → " + (a - last) / (1024 * 1024) + "MB · " + MemSnapNow());
                    last = a;
                }
                // With 12 openers this runs on tick 24, after logging the delta for the 24th open.
                if (i >= opens.Length * 2)
                {
                    job.Pause();
                    CloseSheet();
                    MemSnapLog("끝 — 꺼진다");
                    Application.Quit();
                    return;
                }
                // A throwing opener is logged and skipped without stopping the run; i still
                // advances.
                try { opens[i % opens.Length](); }
                catch (Exception e) { MemSnapLog("열기 실패 " + i + ": " + e.Message); }
                i++;
            }).Every(2500);
        }

        /// <summary>
        /// Cycles through the openers every 400 ms for 90 s, then settles, takes a snapshot and
        /// quits.
        /// </summary>
        void MemSnapChurn()
        {
            var opens = new Action[]
            {
                OpenBag, OpenCodex, OpenTitles, OpenDispatch, OpenForge, OpenPetSheet,
                OpenMarket, OpenDungeons, OpenQuests2, OpenMenu, OpenLevelSheet, OpenFloorSheet,
            };
            int i = 0;
            // Elapsed time is measured in real seconds from here, not by counting ticks.
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = _root.schedule.Execute(() =>
            {
                if (Time.realtimeSinceStartup - t0 > 90f)
                {
                    job.Pause();
                    CloseSheet();
                    MemSnapLog("돌려 연 횟수 " + i);
                    // Waits 3 s after closing the sheet before forcing a collection, then the
                    // snapshot callback schedules the quit 1.5 s later.
                    _root.schedule.Execute(() =>
                    {
                        System.GC.Collect();
                        MemSnapTake("B_churn", () =>
                        {
                            _root.schedule.Execute(() => { MemSnapLog("끝 — 꺼진다"); Application.Quit(); }).ExecuteLater(1500);
                        });
                    }).ExecuteLater(3000);
                    return;
                }
                try { opens[i % opens.Length](); }
                catch (Exception e) { MemSnapLog("열기 실패 " + i + ": " + e.Message); }
                i++;
                // 24 opens is two full passes over the 12 openers, so progress is logged once per
                // double pass.
                if (i % 24 == 0) MemSnapLog("  " + i + "번째 · " + MemSnapNow());
            }).Every(400);
        }

        /// <summary>
        /// kind 0 selects the glass effect; any other value selects ash, which alone receives card,
        /// big and itemId.
        /// </summary>
        void Mourn(int kind, VisualElement toast, VisualElement art, VisualElement card, Label big, string itemId)
        {
            CloseWow();
            // Both layers ignore picking so taps still reach the UI beneath while the effect
            // plays.
            var back = new VisualElement { pickingMode = PickingMode.Ignore };
            back.AddToClassList("wow-back");
            var over = new VisualElement { pickingMode = PickingMode.Ignore };
            over.AddToClassList("wow");
            _wowRays = back;
            _wow = over;
            // back is added before over, so over draws on top.
            _root.Add(back);
            _root.Add(over);
            if (kind == 0) MournGlass(back, over, toast, art);
            else MournAsh(back, over, toast, art, card, big, itemId);
        }

        // 터진 자리를 그 잔의 그림/안내에서 — 닫기 뒤 안의 그림이 있으면 그걸, 아니면 안내 뭉치
        Vector2 RootCenterOf(VisualElement el)
        {
            // worldBound is in panel space; the midpoint is converted into root-local coordinates.
            // For x=100, width 80, y=200, height 40, the world point is (140, 220).
            Rect w = el.worldBound;
            return _root.WorldToLocal(new Vector2(w.x + w.width / 2f, w.y + w.height / 2f));
        }

        void MournGlass(VisualElement back, VisualElement over, VisualElement toast, VisualElement art)
        {
            var rnd = _mournRnd;
            // The floors keep particle placement sensible before layout has run and reports zero
            // size.
            float rootW = Mathf.Max(380f, _root.layout.width);
            float rootH = Mathf.Max(640f, _root.layout.height);
            // 시야가 좁아진다 — 주변과 가장자리부터 어두워져 교각 한가운데로
            var vig = new Vignette(new Color(0.16f, 0f, 0f), 0.8f);
            // Starts fully dark; the job later fades it toward 0.3.
            vig.AddToClassList("wow-veil");
            vig.style.opacity = 1f;
            vig.pickingMode = PickingMode.Ignore;
            back.Add(vig);
            // Cracks share _mournRnd with the particles and the shake, so each draw advances one
            // random sequence.
            var cracks = new Cracks(rnd);
            cracks.AddToClassList("wow-full");
            cracks.pickingMode = PickingMode.Ignore;
            back.Add(cracks);
            var flash = new VisualElement { pickingMode = PickingMode.Ignore,
                style = { backgroundColor = new Color(0.9f, 0.16f, 0.16f) } };
            flash.AddToClassList("wow-flash");
            over.Add(flash);
            // 26 light glass triangles of size 3 to 9. Each has a start offset of up to ±60 by ±45
            // around the centre, a sideways speed of up to ±150 and an upward speed of 80 to 340,
            // plus a spin rate.
            var glass = new Tri[26];
            var gv = new Vector2[glass.Length];
            var gs = new float[glass.Length];
            var g0 = new Vector2[glass.Length];
            for (int i = 0; i < glass.Length; i++)
            {
                var t = new Tri(3f + (float)rnd.NextDouble() * 6f,
                    new Color(1f, 1f, 1f, 0.85f), new Color(0.47f, 0.51f, 0.59f));
                t.pickingMode = PickingMode.Ignore;
                over.Add(t);
                glass[i] = t;
                g0[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 120f, ((float)rnd.NextDouble() - 0.5f) * 90f);
                gv[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 300f, -80f - (float)rnd.NextDouble() * 260f);
                gs[i] = ((float)rnd.NextDouble() - 0.5f) * 700f;
            }
            // 20 larger amber shards of size 5 to 14. They start within ±20 of the centre and are
            // thrown faster and spun harder than the glass.
            var shards = new Tri[20];
            var sv = new Vector2[shards.Length];
            var ss = new float[shards.Length];
            var s0 = new Vector2[shards.Length];
            for (int i = 0; i < shards.Length; i++)
            {
                var t = new Tri(5f + (float)rnd.NextDouble() * 9f,
                    new Color(0.78f, 0.55f, 0.16f), new Color(0.31f, 0.2f, 0.08f));
                t.pickingMode = PickingMode.Ignore;
                over.Add(t);
                shards[i] = t;
                s0[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 40f, ((float)rnd.NextDouble() - 0.5f) * 40f);
                sv[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 420f, -150f - (float)rnd.NextDouble() * 260f);
                ss[i] = ((float)rnd.NextDouble() - 0.5f) * 800f;
            }
            // 7 smoke puffs, each with a start offset, a sideways drift, a starting radius of 14
            // to 32 and a start delay of up to 0.4 s.
            var smoke = new VisualElement[7];
            var m0 = new Vector2[smoke.Length];
            var mv = new float[smoke.Length];
            var msz = new float[smoke.Length];
            var md = new float[smoke.Length];
            for (int i = 0; i < smoke.Length; i++)
            {
                var d = new VisualElement { pickingMode = PickingMode.Ignore };
                d.AddToClassList("wow-smoke");
                over.Add(d);
                smoke[i] = d;
                m0[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 60f, ((float)rnd.NextDouble() - 0.5f) * 30f);
                mv[i] = ((float)rnd.NextDouble() - 0.5f) * 40f;
                msz[i] = 14f + (float)rnd.NextDouble() * 18f;
                md[i] = (float)rnd.NextDouble() * 0.4f;
            }
            // 잔이 있던 자리에서 — 안의 그림이 있으면 그쪽, 그릇에 그림이 없으면 안내 뭉치 중심
            Vector2 c = new Vector2(rootW / 2f, rootH * 0.36f + 60f);
            // The fallback centre is (rootW/2, rootH*0.36+60). A 400x800 root gives (200, 348). It
            // is used until the toast has been laid out.
            bool placed = false;
            float t0 = Time.realtimeSinceStartup;
            _wowJob = over.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - t0;
                // Positioning waits for a laid-out toast. After that it uses art's centre if art
                // exists and has width, otherwise the toast's, and the cracks follow.
                if (!placed && toast.layout.width > 0f)
                {
                    c = art != null && art.layout.width > 0f ? RootCenterOf(art) : RootCenterOf(toast);
                    cracks.Center = c;
                    placed = true;
                }
                // Fades 0.3 per second, reaching the 0.3 floor at about t=2.33 s.
                vig.style.opacity = Mathf.Max(0.3f, 1f - t * 0.3f);
                // Opacity starts at 0.6 and drops linearly to 0 at t=0.18 s.
                flash.style.opacity = Mathf.Max(0f, (0.18f - t) / 0.18f * 0.6f);
                // The cracks reach full length at 0.35 s.
                cracks.Grow = Mathf.Min(1f, t / 0.35f);
                if (t < 0.5f)
                {
                    // Shake amplitude falls from 10 px at t=0 to 0 at 0.5 s. Each frame's offset
                    // is random within ±amp, and the translate is reset to zero afterwards.
                    float amp = (0.5f - t) / 0.5f * 10f;
                    _root.style.translate = new Translate(
                        ((float)rnd.NextDouble() - 0.5f) * 2f * amp,
                        ((float)rnd.NextDouble() - 0.5f) * 2f * amp);
                }
                else _root.style.translate = new Translate(0, 0);
                float life = 1.5f;
                for (int i = 0; i < glass.Length; i++)
                {
                    // Glass is fully transparent by 1.2 s and shards by 1.4 s, both before the 1.5
                    // s end.
                    float a = Mathf.Max(0f, 1f - t / 1.2f);
                    glass[i].style.left = c.x + g0[i].x + gv[i].x * t;
                    // The 350·t² term is gravity (700 px/s² acceleration), so the upward throw
                    // slows and turns into a fall.
                    glass[i].style.top = c.y + g0[i].y + gv[i].y * t + 350f * t * t;
                    glass[i].style.rotate = new Rotate(new Angle(gs[i] * t));
                    glass[i].style.opacity = a;
                }
                for (int i = 0; i < shards.Length; i++)
                {
                    float a = Mathf.Max(0f, 1f - t / 1.4f);
                    shards[i].style.left = c.x + s0[i].x + sv[i].x * t;
                    shards[i].style.top = c.y + s0[i].y + sv[i].y * t + 350f * t * t;
                    shards[i].style.rotate = new Rotate(new Angle(ss[i] * t));
                    shards[i].style.opacity = a;
                }
                for (int i = 0; i < smoke.Length; i++)
                {
                    // Each puff stays hidden until its delay has passed. After that, s counts its
                    // own age.
                    float s = t - md[i];
                    if (s < 0f) { smoke[i].style.opacity = 0f; continue; }
                    float d = msz[i] + s * 30f;
                    smoke[i].style.width = d * 2f;
                    smoke[i].style.height = d * 2f;
                    // Equal width and height with every corner radius set to d draws a circle of
                    // radius d. Subtracting d from left and top centres it on the drift point.
                    smoke[i].style.borderTopLeftRadius = smoke[i].style.borderTopRightRadius =
                        smoke[i].style.borderBottomLeftRadius = smoke[i].style.borderBottomRightRadius = d;
                    smoke[i].style.left = c.x + m0[i].x + mv[i] * s - d;
                    smoke[i].style.top = c.y + m0[i].y - 60f * s - d;
                    // Opacity begins at 0.45 and reaches 0 after 1.5 s of the puff's age.
                    smoke[i].style.opacity = Mathf.Max(0f, 0.45f - s * 0.3f);
                }
                // At 1.5 s the overlay and its particles are removed. The back layer with the
                // vignette and cracks stays.
                if (t >= life)
                {
                    over.RemoveFromHierarchy();
                    // _wow is cleared only if no newer effect has replaced it.
                    if (_wow == over) _wow = null;
                    _wowJob = null;
                    IVisualElementScheduledItem tail = null;
                    // Backdating by t makes s continue the same clock. The vignette resumes at
                    // 0.55, as at t=1.5.
                    float tailT0 = Time.realtimeSinceStartup - t;
                    tail = back.schedule.Execute(() =>
                    {
                        // Stops once back has been detached from the panel, then stops anyway
                        // after 3 s.
                        if (back.panel == null) { tail.Pause(); return; }
                        float s = Time.realtimeSinceStartup - tailT0;
                        vig.style.opacity = Mathf.Max(0.3f, 1f - s * 0.3f);
                        if (s > 3f) tail.Pause();
                    }).Every(50);
                    // Storing the tail in _wowJob lets whatever cancels the effect's job stop the
                    // vignette fade too.
                    _wowJob = tail;
                }
            }).Every(16);
        }
    }
}
