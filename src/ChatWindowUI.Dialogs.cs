/*
 * Nested helpers for ChatWindowUI that hold the state and event handlers of its pop-up dialogs and
 * boards: shop buying, exchange posting, ore trading and bulk selling, the price and ore boards,
 * the bag view and an animated rob result card. Each helper reaches the owning ChatWindowUI
 * directly or through a parent helper. Its handlers change local numbers, redraw labels, and
 * submit server actions through owner.Act along with a screen-opening method such as OpenMarket or
 * OpenBag. Quantity dialogs share one pattern: a button or typed text sets qty, then Refresh
 * clamps it and writes it back to the field without notify. The Tick methods recompute countdowns
 * and animation frames from a stored timestamp.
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
        // 상점 구매 창 — 수량이 바뀔 때마다 내는 값과 남는 양을 다시 적는다
        sealed class BuyDialog
        {
            public ChatWindowUI owner;
            public string id;
            public int qty;
            public TextField field;
            /// <summary>
            /// Per-unit cost that is multiplied by qty: gold in normal mode, or units of the
            /// d.swapId item when swap is set.
            /// </summary>
            public long each;
            /// <summary>
            /// When true, the purchase is paid with the d.swapId item instead of gold, and a weekly
            /// limit of wkLeft applies.
            /// </summary>
            public bool swap;
            public ItemDef d;
            public Label buyLine;
            public Label left;
            /// <summary>
            /// Exchanges still allowed this week; compared against qty, not against total.
            /// </summary>
            public int wkLeft;
            public int haveOre;
            public Button buyBtn;
            /// <summary>
            /// The buy button is enabled only while qty is at most this; Max() uses it with a floor
            /// of 1.
            /// </summary>
            public int maxBuy;

            public void ShowContents() { owner.ChestContentsPop(id); }

            public void Refresh()
            {
                // The clamp to 1..1000 runs first so that the labels and the button all use the
                // clamped value, e.g. a typed 5000 becomes 1000.
                if (qty < 1) qty = 1;
                if (qty > 1000) qty = 1000;
                // The text is rewritten only when it differs, and without notify, so the field's
                // ChangeEvent does not re-enter OnQtyChanged; e.g. a typed "0" is shown as "1".
                if (field.value != qty.ToString()) field.SetValueWithoutNotify(qty.ToString());
                long total = each * qty;
                if (swap)
                {
                    string oreName = Items.NameOf(d.swapId);
                    buyLine.text = "내는 것   " + oreName + " " + total.ToString("N0") + "개   (" + (d.Kind == ItemKind.Chest ? "상자 " : "") + "하나에 " + d.swapN.ToString() + "개)";
                    ItemDef ore = Items.Get(d.swapId);
                    // The shortage hint points to ore trading only when the swap item exists, is
                    // an ore, has a positive drop and is not marked noShop.
                    bool inShop = ore != null && ore.Kind == ItemKind.Ore && ore.drop > 0f && !ore.noShop;
                    // The weekly limit message wins over the others: with wkLeft 3 and qty 5 it
                    // shows even if enough ore is held. The remaining weekly count is appended
                    // only when swapWeek is positive.
                    left.text = qty > wkLeft
                        ? "이번 주 교환 한도는 " + d.swapWeek.ToString() + "개예요 (남은 것 " + wkLeft.ToString() + "개, 월요일에 새로)"
                        : total <= haveOre
                            ? "바꾸고 나면 " + oreName + " " + (haveOre - total).ToString("N0") + "개 남습니다" + (d.swapWeek > 0 ? " · 이번 주 " + (wkLeft - qty).ToString() + "번 더" : "")
                            : oreName + "이 " + (total - haveOre).ToString("N0") + "개 모자랍니다" + (inShop ? " (광석 거래에서 살 수 있습니다)" : "");
                    // Green only when the player can pay and the amount fits the weekly limit; red
                    // otherwise.
                    left.style.color = total <= haveOre && qty <= wkLeft ? new Color(0.11f, 0.6f, 0.29f) : new Color(0.84f, 0.22f, 0.23f);
                    // Enabling depends only on maxBuy, not on the affordability or limit checks
                    // used for the colour.
                    buyBtn.SetEnabled(qty <= maxBuy);
                    // Returns early so the gold lines below never overwrite the swap text.
                    return;
                }
                buyLine.text = "구매가   " + total.ToString("N0") + " 골드   (개당 " + each.ToString("N0") + ")";
                // E.g. with gold 1200 and total 1000 it shows 200 left; with gold 800 it shows 200
                // short.
                left.text = total <= owner._s.gold ? "사고 나면 " + (owner._s.gold - total).ToString("N0") + " 골드 남습니다" : "골드가 " + (total - owner._s.gold).ToString("N0") + " 모자랍니다";
                left.style.color = total <= owner._s.gold ? new Color(0.11f, 0.6f, 0.29f) : new Color(0.84f, 0.22f, 0.23f);
                buyBtn.SetEnabled(qty <= maxBuy);
            }

            /// <summary>
            /// Dec and Inc do not bound qty themselves; Refresh clamps it, so Dec at 1 stays at 1.
            /// </summary>
            public void Dec() { qty--; Refresh(); }
            public void Inc() { qty++; Refresh(); }
            /// <summary>
            /// Floor of 1: with maxBuy 0, qty becomes 1 and the button is disabled because 1 &gt;
            /// 0.
            /// </summary>
            public void Max() { qty = Mathf.Max(1, maxBuy); Refresh(); }

            public void OnQtyChanged(ChangeEvent<string> e)
            {
                int v;
                // Non-numeric text is ignored; qty keeps its old value and the field keeps the
                // typed text until the next Refresh.
                if (int.TryParse(e.newValue, out v)) { qty = v; Refresh(); }
            }

            public void Buy()
            {
                // Copied into a local so the closure uses the quantity at the moment of the click.
                int n = qty;
                owner.Act(() => owner._chat.Buy(id, n), owner.OpenMarket);
            }
        }

        // 거래소 등록 창
        sealed class PostDialogState
        {
            public int qty;
            public TextField qf;
            /// <summary>
            /// Upper bound for qty; Inc, All and typed values are all clamped to it.
            /// </summary>
            public int canPost;
            public long price;
            /// <summary>
            /// A fraction, e.g. 0.05 is shown as 5%.
            /// </summary>
            public float fee;
            public Label recv;
            public ChatWindowUI owner;
            public int at;

            /// <summary>
            /// The field is updated without notify, and recv is not redrawn, because the receive
            /// amount depends only on price.
            /// </summary>
            public void Dec() { qty = Mathf.Max(1, qty - 1); qf.SetValueWithoutNotify(qty.ToString()); }
            public void Inc() { qty = Mathf.Min(canPost, qty + 1); qf.SetValueWithoutNotify(qty.ToString()); }
            public void All() { qty = canPost; qf.SetValueWithoutNotify(qty.ToString()); }

            public void OnQtyChanged(ChangeEvent<string> e)
            {
                int v;
                // The clamped value goes into qty but the field text is not rewritten, so a typed
                // number above canPost stays visible while qty holds canPost.
                if (int.TryParse(e.newValue, out v)) qty = Mathf.Clamp(v, 1, canPost);
            }

            public void UpdateReceive()
            {
                // Amount received is floor(price × (1 − fee)), e.g. price 1000 with fee 0.05 gives
                // 950.
                long get = (long)Mathf.Floor(price * (1f - fee));
                recv.text = "팔리면 받는 금액   " + get.ToString("N0") + " 골드   (수수료 " + (fee * 100f).ToString("0") + "%)";
            }

            public void OnPriceChanged(ChangeEvent<string> e)
            {
                long v;
                // Commas are stripped first so formatted input such as "1,500" parses as 1500.
                if (long.TryParse(e.newValue.Replace(",", ""), out v))
                {
                    // Clamped to 1..1,000,000,000 before the int cast, e.g. 0 or a negative
                    // becomes 1 and 5,000,000,000 becomes 1,000,000,000.
                    price = Mathf.Max(1, (int)Mathf.Min((float)v, 1e9f));
                    UpdateReceive();
                }
            }

            public void Post()
            {
                // Locals fix the quantity and price at the moment of the click for the closure.
                int q = qty;
                long pr = price;
                owner.Act(() => owner._chat.MkPost(at, q, pr), owner.OpenExchange);
            }
        }

        // 팝업이 배치된 뒤 화면 가운데로 옮기고 보이게 한다
        sealed class PopCenter
        {
            public VisualElement pop;
            public ChatWindowUI owner;

            public void OnGeometry(GeometryChangedEvent e)
            {
                // Unregistered first so the centering runs once; the style changes below can
                // themselves cause another geometry change.
                pop.UnregisterCallback<GeometryChangedEvent>(OnGeometry);
                Rect b = owner._root.worldBound;
                // Centering needs pop.layout, which is known only after a layout pass, hence the
                // geometry event; e.g. root width 800 and pop width 300 give left 250.
                pop.style.left = (b.width - pop.layout.width) / 2f;
                // The top is kept at least 8px down, and maxHeight leaves an 8px margin above and
                // below.
                pop.style.top = Mathf.Max(8f, (b.height - pop.layout.height) / 2f);
                pop.style.maxHeight = b.height - 16f;
                // The pop is made visible only after it has been positioned.
                pop.style.visibility = Visibility.Visible;
            }
        }

        // 시세 표 — 다음 변동까지 남은 시간
        sealed class PriceBoard
        {
            public ChatWindowUI owner;
            public MarketView mv;
            public Label clock;

            public void Tick()
            {
                // mv.next is a Unix time in milliseconds; a past time shows 0:00. E.g. 125,000 ms
                // gives sec 125 and "2:05".
                long ms = mv.next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (ms < 0L) ms = 0L;
                int sec = (int)(ms / 1000L);
                clock.text = "다음 변동까지 " + (sec / 60).ToString() + ":" + (sec % 60).ToString("00") + "  ·  5분마다  ·  줄을 누르면 그래프";
            }
        }

        // 시세 표의 한 줄 — 누르면 그 광석의 그래프를 켜고 끈다
        sealed class PriceRow
        {
            public string id;
            public PriceBoard board;

            public void OnClick(ClickEvent e)
            {
                // Stops the click from also reaching handlers on parent elements.
                e.StopPropagation();
                var owner = board.owner;
                // Clicking the row whose chart is already open hides the chart; any other row
                // moves the chart to that ore. OpenPrices then rebuilds the board.
                if (owner._mkChart && owner._chartOre == id) owner._mkChart = false;
                else { owner._mkChart = true; owner._chartOre = id; }
                owner.OpenPrices();
            }
        }

        // 광석 거래 목록
        sealed class OreBoard
        {
            public MarketView mv;
            public Label clock;
            public ChatWindowUI owner;

            public void Tick()
            {
                long ms = mv.next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (ms < 0L) ms = 0L;
                int sec = (int)(ms / 1000L);
                clock.text = "다음 변동 " + (sec / 60).ToString() + ":" + (sec % 60).ToString("00") + " · 5분마다";
            }

            public void OpenBulk() { owner.OreBulkDialog(); }
        }

        sealed class OreRowActions
        {
            public string id;
            /// <summary>
            /// Decides whether a click on the row body opens the trade dialog in sell mode or buy
            /// mode.
            /// </summary>
            public bool sellFirst;
            public OreBoard board;

            public void Buy() { board.owner.OreDialog(id, false, null); }
            public void Sell() { board.owner.OreDialog(id, true, null); }

            public void OnRowClick(ClickEvent e)
            {
                // Clicks on a Button are left to that button's own Buy or Sell handler, so the row
                // does not open a second dialog.
                if (e.target is Button) return;
                e.StopPropagation();
                board.owner.OreDialog(id, sellFirst, null);
            }
        }

        // 광석 한꺼번에 팔기
        sealed class OreBulkSell
        {
            /// <summary>
            /// Selection per ore id. UpdateSum indexes counts and gets by the same keys, so every
            /// id in picks must also be present in both.
            /// </summary>
            public Dictionary<string, bool> picks;
            public Dictionary<string, int> counts;
            public Dictionary<string, long> gets;
            public Label sum;
            public ChatWindowUI owner;

            public void UpdateSum()
            {
                int n = 0;
                long gold = 0L;
                foreach (var kv in picks)
                {
                    // E.g. two picked ores with counts 10 and 5 and gets 300 and 120 give "15
                    // pieces · 420 gold".
                    if (kv.Value) { n += counts[kv.Key]; gold += gets[kv.Key]; }
                }
                sum.text = n > 0 ? "합계  " + n.ToString("N0") + "개 · " + gold.ToString("N0") + " 골드" : "고른 광석이 없습니다";
            }

            public void Sell()
            {
                var ids = new List<string>();
                foreach (var kv in picks)
                {
                    if (kv.Value) ids.Add(kv.Key);
                }
                // An empty selection only posts a system message and leaves the pop-up open.
                if (ids.Count == 0) { owner.Sys("고른 광석이 없습니다."); return; }
                // The pop-up is closed before the sell request is handed to Act.
                owner.ClosePop();
                owner.Act(() => owner._chat.SellOres(ids.ToArray()), owner.OpenOres);
            }
        }

        sealed class OreBulkRow
        {
            public string id;
            public VisualElement row;
            public VisualElement sw;
            public OreBulkSell bulk;

            public void Toggle()
            {
                // Flips the selection, sets the ore-bulk-off class while the row is not picked,
                // then recomputes the totals.
                bulk.picks[id] = !bulk.picks[id];
                row.EnableInClassList("ore-bulk-off", !bulk.picks[id]);
                bulk.UpdateSum();
            }

            // 줄의 빈 곳을 눌러도 스위치를 누른 것으로 친다
            public void OnRowClick(ClickEvent e)
            {
                var hit = e.target as VisualElement;
                // Clicks on the switch or anything inside it are left to the switch itself.
                if (hit != null && (hit == sw || sw.Contains(hit))) return;
                e.StopPropagation();
                // A pooled ClickEvent aimed at the switch runs its click handling as if it were
                // pressed directly; the using block returns the event to the pool.
                using (var click = ClickEvent.GetPooled())
                {
                    click.target = sw;
                    sw.SendEvent(click);
                }
            }
        }

        // 광석 사고팔기 창
        sealed class OreTradeDialog
        {
            public int qty;
            public TextField field;
            public ChatWindowUI owner;
            public ItemDef d;
            public Label buyLine;
            public bool canBuy;
            /// <summary>
            /// When true, per-unit prices are labelled as averages and shown as whole numbers.
            /// </summary>
            public bool impacts;
            public Label sellLine;
            /// <summary>
            /// Count bought from the shop; it is shown in the warning only in sell mode.
            /// </summary>
            public int bought;
            public bool sellMode;
            public Label avgLine;
            public int sellable;
            public Button buyBtn;
            public int maxBuy;
            public Button sellBtn;
            public string id;
            /// <summary>
            /// Follow-up passed to Act for both buying and selling.
            /// </summary>
            public Action after;

            public void Refresh()
            {
                if (qty < 1) qty = 1;
                // Allows up to 100,000, a wider range than the shop dialog's 1000.
                if (qty > 100000) qty = 100000;
                if (field.value != qty.ToString()) field.SetValueWithoutNotify(qty.ToString());
                // The third argument, 1 or −1, selects the buy or the sell quote for the whole
                // qty.
                long buy = owner.Quote(d, qty, 1);
                long sell = owner.Quote(d, qty, -1);
                // Net sale after fee, e.g. sell 2000 with fee 0.1 gives 1800.
                long net = (long)Mathf.Floor(sell * (1f - owner._s.fee));
                buyLine.text = !canBuy
                    ? "구매가   상점에서는 팔지 않습니다"
                    : "구매가   " + buy.ToString("N0") + " 골드   (개당 " + (impacts ? "평균 " : "") + ((double)buy / qty).ToString("N0") + ")";
                // Per-unit sell after fee, e.g. sell 12, qty 5 and fee 0.2 give 1.92, shown as
                // "1.9" when impacts is false.
                sellLine.text = "판매가   " + net.ToString("N0") + " 골드   (개당 " + (impacts ? "평균 " : "") + ((double)sell / qty * (1f - owner._s.fee)).ToString(impacts ? "N0" : "0.#") + ")";
                if (bought > 0 && sellMode)
                {
                    avgLine.text = "상점에서 산 " + bought.ToString("N0") + "개는 조합용이라 되팔 수 없습니다 (팔 수 있는 " + sellable.ToString("N0") + "개)";
                    avgLine.style.color = new Color(0.84f, 0.22f, 0.23f);
                }
                else avgLine.text = "";
                // Buying needs canBuy and qty within maxBuy; selling needs a positive sellable and
                // qty within it.
                buyBtn.SetEnabled(canBuy && qty <= maxBuy);
                sellBtn.SetEnabled(qty <= sellable && sellable > 0);
            }

            public void Dec() { qty--; Refresh(); }
            public void Inc() { qty++; Refresh(); }
            /// <summary>
            /// With sellable 0, Refresh raises qty to 1 and the sell button stays disabled.
            /// </summary>
            public void SellAll() { qty = sellable; Refresh(); }
            public void BuyMax() { qty = maxBuy; Refresh(); }

            public void OnQtyChanged(ChangeEvent<string> e)
            {
                int v;
                if (int.TryParse(e.newValue, out v)) { qty = v; Refresh(); }
            }

            public void Buy()
            {
                int n = qty;
                owner.Act(() => owner._chat.Buy(id, n), after);
            }

            public void Sell()
            {
                int n = qty;
                owner.Act(() => owner._chat.Sell(id, n, -1), after);
            }
        }

        // 가방 창
        sealed class BagView
        {
            public ChatWindowUI owner;
            public int ungraded;
            public string firstUn;

            public void CycleSort()
            {
                // Cycles the sort through 0, 1 and 2, then rebuilds the whole bag with OpenBag.
                owner._bagSort = (owner._bagSort + 1) % 3;
                owner.OpenBag();
            }

            public VisualElement SlotColumn(EquipSlot[] slots)
            {
                var col = new VisualElement();
                col.AddToClassList("doll2-col");
                foreach (EquipSlot slot in slots)
                {
                    string equipped = owner._s.GetEquipped(slot);
                    EquipSlotEntry entry = owner._s.EquippedEntry(slot);
                    // The plus level comes from the entry when it exists; the star shows only when
                    // an entry exists and the slot holds an item, otherwise 0.
                    VisualElement cell = owner.MakeCell(equipped, SlotName(slot), 0, 30f, entry != null ? entry.plus : 0, false, entry != null && !string.IsNullOrEmpty(equipped) ? entry.star : 0);
                    cell.AddToClassList("doll2-slot");
                    // Locals captured by the two handlers below, so each cell keeps its own slot
                    // and anchor.
                    EquipSlot slotAt = slot;
                    VisualElement anchor = cell;
                    cell.RegisterCallback<ClickEvent>(e =>
                    {
                        e.StopPropagation();
                        owner.ShowEquippedPop(anchor, slotAt);
                    });
                    cell.RegisterCallback<PointerDownEvent>(e =>
                    {
                        // Only mouse button 1 (right) triggers QuickSlot; left clicks are handled
                        // by the ClickEvent handler above.
                        if (e.button != 1) return;
                        e.StopPropagation();
                        owner.QuickSlot(slotAt);
                    });
                    col.Add(cell);
                }
                return col;
            }

            public void OpenLevel(ClickEvent e) { e.StopPropagation(); owner.OpenLevelSheet(); }
            public void OpenAvatar(ClickEvent e) { e.StopPropagation(); owner.OpenAvatarPop(); }
            public void OpenTitles(ClickEvent e) { e.StopPropagation(); owner.OpenTitleSheet(); }
            public void Rename(ClickEvent e) { e.StopPropagation(); owner.NicknameDialog(false); }

            public void Appraise()
            {
                // Does nothing when there are no ungraded items; AppraiseAll is passed as the
                // callback that sends the request.
                if (ungraded > 0) owner.AppraiseFx(firstUn, ungraded, AppraiseAll, false, -1, -1);
            }

            public void AppraiseAll()
            {
                owner.Act(() => owner._chat.AppraiseAll(), owner.OpenBag);
            }
        }

        sealed class BagFilterButton
        {
            public int f;
            public BagView bag;

            public void Apply()
            {
                // Stores the filter, then rebuilds the bag so it applies.
                bag.owner._bagFilter = f;
                bag.owner.OpenBag();
            }
        }

        sealed class BagCell
        {
            public VisualElement anchor;
            public int at;
            public BagView bag;

            public void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                bag.owner.ShowBagPop(anchor, at);
            }

            public void OnPointerDown(PointerDownEvent e)
            {
                // Right-click runs the quick action; other buttons fall through to OnClick.
                if (e.button != 1) return;
                e.StopPropagation();
                bag.owner.QuickBag(at, anchor);
            }
        }

        // 약탈 결과 카드 — 튀어나왔다가 4초 뒤 사라진다
        sealed class RobCard
        {
            public ChatWindowUI owner;
            public RobInfo r;
            /// <summary>
            /// Guard so Close runs only once, even when a click, the timer and a detached card all
            /// reach it.
            /// </summary>
            public bool closed;
            public IVisualElementScheduledItem job;
            public VisualElement card;
            /// <summary>
            /// Start time in realtimeSinceStartup, so the animation is not affected by the game's
            /// time scale.
            /// </summary>
            public float t0;
            public Label head;
            /// <summary>
            /// Labels paired with target numbers that count up from 0 during the animation.
            /// </summary>
            public List<(Label, int)> counts;
            /// <summary>
            /// While false, the card border blinks red at the start.
            /// </summary>
            public bool got;

            public void ShowResult() { owner.RobResultCard(r); }

            public void Close()
            {
                if (closed) return;
                closed = true;
                job?.Pause();
                card.RemoveFromHierarchy();
            }

            public void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                Close();
            }

            public void Tick()
            {
                float t = Time.realtimeSinceStartup - t0;
                // If the card has already left its panel, the card is closed and the tick stops.
                if (card.panel == null) { Close(); return; }
                Rect b = owner._root.worldBound;
                // Centred horizontally for a 272px-wide card and placed 36% of the way down.
                card.style.left = (b.width - 272f) / 2f;
                card.style.top = b.height * 0.36f;
                // Scale eases in over 0.35s through FBack, and from 3.7s it shrinks by up to 10%
                // over 0.3s, e.g. 0.9 at t = 4.0.
                float sc = FBack(Mathf.Clamp01(t / 0.35f)) * (t > 3.7f ? 1f - Mathf.Clamp01((t - 3.7f) / 0.3f) * 0.1f : 1f);
                card.style.scale = new Scale(Vector2.one * sc);
                // Opacity fades in over the first 0.12s and fades out between 3.7s and 4.0s.
                card.style.opacity = Mathf.Clamp01(t / 0.12f) * (t > 3.7f ? 1f - Mathf.Clamp01((t - 3.7f) / 0.3f) : 1f);
                // The header starts at 0.15s and moves from 2.2× down to 0.95× over the first 70%
                // of its 0.3s, then settles to 1×; e.g. h = 0.35 gives 1.575.
                float h = Mathf.Clamp01((t - 0.15f) / 0.3f);
                head.style.scale = new Scale(Vector2.one * (h < 0.7f ? Mathf.Lerp(2.2f, 0.95f, h / 0.7f) : Mathf.Lerp(0.95f, 1f, (h - 0.7f) / 0.3f)));
                head.style.opacity = Mathf.Clamp01(h / 0.5f);
                foreach (var (label, n) in counts)
                {
                    // Counts rise from 0 to n between 0.35s and 0.95s, eased by FOut.
                    label.text = "×" + Mathf.RoundToInt(n * FOut(Mathf.Clamp01((t - 0.35f) / 0.6f))).ToString();
                }
                if (!got)
                {
                    // Alternates between full and 0.3 alpha until 0.9s, then stays solid.
                    float blink = t < 0.9f ? (Mathf.Sin(t * 22f) > 0f ? 1f : 0.3f) : 1f;
                    card.style.borderLeftColor = card.style.borderRightColor = card.style.borderBottomColor = card.style.borderTopColor = new Color(1f, 0.35f, 0.3f, blink);
                }
                // Closes at 4s, when the fade-out ends.
                if (t >= 4f) Close();
            }
        }
    }
}
