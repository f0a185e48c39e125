/*
 * Builds a horizontal prize reel overlay and drives it from spin to result. ReelBuild creates the
 * element tree and stores its parts in shared _reel* fields. ChestReelStart or RewardReelStart
 * then fill the strip and its ghost copy with 160 random cells and call ReelSpin, whose 16 ms job
 * moves the strip at constant speed through ReelPlace. ChestReelLand pauses that job, puts the
 * real reward card in a cell ahead of the current one, stores the landing state in the fields
 * below, and hands motion to ReelMotionStep. ReelFinish dresses the stopped result, and
 * ChestReelStop removes the overlay and clears every reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 룰렛 안착 중의 상태 (ReelMotionStep 이 이어받는다)
        VisualElement _reelLanding;
        /// <summary>
        /// Index of the strip child replaced by the reward card; ReelFinish dims every other child.
        /// </summary>
        int _reelLandTarget;
        /// <summary>
        /// Strip offset at which the landing stops: the target card's left edge plus half its width
        /// plus a jitter, minus the marker offset.
        /// </summary>
        float _reelEnd;
        string _reelLandReward;
        System.Action _reelDone;
        /// <summary>
        /// _reelDecel starts true only when the landing was skipped; _reelVerified is reset to
        /// false at each landing.
        /// </summary>
        bool _reelLandNearMiss, _reelVerified, _reelDecel;
        /// <summary>
        /// _reelDur is 0.25 s when skipped, else 5 s, and _reelDecelDist is ReelSpeed * _reelDur /
        /// 5, so a 5 s landing gets one second's worth of full-speed travel.
        /// </summary>
        float _reelTLand, _reelDur, _reelDecelDist, _reelX, _reelStart, _reelLast, _reelT0;
        Rarity _reelLandRar;
        Color _reelLandCol;

        /// <summary>
        /// Builds the overlay, stores its parts in the _reel* fields, attaches it to _root and only
        /// then calls ReelScene; every spin or landing method below depends on these fields being
        /// set.
        /// </summary>
        void ReelBuild(string caption, string chestId = null, IList<string> spill = null)
        {
            var root = new VisualElement();
            root.AddToClassList("gacha");
            root.AddToClassList("gacha-reel");
            // Any tap sets _reelSkip, and StopPropagation keeps the tap from reaching elements
            // behind the overlay.
            root.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _reelSkip = true; }); //   탭하면 바로 펼쳐짐
            // 뒤에서 은은하게 번지는 글로우 (빛띠 색을 따라감)
            var glow = new Glow(Color.white, .5f);
            glow.AddToClassList("reel-glow");
            glow.pickingMode = PickingMode.Ignore;
            glow.style.opacity = 0;
            root.Add(glow);
            // 창
            var frame = new VisualElement();
            frame.AddToClassList("reel-frame");
            var strip = new VisualElement();
            strip.AddToClassList("reel-strip");
            frame.Add(strip);
            // 모션 블러용 유령 띠
            var ghost = new VisualElement();
            ghost.AddToClassList("reel-strip");
            ghost.AddToClassList("reel-ghost");
            ghost.pickingMode = PickingMode.Ignore;
            frame.Add(ghost);
            // 좌우 가장자리로 갈수록 짙어지는 장막
            for (int side = 0; side < 2; side++)
                for (int i = 0; i < 10; i++)
                {
                    // Alpha falls off quadratically: i = 0 at the frame edge gives 1, i = 5 gives
                    // 0.25, i = 9 gives 0.01. Each layer sits 7 px further in, so the shading
                    // spans 70 px on each side.
                    float t = 1f - (float)i / 10f; t *= t;
                    var fade = new VisualElement();
                    fade.AddToClassList("reel-fade");
                    fade.pickingMode = PickingMode.Ignore;
                    fade.style.backgroundColor = new Color(.043f, .067f, .1f, t);
                    if (side == 0) fade.style.left = i * 7; else fade.style.right = i * 7;
                    frame.Add(fade);
                }
            // 마커선 (당첨 중앙선)
            var line = new VisualElement();
            line.AddToClassList("reel-marker");
            line.pickingMode = PickingMode.Ignore;
            frame.Add(line);
            root.Add(frame);
            // 포인터: 프레임 가운데, 프레임 테두리를 넘어서 삐죽 (프레임 좌표로 배치)
            var ptrTop = new Pointer(false);
            ptrTop.AddToClassList("reel-ptr");
            ptrTop.AddToClassList("reel-ptr-top");
            ptrTop.pickingMode = PickingMode.Ignore;
            root.Add(ptrTop);
            var ptrBot = new Pointer(true);
            ptrBot.AddToClassList("reel-ptr");
            ptrBot.AddToClassList("reel-ptr-bot");
            ptrBot.pickingMode = PickingMode.Ignore;
            root.Add(ptrBot);
            var rar = new Label("");
            rar.AddToClassList("reel-rar");
            rar.style.opacity = 0;
            root.Add(rar);
            var cap = new Label(caption);
            cap.AddToClassList("gacha-cap");
            root.Add(cap);
            // Reset for each new reel so a tap on an earlier reel cannot shorten this landing.
            _reelSkip = false;
            var hint = new Label("눌러서 닫기");
            hint.AddToClassList("reel-skip");
            hint.AddToClassList("reel-skip-close");
            hint.pickingMode = PickingMode.Ignore;
            hint.style.visibility = Visibility.Hidden;
            root.Add(hint);
            // The hint stays hidden until ReelFinish makes the reel-skip labels visible, so this
            // second handler closes the reel only after it has stopped.
            root.RegisterCallback<ClickEvent>(_ => { if (hint.resolvedStyle.visibility == Visibility.Visible) ChestReelStop(); }); //   멈춘 뒤 탭하면 닫힘
            _reel = root; _reelStrip = strip; _reelGhost = ghost; _reelFrame = frame;
            _reelCap = cap; _reelRar = rar; _reelGlow = glow;
            _reelPtrTop = ptrTop; _reelPtrBot = ptrBot; _reelLine = line;
            // -1 matches no card index, so the first ReelPlace call always counts as a card change
            // and starts a tick.
            _reelUnder = -1;
            _reelTickAt = -1;
            // 포인터는 프레임 레이아웃이 잡힌 뒤 테두리에 붙인다
            frame.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // frame.layout holds real values only after a layout pass, which is why pointers
                // and glow are placed here. The top pointer sits 12 px above the frame and the
                // bottom one 2 px below it.
                var c = frame.layout;
                float cx = c.x + c.width / 2;
                ptrTop.style.left = cx - 8; ptrTop.style.top = c.y - 12;
                ptrBot.style.left = cx - 8; ptrBot.style.top = c.y + c.height + 2;
                // 글로우: 프레임 가운데
                glow.style.left = cx - 170; glow.style.top = c.y + c.height / 2 - 170;
            });
            _root.Add(root);
            ReelScene(root, frame, chestId, spill);
        }
        /// <summary>
        /// Spins at constant speed until ChestReelLand pauses the job. The position wraps at 5280:
        /// with ReelSpeed at 2000, after 3 s x = 6000 % 5280 = 720.
        /// </summary>
        void ReelSpin()
        {
            // 감속 없이 계속 감기
            float t0 = Time.realtimeSinceStartup;
            // Kept in _reelJob so ChestReelLand can pause it and ChestReelStop can drop it.
            _reelJob = _reel.schedule.Execute(() =>
            {
                float x = (Time.realtimeSinceStartup - t0) * ReelSpeed % 5280;
                // glowOn is false while spinning freely, so the frame border and glow do not
                // follow passing cells.
                ReelPlace(x, ReelSpeed, false);
            }).Every(16);
        }

        /// <summary>
        /// Moves the strip to offset x and draws the effects that depend on it. These are the
        /// blurred ghost, the tick flash on the pointers and marker line, the growth of the centred
        /// card, and, when glowOn, the border and glow colour.
        /// </summary>
        void ReelPlace(float x, float speed, bool glowOn)
        {
            _reelStrip.style.translate = new Translate(-x, 0);
            // 모션 블러: 유령 띠를 진행 방향으로 살짝 앞세워 흐리게
            float blur = Mathf.Clamp01(speed / 900);
            _reelGhost.style.translate = new Translate(-x + 9 * blur, 0);
            _reelGhost.style.opacity = .18f * blur;
            // 포인터는 가운데 있는 카드가 바뀔 때 반짝인다 — 감속할수록 천천히 (또각…또각…)
            int under = Mathf.FloorToInt(((x + ReelMarkOffset())) / ReelStep);
            float now = Time.realtimeSinceStartup;
            if (under != _reelUnder)
            {
                _reelUnder = under; _reelTickAt = now;
                // 빛띠: 가운데 카드의 등급색을 따라간다
                if (glowOn && under >= 0 && under < _reelStrip.childCount)
                {
                    Color c = ReelCellColor(_reelStrip[under]);
                    _reelGlow.Tint = c;
                    _reelFrame.style.borderTopColor = _reelFrame.style.borderLeftColor
                        = _reelFrame.style.borderRightColor = _reelFrame.style.borderBottomColor = c;
                }
            }
            // 가운데 카드가 부풀어 오른다
            float c2 = x + ReelMarkOffset();
            // Unlike the tick, the growth uses the cell's real layout. A width of 1 or less means
            // the cell is not laid out yet and is skipped.
            int idx = Mathf.FloorToInt(c2 / ReelStep);
            VisualElement big = null;
            float pump = 0;
            if (idx >= 0 && idx < _reelStrip.childCount)
            {
                var r = _reelStrip[idx].layout;
                // pump is 1 at the card centre and 0 at its edges. For a 60 px card with the
                // marker 15 px off centre, pump = 1 - 15/30 = 0.5, giving scale 1.08.
                if (r.width > 1 && c2 >= r.x && c2 < r.x + r.width)
                { float chw = r.width / 2; pump = 1f - Mathf.Clamp01(Mathf.Abs(c2 - (r.x + chw)) / chw); big = _reelStrip[idx]; }
            }
            // Restores the previously enlarged card to scale 1 so only one card is ever enlarged.
            if (_reelBig != null && _reelBig != big)
            { _reelBig.style.scale = new Scale(Vector2.one); _reelBig = null; _reelBigAt = -1; }
            if (big != null) { float sc = 1f + .16f * pump; big.style.scale = new Scale(new Vector2(sc, sc)); _reelBig = big; _reelBigAt = idx; }
            // Flash drops from 1 to 0 over 0.12 seconds after each tick.
            float flash = Mathf.Max(0, 1f - (now - _reelTickAt) / 0.12f);
            // Example: 0.06 s after a tick, flash = 0.5, so the pointer colour is halfway from
            // gold to white, each pointer is pushed out 1.5 px, and line opacity is 0.775.
            Color pc = Color.Lerp(new Color(1, .85f, .3f), Color.white, flash);
            _reelPtrTop.Tint = pc; _reelPtrBot.Tint = pc;
            _reelPtrTop.style.translate = new Translate(0, -flash * 3);
            _reelPtrBot.style.translate = new Translate(0, flash * 3);
            _reelLine.style.opacity = .55f + flash * .45f;
        }
        /// <summary>
        /// Reads the rarity colour ReelCell stores in userData, falling back to the pointers'
        /// resting gold.
        /// </summary>
        static Color ReelCellColor(VisualElement cell) => cell.userData is Color c ? c : new Color(1, .85f, .3f);

        /// <summary>
        /// Closes any toast and earlier reel first. In Simple mode it returns before building
        /// anything.
        /// </summary>
        void ChestReelStart(string chestId = "chest")
        {
            CloseToast();
            ChestReelStop();
            if (Simple) return; //   작은 창: 단순 UI — 굴러가는 카드 없이 바로 결과
            // 이 상자에서 나올 법한 것들(장비·광석·두루마리·상자·티켓)
            var pool = new List<string>();
            foreach (var d in Items.All)
            {
                // Each kind check below is computed for every item, and chestId then picks which
                // one decides membership.
                bool eq = d.Kind == ItemKind.Equip && d.id != "eq_pick_basic" && d.rarity < 7;
                bool ore = d.Kind == ItemKind.Ore && d.drop > 0;
                bool scr = d.Kind == ItemKind.Scroll;
                bool chest = d.Kind == ItemKind.Chest && d.id != "chest" && d.rarity < 7;
                bool tkt = d.Kind == ItemKind.Ticket && d.id != "prism" && d.id != "tk_dungeon"; //   가챠 입장권은 보상 풀에서 제외
                // For chest_ore with a non-empty oreIds list, ore membership is membership in that
                // list, and the drop > 0 test no longer applies.
                if (chestId == "chest_ore")
                    if (_s.chestInfo?.oreIds?.Length > 0)
                        ore = Array.IndexOf(_s.chestInfo.oreIds, d.id) >= 0;
                // Each typed chest uses its own category, so tickets appear only for chest_reopt.
                // Any other id, including the default "chest", mixes equipment, ore, scrolls and
                // chests.
                if (chestId == "chest_equip" ? eq : chestId == "chest_ore" ? ore
                    : chestId == "chest_scroll" ? scr : chestId == "chest_reopt" ? tkt : (eq || ore || scr || chest)) pool.Add(d.id);
            }
            // Keeps the pool non-empty; picking from an empty list would throw.
            if (pool.Count == 0) pool.Add("scroll");
            var rnd = new System.Random();
            // 넘쳐나올 것 5개를 미리 정한다
            var spill = new List<string>();
            // Five items are chosen before ReelBuild so they reach ReelScene as spill.
            for (int s = 0; s < 5; s++) spill.Add(pool[rnd.Next(pool.Count)]);
            ReelBuild((Items.NameOf(chestId) + Josa.Eul(Items.NameOf(chestId))) + " 여는 중…", chestId, spill);
            // The strip and ghost get the same id and count at each index, so the ghost mirrors
            // the strip exactly.
            for (int i = 0; i < 160; i++)
            {
                string sid = pool[rnd.Next(pool.Count)];
                int c = ReelDecoyCount(chestId, sid, rnd);
                _reelStrip.Add(ReelCell(sid, c)); _reelGhost.Add(ReelCell(sid, c));
            }
            ReelSpin();
        }

        /// <summary>
        /// Same reel as ChestReelStart, but the cells come from the reward table. Each entry is
        /// repeated max(1, round(pct / 5)) times as weighting: pct 25 gives 5 copies, pct 2 rounds
        /// to 0 and still gets 1.
        /// </summary>
        void RewardReelStart(DReward[] rewards, string caption)
        {
            CloseToast();
            ChestReelStop();
            if (Simple) return;
            ReelBuild(caption);
            var pool = new List<(string id, int n)>();
            var myth = new List<string>(); var art = new List<string>();
            foreach (var d in Items.All)
                if (d.Kind == ItemKind.Equip) { if (d.rarity == 5) myth.Add(d.id); else if (d.rarity == 6) art.Add(d.id); }
            var rnd = new System.Random();
            if (rewards != null)
                foreach (var rw in rewards)
                    for (int r = Mathf.Max(1, Mathf.RoundToInt(rw.pct / 5f)), k = 0; k < r; k++) pool.Add((rw.id, rw.n));
            if (pool.Count == 0) pool.Add(("chest", 1));
            for (int i = 0; i < 160; i++)
            {
                var e = pool[rnd.Next(pool.Count)];
                string rid = e.id;
                // The "*mythic" and "*artifact" entries become a random Equip of rarity 5 or 6.
                // When none exist they fall back to "chest" or "prism".
                if (rid == "*mythic") rid = myth.Count > 0 ? myth[rnd.Next(myth.Count)] : "chest";
                else if (rid == "*artifact") rid = art.Count > 0 ? art[rnd.Next(art.Count)] : "prism";
                _reelStrip.Add(ReelCell(rid, e.n));
                _reelGhost.Add(ReelCell(rid, e.n)); //   유령 띠도 같은 카드 (모션 블러)
            }
            ReelSpin();
        }

        /// <summary>
        /// Border, bar and userData all take the item's rarity colour. The quantity badge appears
        /// only for counts above 1.
        /// </summary>
        VisualElement ReelCell(string id, int count = 1)
        {
            var cell = new VisualElement();
            cell.AddToClassList("reel-cell");
            Color rc = Rarities.Color(Items.RarityOf(id));
            cell.style.borderTopColor = cell.style.borderLeftColor = cell.style.borderRightColor = cell.style.borderBottomColor = rc;
            cell.userData = rc; //   빛띠 · 글로우 색으로 쓰인다
            cell.Add(new ItemArt(id, 36));
            // 등급색 막대
            var bar = new VisualElement();
            bar.AddToClassList("reel-bar");
            bar.style.backgroundColor = rc;
            bar.pickingMode = PickingMode.Ignore;
            cell.Add(bar);
            if (count > 1) //   ×N 수량 배지
            {
                var n = new Label("×" + count);
                n.AddToClassList("cell-badge");
                n.AddToClassList("cell-count");
                n.pickingMode = PickingMode.Ignore;
                cell.Add(n);
            }
            return cell;
        }

        /// <summary>룰렛의 가짜 카드에 붙일 수량 (상자 종류별 실제 롤과 같은 범위).</summary>
        int ReelDecoyCount(string chestId, string id, System.Random rnd)
        {
            // Unknown ids, non-scroll non-ore items and scrolls outside chest_scroll all show a
            // count of 1.
            var d = Items.Get(id);
            if (d == null) return 1;
            if (d.Kind == ItemKind.Scroll)
                return chestId == "chest_scroll" ? rnd.Next(_s.scrollBoxMin, _s.scrollBoxMax + 1) : 1;
            if (d.Kind != ItemKind.Ore) return 1;
            var ci = _s.chestInfo;
            // chest_ore with per-ore ranges picks an inclusive count from oreLo[i]..oreHi[i] at
            // the item's index in oreIds. An id missing from oreIds, or beyond either array, gets
            // 1.
            if (chestId == "chest_ore" && ci?.oreIds != null && ci.oreLo != null && ci.oreHi != null)
            {
                int i = Array.IndexOf(ci.oreIds, id);
                return i < 0 || i >= ci.oreLo.Length || i >= ci.oreHi.Length ? 1
                    : rnd.Next(ci.oreLo[i], ci.oreHi[i] + 1);
            }
            // Otherwise the item's rarity indexes chestOreMin, clamped to its last entry. If
            // chestOreMin is null, Clamp(x, 0, -1) yields -1 and the method returns 1.
            int k = Mathf.Clamp(d.rarity, 0, (_s.chestOreMin?.Length ?? 0) - 1);
            if (k < 0 || _s.chestOreMax == null) return 1;
            int n = rnd.Next(_s.chestOreMin[k], _s.chestOreMax[k] + 1);
            // Without per-ore ranges, the rarity-based count is doubled for chest_ore.
            return chestId == "chest_ore" ? n * 2 : n;
        }

        // 상자 룰렛을 보상 카드에 멈춘다
        void ChestReelLand(string reward, System.Action done) => ChestReelLand(reward, 1, done);
        void ChestReelLand(string reward, int count, System.Action done)
        {
            // With no reel open, the callback runs at once so callers still continue.
            if (_reel == null) { done?.Invoke(); return; }
            _reelJob?.Pause(); //   감기는 건 멈춘다
            var strip = _reelStrip;
            var ghost = _reelGhost;
            var x = -strip.resolvedStyle.translate.x; //   멈춘 자리
            int cur = Mathf.FloorToInt(x / ReelStep); //   멈춘 카드 번호
            // 건너뛰면 6칸, 아니면 70칸 앞의 카드에 멈춘다
            int target = cur + (_reelSkip ? 6 : 70);
            bool nm = _reelNearMiss; //   이번 룰렛만
            // The near-miss flag is used once, then cleared for the next landing.
            _reelNearMiss = false;
            int ci = Mathf.Clamp(cur, 0, Mathf.Max(0, strip.childCount - 2));
            float step = ReelStep, w = ReelCellW, ox = 0;
            // Measures real card spacing from two laid-out neighbours near cur. If that fails,
            // ReelStep and ReelCellW are used with no offset.
            if (strip.childCount >= 2 && strip[ci].layout.width > 0 && strip[ci + 1].layout.width > 0)
            {
                float st = strip[ci + 1].layout.x - strip[ci].layout.x;
                if (st > 1)
                {
                    step = st; w = strip[ci].layout.width;
                    ox = strip[ci].layout.x - ci * step; //   띠 안의 x (스크롤 이동을 뺀 값)
                }
            }
            float marker = ReelMarkOffset(), half = w / 2, edge = 4;
            var rnd = new System.Random();
            // A near miss stops 80% of the way from centre to 4 px inside the card's far edge,
            // toward the next card. Otherwise the stop is random within ±55% of that span. For a
            // 60 px card, half - edge = 26, so near miss gives 20.8 and random stays within ±14.3.
            float frac = nm ? .8f * (half - edge) : ((float)rnd.NextDouble() * 2 - 1) * .55f * (half - edge);
            // Example: ox 0, target 80, step 64, half 30, frac 0, marker 150 gives 5120 + 30 - 150
            // = 5000.
            float end = ox + target * step + half + frac - marker; //   카드 안쪽에서 멈춤
            // target can pass the 160 built cells, so scroll cards are added until six exist
            // beyond it.
            while (strip.childCount <= target + 6) //   목표 뒤로 카드가 모자라면 채운다
            {
                strip.Add(ReelCell("scroll")); ghost.Add(ReelCell("scroll"));
            }
            _reelLanding = ReelCell(reward, count);
            // Strip and ghost each get their own reward card at target. _reelLanding keeps the
            // strip's instance for ReelFinish.
            strip.RemoveAt(target); strip.Insert(target, _reelLanding);
            ghost.RemoveAt(target); ghost.Insert(target, ReelCell(reward, count));
            // The near miss puts the first mythic-rarity pickaxe (or eq_pick_4) right after the
            // target, which the positive frac leans toward.
            if (nm)
            {
                string gold = "eq_pick_4";
                foreach (var d in Items.All)
                    if (d.Kind == ItemKind.Equip && d.Slot == EquipSlot.Pickaxe && d.Rarity == Rarity.신화) { gold = d.id; break; }
                strip.RemoveAt(target + 1); strip.Insert(target + 1, ReelCell(gold));
                ghost.RemoveAt(target + 1); ghost.Insert(target + 1, ReelCell(gold));
            }
            // From here the landing state lives only in these fields, which ReelMotionStep reads
            // each tick.
            _reelLandTarget = target;
            _reelEnd = end;
            _reelLandReward = reward;
            _reelDone = done;
            _reelLandNearMiss = nm;
            _reelVerified = false;
            _reelTLand = Time.realtimeSinceStartup;
            _reelDur = _reelSkip ? .25f : 5.0f; //   건너뜀은 0.25초
            _reelDecelDist = ReelSpeed * _reelDur / 5f;
            _reelX = x; //   감속 시작 위치
            _reelStart = x;
            _reelLast = Time.realtimeSinceStartup;
            _reelDecel = _reelSkip;
            _reelT0 = Time.realtimeSinceStartup;
            // The caption stays "…" while slowing and is filled in by ReelFinish.
            _reelCap.text = "…"; //   감속 구간에서는 아직 모른다 — 멈출 때 공개한다
            _reelLandRar = Items.RarityOf(reward);
            _reelLandCol = Rarities.Color(_reelLandRar);
            _reelLandN = count;
            _reelJob = _reel.schedule.Execute(ReelMotionStep).Every(16);
        }

        /// <summary>
        /// Dims the other cards to 0.35 and recolours caption, rarity label, glow and frame with
        /// the result colour. It then runs a 16 ms job that grows the card, turns the rays, fades
        /// the flash and slides the labels into place.
        /// </summary>
        void ReelFinish(VisualElement landing, int target, string reward, Color col, Rarity rar)
        {
            var strip = _reelStrip;
            var frame = _reelFrame;
            foreach (var hl in _reel.Query<Label>(null, "reel-skip").ToList())
                hl.style.visibility = Visibility.Visible; //   굴림이 멈춘 뒤 다시 생긴다
            _reelGhost.style.opacity = 0; //   멈춘 띠는 흐리지 않다
            for (int i = 0; i < strip.childCount; i++)
                if (i != target) strip[i].style.opacity = .35f; //   결과에 시선이 모이도록 물러선다
            landing.style.backgroundColor = new Color(col.r, col.g, col.b, .35f); //   결과 카드는 환하게
            CountAura(landing, _reelJack);
            // 방사광선: 결과 카드 중심에 맞춘다
            var rays = new Rays(12, .35f, col);
            rays.AddToClassList("reel-rays");
            rays.pickingMode = PickingMode.Ignore;
            // The card centre in frame coordinates: its x in the strip, plus the strip's negative
            // translate, plus ReelHalf.
            float lx = landing.layout.x + strip.resolvedStyle.translate.x + ReelHalf; // 빛띠 안에서 카드 중심
            float ly = frame.layout.height / 2;
            rays.style.left = lx - 900; rays.style.top = ly - 900;
            rays.style.scale = new Scale(new Vector2(.16f, .16f));
            var flash = new VisualElement();
            flash.AddToClassList("reel-flash");
            flash.style.backgroundColor = col;
            flash.pickingMode = PickingMode.Ignore;
            frame.Insert(frame.IndexOf(strip), flash); //   빛띠 아래
            // 색 파티클 배출
            var rnd = new System.Random();
            // With N at 0 the arrays are empty and both particle loops do nothing.
            const int N = 0; //   파티클 배출 비활성
            var parts = new VisualElement[N];
            var ang = new float[N]; var sp = new float[N];
            for (int i = 0; i < N; i++)
            {
                var p = new VisualElement();
                p.AddToClassList("wow-p");
                float sz = 2f + (float)rnd.NextDouble() * 4; //   작은 파편
                p.style.width = sz; p.style.height = sz;
                p.style.backgroundColor = rnd.NextDouble() < .5 ? col : Color.white;
                p.pickingMode = PickingMode.Ignore;
                frame.Add(p);
                parts[i] = p;
                ang[i] = (float)rnd.NextDouble() * Mathf.PI * 2;
                sp[i] = 120f + (float)rnd.NextDouble() * 220f;
            }
            // Counts above 1 are shown with group separators, so 12000 reads "×12,000".
            _reelCap.text = Items.NameOf(reward) + (_reelLandN > 1 ? " ×" + _reelLandN.ToString("N0") : "");
            _reelCap.style.color = Color.white; //   글씨를 또렷하게
            _reelCap.AddToClassList("reel-cap-hit");
            _reelCap.style.borderTopColor = _reelCap.style.borderLeftColor
                = _reelCap.style.borderRightColor = _reelCap.style.borderBottomColor = col;
            _reelRar.text = Rarities.Name(rar); _reelRar.style.color = col;
            _reelGlow.Tint = col; _reelGlow.style.opacity = .7f;
            frame.style.borderTopColor = frame.style.borderLeftColor
                = frame.style.borderRightColor = frame.style.borderBottomColor = col;
            // Rarity values of 2 and above get the frame flash: opacity 0.4 at t = 0, falling to 0
            // by t = 0.5 s.
            bool rare = (int)rar >= 2;
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem fin = null;
            fin = frame.schedule.Execute(() =>
            {
                // ChestReelStop detaches the frame, so the job pauses itself via the captured fin.
                if (frame.panel == null) { fin.Pause(); return; } //   창이 닫히면 멈춘다
                float t = Time.realtimeSinceStartup - t0;
                // Scale rises from 1 to 1.18 over 0.25 s; at 0.125 s it is 1.09.
                float pop = 1f + .18f * Mathf.Min(1f, t / .25f); //   카드가 또렷이 부풀어 오른다
                landing.style.scale = new Scale(new Vector2(pop, pop));
                rays.style.rotate = new Rotate(new Angle(t * 70));
                flash.style.opacity = rare ? Mathf.Max(0f, (.5f - t) * .8f) : 0f; // 레어 이상만 화면 플래시
                for (int i = 0; i < N; i++)
                {
                    float d = sp[i] * t;
                    float a = Mathf.Max(0f, 1f - t / 1.1f);
                    parts[i].style.left = lx + Mathf.Cos(ang[i]) * d;
                    parts[i].style.top = ly + Mathf.Sin(ang[i]) * d + 300f * t * t;
                    parts[i].style.opacity = a;
                }
                //   등급명과 이름이 아래에서 떠오른다
                float reveal = Mathf.Min(1f, t / .3f);
                _reelRar.style.opacity = reveal;
                _reelRar.style.translate = new Translate(0, (1f - reveal) * 16f);
                _reelCap.style.translate = new Translate(0, (1f - reveal) * 16f);
            }).Every(16);
            ReelReveal(landing, reward, col, rar);
        }

        void ChestReelStop()
        {
            // Works with no reel open: the pause is null-conditional and removal is guarded by the
            // _reel check.
            _reelJob?.Pause(); _reelJob = null;
            _reelBig = null; _reelBigAt = -1;
            if (_reel != null) { _reel.RemoveFromHierarchy(); CloseWow(); }
            ReelSceneStop();
            // Clearing _reel makes a later ChestReelLand call its callback at once.
            _reel = _reelStrip = _reelGhost = _reelFrame = null;
            _reelCap = _reelRar = null;
            _reelGlow = null; _reelPtrTop = _reelPtrBot = null; _reelLine = null;
            if (_reopenAfterReel)
            {
                // The flag is cleared before _reopen runs, so the reopen happens once per set
                // flag.
                _reopenAfterReel = false;
                _reopen?.Invoke();
            }
            if (_tutChestSeen) TutAfterChest();
        }
    }
}
