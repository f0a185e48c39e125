/*
 * Builds the sheet for sending a dispatch (place, duration, optional companion pet, and a cost
 * preview with a send button). It also lists other players' carts for robbing and reacts to
 * dispatch and rob results that arrive in a new GameState. The current choice lives in _dispPlace,
 * _dispMin and _dispPet. Every selectable button sets one of these fields and then calls
 * OpenDispatchSend again, which rebuilds the whole sheet from _s.dispatch. The send and rob
 * buttons run the network call through Act with OpenDispatch as the follow-up, and DispatchArrived
 * turns server results into a redraw, notifications and system lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // =================================================================
        //  파견 보내기 — 장소 / 시간 / 같이 갈 펫
        // =================================================================

        private void OpenDispatchSend()
        {
            DispatchView view = _s.dispatch;
            // Without a dispatch view or its place list nothing is drawn, and the stored selection
            // stays as it was.
            if (view == null || view.places == null) return;

            // The current place is kept only if it still exists and is open; otherwise the loop
            // assigns every open place in turn without breaking, so the last open one wins (open
            // A, locked B, open C gives C). If no place is open, _dispPlace stays unchanged.
            if (string.IsNullOrEmpty(_dispPlace) || !Open(view, _dispPlace))
            {
                foreach (DispatchPlaceRow place in view.places)
                    if (place.open) _dispPlace = place.id;
            }
            // The first duration row becomes the default only while no duration is set; a stale
            // nonzero value that matches no row is left alone, and SendPreview then shows its
            // pick-place-and-time hint.
            if (_dispMin <= 0 && view.times != null && view.times.Length != 0)
                _dispMin = view.times[0].min;
            // An empty _dispPet means going without a pet and is kept; only a pet that is no
            // longer in the list is replaced by the highest-bonus one.
            if (!string.IsNullOrEmpty(_dispPet) && !HasPet(view, _dispPet))
                _dispPet = BestDispPet();

            OpenSheet("어디로, 얼마나", "disp2");
            _reopen = OpenDispatchSend;

            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            var goldTab = new Label(_s.gold.ToString("N0") + "골드");
            goldTab.AddToClassList("bag-tab");
            tabs.Add(goldTab);
            _sheetTool.Add(tabs);

            var placeSec = new VisualElement();
            placeSec.AddToClassList("inv2-sec");
            var placeTitle = new Label("장소 — 무엇이 나오는지");
            placeTitle.AddToClassList("inv2-sec-t");
            placeSec.Add(placeTitle);
            _sheetBody.Add(placeSec);
            foreach (DispatchPlaceRow place in view.places)
                _sheetBody.Add(PlaceRow(place));

            var timeSec = new VisualElement();
            timeSec.AddToClassList("inv2-sec");
            var timeTitle = new Label("시간 — 얼마나 많이");
            timeTitle.AddToClassList("inv2-sec-t");
            timeSec.Add(timeTitle);
            _sheetBody.Add(timeSec);

            var times = new VisualElement();
            times.AddToClassList("disp-times");
            if (view.times != null)
            {
                foreach (DispatchTimeRow time in view.times)
                {
                    int min = time.min;
                    // Copying min into a local gives each button's lambda its own row value
                    // instead of the loop variable.
                    var btn = new Button(() => { _dispMin = min; OpenDispatchSend(); });
                    btn.text = time.name;
                    btn.AddToClassList("disp-time");
                    if (_dispMin == min) btn.AddToClassList("disp-on");
                    times.Add(btn);
                }
            }
            _sheetBody.Add(times);

            if (view.pets != null && view.pets.Length != 0)
            {
                var petSec = new VisualElement();
                petSec.AddToClassList("inv2-sec");
                var petTitle = new Label("펫 동행 — 수확 보너스");
                petTitle.AddToClassList("inv2-sec-t");
                petSec.Add(petTitle);
                _sheetBody.Add(petSec);

                // Works on a copy so view.pets keeps its server order; pets are sorted by bonus,
                // highest first, and only the top five are offered.
                var top = new List<DispatchPetRow>(view.pets);
                top.Sort((x, y) => y.pct.CompareTo(x.pct));
                if (top.Count > 5) top.RemoveRange(5, top.Count - 5);
                // A selected pet that fell outside the top five is reset to the no-pet option, so
                // the preview never prices a pet that has no card.
                if (!string.IsNullOrEmpty(_dispPet) && !top.Exists(p => p.u == _dispPet))
                    _dispPet = "";

                var pets = new VisualElement();
                pets.AddToClassList("disp-pets");
                // The no-pet card always comes first with empty uid and species, and it is
                // highlighted while _dispPet is empty.
                pets.Add(PetCard("", "", "없이", "혼자", string.IsNullOrEmpty(_dispPet)));
                foreach (DispatchPetRow pet in top)
                    pets.Add(PetCard(pet.u, pet.sp, "+" + pet.pct.ToString("0.#") + "%", PetName(pet.sp), _dispPet == pet.u));
                // The no-pet card guarantees at least one child here, so the last card, which
                // loses its right margin, always exists.
                if (pets.childCount > 0)
                    pets[pets.childCount - 1].style.marginRight = 0f;
                _sheetBody.Add(pets);

                // The hint text depends on whether _s.pet exists with mode "own".
                _sheetBody.Add(HintRow(_s.pet != null && _s.pet.mode == "own"
                    ? "이미 파견 나간 펫은 고를 수 없어요. 대표 펫도 보낼 수 있어요."
                    : "데리고 다니는 펫은 보낼 수 없습니다."));
            }

            _sheetBody.Add(SendPreview(view));

            // Local card builder: clicking stores uid as the chosen pet and rebuilds the sheet.
            // Every child ignores picking so clicks land on the button itself. When PetTex has no
            // texture, the card shows a dash for the empty species (the no-pet card) and a
            // question mark otherwise.
            VisualElement PetCard(string uid, string sp, string big, string small, bool on)
            {
                var card = new Button(() => { _dispPet = uid; OpenDispatchSend(); });
                card.AddToClassList("disp-pet");
                if (on) card.AddToClassList("disp-pet-on");

                var art = new VisualElement();
                art.AddToClassList("disp-pet-art");
                art.pickingMode = PickingMode.Ignore;
                Texture2D tex = PetTex(sp);
                if (tex != null)
                {
                    art.style.backgroundImage = new StyleBackground(tex);
                }
                else
                {
                    var none = new Label(string.IsNullOrEmpty(sp) ? "—" : "?");
                    none.AddToClassList("disp-pet-none");
                    none.pickingMode = PickingMode.Ignore;
                    art.Add(none);
                }
                card.Add(art);

                var pct = new Label(big);
                pct.AddToClassList("disp-pet-pct");
                pct.pickingMode = PickingMode.Ignore;
                card.Add(pct);

                if (!string.IsNullOrEmpty(small))
                {
                    var name = new Label(small);
                    name.AddToClassList("disp-pet-n");
                    name.pickingMode = PickingMode.Ignore;
                    card.Add(name);
                }
                if (on)
                {
                    var check = new Label("✓");
                    check.AddToClassList("disp-pet-ck");
                    check.pickingMode = PickingMode.Ignore;
                    card.Add(check);
                }
                return card;
            }
        }

        /// <summary>
        /// Returns the open flag of the first place whose id matches, and false when no place has
        /// that id; D.places must not be null.
        /// </summary>
        private static bool Open(DispatchView D, string id)
        {
            foreach (DispatchPlaceRow place in D.places)
                if (place.id == id) return place.open;
            return false;
        }

        /// <summary>
        /// Picks the pet with the largest bonus percentage. The strict comparison keeps the
        /// earliest pet on ties, and bestPct starts at -1 so any real percentage beats it. It
        /// returns an empty string (no pet) when there is no view or no pets.
        /// </summary>
        private string BestDispPet()
        {
            DispatchView view = _s.dispatch;
            string best = "";
            float bestPct = -1f;
            if (view != null && view.pets != null)
            {
                foreach (DispatchPetRow pet in view.pets)
                {
                    if (pet.pct > bestPct) { bestPct = pet.pct; best = pet.u; }
                }
            }
            return best;
        }

        /// <summary>
        /// A null pet list counts as not containing the pet.
        /// </summary>
        private static bool HasPet(DispatchView D, string u)
        {
            if (D.pets == null) return false;
            foreach (DispatchPetRow pet in D.pets)
                if (pet.u == u) return true;
            return false;
        }

        /// <summary>
        /// Open places become buttons that select themselves and rebuild the sheet; locked places
        /// are plain elements with the locked class, so they cannot be clicked.
        /// </summary>
        private VisualElement PlaceRow(DispatchPlaceRow pl)
        {
            bool selected = _dispPlace == pl.id;
            VisualElement row;
            if (pl.open)
            {
                string id = pl.id;
                var btn = new Button(() => { _dispPlace = id; OpenDispatchSend(); });
                btn.AddToClassList("disp-place");
                if (selected) btn.AddToClassList("disp-on");
                row = btn;
            }
            else
            {
                row = new VisualElement();
                row.AddToClassList("disp-place");
                row.AddToClassList("disp-locked");
            }

            var ico = new VisualElement();
            ico.AddToClassList("disp-slot-ico");
            if (!pl.open) ico.AddToClassList("disp-slot-ico-off");
            // The icon shows a mine glyph for open places and a lock glyph for locked ones.
            ico.Add(pl.open
                ? IcoT(IconKind.Mine, 17f, new Color32(74, 74, 74, 255))
                : IcoT(IconKind.Lock, 15f, new Color32(154, 163, 172, 255)));
            row.Add(ico);

            var body = new VisualElement();
            body.style.flexGrow = 1f;
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            var title = new Label(pl.name);
            title.AddToClassList("disp-slot-t");
            if (!pl.open) title.AddToClassList("disp-off");
            head.Add(title);
            if (pl.free)
            {
                var free = new Label("무료");
                free.AddToClassList("disp-free");
                head.Add(free);
            }
            body.Add(head);

            string hintText;
            if (pl.open)
            {
                hintText = LootNames(pl.loot)
                    + (pl.rare != null && pl.rare.Length != 0
                        ? " · 드물게 " + string.Join("·", Array.ConvertAll<string, string>(pl.rare, Items.NameOf))
                        : "");
            }
            else
            {
                // A locked place shows its floor requirement when floor is positive, and its level
                // requirement otherwise.
                hintText = pl.floor > 0 ? pl.floor + "층에 열립니다" : "Lv." + pl.lv + " 에 열립니다";
            }
            var hint = new Label(hintText);
            hint.AddToClassList("disp-hint");
            body.Add(hint);
            row.Add(body);

            // The multiplier badge appears only on open, paid places and shows up to two decimals,
            // so 1.5 reads "×1.5" and 2 reads "×2".
            if (pl.open && !pl.free)
            {
                var mul = new Label("×" + pl.mul.ToString("0.##"));
                mul.AddToClassList("disp-mul");
                row.Add(mul);
            }
            return row;
        }

        /// <summary>
        /// Joins item display names with " · "; a null or empty array gives an empty string.
        /// </summary>
        private static string LootNames(string[] loot)
        {
            if (loot == null || loot.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < loot.Length; i++)
            {
                if (i > 0) sb.Append(" · ");
                sb.Append(Items.NameOf(loot[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the chosen place and duration rows by matching id and minutes, with the last match
        /// winning. When either is missing, it returns only a prompt to choose both.
        /// </summary>
        private VisualElement SendPreview(DispatchView D)
        {
            var box = new VisualElement();
            box.AddToClassList("disp-preview");

            DispatchPlaceRow place = null;
            foreach (DispatchPlaceRow row in D.places)
                if (row.id == _dispPlace) place = row;
            DispatchTimeRow time = null;
            if (D.times != null)
            {
                foreach (DispatchTimeRow row in D.times)
                    if (row.min == _dispMin) time = row;
            }
            if (place == null || time == null)
            {
                box.Add(HintRow("장소와 시간을 고르세요."));
                return box;
            }

            float petPct = 0f;
            if (!string.IsNullOrEmpty(_dispPet) && D.pets != null)
            {
                foreach (DispatchPetRow pet in D.pets)
                    if (pet.u == _dispPet) petPct = pet.pct;
            }
            // Both rates are clamped to at least 0.001, so a zero or negative farm reference
            // cannot divide by zero.
            float farm = Mathf.Max(0.001f, _s.farmRate) / Mathf.Max(0.001f, D.farmRef);
            // Worked example: base 100, 30 minutes, k 1, place mul 2, farm ratio 1 and a 10% pet
            // give 100 × 0.5 × 1 × 2 × 1 × 1.1 = 110 gold of worth. A costRate of 0.2 then gives a
            // cost of 22. A free place always costs 0.
            float worth = D.@base * (time.min / 60f) * time.k * place.mul * farm * (1f + petPct / 100f);
            int cost = place.free ? 0 : Mathf.RoundToInt(worth * D.costRate);

            var head = new VisualElement();
            head.AddToClassList("disp-cart-head");
            var title = new Label(place.name + " · " + time.name);
            title.AddToClassList("disp-prev-t");
            head.Add(title);
            var spacer = new VisualElement();
            spacer.style.flexGrow = 1f;
            head.Add(spacer);
            // The arrival time is now in Unix milliseconds plus minutes × 60000. The long literal
            // keeps that product from overflowing int.
            var arrive = new Label(Clock(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + time.min * 60000L) + " 도착");
            arrive.AddToClassList("disp-hint");
            head.Add(arrive);
            box.Add(head);

            var yield = new Label(LootNames(place.loot) + " · 대략 " + Mathf.RoundToInt(worth).ToString("N0") + "골드어치");
            yield.AddToClassList("disp-hint");
            box.Add(yield);

            // When the view has no cart info, 120 minutes is used as the maturity time.
            int mature = D.cart != null ? D.cart.matureMin : 120;
            var matureHint = new Label("광차에서 " + mature + "분 두면 100%");
            matureHint.AddToClassList("disp-hint");
            box.Add(matureHint);

            // Place, minutes and pet are copied at build time, so the send call uses the values
            // shown in this preview even if the fields change later.
            string placeId = place.id;
            int minutes = time.min;
            string petId = _dispPet;
            var send = new Button(() => Act(() => _chat.Dispatch(placeId, minutes, petId), OpenDispatch));
            send.text = cost > 0 ? cost.ToString("N0") + "골드 쓰고 보내기" : "보내기 (무료)";
            send.AddToClassList("disp-send");
            // The send button is enabled when the trip is free or the current gold covers the
            // cost.
            send.SetEnabled(cost <= 0 || _s.gold >= cost);
            box.Add(send);
            box.Add(HintRow("보낸 뒤에는 도로 부를 수 없습니다."));
            return box;
        }

        // =================================================================
        //  광차 — 남의 광차를 턴다
        // =================================================================

        private void OpenCarts()
        {
            // Switches the dispatch sheet to the carts tab, draws it, then requests the cart list.
            _dispTab = 1;
            DrawDispatch();
            CartsAsk(true);
        }

        private void DrawCarts()
        {
            _dispTab = 1;
            DrawDispatch();
        }

        /// <summary>
        /// A null _s.carts means the list has not loaded yet, so it shows a loading line and asks
        /// for it again. An empty array shows a placeholder card.
        /// </summary>
        private void CartsBody(DispatchView D)
        {
            _sheetBody.Add(HintRow("아직 걷지 않은 광차에서 한 종류를 골라 그 무더기의 30%를 가져옵니다. 누르면 5분을 버텨야 하고, 그 사이 주인이 막으면 빈손입니다."));
            if (_s.carts == null)
            {
                _sheetBody.Add(HintRow("불러오는 중…"));
                CartsAsk(true);
                return;
            }
            if (_s.carts.Length == 0)
            {
                var empty = new VisualElement();
                empty.AddToClassList("disp-cart");
                empty.AddToClassList("disp-cart-empty");
                var emptyTitle = new Label("아직 아무 광차도 없습니다");
                emptyTitle.AddToClassList("disp-cart-t");
                empty.Add(emptyTitle);
                var emptyHint = new Label("누군가의 파견이 돌아와 광차에 실리면 여기 뜹니다.");
                emptyHint.AddToClassList("disp-hint");
                empty.Add(emptyHint);
                _sheetBody.Add(empty);
                return;
            }

            // Cart timers come from the server as seconds at fetch time and are adjusted locally
            // by the seconds since _cartsGotAt. For example, mineLeftSec 300 fetched 40 s ago
            // shows 260 left; wait time counts down the same way, age counts up, and all are
            // clamped at zero.
            int elapsed = Mathf.Max(0, (int)(Time.realtimeSinceStartup - _cartsGotAt));
            foreach (CartRow cart in _s.carts)
            {
                int robLeft = Mathf.Max(0, cart.mineLeftSec - elapsed);
                int waitLeft = Mathf.Max(0, cart.waitSec - elapsed);
                int aged = cart.agedSec + elapsed;

                var row = new VisualElement();
                row.AddToClassList("disp-slot");
                row.AddToClassList("disp-cartrow");
                if (!cart.can) row.AddToClassList("disp-locked");

                var face = new VisualElement();
                face.AddToClassList("disp-face");
                // The avatar shows the first character of the owner's name, or a question mark for
                // an empty name.
                var faceText = new Label(cart.name.Length > 0 ? cart.name.Substring(0, 1) : "?");
                faceText.AddToClassList("disp-face-t");
                face.Add(faceText);
                row.Add(face);

                var body = new VisualElement();
                body.style.flexGrow = 1f;
                var title = new Label(cart.name);
                title.AddToClassList("disp-slot-t");
                if (!cart.can && !cart.mine) title.AddToClassList("disp-off");
                body.Add(title);

                // Shows the item count and age. When robbing is not allowed, it adds the remaining
                // wait, or cart.why once the wait has run out. A cart the player is robbing
                // overrides this with the remaining rob time.
                string text = cart.n > 0
                    ? "광차에 " + cart.n + "개 · 숙성 " + Span(aged)
                      + (cart.can ? "" : waitLeft > 0 ? " · " + Span(waitLeft) + " 뒤부터" : " · " + cart.why)
                    : "광차가 비었습니다";
                if (cart.mine)
                    text = robLeft > 0 ? "내가 터는 중 · " + Clock(robLeft) + " 남음" : "내가 터는 중 · 곧 결과가 옵니다";
                var sub = new Label(text);
                sub.AddToClassList("disp-hint");
                if (cart.mine) sub.AddToClassList("disp-mine-t");
                body.Add(sub);
                row.Add(body);

                if (cart.mine)
                {
                    var pill = new Label(robLeft > 0 ? "뒤지는 중" : "정산 중");
                    pill.AddToClassList("disp-mine-pill");
                    row.Add(pill);
                    if (robLeft > 0)
                    {
                        // The label references are copied for the callback. When the countdown
                        // passed to Cd ends, the texts switch to the settling state, and 1.5
                        // seconds later a Tick is requested, but only while logged in and not
                        // frozen.
                        Label subLabel = sub;
                        Label pillLabel = pill;
                        Cd(sub, robLeft, 0, 0f, " 남음", "내가 터는 중 · ", () =>
                        {
                            subLabel.text = "내가 터는 중 · 곧 결과가 옵니다";
                            pillLabel.text = "정산 중";
                            subLabel.schedule.Execute(() =>
                            {
                                if (_loggedIn && !_frozen) _chat.Tick();
                            }).ExecuteLater(1500L);
                        });
                    }
                }
                else if (cart.can && _s.dispatch != null && _s.dispatch.robLeft > 0)
                {
                    string who = cart.name;
                    var rob = new Button(() => Act(() => _chat.Rob(who), OpenDispatch));
                    rob.text = "털기";
                    rob.AddToClassList("disp-rob");
                    row.Add(rob);
                }

                // The row is wrapped in an outer box that takes over the slot and locked styling,
                // so those classes are removed from the inner row to avoid applying them twice.
                var boxEl = new VisualElement();
                boxEl.AddToClassList("disp-slot");
                boxEl.AddToClassList("disp-cartbox");
                if (cart.mine) boxEl.AddToClassList("disp-cart-rob");
                else if (!cart.can) boxEl.AddToClassList("disp-locked");
                row.RemoveFromClassList("disp-slot");
                row.RemoveFromClassList("disp-locked");
                boxEl.Add(row);

                if (cart.items != null && cart.items.Length != 0)
                {
                    var chips = new VisualElement();
                    chips.AddToClassList("disp-chips");
                    foreach (CartItem item in cart.items)
                        chips.Add(ItemChip(item.id, item.n));
                    boxEl.Add(chips);
                }
                _sheetBody.Add(boxEl);
            }
        }

        private void DispatchArrived(GameState s)
        {
            if (s == null) return;

            // Starting or being blocked in a rob, or successfully collecting a cart, sets _cartsAt
            // to -999f.
            if ((s.robStarted != null && !string.IsNullOrEmpty(s.robStarted.name))
                || (s.robBlocked != null && !string.IsNullOrEmpty(s.robBlocked.name))
                || (s.cartGot != null && s.cartGot.ok))
                _cartsAt = -999f;

            // A redraw is needed only when fresh cart data exists and the dispatch sheet is open
            // on the carts tab. If there is also no rob result and no dispatch return, it redraws
            // and stops, and the system lines below are not posted.
            bool redraw = _cartsFresh && _sheetKey == "disp" && _dispTab == 1;
            if (redraw
                && (s.robTook == null || string.IsNullOrEmpty(s.robTook.name))
                && (s.dispatchDone == null || s.dispatchDone.Length == 0))
            {
                DrawDispatch();
                return;
            }
            if (redraw) DrawDispatch();

            // For dispatch returns, the notification summarizes only the first entry: up to three
            // items, plus a count of the other places. For example, three returns where the first
            // has four items show three items and "외 2곳". The image comes from the first item, and
            // then every return is listed.
            if (s.dispatchDone != null && s.dispatchDone.Length != 0)
            {
                DispatchDone first = s.dispatchDone[0];
                var sb = new StringBuilder();
                if (first.items != null)
                {
                    for (int i = 0; i < first.items.Length && i < 3; i++)
                    {
                        if (i > 0) sb.Append(" · ");
                        sb.Append(Items.NameOf(first.items[i].id)).Append(' ').Append(first.items[i].n);
                    }
                }
                if (s.dispatchDone.Length > 1)
                    sb.Append(sb.Length > 0 ? " · " : "").Append("외 ").Append(s.dispatchDone.Length - 1).Append("곳");
                NotifyOut("disp", "파견 복귀 — " + first.name, "파견 복귀",
                    sb.Length > 0 ? sb.ToString() : "광차에 실렸어요",
                    first.items != null && first.items.Length != 0 ? ItemArt.Tex(first.items[0].id) : null);
                ShowDispatchResult(s.dispatchDone);
                // Returning here means cancel, collection and rob messages in the same state are
                // not posted.
                return;
            }

            if (s.dispCanceled != null && !string.IsNullOrEmpty(s.dispCanceled.name))
                Sys(s.dispCanceled.name + " " + MinName(s.dispCanceled.min) + " 파견을 취소했습니다. 칸이 비었어요.");
            if (s.cartGot != null && s.cartGot.ok)
                Sys("광차를 걷었습니다 (" + Mathf.RoundToInt(s.cartGot.mature * 100f) + "%).");
            if (s.robBlocked != null && !string.IsNullOrEmpty(s.robBlocked.name))
                Sys(s.robBlocked.name + " 님을 쫓아냈습니다.");
            if (s.robStarted != null && !string.IsNullOrEmpty(s.robStarted.name))
                Sys(s.robStarted.name + " 님의 광차를 뒤집니다. 5분을 버텨야 합니다.");
            if (s.robTook != null && !string.IsNullOrEmpty(s.robTook.name))
            {
                ShowRobResult(s.robTook);
                // After a rob result, the cart list is requested again if the dispatch sheet is
                // open.
                if (_sheetKey == "disp") CartsAsk(true);
            }
        }

        private void ShowRobResult(RobInfo r)
        {
            // Only the first item of the haul is reported. With no items, the rob counts as caught
            // and empty-handed. Simple mode posts a shorter line and skips the result card.
            bool got = r.items != null && r.items.Length != 0;
            if (Simple)
            {
                Sys(got
                    ? "가져왔습니다 — " + Items.NameOf(r.items[0].id) + " " + r.items[0].n + "개"
                    : r.name + " 님에게 들켰습니다. 빈손입니다.");
                return;
            }
            Sys(got
                ? r.name + " 님의 광차에서 " + Items.NameOf(r.items[0].id) + " " + r.items[0].n + "개를 가져왔습니다."
                : r.name + " 님에게 들켰습니다. 빈손입니다.");
            RobResultCard(r);
        }

        /// <summary>
        /// Posts one system line per returned dispatch, with the event name when present and all
        /// items separated by commas. The return effect plays only outside Simple mode.
        /// </summary>
        private void ShowDispatchResult(DispatchDone[] list)
        {
            foreach (DispatchDone done in list)
            {
                var sb = new StringBuilder();
                sb.Append(done.name).Append("에서 돌아왔습니다");
                if (!string.IsNullOrEmpty(done.eventName))
                    sb.Append(" — ").Append(done.eventName);
                if (done.items != null)
                {
                    sb.Append(" · ");
                    for (int i = 0; i < done.items.Length; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(Items.NameOf(done.items[i].id)).Append(' ').Append(done.items[i].n);
                    }
                }
                Sys(sb.ToString());
            }
            if (!Simple) DispatchReturnFx(list);
        }
    }
}
