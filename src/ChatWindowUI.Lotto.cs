/*
 * Shows a lottery result in two ways. LottoCard turns a broadcast into a chat news card with prize
 * chips and the drawn numbers. LottoRaceFx replays a recorded ball race as a modal overlay. The
 * race arrives as base64 frames of ten ball positions, which are decoded once into flat X/Y
 * arrays. A 16 ms scheduled job then maps real elapsed time to race time and moves the balls,
 * gears, bricks, cart, confetti and camera, and at the end it fills the six result slots and the
 * player's tickets. Each race call removes the previous overlay held in _lottoOver, and the job
 * stops itself once the overlay is closed or detached.
 */
using System;
using System.Collections.Generic;
using TalleNo.App;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ============================ 추첨 방송 ============================
        void LottoCard(Shout sh)
        {
            var gold = new Color(0.91f, 0.66f, 0.16f);
            // lper is parsed but its result is dropped. lc is read by prize rank, so lc[1] is the
            // first-prize count and index 0 is never read.
            var lw = LottoParse(sh.lwin); var lc = LottoParse(sh.lcnt); LottoParse(sh.lper);
            var lines = new List<VisualElement>();
            // With no first-prize winner, the first chip shows the carried-over amount in red in
            // place of a winner name.
            lines.Add(lc.Length > 1 && lc[1] > 0
                ? Chip("1등 " + sh.name, gold, true)
                : Chip("1등 없음 · " + sh.lcarry.ToString("N0") + " 이월", new Color(0.9f, 0.3f, 0.3f), false));
            // Each lower-rank chip is added only when the parsed array reaches that rank and the
            // count is above zero. Second prize lists names; third prize gives only the count.
            if (lc.Length > 2 && lc[2] > 0) lines.Add(Chip("2등 " + sh.lnames2, null, false));
            if (lc.Length > 3 && lc[3] > 0) lines.Add(Chip("3등 " + lc[3] + "명", null, false));
            var card = NewsCard("복권", gold, "lotto_ticket",
                "<color=#FFD35C>광석 복권 " + sh.title + "</color> 추첨 결과", lines, sh);
            // The ball row appears only when exactly five winning numbers parse, so any other
            // count leaves a text-only card. The bonus ball comes from sh.lbonus, not from lwin.
            if (lw.Length == 5)
            {
                var nums = new VisualElement { pickingMode = PickingMode.Ignore };
                nums.style.flexDirection = FlexDirection.Row; nums.style.alignItems = Align.Center;
                nums.style.marginTop = 4f; nums.style.marginLeft = 10f; nums.style.marginBottom = 6f;
                foreach (int n in lw)
                {
                    var b = LottoBall(n, 22f, true, false); b.style.marginRight = 3f; nums.Add(b);
                }
                var plus = LottoLabel("+", 12, new Color(1f, 0.9f, 0.66f), true);
                plus.style.marginRight = 3f; nums.Add(plus);
                nums.Add(LottoBall(sh.lbonus, 22f, true, true));
                card.Add(nums);
            }
            // _lastTalkSender is cleared before the card is pushed into _talkRows, so whatever
            // reads that field next sees no sender after this card.
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        // ============================ 추첨 연출 ============================
        void LottoRaceFx(LottoRaceMsg m)
        {
            // Nothing happens until the root exists. An overlay from an earlier race is torn down
            // first, and any open popup is closed.
            if (_root == null) return;
            if (_lottoOver != null) { _lottoOver.RemoveFromHierarchy(); _lottoOver = null; }
            ClosePop();
            var r = m.race;
            var st = m.stage;
            byte[] bin;
            // A record that is not valid base64 skips the whole effect without any message.
            try
            {
                bin = Convert.FromBase64String(r.rec);
            }
            catch
            {
                return;
            }
            // Each frame is 40 bytes: ten balls with an x and a y Int16 each. F is capped by both
            // the declared count and the bytes present, so a short record plays fewer frames.
            // Example: 8000 bytes with frames=250 gives F=200.
            int F = Mathf.Min(r.frames, bin.Length / 40);
            if (F <= 0) return;
            float[] X = new float[F * 10], Y = new float[F * 10];
            for (int f = 0; f < F; f++) for (int b = 0; b < 10; b++)
                {
                    // q is the byte offset: frame f starts at f*40, ball b at b*4 inside it, and y
                    // sits two bytes after x. Stored values are in half units, so raw 300 becomes
                    // 150, and yOff is added before halving. BitConverter reads in the machine's
                    // byte order.
                    int q = (f * 20 + b * 2) * 2;
                    X[f * 10 + b] = BitConverter.ToInt16(bin, q) / 2f;
                    Y[f * 10 + b] = (BitConverter.ToInt16(bin, q + 2) + r.yOff) / 2f;
                }
            // fps is floored at 1 so the later divisions by fps cannot divide by zero. ball is the
            // drawn radius, 2.5 larger than the stage radius.
            int fps = Mathf.Max(1, r.fps); float ball = st.r + 2.5f, FIN = st.fin;
            int[] done = r.done, order = r.order;
            int[] five = new int[5]; Array.Copy(order, five, 5);
            int bonus = order[5];
            // T6 is the race second at which the bonus ball (sixth in order) finishes, or the last
            // frame's time if done is negative. order needs at least six entries. Example:
            // done=540 at 60 fps gives T6=9.
            float T6 = done[order[5]] >= 0 ? done[order[5]] / (float)fps : (F - 1) / (float)fps;
            float LOW = 0.28f;
            // tmap holds race times at 120 entries per real second. Before Tl (1.5 s ahead of T6)
            // race time runs at full speed. From Tl to T6 the step eases down to LOW, then stays
            // there until T6+0.3. Example: fr=0 gives ff=1 and fr=1 gives ff=0.28. The 14400 cap
            // limits playback to 120 real seconds.
            var tmap = new List<float>();
            {
                float Tl = Mathf.Max(0f, T6 - 1.5f), tt = 0f;
                while (tt < T6 + 0.3f && tmap.Count < 14400)
                {
                    float fr = tt < Tl ? 0f : Mathf.Clamp01((tt - Tl) / Mathf.Max(0.01f, T6 - Tl));
                    float ff = 1f - (1f - LOW) * (1f - (1f - fr) * (1f - fr));
                    tmap.Add(tt); tt += ff / 120f;
                }
            }
            // TEND is the real playback length in seconds. It exceeds T6+0.3 by whatever the
            // slowed stretch adds.
            float TEND = tmap.Count / 120f;
            // OW×OH is the panel's design size. World y is drawn at y-WORLD_TOP, so WORLD_TOP
            // lands on the world element's top edge.
            const float OW = 352f, OH = 560f, WORLD_TOP = -320f;
            float WORLD_H = FIN + 200f - WORLD_TOP;
            // Falls back to at least 300×480 when the root has no layout yet.
            float vw = Mathf.Max(300f, _root.layout.width), vh = Mathf.Max(480f, _root.layout.height);
            var over = new VisualElement();
            over.style.position = Position.Absolute;
            over.style.left = 0f; over.style.top = 0f; over.style.right = 0f; over.style.bottom = 0f;
            over.style.backgroundColor = new Color(0.04f, 0.055f, 0.08f, 0.72f);
            _root.Add(over); over.BringToFront(); _lottoOver = over;
            // Pointer presses are stopped here, so elements underneath get none while the overlay
            // is up.
            over.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            // s shrinks the panel to fit with 16 px side and 24 px vertical margins and is never
            // above 1. Example: vw=336 gives (336-16)/352 ≈ 0.91. The position uses the unscaled
            // size, and the centre origin keeps the scaled panel centred.
            float s = Mathf.Min(1f, (vw - 16f) / OW, (vh - 24f) / OH);
            var panel = new VisualElement();
            panel.style.position = Position.Absolute;
            panel.style.width = OW; panel.style.height = OH;
            panel.style.left = (vw - OW) / 2f; panel.style.top = (vh - OH) / 2f;
            panel.style.scale = new Scale(new Vector2(s, s));
            panel.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            panel.style.backgroundColor = new Color(0.1f, 0.055f, 0.024f);
            panel.style.overflow = Overflow.Hidden;
            panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius =
                panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 18f;
            panel.style.borderTopWidth = panel.style.borderBottomWidth =
                panel.style.borderLeftWidth = panel.style.borderRightWidth = 2f;
            panel.style.borderTopColor = panel.style.borderBottomColor =
                panel.style.borderLeftColor = panel.style.borderRightColor = LottoGold;
            over.Add(panel);
            var head = new VisualElement(); head.style.height = 50f;
            head.style.backgroundColor = new Color(0.72f, 0.18f, 0.1f);
            head.style.alignItems = Align.Center; head.style.justifyContent = Justify.Center;
            head.Add(LottoLabel("광석 복권 · " + m.label, 19, Color.white, true));
            panel.Add(head);
            var potBar = new VisualElement(); potBar.style.height = 22f;
            potBar.style.backgroundColor = new Color(0.055f, 0.03f, 0.015f);
            potBar.style.alignItems = Align.Center; potBar.style.justifyContent = Justify.Center;
            potBar.Add(LottoLabel("누적 상금 " + m.pot.ToString("N0") + " 골드", 11, LottoGold, true));
            panel.Add(potBar);
            // vp is the clipped 288 px race viewport; world, images, rail, labels and confetti all
            // go inside it.
            var vp = new VisualElement(); vp.style.width = OW; vp.style.height = 288f;
            vp.style.overflow = Overflow.Hidden;
            vp.style.backgroundColor = new Color(0.14f, 0.086f, 0.047f);
            panel.Add(vp);
            // freeH equals WORLD_H. world, track and dyn share the size WORLD_W × freeH.
            float WORLD_W = st.w, freeH = FIN + 200f - WORLD_TOP;
            var world = new VisualElement { pickingMode = PickingMode.Ignore };
            world.style.position = Position.Absolute;
            world.style.left = 0f; world.style.top = 0f;
            world.style.width = WORLD_W; world.style.height = freeH;
            world.style.transformOrigin = new TransformOrigin(0f, 0f);
            vp.Add(world);
            // A stage without segments draws no planks, gears or bricks.
            var segs = st.segs ?? new LottoSeg[0];
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.position = Position.Absolute;
            track.style.left = 0f; track.style.top = 0f; track.style.width = WORLD_W; track.style.height = freeH;
            world.Add(track);
            // The plank drawing depends only on segs. dyn below draws gear spokes from curT, which
            // each tick sets before marking both elements dirty.
            track.generateVisualContent += c => LottoTrack(c.painter2D, segs);
            float curT = 0;
            var dyn = new VisualElement { pickingMode = PickingMode.Ignore };
            dyn.style.position = Position.Absolute;
            dyn.style.left = 0f; dyn.style.top = 0f; dyn.style.width = WORLD_W; dyn.style.height = freeH;
            world.Add(dyn);
            dyn.generateVisualContent += delegate (MeshGenerationContext c)
            {
                // 톱니 바퀴 살 — 경주 시간만큼 돌아간 네 살을 바퀴 위에 그린다.
                var p = c.painter2D;
                p.strokeColor = new Color(0.35f, 0.22f, 0.1f); p.lineWidth = 2f;
                for (int i = 0; i < segs.Length; i++)
                {
                    var sg = segs[i];
                    if (sg.k != "roll") continue;
                    for (int q = 0; q < 4; q++)
                    {
                        float ang = sg.v * curT + q * Mathf.PI / 2f;
                        p.BeginPath(); p.MoveTo(new Vector2(sg.a, sg.b));
                        p.LineTo(new Vector2(sg.a + Mathf.Cos(ang) * sg.r, sg.b + Mathf.Sin(ang) * sg.r)); p.Stroke();
                    }
                }
            };
            // gears pairs each roller image with its angular speed. bricks pairs each brick image
            // with its break frame, or -1 if it never breaks.
            var gears = new List<(VisualElement e, float v)>();
            var bricks = new List<(VisualElement e, int broke)>();
            int bi = 0;
            foreach (var sg in segs)
            {
                if (sg.k == "roll")
                {
                    float dd = sg.r * 2f + 6f;
                    var g = Bg(vp, "lotto/gear", sg.a - dd / 2f, sg.b - dd / 2f, dd, dd, true);
                    gears.Add((g, sg.v));
                }
                else if (sg.k == "brick")
                {
                    // bi counts brick segments only, so r.broke is matched to bricks in track
                    // order. A null or short broke array leaves the remaining bricks at -1.
                    int br = r.broke != null && bi < r.broke.Length ? r.broke[bi] : -1;
                    bi++;
                    // A brick spans x from a to c and is 14 px tall, centred on b.
                    var bk = Bg(vp, "lotto/brick", sg.a, sg.b - 7f, sg.c - sg.a, 14f, true);
                    bricks.Add((bk, br));
                }
            }
            var startCart = Bg(vp, "dispatch/cart_full", 90f, -100f, 140f, 117f, true);
            startCart.style.transformOrigin =
                new TransformOrigin(Length.Percent(50), Length.Percent(80));
            // mcart exists only when the stage defines a cart. It then takes over the cart motion
            // that startCart would otherwise do.
            VisualElement mcart = st.cart != null ? Bg(vp, "dispatch/cart_full", 0f, st.cart.cy - 48f, 80f, 67f, true) : null;
            var balls = new VisualElement[10];
            for (int b = 0; b < 10; b++)
            {
                // Ball b shows the number b, the same index used for X/Y, done and order.
                var ballEl = LottoBall(b, ball * 2f, true, false);
                ballEl.style.position = Position.Absolute;
                world.Add(ballEl);
                balls[b] = ballEl;
            }
            var lead = LottoLabel("▼ 선두", 9, LottoGold, true);
            lead.style.position = Position.Absolute; world.Add(lead);
            // freeBot scales world y onto the rail. mapH uses the viewport's laid-out height when
            // known, and 244 before the first layout pass.
            float freeBot = WORLD_H - WORLD_TOP, mapH = vp.layout.height > 1f ? vp.layout.height : 244f;
            var rail = new VisualElement { pickingMode = PickingMode.Ignore };
            rail.style.position = Position.Absolute;
            rail.style.right = 4f; rail.style.top = 6f; rail.style.bottom = 6f; rail.style.width = 5f;
            rail.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
            vp.Add(rail);
            // Ten rail dots act as a minimap, one per ball, showing how far down each ball is.
            var dots = new VisualElement[10];
            for (int d = 0; d < 10; d++)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.style.position = Position.Absolute;
                dot.style.left = -1.5f; dot.style.width = 8; dot.style.height = 8;
                dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius =
                    dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = 4;
                dot.style.backgroundColor = new Color(1f, 0.9f, 0.6f);
                rail.Add(dot); dots[d] = dot;
            }
            // last1 and endL start invisible and endDim starts fully transparent; the tick raises
            // them later.
            var last1 = LottoLabel("마지막 한 자리…!", 12, new Color(1f, 0.9f, 0.66f), true);
            last1.style.position = Position.Absolute; last1.style.left = 0; last1.style.right = 0; last1.style.top = 8f;
            last1.style.unityTextAlign = TextAnchor.MiddleCenter; last1.style.opacity = 0f;
            vp.Add(last1);
            var endDim = new VisualElement { pickingMode = PickingMode.Ignore };
            endDim.style.position = Position.Absolute;
            endDim.style.left = 0; endDim.style.top = 0; endDim.style.right = 0; endDim.style.bottom = 0;
            endDim.style.backgroundColor = new Color(0.04f, 0.024f, 0.008f, 0f);
            vp.Add(endDim);
            var endL = LottoLabel("추첨 종료!", 40, LottoGold, true);
            endL.style.position = Position.Absolute; endL.style.left = 0; endL.style.right = 0; endL.style.top = 116f;
            endL.style.unityTextAlign = TextAnchor.MiddleCenter; endL.style.opacity = 0f;
            endL.style.unityTextOutlineColor = new Color(0.23f, 0.12f, 0.02f); endL.style.unityTextOutlineWidth = 1f;
            endL.style.textShadow = new TextShadow { offset = new Vector2(0, 3), blurRadius = 0, color = new Color(0.23f, 0.12f, 0.02f) };
            vp.Add(endL);
            var conf = new List<(VisualElement n, float sx, float sp, float ph)>();
            // Confetti is seeded from the first two drawn numbers, so the same result always
            // scatters the same way. Each piece keeps an x position, a base top of 90–210 that is
            // also its per-second fall step, and a start second of 0–6.
            var rnd = new System.Random(order[0] * 7 + order[1]);
            Color[] cpal = { LottoGold, new Color(0.9f, 0.28f, 0.3f), new Color(0.29f, 0.56f, 0.89f), new Color(0.18f, 0.62f, 0.35f), Color.white };
            for (int i = 0; i < 40; i++)
            {
                var c = new VisualElement { pickingMode = PickingMode.Ignore };
                c.style.position = Position.Absolute;
                c.style.width = 4; c.style.height = 8;
                c.style.backgroundColor = cpal[i % 5];
                c.style.display = DisplayStyle.None;
                vp.Add(c);
                conf.Add((c, (float)rnd.NextDouble() * OW, 90f + (float)rnd.NextDouble() * 120f, (float)rnd.NextDouble() * 6f));
            }
            var reel = new VisualElement();
            reel.style.marginLeft = 8f; reel.style.marginRight = 8f; reel.style.marginTop = 6f;
            reel.style.height = 66f;
            reel.style.backgroundColor = new Color(0.055f, 0.04f, 0.024f);
            reel.style.borderTopLeftRadius = reel.style.borderTopRightRadius =
                reel.style.borderBottomLeftRadius = reel.style.borderBottomRightRadius = 12f;
            reel.style.alignItems = Align.Center;
            var reelLbl = LottoLabel("당 첨 광 석", 10, LottoGold, true);
            reelLbl.style.marginTop = 4f; reel.Add(reelLbl);
            var slotRow = new VisualElement();
            slotRow.style.flexDirection = FlexDirection.Row; slotRow.style.alignItems = Align.Center;
            slotRow.style.marginTop = 3f;
            reel.Add(slotRow);
            // Six slots hold five drawn numbers and then the bonus, with a plus sign inserted
            // before the sixth.
            var slots = new VisualElement[6];
            for (int i = 0; i < 6; i++)
            {
                if (i == 5)
                {
                    var plus = LottoLabel("+", 16, LottoGold, true);
                    plus.style.marginLeft = 2f; plus.style.marginRight = 4f; slotRow.Add(plus);
                }
                var slot = new VisualElement();
                slot.style.width = 38; slot.style.height = 38; slot.style.marginRight = 5f;
                slot.style.borderTopLeftRadius = slot.style.borderTopRightRadius =
                    slot.style.borderBottomLeftRadius = slot.style.borderBottomRightRadius = 19;
                slot.style.backgroundColor = new Color(1, 1, 1, 0.06f);
                slotRow.Add(slot); slots[i] = slot;
            }
            panel.Add(reel);
            var mine = new List<int[]>();
            // Each string in m.mine is parsed into one ticket's numbers; a null list means no
            // tickets.
            foreach (var mm in (m.mine ?? new string[0])) mine.Add(LottoParse(mm));
            var mineRow = new VisualElement();
            mineRow.style.flexDirection = FlexDirection.Row; mineRow.style.alignItems = Align.Center;
            mineRow.style.marginLeft = mineRow.style.marginRight = 10f; mineRow.style.marginTop = 6f;
            mineRow.style.height = 28f;
            panel.Add(mineRow);
            // The constructor action is empty. Closing goes through clicked below, which acts only
            // after the race has settled.
            var close = new Button(() => { }) { text = "안 볼래요" };
            close.AddToClassList("item-btn");
            close.style.marginLeft = close.style.marginRight = 8f; close.style.marginTop = 8f; close.style.height = 36f;
            close.style.alignSelf = Align.Stretch;
            panel.Add(close);
            // PaintMine(0) draws empty slots and unlit tickets straight away. t0 is the real-time
            // origin that every tick measures from.
            int shownSlots = 0; string mineKey = null; PaintMine(0); float t0 = Time.realtimeSinceStartup; bool closed = false;
            // 릴 칸에 나온 공을 n개까지 채우고, 내 번호 줄에서 나온 번호를 밝힌다. 같은 n이면 다시 그리지 않는다.
            void PaintMine(int n)
            {
                string key = n.ToString();
                if (key == mineKey) return;
                mineKey = key;
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i].Clear();
                    if (i < n && i < order.Length) slots[i].Add(LottoBall(order[i], 38f, true, i == 5));
                }
                // Only the first five drawn numbers light ticket balls. The bonus fills slot six
                // but never marks a ticket number.
                var drawn = new List<int>();
                for (int i = 0; i < Mathf.Min(n, 5); i++) drawn.Add(order[i]);
                mineRow.Clear();
                foreach (var tk in mine)
                {
                    var tr = new VisualElement { pickingMode = PickingMode.Ignore };
                    tr.style.flexDirection = FlexDirection.Row; tr.style.marginRight = 8f;
                    foreach (int x in tk)
                    {
                        var b = LottoBall(x, 18f, drawn.Contains(x), false); b.style.marginRight = 1f; tr.Add(b);
                    }
                    mineRow.Add(tr);
                }
            }
            IVisualElementScheduledItem job = null;
            // settled: 다 끝나 멈춘 뒤. dimA: 끝 화면 어둡기. dismiss: 창을 닫고 작업을 멈춘다.
            bool settled = false; float dimA = 0f;
            var displayPos = new Vector3[1];   // 카메라가 따라갈 화면 쪽 오프셋(기본은 가운데)
            // dismiss sets closed first, so a tick already queued quits. It clears _lottoOver only
            // while that still points at this overlay, leaving a newer race's overlay alone.
            Action dismiss = () =>
            {
                closed = true; job?.Pause();
                over.RemoveFromHierarchy();
                if (_lottoOver == over) _lottoOver = null;
            };
            close.clicked += () => { if (!settled) return; settled = false; dimA = 0.7f; dismiss(); };
            // camHist holds at most the 40 latest camera offsets.
            var camHist = new Queue<Vector3>();
            // Runs every 16 ms until paused. It pauses itself at the end, or when the overlay is
            // closed or no longer attached to a panel.
            job = _root.schedule.Execute(delegate ()
            {
                if (closed || over.panel == null) { closed = true; job.Pause(); return; }
                // e is real seconds since t0, so playback speed does not depend on the frame rate.
                float e = Time.realtimeSinceStartup - t0;
                float tp = e < 1.5f ? 0f : Mathf.Clamp01((e - 1.5f) / Mathf.Max(0.01f, TEND));
                float fp = 1f - (1f - LOW) * (1f - (1f - tp) * (1f - tp));
                float tempo = Mathf.Lerp(LOW, 1f, fp);
                float ft = 0;
                if (tmap.Count > 0)
                {
                    // tmap is read at 120 entries per elapsed second, the rate it was built at, and
                    // interpolated linearly between entries. Past its end, race time advances
                    // one-to-one with elapsed time from the last entry.
                    float x = e * 120f; int i = (int)x;
                    if (i >= tmap.Count) ft = tmap[tmap.Count - 1] + (float)(e - tmap.Count / 120f);
                    else ft = tmap[i] + (x - i) * ((i + 1 < tmap.Count ? tmap[i + 1] : (float)(tmap[i] + 1.0 / 120.0)) - tmap[i]);
                }
                // Both painters are marked dirty so the spokes redraw at the new race time.
                curT = ft; dyn.MarkDirtyRepaint(); track.MarkDirtyRepaint();
                float wy = -1;
                for (int k = 0; k < 10; k++)
                {
                    // i0 is the recorded frame for race time ft, held at the last frame once the
                    // recording runs out. Example: ft=2.5 at 60 fps gives frame 150.
                    int i0 = Mathf.Min(F - 1, (int)(ft * fps));
                    // Each ball moves by its LottoJit factor (±0.1) times 0.6 of its drift from
                    // frame 1, at most 6% of that drift. Balls on the same path therefore separate
                    // slightly, and the same way every replay.
                    float jx = (X[i0 * 10 + k] - X[10 + k]) * 0.6f, jy = (Y[i0 * 10 + k] - Y[10 + k]) * 0.6f;
                    float x = X[i0 * 10 + k] + LottoJit(k, "j") * jx;
                    float y = Y[i0 * 10 + k] + LottoJit(k, "l") * jy;
                    // lx is x=7 only at race time 0, reaches WORLD_W-7 after 0.016 s, and stays
                    // there.
                    float lx = Mathf.Lerp(7f, WORLD_W - 7f, done[k] >= 0 && ft < done[k] / (float)fps ? Mathf.Min(1f, ft / 0.016f) : 1f);
                    // dt rises from 0 to 1 as the ball comes within one radius of (lx, WORLD_TOP),
                    // enlarging it up to 1.28 times. Example: at half a radius, dt=0.5 and the
                    // scale is 1.14.
                    float dt = (ball - Mathf.Min(ball, Mathf.Sqrt((x - lx) * (x - lx) + (y - WORLD_TOP) * (y - WORLD_TOP)))) / ball;
                    var ballEl = balls[k];
                    // left and top centre the ball on (x, y) using its last laid-out size, shifted
                    // so that WORLD_TOP is the world's top edge.
                    ballEl.style.left = x - ballEl.layout.width / 2f;
                    ballEl.style.top = y - ballEl.layout.height / 2f - WORLD_TOP;
                    ballEl.style.scale = new Scale(new Vector2(1f + 0.28f * dt, 1f + 0.28f * dt));
                    // The lead label follows whichever ball has the smallest y in this frame.
                    if (wy < 0 || y < wy) { wy = y; lead.style.left = x - 16; lead.style.top = y - 26 - WORLD_TOP; }
                    // Example: with mapH=244, a ball halfway down freeBot gets 122-4=118. The
                    // clamp keeps the 8 px dot inside the rail.
                    dots[k].style.top = Mathf.Clamp((y - WORLD_TOP) / freeBot * mapH - 4f, 0f, mapH - 8f);
                }
                for (int cx = 0; cx < conf.Count; cx++)
                {
                    var cf = conf[cx];
                    // Each piece is shown for whole seconds 0–4 after its start. Every second it
                    // steps down 0.58×sp and fades by 0.2. Example: sp=150 in second 2 gives top
                    // 324 and opacity 0.6.
                    int ph = Mathf.FloorToInt(e - cf.ph);
                    bool on = e >= cf.ph && ph >= 0 && ph <= 4;
                    cf.n.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                    if (on) { cf.n.style.left = cf.sx; cf.n.style.top = cf.sp + ph * cf.sp * 0.58f; cf.n.style.opacity = 1f - ph * 0.2f; }
                }
                // ri advances once per 0.1 s of race time, capped at the last gear. With no gears
                // it is -1 and this block is skipped. It also serves as the frame index for the
                // balls' mean position.
                int ri = Mathf.Min(gears.Count - 1, (int)(ft / 0.1f));
                if (ri >= 0)
                {
                    float cy = 0, cx2 = 0;
                    for (int k = 0; k < 10; k++) { cy += Y[ri * 10 + k]; cx2 += X[ri * 10 + k]; }
                    cy /= 10; cx2 /= 10;
                    // last1 sits above the balls' mean position unless it carries the hide class.
                    if (!last1.ClassListContains("hide")) { last1.style.left = cx2 - 110f; last1.style.top = cy - 106f - WORLD_TOP; last1.style.opacity = 1f; }
                }
                // te is race time past the last recorded frame. The cart moves only from then on,
                // across st.cart.dur seconds.
                float te = ft - (F - 1) / (float)fps;
                if (st.cart != null && te >= 0)
                {
                    float p = Mathf.Clamp01(te / st.cart.dur);
                    if (mcart != null)
                        mcart.style.left = (st.cart.x2 - st.cart.x1) * p - 16f / 2f - 10f;
                    else { startCart.style.left = st.cart.x1 + (st.cart.x2 - st.cart.x1) * p; startCart.style.top = st.cart.cy - 100f - p * 8f; }
                }
                // v is in radians per second and is converted to degrees for Rotate. Gears before
                // index ri get lotto-peeled, and the class is never removed.
                for (int gi = 0; gi < gears.Count; gi++) { var (g, v) = gears[gi]; g.style.rotate = new Rotate((float)(v * ft * 180.0 / Math.PI)); if (gi < ri) g.EnableInClassList("lotto-peeled", true); }
                // Classes are only ever added, so a brick stays broken once race time passes its
                // break frame.
                for (int bj = 0; bj < bricks.Count; bj++) { var (bk, broke) = bricks[bj]; if (broke >= 0 && ft >= broke / (float)fps) bk.EnableInClassList("lotto-broken", true); }
                endDim.style.backgroundColor = new Color(0.04f, 0.024f, 0.008f, dimA);
                float showAt = T6 + 0.35f;
                // After the bonus finishes, brick ri is hidden while it exists. The panel also
                // shakes sideways up to about 4 px via LottoBeat, sinks up to 1.5 px within at
                // most 0.6 s, and tilts up to ±1.5 degrees.
                if (ft >= T6 && ri < bricks.Count) { bricks[ri].e.AddToClassList("hide"); float we = ft - T6; int a2 = Mathf.Max(0, camHist.Count - 40); float wxs = 0.0f + LottoBeat(we) * 4f; panel.style.left = (vw - OW) / 2f - wxs; panel.style.top = (vh - OH) / 2f - Mathf.Lerp(0, 1.5f, we / Mathf.Min(0.6f, TEND - T6)); panel.style.rotate = new Rotate((float)(Math.Cos(we * 16.5) * 1.5f)); }
                else if (ft < T6)
                {
                    // Before T6 the panel follows displayPos[0]. A downward offset eases up to 0.3
                    // over the first 1.2 s, and the offset is multiplied by st2, which grows from
                    // 1.3 to 1.55.
                    float W = 1.2f, @out = 0.3f;
                    int i = Mathf.Max(0, camHist.Count - 40);
                    float dx = 0, dy = 0;
                    // After W, an offset is queued only while the queue is not yet full or the
                    // offset differs from the oldest entry. This keeps camHist at 40 entries.
                    if (ft <= W) { dy = Mathf.Lerp(0, @out, ft / W); camHist.Enqueue(displayPos[0]); if (camHist.Count > 40) camHist.Dequeue(); }
                    else { var c = displayPos[0]; if (camHist.Count < 40 || !c.Equals(camHist.Peek())) { camHist.Enqueue(c); if (camHist.Count > 40) camHist.Dequeue(); } dx = c.x; dy = c.y + @out; }
                    float st2 = Mathf.Lerp(1.3f, 1.55f, Mathf.Clamp01(ft / (T6 + 1.5f)));
                    panel.style.left = (vw - OW) / 2f - dx * st2; panel.style.top = (vh - OH) / 2f - dy * st2; panel.style.rotate = new Rotate(0);
                }
                if (ft >= showAt && shownSlots < 6)
                {
                    // The slot count follows the rising half of a sine. Example: 0.1 s after
                    // showAt gives int(6×0.36)=2, and 0.5 s gives 6. At six the block stops
                    // running, so the falling half is never used.
                    shownSlots = Mathf.Min(6, (int)(6f * (Mathf.Sin(Mathf.Clamp01((ft - showAt) / 1.0f) * Mathf.PI) + 0.05f)));
                    PaintMine(shownSlots);
                }
                // Settles 0.5 s after playback ends. It stops the job, hides the balls, shows the
                // final cart and fills every slot.
                if (e >= TEND + 0.5f && !settled)
                {
                    settled = true; dimA = 0.7f; job.Pause();
                    for (int k = 0; k < 10; k++) balls[k].style.display = DisplayStyle.None;
                    startCart.style.display = mcart != null ? DisplayStyle.None : DisplayStyle.Flex;
                    if (mcart != null) mcart.style.display = DisplayStyle.Flex;
                    // PaintMine skips a repeated n, so painting 0 first forces six to redraw even
                    // when six were already shown.
                    if (ft - T6 > 0.35f) PaintMine(0);
                    PaintMine(6);
                    endL.style.opacity = 1; endL.style.scale = new Scale(new Vector2(1.6f, 1.6f));
                    endL.experimental.animation.Scale(1f, 900);
                    // The close button animates 1.5 s later unless the overlay was closed in the
                    // meantime.
                    _root.schedule.Execute(() => { if (!closed) close.experimental.animation.Scale(1f, 400); }).ExecuteLater(1500);
                }
            }).Every(16);
        }

        // 배경 그림 한 장을 parent 안 (x, y)에 w×h로 둔다. 그림이 없으면 빈 칸. ignore면 누름을 통과시킨다.
        VisualElement Bg(VisualElement parent, string path, float x, float y, float w, float h, bool ignore)
        {
            var e = new VisualElement();
            if (ignore) e.pickingMode = PickingMode.Ignore;
            e.style.position = Position.Absolute;
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
            // A missing texture leaves the element empty but still placed and added, so the caller
            // can style it as usual.
            var tex = Resources.Load<Texture2D>(path);
            if (tex != null)
            {
                e.style.backgroundImage = new StyleBackground(tex);
                // The texture is stretched to the element's box, whatever its aspect ratio.
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            }
            parent.Add(e);
            return e;
        }

        // 경주 길 — 바퀴·벽돌을 뺀 나머지 칸은 (a, b)→(c, d) 판자로 그린다.
        static void LottoTrack(Painter2D p, LottoSeg[] segs)
        {
            p.strokeColor = new Color(0.55f, 0.36f, 0.18f); p.lineWidth = 4f;
            foreach (var sg in segs)
            {
                // Null segments are skipped, as are rollers and bricks, which are drawn as images
                // elsewhere.
                if (sg == null || sg.k == "roll" || sg.k == "brick") continue;
                p.BeginPath(); p.MoveTo(new Vector2(sg.a, sg.b)); p.LineTo(new Vector2(sg.c, sg.d)); p.Stroke();
            }
        }

        // 공마다 정해진 작은 흔들림(-0.5~0.5) — 같은 공·같은 축이면 늘 같은 값.
        static float LottoJit(int k, string axis)
        {
            // Only the first character of axis feeds the hash, and an empty axis counts as 0.
            int h = (k + 1) * 73856093 ^ (axis.Length > 0 ? axis[0] : 0) * 19349663;
            // The low 16 bits map to 0–1, which is shifted and scaled so the result lies between
            // -0.1 and 0.1.
            return ((h & 0xffff) / 65535f - 0.5f) * 0.2f;
        }

        // 마지막 공이 벽을 칠 때의 쿵 — 빠르게 흔들리며 잦아든다.
        static float LottoBeat(float t) => Mathf.Sin(t * 30f) * Mathf.Exp(-t * 5f);
    }
}
