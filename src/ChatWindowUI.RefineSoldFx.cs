/*
 * Plays two full-screen effects on the chat window: a refine animation and a sale receipt card.
 * Each effect builds an overlay under _root and stores it in _gacha while it is open. It then
 * packs its elements and mutable state into a run object whose Tick is scheduled every 16 ms. Sale
 * receipts wait in a FIFO queue drained every 200 ms, and the drain does nothing while _gacha is
 * set, so receipts appear one at a time. RefineAgain finds the same item again, equipped or in the
 * bag, and starts another refine through RefineStart.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        System.Action _rfxHold;    // 재련 취소 콜백
        System.Action _rfxAbort;   // 재련 강제 중단 콜백
        RefineResult _rfxRes;      // 도착한 서버 결과
        bool _rfxGot;              // 결과 도착 플래그
        IVisualElementScheduledItem _soldWait; // 판매 영수증 대기열 드레인 job

        VisualElement _gacha;          // 전체 화면 이펙트 오버레이(열려 있을 때만)
        readonly Queue<MkTrade> _soldQ = new Queue<MkTrade>(); // 판매 영수증 대기열(FIFO)

        // 전체 화면 재련 연출. 화면을 누르면 결과로 건너뛴다.
        void RefineFx(string itemId, int from, int plus, float[] roll, int slot, int at, System.Action send)
        {
            // Only one full-screen effect may be open. A call made while one is showing returns
            // here without invoking send, so that request is dropped.
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            // In Simple mode there is no animation, and the request is sent straight away.
            if (Simple) { send?.Invoke(); return; }
            // These are cleared at the start of every run so that a result or cancel callback left
            // by an earlier run is not picked up by this one.
            _rfxHold = null; _rfxRes = null; _rfxGot = false;
            int to = from + 1;
            // The ore is looked up by the current level. If the table is missing or from is past
            // its end, it falls back to "ore_moon". For example, from=2 reads refineOreId[2].
            string oreId = _s.refineOreId != null && from < _s.refineOreId.Length ? _s.refineOreId[from] : "ore_moon";
            // The ore picks the accent colour pair: orange tones for ore_prime, violet and pink
            // for ore_nebula, and pale blue with white for anything else.
            Color OC = oreId == "ore_prime" ? (Color)new Color32(255, 138, 58, 255) : oreId == "ore_nebula" ? (Color)new Color32(192, 140, 255, 255) : (Color)new Color32(200, 222, 255, 255);
            Color OC2 = oreId == "ore_prime" ? (Color)new Color32(255, 210, 122, 255) : oreId == "ore_nebula" ? (Color)new Color32(255, 138, 224, 255) : Color.white;
            Color GOLD = new Color32(255, 211, 90, 255), GOLDL = new Color32(255, 233, 168, 255), MOONB = new Color32(140, 170, 255, 255);
            Texture2D StarImg = Resources.Load<Texture2D>("refine/bg_star"), Gem = Resources.Load<Texture2D>("refine/star_gem");
            Texture2D Soft = FxSoft(); Texture2D Item = ItemArt.Tex(itemId); Texture2D OreTex = ItemArt.Tex(oreId);
            // 소켓 5자리
            var sock = new Vector2[5]; float[] sx = { 181f, 218f, 256f, 293f, 331f };
            // The five sockets lie on one row at y≈429.6. Each x is sx scaled by 0.961 and shifted
            // by −56, so sx[0]=181 gives −56+173.94≈117.9.
            for (int i = 0; i < 5; i++) sock[i] = new Vector2(-56f + sx[i] * 0.961f, 429.617f);
            // The target socket belongs to the new level, clamped to the five sockets: to=1 picks
            // socket 0, and to=7 still picks socket 4.
            Vector2 tgt = sock[Mathf.Clamp(to - 1, 0, 4)];
            float Chance0 = RefineChance(from, 0);
            var over = new VisualElement(); over.AddToClassList("gacha"); over.AddToClassList("rfx");
            over.style.backgroundColor = new Color(0.01f, 0.01f, 0.03f, 1f); over.style.overflow = Overflow.Hidden;
            // Sheet scale factor. At 1, the sheet keeps its 380×640 design units.
            var sc = 1f;
            // 시트(380×640u)
            var cam = FxEl(over); cam.style.transformOrigin = new TransformOrigin(0, 0); FxPlace(cam, 0, 0, 380 * sc, 640 * sc);
            FxPlace(FxEl(cam, StarImg), -56, -48, 492, 738);
            // The dark layer reaches 400 units past the sheet on the left and top and past its far
            // edges too, so it still fills the view when cam is moved.
            var dim = FxEl(cam); FxPlace(dim, -400, -400, 1180, 1440); dim.style.backgroundColor = new Color(0.005f, 0.01f, 0.03f, 1f);
            var skyGlow = FxEl(cam, Soft); FxPlace(skyGlow, 20, -80, 340, 240);
            var beamCv = new FxCanvas();
            cam.Add(beamCv);
            var gems = new VisualElement[5]; var gemGlow = new VisualElement[5];
            for (int i = 0; i < 5; i++)
            {
                gemGlow[i] = FxEl(cam, Soft); FxPlace(gemGlow[i], sock[i].x - 22, sock[i].y - 22, 44, 44);
                gems[i] = FxEl(cam, Gem); FxPlace(gems[i], sock[i].x - 11, sock[i].y - 11, 22, 22); gems[i].style.transformOrigin = new TransformOrigin(11, 11);
            }
            var itemGlow = FxEl(cam, Soft);
            var itemBox = FxEl(cam); FxPlace(itemBox, 134, 262, 112, 112); itemBox.style.transformOrigin = new TransformOrigin(56, 56);
            if (Item != null) FxPlace(FxEl(itemBox, Item), 0, 0, 112, 112);
            else { var fb = new ItemArt(itemId, 112); fb.style.position = Position.Absolute; fb.pickingMode = PickingMode.Ignore; itemBox.Add(fb); }
            // A white copy of the item sits over the art with its tint alpha at 0, so it stays
            // invisible until the run raises that alpha.
            var itemHot = FxEl(itemBox, FxWhite(Item)); FxPlace(itemHot, 0, 0, 112, 112); itemHot.style.unityBackgroundImageTintColor = new Color(1, 1, 1, 0);
            var oreGlow = FxEl(cam, Soft);
            var oreEl = FxEl(cam, OreTex);
            var shardBox = FxEl(cam); FxPlace(shardBox, 0, 0, 380 * sc, 640 * sc);
            // 입자·전경 캔버스
            var dustCv = new FxCanvas(); cam.Add(dustCv);
            var frontCv = new FxCanvas(); cam.Add(frontCv);
            // 비네팅
            var vig = FxEl(over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            // Full-screen flash layer. It starts transparent, and its colour and opacity are
            // driven later from the flashes list.
            var flash = FxEl(over); flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0; flash.style.opacity = 0;
            var cap = new Label(""); cap.AddToClassList("fx-cap"); cap.AddToClassList("asc-cap"); cap.pickingMode = PickingMode.Ignore; over.Add(cap);
            cap.style.opacity = 0;
            var ui = FxEl(over); ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
            var skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore; over.Add(skipTip);
            // Setting _gacha marks an effect as open, which blocks a second RefineFx and holds the
            // sale-receipt queue.
            _gacha = over;
            _root.Add(over);
            var rnd = new System.Random();
            var parts = new List<FxQ>();
            var flashes = new List<(Color c, float a, float dur, float t)>();
            var shakes = new List<(float idx, float amp, float trance)>();
            float t = 0, wait = 0, stopUntil = 0, last = Time.realtimeSinceStartup;
            bool sent = false, done = false, built = false, ok = false, skipReq = false;
            var fired = new HashSet<string>();
            VisualElement[] shards = null;
            // From here on the run owns all state. The lists, set and elements are shared
            // references, but t, wait, sent, done and the other value fields are copies, so
            // changes happen only on fx and never on these locals.
            var fx = new RefineFxRun
            {
                owner = this, send = send, itemId = itemId, from = from, to = to, plus = plus, roll = roll, slot = slot, at = at,
                oreId = oreId, oreT = OreTex, chance0 = Chance0, tgt = tgt, sock = sock, OC = OC, OC2 = OC2, GOLD = GOLD, GOLDL = GOLDL, MOONB = MOONB,
                rnd = rnd, parts = parts, flashes = flashes, shakes = shakes, fired = fired, t = t, wait = wait, stopUntil = stopUntil, lastReal = last,
                sent = sent, done = done, built = built, ok = ok, skipReq = skipReq,
                over = over, cam = cam, dim = dim, skyGlow = skyGlow, gems = gems, gemGlow = gemGlow, itemGlow = itemGlow, itemBox = itemBox,
                itemHot = itemHot, oreGlow = oreGlow, oreEl = oreEl, shardBox = shardBox, flash = flash, cap = cap, ui = ui, skipTip = skipTip,
                beamCv = beamCv, dustCv = dustCv, frontCv = frontCv,
            };
            // Other code can end the run early through this. It asks for a skip and marks the
            // outcome as not successful.
            _rfxAbort = () => { fx.skipReq = true; fx.ok = false; };
            // A tap only counts after the request has been sent, and only once. Tapping earlier
            // does nothing.
            over.RegisterCallback<ClickEvent>(_ => { if (fx.sent && !fx.skipReq) fx.skipReq = true; });
            // Two fixed translucent trapezoids in sheet units form the light shaft. The w and h
            // arguments are not used.
            beamCv.Draw = (p, w, h) =>
            {
                p.fillColor = new Color(0.55f, 0.66f, 1f, .07f); // 빛 기둥 2겹
                p.BeginPath(); p.MoveTo(new Vector2(128, -20)); p.LineTo(new Vector2(252, -20)); p.LineTo(new Vector2(236, 388)); p.LineTo(new Vector2(144, 388)); p.ClosePath(); p.Fill();
                p.fillColor = new Color(.70f, .80f, 1f, .05f);
                p.BeginPath(); p.MoveTo(new Vector2(150, -20)); p.LineTo(new Vector2(230, -20)); p.LineTo(new Vector2(220, 388)); p.LineTo(new Vector2(160, 388)); p.ClosePath(); p.Fill();
            };
            dustCv.Draw = fx.PaintBeams;
            frontCv.Draw = fx.PaintFront;
            // The tick keeps its own real-time clock (capped at 50 ms a frame) and hit-stop.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }

        // 같은 아이템을 다시 재련 — 장착 칸이 맞으면 그것, 아니면 가방에서 at 칸 우선으로 찾는다.
        void RefineAgain(string id, int slot, int at)
        {
            // The equipped slot is tried first, but only when it still holds the same item id. It
            // is then refined in place with bag index −1.
            if (slot >= 0)
            {
                var eq = _s.EquippedEntry((EquipSlot)slot);
                if (eq != null && eq.itemId == id) { RefineStart(id, eq.star, eq.plus, eq.roll, slot, -1); return; }
            }
            int idx = -1;
            // Only graded bag stacks with the same id qualify. The stack at index at wins at once;
            // otherwise the first match is kept. For matches at 2 and 5, at=5 picks 5 and at=9
            // picks 2.
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var st = _s.bag[i];
                if (st == null || st.id != id || !st.graded) continue;
                if (i == at) { idx = i; break; }
                if (idx < 0) idx = i;
            }
            // If neither the slot nor the bag has the item, nothing happens.
            if (idx >= 0)
            {
                var found = _s.bag[idx];
                RefineStart(id, found.star, found.plus, found.roll, -1, idx);
            }
        }

        void SoldFxEnqueue(MkTrade r)
        {
            _soldQ.Enqueue(r);
            // A drain job is already running, so queuing the receipt is enough.
            if (_soldWait != null) return;
            // 한 번에 하나씩
            _soldWait = _root.schedule.Execute(() =>
            {
                if (_gacha != null || _soldQ.Count == 0)
                {
                    // Once the queue is empty, the job pauses itself and clears _soldWait, so the
                    // next enqueue starts a fresh job.
                    if (_soldQ.Count == 0) { _soldWait.Pause(); _soldWait = null; }
                    return; // 다른 연출이 끝날 때까지 대기
                }
                // SoldFx sets _gacha, so later ticks wait until that card's effect is gone before
                // showing the next receipt.
                SoldFx(_soldQ.Dequeue());
            }).Every(200);
        }

        // 판매 영수증 카드 — 판 값·수수료·받은 골드, 판매 완료 도장, 골드 표시로 날아가는 +골드
        void SoldFx(MkTrade r)
        {
            // Floors of 300×480 keep the card a usable size when the root has not been laid out
            // yet.
            float w = Mathf.Max(300f, _root.layout.width);
            float hgt = Mathf.Max(480f, _root.layout.height);
            // One unit is 1/380 of the width. At w=760, U=2, and the card becomes 472×356.
            float U = w / 380f;
            var over = new VisualElement();
            over.style.position = Position.Absolute; over.style.left = 0; over.style.top = 0; over.style.right = 0; over.style.bottom = 0;
            _root.Add(over);
            over.BringToFront();
            _gacha = over;
            var dim = new VisualElement { pickingMode = PickingMode.Ignore };
            dim.style.position = Position.Absolute; dim.style.left = 0; dim.style.top = 0; dim.style.right = 0; dim.style.bottom = 0;
            dim.style.backgroundColor = new Color(0.04f, 0.055f, 0.08f); dim.style.opacity = 0;
            over.Add(dim);
            // The card is centred horizontally, and its centre sits at 49% of the height, just
            // above the middle.
            float cw = 236f * U, ch = 178f * U, cx = w / 2f, cy = hgt * 0.49f;
            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("sold-card");
            card.style.position = Position.Absolute;
            card.style.left = cx - cw / 2f; card.style.top = cy - ch / 2f;
            card.style.width = cw; card.style.height = ch;
            card.style.overflow = Overflow.Hidden;
            // Transforms on the card pivot on its top-centre edge.
            card.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(0));
            over.Add(card);
            var fx = new SoldCard { owner = this, over = over, dim = dim, card = card, U = U };
            AddLabel("거래소 영수증", "sold-title", card);
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("sold-head");
            card.Add(head);
            head.Add(new ItemArt(r.id, 40f * U));
            var info = new VisualElement { pickingMode = PickingMode.Ignore };
            info.style.marginLeft = 8f * U;
            head.Add(info);
            AddLabel(Items.NameOf(r.id) + (r.count > 1 ? " ×" + r.count : ""), "sold-name", info);
            AddLabel("산 사람 · " + (string.IsNullOrEmpty(r.buyer) ? "누군가" : r.buyer + " 님"), "sold-sub", info);
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("sold-line");
            card.Add(line);
            // The fee is what the buyer paid minus what arrived, never negative. For price 1000
            // and gain 950, fee=50 and pct=5. A price of 0 or less shows 0%.
            long fee = Math.Max(0L, r.price - r.gain);
            int pct = r.price > 0 ? Mathf.RoundToInt(100f * fee / r.price) : 0;
            fx.AddRow("판 값", r.price.ToString("N0"), "sold-v");
            var feeRow = fx.AddRow("수수료 " + pct + "%", "−" + fee.ToString("N0"), "sold-v-fee");
            fx.AddRow("받은 골드", "+" + r.gain.ToString("N0"), "sold-v-gain");
            // 카드 아래 톱니 가장자리
            var teeth = new VisualElement { pickingMode = PickingMode.Ignore };
            // The tooth strip hangs half below the card: bottom −5U with height 10U. The card's
            // hidden overflow cuts each circle in half, which leaves a scalloped lower edge.
            teeth.style.position = Position.Absolute;
            teeth.style.left = 0; teeth.style.right = 0;
            teeth.style.bottom = -5f * U;
            teeth.style.height = 10f * U;
            teeth.style.flexDirection = FlexDirection.Row;
            teeth.style.justifyContent = Justify.SpaceAround;
            card.Add(teeth);
            // Twelve circles of diameter 10U are spaced evenly across the width by SpaceAround.
            for (int n = 0; n < 12; n++)
            {
                var tooth = new VisualElement { pickingMode = PickingMode.Ignore };
                tooth.style.width = 10f * U; tooth.style.height = 10f * U;
                tooth.style.backgroundColor = new Color(0.93f, 0.9f, 0.84f);
                float rr = 5f * U;
                tooth.style.borderTopLeftRadius = tooth.style.borderTopRightRadius = tooth.style.borderBottomLeftRadius = tooth.style.borderBottomRightRadius = rr;
                teeth.Add(tooth);
            }
            // The stamp goes on over and not on the card, so the card's clipping does not cut it
            // off.
            var stamp = AddLabel("판매 완료", "sold-stamp", over);
            stamp.style.position = Position.Absolute;
            stamp.style.opacity = 0;
            stamp.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            // The gold display's rect is used when it has a positive laid-out width; the negated
            // comparison also rejects NaN. Otherwise a fallback box near the top right stands in,
            // for example x=w−300 and y=240 at U=2.
            Rect goldR = _noticeGold == null || !(_noticeGold.worldBound.width > 0f)
                ? new Rect(w - 150f * U, 120f * U, 120f * U, 24f * U)
                : RootRect(_noticeGold);
            var plus = new Label("+" + r.gain.ToString("N0")) { pickingMode = PickingMode.Ignore };
            plus.AddToClassList("sold-plus");
            plus.style.position = Position.Absolute;
            // The +gold label starts 30U left of the gold display and spans past it, so
            // right-aligned text can line up with it. It is not attached to any parent here.
            plus.style.left = goldR.x - 30f * U;
            plus.style.width = goldR.width + 30f * U;
            plus.style.opacity = 0;
            var coins = new List<(VisualElement el, Vector2 v, float t)>();
            var rnd = new System.Random();
            float t0 = Time.realtimeSinceStartup, jump = 0f;
            bool folded = false, done = false, placed = false;
            // Like the refine run, the card object takes over these values. Later changes to
            // folded, done or placed live only on fx.
            fx.feeRow = feeRow; fx.stamp = stamp; fx.plus = plus; fx.goldR = goldR; fx.coins = coins; fx.rnd = rnd;
            fx.t0 = t0; fx.jump = jump; fx.folded = folded; fx.done = done; fx.placed = placed;
            // Any press on the overlay goes to the card's skip handler.
            over.RegisterCallback<PointerDownEvent>(fx.OnSkipDown);
            fx.job = _root.schedule.Execute(fx.Tick).Every(16);
        }
    }
}
