/*
 * Runs the reward reveal on the reel view, the collection sheet of equipment items, the
 * cart-robbery alert banner and the robbery result card. ReelReveal records the reveal time,
 * colour and rarity and fills the particle and confetti lists. ReelBackDraw and ReelFrontDraw read
 * that state on each paint, and ReelSceneStop clears it. OpenCodex rebuilds the whole sheet on
 * every tab click by calling itself again. RobAlertRefresh builds the banner once and keeps it
 * updated with a 100 ms poller. RobResultCard counts its numbers up, then fades itself out through
 * FadeGone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Starts the reveal for one reward that has landed in `landing`: it builds the glow and
        /// item elements and seeds the burst particles, plus confetti for the top rarities. Without
        /// `_reel` it does nothing.
        /// </summary>
        void ReelReveal(VisualElement landing, string reward, Color col, Rarity rar)
        {
            if (_reel == null) return;
            if (!_reelOpened) ReelOpenChest(); // 시연·왕복 — 열린 상자를 지나치지 않게
            if (_reelFrame != null) _reelFrame.style.opacity = 1f;
            // Setting a positive reveal time is what turns on the rays, rings and sparkles in the
            // two draw callbacks, which both check `_reelRevealAt > 0`.
            _reelRevealAt = Time.realtimeSinceStartup;
            _reelRevCol = col; _reelRevRar = rar;
            foreach (var n in _reelSpill) n.style.display = DisplayStyle.None;

            // 후광 — 선물 뒤에
            _reelBigGlow = FxEl(_reel, FxSoft());
            _reelBigGlow.style.opacity = 1f;
            // Inserting the glow right after `_reelBack` puts it in front of the back canvas but
            // behind later siblings, so it shines from behind the item.
            _reel.Insert(_reel.IndexOf(_reelBack) + 1, _reelBigGlow);

            // 선물 — 상자보다 앞, 캔버스보다 뒤.
            var rt = ItemArt.Tex(reward);
            _reelBigItem = FxEl(_reel, rt);
            // When the reward has no texture, an ItemArt child of size 112 is drawn inside the
            // element instead.
            if (rt == null) _reelBigItem.Add(new ItemArt(reward, 112f));
            _reelBigItem.style.display = DisplayStyle.None;
            _reelFront.BringToFront();

            // 처음엔 도착한 자리(칸 한가운데)에 붙어 있고, 솟아올라 자란다.
            var ll = ReelLocal(landing);
            // The item's starting centre is kept in userData, in reel-local coordinates, at the
            // middle of the landing cell.
            _reelBigItem.userData = new Vector2(ll.center.x, ll.center.y);

            // 가루 파편
            var rng = new System.Random();
            // Particle count by rarity: 4 or higher gives 50, 2–3 gives 30, anything lower gives
            // 16.
            var nPart = (int)rar >= 4 ? 50 : (int)rar >= 2 ? 30 : 16;
            for (int i = 0; i < nPart; i++)
            {
                // A random direction over a full turn (about 2π).
                var a = (float)rng.NextDouble() * 6.283f;
                var sp = 90f + (float)rng.NextDouble() * 260f;
                // The vertical speed is reduced by 30% of the speed, so bursts lean upward, since
                // UI y grows downward. For example, at speed 200 and angle 0 the start velocity is
                // (200, -60), which g = 380 then pulls down.
                _reelParts.Add(new FxQ
                {
                    x = ll.center.x, y = ll.center.y,
                    vx = Mathf.Cos(a) * sp, vy = Mathf.Sin(a) * sp - sp * 0.3f, g = 380f,
                    life = 0.6f + (float)rng.NextDouble() * 0.5f,
                    sz = 1.5f + (float)rng.NextDouble() * 2f,
                    c = i % 2 == 0 ? col : Color.Lerp(col, Color.white, 0.6f),
                });
            }

            // 색종이 — 위에서 흩날려 내려온다.
            if ((int)rar >= 4)
            {
                // Six confetti colours, reused in turn through `i % paper.Length`.
                var paper = new Color32[]
                {
                    new Color32(255, 201, 60, 255), new Color32(224, 57, 57, 255),
                    new Color32(79, 179, 232, 255), new Color32(47, 168, 79, 255),
                    new Color32(155, 107, 224, 255), new Color32(232, 54, 125, 255),
                };
                var W = _reel.layout.width;
                var now = Time.realtimeSinceStartup;
                // Seventy pieces start just above the top edge (y from -20 to -100). Each starts
                // falling 0.3–0.7 s after now, so they arrive in a spread.
                for (int i = 0; i < 70; i++)
                    _reelConf.Add(new FxConf
                    {
                        x = (float)rng.NextDouble() * W, y = -20f - (float)rng.NextDouble() * 80f,
                        vx = ((float)rng.NextDouble() - 0.5f) * 60f, vy = 120f + (float)rng.NextDouble() * 160f,
                        r = (float)rng.NextDouble() * 6f, w = ((float)rng.NextDouble() - 0.5f) * 12f,
                        c = paper[i % paper.Length],
                        at = now + 0.3f + (float)rng.NextDouble() * 0.4f,
                    });
            }
        }

        /// <summary>
        /// Paints behind the item: falling confetti first, then, once a reveal is active, rotating
        /// light rays and expanding shockwave rings.
        /// </summary>
        void ReelBackDraw(Painter2D p, float w, float h)
        {
            // A stage with no width has not been laid out yet, so its local position would be
            // meaningless.
            if (_reel == null || _reelStage == null || _reelStage.worldBound.width <= 0f) return;
            var now = Time.realtimeSinceStartup;
            var ro = ReelLocal(_reelStage);

            foreach (var c in _reelConf)
            {
                // A piece is skipped before its start time and after it has fallen more than 20 px
                // below the bottom.
                if (now < c.at || c.y > h + 20f) continue;
                // Each piece is a 7 × 11 rectangle rotated by `r`. The four corners are the
                // half-extents 3.5 and 5.5 turned by cos and sin of `r`.
                var fi = Mathf.Cos(c.r); var se = Mathf.Sin(c.r);
                var o = new Vector2(c.x, c.y);
                p.fillColor = c.c;
                p.BeginPath();
                p.MoveTo(o + new Vector2(-3.5f * fi + 5.5f * se, -3.5f * se - 5.5f * fi));
                p.LineTo(o + new Vector2(+3.5f * fi + 5.5f * se, +3.5f * se - 5.5f * fi));
                p.LineTo(o + new Vector2(+3.5f * fi - 5.5f * se, +3.5f * se + 5.5f * fi));
                p.LineTo(o + new Vector2(-3.5f * fi - 5.5f * se, -3.5f * se + 5.5f * fi));
                p.ClosePath();
                p.Fill();
            }

            // 도착과 동시에 — 광선 + 방사 문장. 강림·은하만 막이 더 돈다.
            if (_reelRevealAt > 0f)
            {
                var age = now - _reelRevealAt;
                // The burst centre sits at a fixed offset of (170, 92) from the stage's reel-local
                // origin, and ReelFrontDraw uses the same point.
                var c = new Vector2(ro.x + 170f, ro.y + 92f);
                var big = (int)_reelRevRar >= 2; // 전설·신화
                var giv = (int)_reelRevRar >= 4; // 강림·은하
                // Ray strength ramps from 0 to full between 0.2 s and 0.6 s after the reveal. Full
                // is 1 for rarity 4+, 0.75 for 2–3 and 0.45 otherwise. At age 0.4 a rarity-2
                // reveal gets 0.5 × 0.75 = 0.375.
                var boost = Mathf.Clamp01((age - 0.2f) / 0.4f) * (giv ? 1f : big ? 0.75f : 0.45f);
                var n = giv ? 24 : 16;
                // The rays spin with real time, a little faster for the highest rarities.
                var rot = now * (giv ? 0.45f : 0.3f);
                for (int i = 0; i < n; i++)
                    for (int q = 0; q < 3; q++)
                    {
                        // `n` rays are spaced evenly around the circle. Each is drawn three times
                        // with lengths 100, 170 and 240, so the translucent layers overlap and the
                        // light is brightest near the centre.
                        var a = rot + i * 6.283f / n;
                        // The ray half-angle cycles through 0.045, 0.065 and 0.085 radians by `i %
                        // 3`, so neighbouring rays differ in width.
                        var half = 0.045f + 0.02f * (i % 3);
                        var len = 100f + 70f * q;
                        p.fillColor = WithA(Color.Lerp(_reelRevCol, Color.white, 0.3f), 0.14f * boost);
                        p.BeginPath();
                        p.MoveTo(c);
                        p.LineTo(c + new Vector2(Mathf.Cos(a - half), Mathf.Sin(a - half)) * len);
                        p.LineTo(c + new Vector2(Mathf.Cos(a + half), Mathf.Sin(a + half)) * len);
                        p.ClosePath();
                        p.Fill();
                    }

                // 충격파 — 강림·은하는 세 겹, 그 외 한 겹
                var rings = giv ? 3 : 1;
                for (int k = 0; k < rings; k++)
                {
                    // Ring `k` starts 0.2 + 0.18k s after the reveal and grows for 0.85 s. The
                    // third ring runs from 0.56 s to 1.41 s.
                    var t = Mathf.Clamp01((age - 0.2f - k * 0.18f) / 0.85f);
                    // A ring is drawn only while its progress is strictly between 0 and 1.
                    if (t <= 0f || t >= 1f) continue;
                    p.strokeColor = WithA(Color.Lerp(_reelRevCol, Color.white, 0.5f), 1f - t);
                    // The ring fades as it grows, and its width thins from 4 px to 1 px.
                    p.lineWidth = 3f * (1f - t) + 1f;
                    p.BeginPath();
                    // The radius is 24 plus 200 scaled by FOut(t).
                    p.Arc(c, 24f + 200f * FOut(t), 0f, 360f, ArcDirection.Clockwise);
                    p.Stroke();
                }
            }
        }

        /// <summary>
        /// Paints in front of the item: the burst particles, then orbiting sparkles once the reveal
        /// is older than 0.6 s.
        /// </summary>
        void ReelFrontDraw(Painter2D p, float w, float h)
        {
            if (_reel == null) return;
            var now = Time.realtimeSinceStartup;

            foreach (var q in _reelParts)
            {
                // `f` falls from 1 to 0 as a particle's age nears its life. The core dot shrinks
                // from full size to half, under a soft halo 2.2 times the size at 15% alpha.
                var f = 1f - q.age / q.life;
                p.fillColor = WithA(q.c, f);
                p.BeginPath();
                p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + 0.5f * f), 0f, 360f);
                p.Fill();
                p.fillColor = WithA(q.c, f * 0.15f);
                p.BeginPath();
                p.Arc(new Vector2(q.x, q.y), q.sz * 2.2f, 0f, 360f);
                p.Fill();
            }

            // 솟아오르는 반짝임 — 펼쳐진 선물 주위에서
            if (_reelRevealAt > 0f && _reelStage != null && _reelStage.worldBound.width > 0f)
            {
                var age = now - _reelRevealAt;
                var ro = ReelLocal(_reelStage);
                var c = new Vector2(ro.x + 170f, ro.y + 92f);
                // Sparkle count by rarity: 12 for 4+, 8 for 2–3, 5 otherwise.
                var n = (int)_reelRevRar >= 4 ? 12 : (int)_reelRevRar >= 2 ? 8 : 5;
                for (int i = 0; i < n; i++)
                {
                    // Each sparkle repeats on a 1.5 s cycle, offset by 0.31 s per index. It is
                    // visible for the first second and hidden for the last half second.
                    var life = (now * 0.9f + i * 0.31f) % 1.5f;
                    if (life > 1f || age < 0.6f) continue;
                    // A step of 2.4 radians per index scatters the sparkles around the centre.
                    // Distance is 74 plus `(i*17) % 46`, so 74–119 px, on an ellipse squashed to
                    // 0.8 vertically.
                    var a = i * 2.4f;
                    var d = 74f + (i * 17) % 46;
                    // Size and alpha both follow sin(life·π), so each sparkle peaks halfway
                    // through its visible second.
                    var sz = 6f * Mathf.Sin(life * Mathf.PI);
                    FxStar(p, c.x + Mathf.Cos(a) * d, c.y + Mathf.Sin(a) * d * 0.8f, sz, life * 2f, new Color(1f, 0.97f, 0.86f, Mathf.Sin(life * Mathf.PI)));
                }
            }
        }

        /// <summary>
        /// Ends the reel scene. It pauses the scheduled job, drops every element reference, sets
        /// the reveal time back to -1 so the draw callbacks stop the reveal effects, and empties
        /// the spill, particle and confetti lists.
        /// </summary>
        void ReelSceneStop()
        {
            _reelSceneJob?.Pause(); _reelSceneJob = null;
            _reelStage = null; _reelChestEl = null; _reelChestGlow = null;
            _reelBigItem = null; _reelBigGlow = null;
            _reelBack = null; _reelFront = null; _reelRevealAt = -1f;
            _reelSpill.Clear(); _reelParts.Clear(); _reelConf.Clear();
        }


        /// <summary>
        /// Rarity 7 maps to 99, so it sorts after all other rarities while the rest keep their own
        /// order.
        /// </summary>
        static int CodexOrder(int rarity) => rarity == 7 ? 99 : rarity; // 스페셜은 도감 맨 끝

        /// <summary>
        /// Collects every item id the player has: recorded gets, bag stacks and equipped items.
        /// Null or empty ids are skipped, and the set removes duplicates.
        /// </summary>
        HashSet<string> OwnedIds()
        {
            var set = new HashSet<string>();
            if (_s.got != null) foreach (var g in _s.got) if (!string.IsNullOrEmpty(g)) set.Add(g);
            foreach (var st in _s.bag) if (st != null && !string.IsNullOrEmpty(st.id)) set.Add(st.id);
            if (_s.equipped != null) foreach (var eq in _s.equipped)
                    if (eq != null && !string.IsNullOrEmpty(eq.itemId)) set.Add(eq.itemId);
            return set;
        }

        void OpenCodex()
        {
            OpenSheet("도감");
            // The sheet's reopen action is set to this method, so the sheet can be rebuilt the
            // same way.
            _reopen = OpenCodex;
            // Before the state is loaded, only a hint row is shown.
            if (!_s.loaded) { _sheetBody.Add(HintRow("들어와야 볼 수 있습니다.")); return; }

            var owned = OwnedIds();
            // 곡괭이 → 헬멧 → 장갑 → 벨트 → 목걸이 → 신발. 펫·코스튬은 들어가지 않는다.
            var slots = new[] { 0, 2, 1, 3, 4, 7 };
            var slotNames = new[] { "곡괭이", "장갑", "헬멧", "벨트", "목걸이", "펫", "코스튬", "신발" };
            var tabs = new List<(string name, List<ItemDef> list)>();
            foreach (var s in slots)
            {
                var list = new List<ItemDef>();
                foreach (var d in Items.All) if (d.Kind == ItemKind.Equip && d.slot == s) list.Add(d);
                // A slot with no equipment items gets no tab, so tab indices need not match slot
                // numbers.
                if (list.Count > 0) tabs.Add((slotNames[s], list));
            }
            int total = 0, got = 0;
            foreach (var t in tabs)
            {
                // Order within a tab is by rarity rank (special last), then price, then ordinal
                // id. Equal entries therefore always come out in the same order.
                t.list.Sort((a, b) =>
                {
                    if (CodexOrder(a.rarity) != CodexOrder(b.rarity)) return CodexOrder(a.rarity).CompareTo(CodexOrder(b.rarity));
                    return a.price != b.price ? a.price.CompareTo(b.price) : string.CompareOrdinal(a.id, b.id);
                });
                // The totals count only items in the tabs that are shown.
                foreach (var d in t.list) { total++; if (owned.Contains(d.id)) got++; }
            }

            var bar = new VisualElement(); bar.AddToClassList("bag-tabs");
            var cnt = new Label("획득 " + got + " / " + total);
            cnt.AddToClassList("bag-tab"); cnt.AddToClassList("bag-tab-on");
            bar.Add(cnt);
            _sheetTool.Add(bar);

            // A saved tab index past the end, for example after the tab count shrinks, falls back
            // to the first tab.
            if (_codexTab >= tabs.Count) _codexTab = 0;
            var tbars = new VisualElement(); tbars.AddToClassList("bag-tabs"); tbars.AddToClassList("rank-tabs");
            tbars.style.marginTop = 2;
            for (int i = 0; i < tabs.Count; i++)
            {
                int ii = i;
                var t = tabs[i];
                int g = 0;
                foreach (var d in t.list) if (owned.Contains(d.id)) g++;
                // `ii` holds this iteration's index for the closure. A click stores it and
                // rebuilds the whole sheet.
                var b = new Button(() => { _codexTab = ii; OpenCodex(); }) { text = t.name + " " + g + "/" + t.list.Count };
                b.AddToClassList("bag-tab");
                if (_codexTab == i) b.AddToClassList("bag-tab-on");
                tbars.Add(b);
            }
            _sheetBody.Add(tbars);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.AddToClassList("codex-scroll");

            var tab = tabs[_codexTab];
            var grid = new VisualElement(); grid.AddToClassList("bag-grid");
            foreach (var d in tab.list)
            {
                bool has = owned.Contains(d.id);
                // A special item the player does not own is shown as the unknown special icon with
                // a masked tooltip, and it gets no click handler.
                var spk = d.rarity == 7 && !has;
                var cell = MakeCell(spk ? Items.Unknown(Rarity.스페셜) : d.id, null, 0, 28f, default, false, 0);
                cell.AddToClassList("bag-cell");
                if (!has) cell.AddToClassList("codex-dim");
                var idc = d.id;
                _tip.Attach(cell, spk ? "??? — 스페셜 장비" : d.name + " · " + Rarities.Name((Rarity)d.rarity) + (has ? "" : " · 미보유"));
                if (!spk) cell.RegisterCallback<ClickEvent>(e =>
                {
                    // Stopping propagation keeps the click from reaching handlers on parent
                    // elements while the popup opens.
                    e.StopPropagation();
                    var pop = MakePop(idc, 0);
                    pop.AddToClassList("confirm");
                    pop.style.width = 340;
                    var no = PopButton("닫기", ClosePop); no.AddToClassList("confirm-no");
                    pop.Add(no);
                    RowifyButtons(pop);
                    CenterOnRoot(pop);
                });
                grid.Add(cell);
            }
            scroll.Add(grid);
            _sheetBody.Add(scroll);
        }

        /// <summary>
        /// Shows the robbery warning while logged in, while CartUnderRob() is true, while
        /// `_lupinOn` is off and while the dispatch sheet is not open. Otherwise it hides the
        /// banner.
        /// </summary>
        void RobAlertRefresh()
        {
            var show = _loggedIn && CartUnderRob() && !_lupinOn && _sheetKey != "disp";
            if (!show) { if (_robAlert != null) _robAlert.style.display = DisplayStyle.None; return; }
            // The banner and its children are built once, the first time it is needed, and then
            // reused.
            if (_robAlert == null)
            {
                _robAlert = new VisualElement();
                _robAlert.AddToClassList("rob-alert");
                _robAlert.style.position = Position.Absolute;
                var ic = new Label("!");
                ic.AddToClassList("rob-alert-ic");
                // The icon and text ignore picking, so clicks on them go to the banner itself.
                ic.pickingMode = PickingMode.Ignore;
                _robAlert.Add(ic);
                _robAlertT = new Label(""); _robAlertT.AddToClassList("rob-alert-t");
                _robAlertT.pickingMode = PickingMode.Ignore;
                _robAlert.Add(_robAlertT);
                _robAlertB = new Button(() => Act(() => _chat.CartBlock(), _sheetKey == "disp" ? OpenDispatch : (Action)null)) { text = "막기" };
                _robAlertB.AddToClassList("rob-alert-b");
                _robAlert.Add(_robAlertB);
                _robAlert.RegisterCallback<ClickEvent>(e =>
                {
                    // Clicks on the block button are left to the button. A click anywhere else on
                    // the banner opens the dispatch sheet.
                    if (e.target == _robAlertB) return;
                    e.StopPropagation(); OpenDispatch();
                });
            }
            // Re-adds the banner if it has been detached from the root.
            if (_robAlert.parent != _root) _root.Add(_robAlert);
            _robAlert.BringToFront();
            _robAlert.style.display = DisplayStyle.Flex;
            var d = _s.dispatch;
            // The block button is enabled only while dispatch data exists with blocks left.
            _robAlertB.SetEnabled(d != null && d.blockLeft > 0);
            // The 100 ms poller is created only once. It updates the countdown, position and
            // border, and it hides the banner when time runs out or the other conditions stop
            // holding.
            if (_robAlertJob == null) _robAlertJob = _robAlert.schedule.Execute(() =>
            {
                var left = RobLeft();
                if (left <= 0 || _sheetKey == "disp" || _lupinOn) { _robAlert.style.display = DisplayStyle.None; return; }
                _robAlert.style.display = DisplayStyle.Flex;
                // The time left is shown as minutes:seconds, so 125 becomes "2:05".
                _robAlertT.text = "누가 광차를 뒤지고 있어요 · <b>" + left / 60 + ":" + (left % 60).ToString("00") + "</b>";
                // 공지 줄 바로 아래에 붙인다
                var no = _root.Q("notice");
                // The banner is placed just under the notice element, 8 px in from each side, but
                // only once the notice has a layout width.
                if (no != null && no.worldBound.width > 0)
                {
                    var rb = _root.worldBound; var rr = no.worldBound;
                    _robAlert.style.left = rr.x - rb.x + 8;
                    _robAlert.style.width = rr.width - 16f;
                    _robAlert.style.top = rr.yMax - rb.y + 6;
                }
                // `beat` swings between 0 and 1 about once a second, pulsing the border's green
                // channel between 0.45 and 0.7.
                var beat = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 6f);
                _robAlert.style.borderTopColor = _robAlert.style.borderBottomColor =
                    _robAlert.style.borderLeftColor = _robAlert.style.borderRightColor = new Color(1f, 0.45f + 0.25f * beat, 0.4f, 1f);
            }).Every(100);
        }

        /// <summary>
        /// Shows the result of one robbery: the items taken with counts that tick up, or an
        /// empty-handed message. It closes on click or fades out by itself after 5.5 s.
        /// </summary>
        void RobResultCard(RobInfo r)
        {
            // While `_gacha` is non-null, the card is retried every 400 ms instead of being shown.
            if (_gacha != null) { _root.schedule.Execute(() => RobResultCard(r)).ExecuteLater(400); return; }
            var got = r.items != null && r.items.Length > 0;
            var card = new VisualElement();
            card.AddToClassList("rob-card");
            card.AddToClassList(got ? "rob-card-ok" : "rob-card-no");
            card.style.position = Position.Absolute;
            var head = new Label(got ? "털었다!" : "들켰다!");
            head.AddToClassList("rob-card-h");
            card.Add(head);
            var name = new Label(got ? r.name + " 님의 광차에서" : r.name + " 님이 광차를 지켰어요");
            name.AddToClassList("rob-card-s");
            card.Add(name);
            var row = new VisualElement();
            row.AddToClassList("rob-card-row");
            card.Add(row);
            var counts = new List<(Label el, int target)>();
            if (got)
            {
                var sackTex = Resources.Load<Texture2D>("dispatch/sack");
                var sack = new VisualElement();
                sack.AddToClassList("rob-card-sack");
                // The sack image is optional. Without the texture the element keeps only its class
                // styling.
                if (sackTex != null) { sack.style.backgroundImage = new StyleBackground(sackTex); sack.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100))); }
                row.Add(sack);
                foreach (var it in r.items)
                {
                    var cell = new VisualElement();
                    cell.AddToClassList("rob-card-cell");
                    cell.Add(new ItemArt(it.id, 30f));
                    var n = new Label("×0");
                    n.AddToClassList("rob-card-n");
                    cell.Add(n);
                    counts.Add((n, it.n));
                    row.Add(cell);
                }
            }
            else
            {
                var empty = new Label("빈손 · 오늘 기회는 돌려받았어요");
                empty.AddToClassList("rob-card-e");
                row.Add(empty);
            }
            _root.Add(card);
            card.BringToFront();

            var t0 = Time.realtimeSinceStartup;
            var closed = false;
            IVisualElementScheduledItem job = null;
            void Close()
            {
                // The `closed` flag makes Close run only once, even after repeated clicks.
                if (closed) return; closed = true;
                // Closing stops the ticker, removes the card and re-checks the robbery banner.
                job?.Pause(); card.RemoveFromHierarchy(); RobAlertRefresh();
            }
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Close(); });
            job = card.schedule.Execute(() =>
            {
                var age = Time.realtimeSinceStartup - t0;
                for (int i = 0; i < counts.Count; i++)
                {
                    var (el, target) = counts[i];
                    // Counts rise from 0 to their target between 0.25 s and 0.75 s. A target of 8
                    // reads ×4 at 0.5 s.
                    el.text = "×" + (int)Mathf.Lerp(0, target, Mathf.Clamp01((age - 0.25f) / 0.5f));
                }
                // The timed path fades the card with FadeGone and does not call Close.
                if (age >= 5.5f) { job.Pause(); FadeGone(card); }
            }).Every(16);
        }

        // 네 갈래 반짝별 — 중심 (x, y), 끝까지 반지름 sz, rot 라디안만큼 돈다.
        static void FxStar(Painter2D p, float x, float y, float sz, float rot, Color c)
        {
            // Stars that are too small or nearly transparent are not drawn.
            if (sz <= 0.3f || c.a <= 0.01f) return;
            p.fillColor = c;
            p.BeginPath();
            // Eight points alternate between the tip radius and an inner radius of 28%.
            for (int i = 0; i < 8; i++)
            {
                float a = rot + i * Mathf.PI / 4f, r = i % 2 == 0 ? sz : sz * 0.28f;
                var v = new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r);
                if (i == 0) p.MoveTo(v); else p.LineTo(v);
            }
            p.ClosePath();
            p.Fill();
        }

        // 지금 불투명도에서 sec초 동안 흐려진 뒤 떼어 낸다.
        void FadeGone(VisualElement ve, float sec = 0.35f)
        {
            if (ve == null) return;
            // The fade starts from the element's current resolved opacity rather than from 1.
            float a0 = ve.resolvedStyle.opacity, t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = ve.schedule.Execute(() =>
            {
                float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / sec);
                // Opacity falls linearly. With a0 = 0.8 and sec = 0.35, it reads 0.4 at 0.175 s.
                ve.style.opacity = a0 * (1f - k);
                // At the end the ticker stops and the element leaves the hierarchy.
                if (k >= 1f) { job?.Pause(); ve.RemoveFromHierarchy(); }
            }).Every(16);
        }
    }
}
