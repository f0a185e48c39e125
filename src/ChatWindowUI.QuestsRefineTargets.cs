/*
 * Builds the UI for three features: quest rows with live timers and claim buttons, rarity-bordered
 * item showcase cards with their detail popup, and the refine sheet with its target selection. It
 * also holds the small formulas for refine gold, success chance and star multiplier. Everything
 * reads from the shared `_s` state. The refine sheet keeps its selection in `_refTab`, `_refSlot`,
 * `_refAt` and `_refId`, and is rebuilt from scratch through `OpenRefineAt` after each change, so
 * those fields must be set before the call.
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
        // ---------- 퀘스트 한 행 (진행 / 완료 / 수령) ----------
        VisualElement QuestRow(QuestItem it)
        {
            // Completion is tested on the raw value, so a `cur` above `goal` still counts as done.
            bool done = it.cur >= it.goal;
            var row = new VisualElement(); row.AddToClassList("q-row");
            if (it.claimed) row.AddToClassList("q-row-done");

            var ico = new VisualElement(); ico.AddToClassList("q-tile");
            if (it.claimed) ico.AddToClassList("q-tile-done");
            // A claimed quest shows a green check tile instead of the item art.
            if (it.claimed) ico.Add(new Icon(IconKind.Check, 20f) { Tint = new Color32(34, 164, 93, 255), pickingMode = PickingMode.Ignore });
            else ico.Add(new ItemArt(it.art, 22f));
            row.Add(ico);

            var col = new VisualElement(); col.AddToClassList("q-col");
            var nm = new Label(it.name); nm.AddToClassList("q-t");
            if (it.claimed) nm.style.color = new StyleColor(new Color(0.13f, 0.64f, 0.36f));
            col.Add(nm);
            // Clamped so text and bar never pass the goal: `cur` 130 with `goal` 100 shows 100.
            long cur = Math.Min(it.cur, it.goal);
            if (it.claimed)
            {
                var pg = new Label("완료 · " + Items.NameOf(it.reward) + (it.rewardCount > 1 ? " ×" + it.rewardCount : "") + " 받음");
                pg.AddToClassList("q-p"); col.Add(pg);
            }
            else
            {
                // A running time quest formats its current value with `QuestSec`, while the goal
                // and finished values use `QuestNum`.
                var pg = new Label((it.unit == "time" && !done ? QuestSec(cur) : QuestNum(cur, it.unit)) + " / " + QuestNum(it.goal, it.unit));
                pg.AddToClassList("q-p"); col.Add(pg);
                if (!done)
                {
                    var track = new VisualElement(); track.AddToClassList("q-bar");
                    var fill = new VisualElement(); fill.AddToClassList("q-fill");
                    // Width is a percentage of the goal, and a zero goal gives an empty bar: `cur`
                    // 30 of `goal` 120 gives 25%.
                    fill.style.width = new StyleLength(Length.Percent(it.goal > 0 ? cur * 100f / it.goal : 0f));
                    track.Add(fill); col.Add(track);
                    if (it.unit == "time")
                    {
                        // Copies taken here let the timer closure track this quest's id and goal.
                        // The `redrawn` flag lets the closure request at most one full redraw.
                        string qid = it.id; long goal = it.goal; bool redrawn = false;
                        // Runs every 1000 ms to advance the time display locally between server
                        // updates.
                        pg.schedule.Execute(() =>
                        {
                            // Does nothing once the label is no longer in a panel or the quest
                            // list is gone.
                            if (pg.panel == null || _s.quest == null || _s.quest.list == null) return;
                            QuestItem live = null;
                            // There is no break, so if the id repeats, the last matching entry
                            // wins.
                            foreach (var q in _s.quest.list) if (q != null && q.id == qid) live = q;
                            if (live == null || live.claimed) return;
                            if (live.cur >= goal)
                            {
                                // Reaching the goal rebuilds the quest view once, so this row
                                // turns into a claim row.
                                if (!redrawn) { redrawn = true; OpenQuests2(); }
                                return;
                            }
                            // Estimate is the last known `cur` plus `_sinceProg` truncated to
                            // whole units, capped at the goal: `cur` 50 with `_sinceProg` 12.7
                            // gives 62.
                            long force = Math.Min(goal, live.cur + (long)_sinceProg);
                            pg.text = QuestSec(force) + " / " + QuestNum(goal, "time");
                            fill.style.width = new StyleLength(Length.Percent(goal > 0 ? force * 100f / goal : 0f));
                        }).Every(1000);
                    }
                }
            }
            row.Add(col);

            // The claim button appears only for finished, unclaimed quests. Claimed rows get
            // neither a button nor a reward label.
            if (done && !it.claimed)
            {
                string which = it.id;
                // `QfxMark` runs on the row first. `Act` is then given the `QuestClaim` request
                // for this id together with `OpenQuests2` to redraw.
                var claim = new Button(() => { QfxMark(row, false); Act(() => _chat.QuestClaim(which), OpenQuests2); }) { text = "받기" };
                claim.AddToClassList("q-claim"); row.Add(claim);
            }
            else if (!it.claimed)
            {
                // Unfinished quests show their reward, coloured by the reward item's rarity.
                var rw = new VisualElement(); rw.AddToClassList("q-rw");
                var rl = new Label("보상"); rl.AddToClassList("q-rw-l"); rw.Add(rl);
                var rn = new Label(Items.NameOf(it.reward) + (it.rewardCount > 1 ? " ×" + it.rewardCount : ""));
                rn.AddToClassList("q-rw-v"); rn.style.color = new StyleColor(Rarities.Color(Items.RarityOf(it.reward)));
                rw.Add(rn); row.Add(rw);
            }
            return row;
        }

        // ---------- 등급별 테두리 카드 (아이템 자랑 방송) ----------
        // 테두리 = 등급색, 머리 배경 = 그 등급색의 옅은 채움. 감정된 장비는 옵션 줄을 붙인다.
        VisualElement ShowCard2(ItemShow sh, bool mine)
        {
            // The `mine` flag only adds a styling class, and card content is the same for both
            // owners.
            var c = new VisualElement(); c.AddToClassList("show-card"); c.AddToClassList("show2");
            if (mine) c.AddToClassList("show-card-mine");
            // The rarity colour `rc` is reused for the header fill at 14% alpha, the tile border
            // and the name text.
            var rar = Items.RarityOf(sh.id); var rc = CardColor(rar);
            var def = Items.Get(sh.id);
            // 머리(테두리 + 배경 채움) — 아이콘 틀 · 이름 · 등급 · 종류.
            var head = new VisualElement(); head.AddToClassList("show2-head");
            head.style.backgroundColor = new StyleColor(new Color(rc.r, rc.g, rc.b, 0.14f));
            var tile = new VisualElement(); tile.AddToClassList("show2-tile");
            tile.style.backgroundColor = new StyleColor(Rarities.Tint(rar));
            tile.style.borderLeftColor = tile.style.borderRightColor = tile.style.borderTopColor = tile.style.borderBottomColor = new StyleColor(rc);
            var shArt = new ItemArt(sh.id, 30f);
            tile.Add(shArt);
            // The aura is added only when `AuraOn` allows it for this id and enhancement level.
            if (AuraOn(sh.id, sh.plus)) AddAura(tile, shArt, sh.plus);
            head.Add(tile);
            var body = new VisualElement(); body.AddToClassList("show-col");
            var nm = new Label(Items.NameOf(sh.id) + (sh.plus > 0 ? " +" + sh.plus : "")); nm.AddToClassList("show2-name");
            nm.style.color = new StyleColor(rc);
            body.Add(nm);
            // Equipment shows its slot name and other kinds show a kind name. An unknown id leaves
            // the text empty, and the separator is then dropped.
            string kind = def != null && def.Kind == ItemKind.Equip ? SlotName(def.Slot) : def != null ? KindName(def.Kind) : "";
            // The appraisal suffix is shown only for equipment that `Items.CanAppraise` accepts.
            var sub = new Label(Rarities.Name(rar) + (kind.Length > 0 ? " · " + kind : "")
                + (def != null && def.Kind == ItemKind.Equip && Items.CanAppraise(sh.id) ? (sh.graded ? " · 감정 완료" : " · 미감정") : ""));
            sub.AddToClassList("show2-sub"); body.Add(sub);
            head.Add(body);
            c.Add(head);
            // 감정된 장비 — 옵션별 합계(기본 + 강화 + 보너스)와 굴림 위치 미터.
            if (sh.graded && sh.roll != null && def != null && def.Kind == ItemKind.Equip)
            {
                var opts = new VisualElement(); opts.AddToClassList("show2-opts");
                string[] keys = { "골드 획득량", "크리티컬", "파밍" };
                // At most three options are shown, limited by the roll array length. The index is
                // cast straight to `PickOption`, in the same Gold, Crit, Farm order as the labels.
                for (int q = 0; q < 3 && q < sh.roll.Length; q++)
                {
                    // Total is roll plus `opt` plus `bon`, and a missing array or short entry adds
                    // 0: roll 2, opt 1.5, no bonus gives 3.5.
                    float v = sh.roll[q] + (sh.opt != null && q < sh.opt.Length ? sh.opt[q] : 0f) + (sh.bon != null && q < sh.bon.Length ? sh.bon[q] : 0f);
                    // Options whose total is zero or below get no line.
                    if (v <= 0f) continue;
                    var line = new VisualElement(); line.AddToClassList("show2-line");
                    var k = new Label(keys[q]); k.AddToClassList("show-k"); line.Add(k);
                    var vals = new VisualElement(); vals.AddToClassList("show2-vals");
                    // The first option, gold, is shown without a percent sign and the others with
                    // one.
                    var val = new Label("+" + PickOptions.Text((PickOption)q, v, q == 0 ? "" : "%")); val.AddToClassList("show-v");
                    vals.Add(val);
                    // The meter uses the raw roll, not the total, and is added only when `RollPos`
                    // reports a position.
                    if (RollPos(sh.id, (PickOption)q, sh.roll[q], out float pos)) vals.Add(Meter(pos, false));
                    line.Add(vals); opts.Add(line);
                }
                // The options block is attached only if at least one line survived.
                if (opts.childCount > 0) c.Add(opts);
            }
            // 응원 줄 — 빈 칸으로 밀어 오른쪽에 붙인다. 남의 카드면 아이콘을 어둡게.
            if (!string.IsNullOrEmpty(sh.cheer))
            {
                var ft = new VisualElement(); ft.AddToClassList("show2-ft");
                // This flex-grow spacer pushes the cheer control to the right edge.
                var gap = new VisualElement(); gap.style.flexGrow = 1f; ft.Add(gap);
                AddCheer(ft, new Shout { id = sh.cheer, n = sh.n, mine = sh.mine }, false);
                // Takes the first `Icon` in the footer as the cheer icon and darkens it when the
                // cheer is not the viewer's own.
                var cheerIco = ft.Q<Icon>();
                if (cheerIco != null && !sh.mine) cheerIco.Tint = new Color32(51, 65, 77, 255);
                c.Add(ft);
            }
            // Propagation is stopped. Clicks on buttons inside the card, such as the cheer, do not
            // open the popup.
            c.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); if (!(e.target is Button)) OpenShowPop(sh, true); });
            return c;
        }

        /// <summary>
        /// Opens the detail popup for a showcased item. With `compare` set, it adds the stats of
        /// the viewer's currently equipped item in the same slot.
        /// </summary>
        void OpenShowPop(ItemShow sh, bool compare)
        {
            // 장비 방송이면 지금 착용한 같은 부위의 값도 함께 넘겨 비교한다.
            float[] wOpt = null, wBon = null;
            if (compare)
            {
                var dv = Items.Get(sh.id);
                // An unknown item id leaves nothing to compare against.
                var eq = dv != null ? _s.EquippedEntry(dv.Slot) : null;
                // Comparison arrays follow the same Gold, Crit, Farm order as the showcase
                // options. They stay null when that slot is empty.
                if (eq != null && !string.IsNullOrEmpty(eq.itemId))
                { wOpt = new[] { eq.Rolled(PickOption.Gold), eq.Rolled(PickOption.Crit), eq.Rolled(PickOption.Farm) }; wBon = new[] { eq.Added(PickOption.Gold), eq.Added(PickOption.Crit), eq.Added(PickOption.Farm) }; }
            }
            // The showcase's own `opt`, `roll` and `bon` go alongside the equipped item's `wOpt`
            // and `wBon`, with the remaining arguments left empty or zero.
            var box = MakePop(sh.id, sh.plus, sh.opt, sh.graded, sh.roll, wOpt, wBon, null, sh.bon, null, 0L, 0);
            box.AddToClassList("confirm"); box.style.width = 340;
            var back = PopButton("닫기", ClosePop); back.AddToClassList("confirm-no"); box.Add(back);
            RowifyButtons(box);
            CenterOnRoot(box);
        }

        /// <summary>
        /// Any kind not listed falls back to a generic item name.
        /// </summary>
        static string KindName(ItemKind k) { return k == ItemKind.Lotto ? "복권" : k == ItemKind.Cash ? "비매품" : k == ItemKind.Ticket ? "이용권" : k == ItemKind.Scroll ? "스크롤" : k == ItemKind.Chest ? "상자" : k == ItemKind.Ore ? "광석" : "아이템"; }

        // ---------- 재련 계산 ----------
        string RfText(PickOption o, float v) { return PickOptions.Text(o, Mathf.Round(v * 100f) / 100f, _s.Opt(o).unit); }

        /// <summary>
        /// The star count is clamped to 0..max(1, `refineMax`): `refineMul` 0.05 at star 3 gives
        /// 1.15, and a negative star gives 1.
        /// </summary>
        float StarMul(int star) { return 1f + Mathf.Clamp(star, 0, Mathf.Max(1, _s.refineMax)) * _s.refineMul; }

        /// <summary>
        /// Only equipment of the three top rarities qualifies. Callers also require the item to be
        /// appraised.
        /// </summary>
        static bool Refinable(string id)
        {
            var d = Items.Get(id); if (d == null || d.Kind != ItemKind.Equip) return false;
            var r = Items.RarityOf(id); return r == Rarity.신화 || r == Rarity.아티팩트 || r == Rarity.태초;
        }
        long RefineGold(string id, int star)
        {
            // A missing table or a star outside it costs 0.
            if (_s.refineGold == null || star < 0 || star >= _s.refineGold.Length) return 0;
            int ri = (int)Items.RarityOf(id);
            // The per-rarity multiplier is indexed by the rarity enum value, and a missing or
            // non-positive entry means 1: base 1000 with multiplier 1.5 gives 1500.
            float em = (_s.refineGoldMul != null && ri < _s.refineGoldMul.Length && _s.refineGoldMul[ri] > 0f) ? _s.refineGoldMul[ri] : 1f;
            return (long)Mathf.Round(_s.refineGold[star] * em);
        }
        float RefineChance(int star, int sf)
        {
            // A star beyond the table gives a 0 chance.
            if (_s.refineChance == null || star >= _s.refineChance.Length) return 0f;
            // Each recorded failure `sf` adds `refinePity`, capped at certainty: 0.3 + 4 × 0.05 =
            // 0.5.
            return Mathf.Min(1f, _s.refineChance[star] + sf * _s.refinePity);
        }

        // ---------- 재련 (@재련 탭 시트) ----------
        // 신화+ · 감정 완료 장비만 재련할 수 있다. 낀 장비 / 가방의 감정된 장비 중 골라 별을 새긴다.
        // slot >= 0 이면 그 칸을 바로 연다.
        List<RefTarget> RefTargets(int tab)
        {
            // Tab 0 lists equipped targets by slot with `at` = -1, and tab 1 lists bag targets by
            // bag index with `slot` = -1.
            var list = new List<RefTarget>();
            if (tab == 0)
            {
                // Equipped targets appear in this fixed slot order and are not sorted.
                foreach (var sl in new[] { EquipSlot.Pickaxe, EquipSlot.Glove, EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Necklace, EquipSlot.Boots })
                {
                    var eq = _s.EquippedEntry(sl);
                    if (eq != null && !string.IsNullOrEmpty(eq.itemId) && eq.graded && Refinable(eq.itemId))
                        list.Add(new RefTarget { slot = (int)sl, at = -1, id = eq.itemId, plus = eq.plus, star = eq.star, sf = eq.sf, roll = eq.roll });
                }
            }
            else
            {
                // `at` keeps the real bag index, so the later sort by stars and rarity does not
                // lose the link to the bag entry.
                for (int i = 0; i < _s.bag.Count; i++)
                {
                    var st = _s.bag[i];
                    if (st != null && st.graded && Refinable(st.id))
                        list.Add(new RefTarget { slot = -1, at = i, id = st.id, plus = st.plus, star = st.star, sf = st.sf, roll = st.roll });
                }
                // 별 많은 순, 같으면 등급 높은 순.
                list.Sort((a, b) => b.star != a.star ? b.star.CompareTo(a.star) : Items.RarityOf(b.id).CompareTo(Items.RarityOf(a.id)));
            }
            return list;
        }
        /// <summary>
        /// A slot of -2 with `at` -1 preselects nothing and keeps the current `_ref` selection.
        /// </summary>
        void OpenRefine() { OpenRefineAt(-2, -1); }
        void OpenRefineAt(int slot, int at)
        {
            // A valid slot or bag index picks the matching tab and target. An out-of-range bag
            // index is ignored.
            if (slot >= 0) { _refTab = 0; _refSlot = slot; _refAt = -1; _refId = _s.EquippedEntry((EquipSlot)slot)?.itemId; }
            else if (at >= 0 && at < _s.bag.Count) { _refTab = 1; _refAt = at; _refSlot = -1; _refId = _s.bag[at].id; }
            OpenSheet("재련");
            // Rebuilds triggered through `_reopen` use -2, so they keep whatever selection was
            // last stored.
            _reopen = () => OpenRefineAt(-2, -1);
            _sheet.style.height = Length.Percent(78f);
            _sheetBody.style.flexGrow = 1f;
            // Before loading, only a hint is shown: no tabs and no list.
            if (!_s.loaded) { _sheetBody.Add(HintRow("들어와야 볼 수 있습니다.")); return; }

            // 장착 / 가방 — 목록을 가른다.
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs");
            string[] tabTxt = { "장착", "가방" };
            for (int t = 0; t < 2; t++)
            {
                int tt = t;
                // Switching tabs clears the selection and rebuilds, and tapping the active tab
                // does nothing.
                var b = new Button(() => { if (_refTab == tt) return; _refTab = tt; _refSlot = -1; _refAt = -1; _refId = null; OpenRefineAt(-2, -1); }) { text = tabTxt[t] };
                b.AddToClassList("bag-tab"); if (_refTab == tt) b.AddToClassList("bag-tab-on");
                tabs.Add(b);
            }
            _sheetTool.Add(tabs);

            var list = RefTargets(_refTab);
            int pick = -1;
            // In the bag, both index and id must match, so a shifted bag does not select a
            // different item.
            for (int i = 0; i < list.Count; i++) { var ch = list[i]; if (_refTab == 0 ? ch.slot == _refSlot : (ch.at == _refAt && ch.id == _refId)) { pick = i; break; } }
            // If the bag item moved, it is found again by id alone.
            if (pick < 0 && _refTab == 1 && _refId != null) { for (int i = 0; i < list.Count; i++) { if (list[i].id == _refId) { pick = i; break; } } }
            // Otherwise the first target is used, which on the bag tab is the one with the most
            // stars.
            if (pick < 0 && list.Count > 0) pick = 0;
            if (list.Count == 0)
            {
                _sheetBody.Add(HintRow(_refTab == 0 ? "낀 장비 중 재련할 수 있는 것이 없어요.\n신화 · 아티팩트 · 태초 장비(감정한 것)에 별을 새깁니다." : "가방에 재련할 수 있는 장비가 없어요.\n신화 · 아티팩트 · 태초 장비(감정한 것)만 됩니다."));
                return;
            }
            var t0 = list[pick];
            // The chosen target is written back so the next rebuild reselects it.
            _refSlot = t0.slot; _refAt = t0.at; _refId = t0.id;
            // The selection strip is added after `BuildRefineStage` and before `BuildRefineNeed`.
            BuildRefineStage(t0);

            // 대상 선택 스트립 — 누르면 그 장비를 연다.
            var strip = new VisualElement(); strip.AddToClassList("rf-strip");
            for (int i = 0; i < list.Count; i++)
            {
                var ch = list[i];
                var it = new VisualElement(); it.AddToClassList("rf-sitem"); if (i == pick) it.AddToClassList("rf-sitem-on");
                var cell = MakeCell(ch.id, null, 0, 28f, ch.plus, false, ch.star); cell.AddToClassList("bag-cell"); it.Add(cell);
                // Selection changes are ignored while `_refBusy` is set. Otherwise the tapped
                // target is stored and the sheet rebuilt.
                it.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); if (_refBusy) return; _refSlot = ch.slot; _refAt = ch.at; _refId = ch.id; OpenRefineAt(-2, -1); });
                // Tooltip shows the name, enhancement level if above 0, and star count.
                _tip.Attach(it, Items.NameOf(ch.id) + (ch.plus > 0 ? " +" + ch.plus : "") + " · ★" + ch.star);
                strip.Add(it);
            }
            _sheetBody.Add(strip);
            BuildRefineNeed(t0);
        }
    }
}
