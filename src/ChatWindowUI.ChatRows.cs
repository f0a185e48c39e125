/*
 * Builds the rows of the chat talk list: other players' message bubbles and shout cards for rare
 * finds, market listings and price news. It also draws avatars, adds cheer buttons and plays a
 * firework effect. Each row is appended to _talkRows through Push. Shout rows set _lastTalkSender
 * to null, so the next bubble never counts as a continuation of an earlier sender. Cheer state is
 * kept across rows in _cheerDone, _myCheers and _cheerLabels. Item cards either send a Peek
 * request, tracked in _peekWait under a generated id, or open a popup built from a stored snapshot
 * or the item id.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {

        /// <summary>
        /// Adds a bubble for another player's message. The fourth argument to Bubble is true only
        /// when the previous talk row came from the same name. Shout rows reset _lastTalkSender, so
        /// after a shout this is always false.
        /// </summary>
        void Them(string name, string text, ItemShow show = null, long at = 0,
            string title = null, int avatar = 0, int titleTier = -1,
            int lv = 0, string pet = null, int pr = 0, int sp = 0, string ge = null, int gc = 0)
        {
            DateDivider(at);
            var a = _lastTalkSender == name;
            _lastTalkSender = name;
            Push(_talkRows, Bubble(name, text, false, a, name, show, at, title, avatar, titleTier, lv, pet, pr, sp, ge, gc), true);
        }

        /// <summary>
        /// Fills av with avatar n drawn at size. Effect avatars (AvatarFx.Is) go in a clipped inner
        /// square. Plain sponsor avatars go in an inner square with AvatarArt's background. Any
        /// other avatar colours av itself. The flag a is true unless PrefSimple is stored as 1, and
        /// it is passed to AvatarFx and SponsorRing.
        /// </summary>
        static void FillAvatar(VisualElement av, int n, float size, bool sp = false)
        {
            var a = PlayerPrefs.GetInt(PrefSimple, 0) != 1;
            av.style.alignItems = Align.Center;
            av.style.justifyContent = Justify.Center;
            // The corner radius base is 40% of size. For size 40 that is 16, and inner squares use
            // 14.5 with sp or 15 without, never below 0.
            float fr = size * 0.4f;
            if (sp)
            {
                av.style.borderTopWidth = av.style.borderRightWidth = av.style.borderBottomWidth = av.style.borderLeftWidth = 0;
            }
            if (AvatarFx.Is(n))
            {
                av.style.backgroundColor = Color.clear;
                // The inner square leaves room for the sponsor ring: 3 px smaller with sp, 2 px
                // smaller without, so size 40 with sp gives 37.
                float e = sp ? size - 3 : size - 2;
                var c = new VisualElement();
                c.pickingMode = PickingMode.Ignore;
                c.style.width = e; c.style.height = e;
                c.style.flexShrink = 0;
                c.style.maxWidth = Length.Percent(100); c.style.maxHeight = Length.Percent(100);
                c.style.overflow = Overflow.Hidden;
                // Sponsor effect avatars always get a fixed dark navy background instead of their
                // own BgOf colour.
                c.style.backgroundColor = AvatarFx.IsSponsor(n)
                    ? new Color(0.08f, 0.11f, 0.21f) : AvatarFx.BgOf(n);
                c.style.borderTopLeftRadius = c.style.borderTopRightRadius =
                    c.style.borderBottomLeftRadius = c.style.borderBottomRightRadius = Mathf.Max(0f, fr - (sp ? 1.5f : 1f));
                c.Add(new AvatarFx(n, e, a));
                av.Add(c);
            }
            else if (sp)
            {
                av.style.backgroundColor = Color.clear;
                var inner = new VisualElement();
                inner.pickingMode = PickingMode.Ignore;
                inner.style.width = size - 3; inner.style.height = size - 3;
                inner.style.flexShrink = 0;
                inner.style.maxWidth = Length.Percent(100); inner.style.maxHeight = Length.Percent(100);
                inner.style.alignItems = Align.Center; inner.style.justifyContent = Justify.Center;
                inner.style.backgroundColor = (Color)AvatarArt.Bg(n);
                inner.style.borderTopLeftRadius = inner.style.borderTopRightRadius =
                    inner.style.borderBottomLeftRadius = inner.style.borderBottomRightRadius = Mathf.Max(0f, fr - 1.5f);
                // The art is drawn at 82% of size, so size 40 gives 32.8, centred by the inner
                // square's alignment.
                inner.Add(new AvatarArt(n, size * 0.82f));
                av.Add(inner);
            }
            else
            {
                av.style.backgroundColor = (Color)AvatarArt.Bg(n);
                av.Add(new AvatarArt(n, size * 0.82f));
            }
            if (sp)
            {
                av.Add(new SponsorRing(a));
                var h = new VisualElement();
                h.pickingMode = PickingMode.Ignore;
                // If the heart texture is missing from Resources, the badge is still added as an
                // empty, sized, absolutely placed element.
                var ht = Resources.Load<Texture2D>("avatars/heart");
                if (ht != null)
                {
                    h.style.backgroundImage = new StyleBackground(ht);
                    h.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                }
                // The heart badge is at least 10 px wide, else 36% of size; size 40
                // gives 14.4, pushed about 2.6 px past the bottom-right corner.
                float b = Mathf.Max(10f, size * 0.36f);
                h.style.position = Position.Absolute;
                h.style.width = b; h.style.height = b;
                h.style.right = -b * 0.18f; h.style.bottom = -b * 0.18f;
                av.Add(h);
            }
        }

        // 지금 후원 중인지
        bool SponsorNow => _s != null && _s.sponsorUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Short labels exist only for ids 20–22 and 30–33; every other id returns an empty string.
        /// </summary>
        static string AvatarShort(int n)
        {
            switch (n) {
            case 20: return "새끼 용";
            case 21: return "프리즘";
            case 22: return "두더지 왕";
            case 30: return "별빛 광부";
            case 31: return "벚꽃 냥";
            case 32: return "오로라 여우";
            case 33: return "해파리";
            default: return "";
            }
        }
        static string AvatarName(int n)
        {
            // Ids that are not effect avatars are clamped into 0..9 before indexing Names, so -1
            // reads index 0 and 15 reads index 9.
            if (!AvatarFx.Is(n)) return AvatarArt.Names[Mathf.Clamp(n, 0, 9)];
            return AvatarFx.NameOf(n);
        }

        // 외부에 노출된 아이템 카드 — 누르면 살아 있는 카드면 지금 값, 아니면 박제된 값으로 조회, 거래소 가기
        void ItemCardClick(VisualElement card, string itemId, int plus = 0, Shout sh = null, bool toExchange = false)
        {
            // Makes a card clickable to look up an item. A missing id, an id starting with "*", or
            // an id unknown to Items leaves the card with no click class and no handler.
            if (string.IsNullOrEmpty(itemId) || itemId.StartsWith("*") || Items.Get(itemId) == null) return;
            card.AddToClassList("shout-click");
            // The snapshot is used only when the shout carries a card with a non-empty id.
            var snap = sh != null && sh.card != null && !string.IsNullOrEmpty(sh.card.id) ? sh.card : null;
            // A shout counts as live when it is not broken and has an owner, a lot, or is an
            // enhance shout with a name, which are the values passed to Peek.
            bool live = sh != null && !sh.broken &&
                (!string.IsNullOrEmpty(sh.owner) || !string.IsNullOrEmpty(sh.lot) || (sh.kind == "enhance" && !string.IsNullOrEmpty(sh.name)));
            card.RegisterCallback<ClickEvent>(e => {
                // Stops the click here so parent rows do not also react to it.
                e.StopPropagation();
                if (live && _loggedIn)
                {
                    // Request ids run "pk1", "pk2", and so on. The snapshot and the exchange flag
                    // are stored under the id before Peek is sent.
                    var rid = "pk" + (++_peekSeq);
                    _peekWait[rid] = (snap, toExchange);
                    _chat.Peek(rid, sh.owner, itemId, sh.slot, sh.lot, sh.name);
                    // While waiting for the Peek, the snapshot popup shows at once. The loading
                    // note appears only for enhanced (plus above 0) or graded cards.
                    if (snap != null) ShowCardPop(snap, toExchange, snap.plus > 0 || snap.graded ? "지금 값을 불러오는 중…" : null);
                    return;
                }
                // If the shout is not live or the player is logged out, the snapshot is shown
                // instead. It is labelled as the value just before breaking when the shout is
                // broken.
                if (snap != null) { ShowCardPop(snap, toExchange, sh != null && sh.broken ? "터지기 직전 값" : null); return; }
                // With no snapshot, a confirm popup is built from the item id and plus. The
                // exchange button is added only when toExchange is set, and the close button
                // always comes last.
                var box = MakePop(itemId, plus, null, true);
                box.AddToClassList("confirm");
                box.style.width = 340;
                if (toExchange) box.Add(PopButton("거래소 →", () => { ClosePop(); OpenExchange(); }));
                var no = PopButton("닫기", ClosePop);
                no.AddToClassList("confirm-no");
                box.Add(no);
                RowifyButtons(box);
                CenterOnRoot(box);
            }, TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Picks the card builder by kind. Any kind not listed, including null, falls through to
        /// EnhanceCard.
        /// </summary>
        void ShoutRow(Shout sh) {
            if (sh.kind == "goldchest") { GoldChestCard(sh); return; }                      // 골드열쇠가 황금상자 외침
            if (sh.kind == "fuse" || sh.kind == "chest" || sh.kind == "dungeon") { RareCard(sh); return; }
            if (sh.kind == "mkpost") { MarketCard(sh); return; }
            if (sh.kind == "market") { NewsCardMarket(sh); return; }
            if (sh.kind == "lotto") { LottoCard(sh); return; }
            if (sh.kind == "hot") { HotCard(sh); return; }
            if (sh.kind == "hotme") { HotMeCard(sh); return; }
            if (sh.kind == "title") { TitleCard(sh); return; }
            if (sh.kind == "floor") { FloorCard(sh); return; }
            if (sh.kind == "pet") { PetCard(sh); return; }
            if (sh.kind == "raid") { RaidCard(sh); return; }
            EnhanceCard(sh);
        }

        // 응원 받기 카드 옆 슬림 버튼 — 탭하면 까맣게 칠해지고 작은 폭죽
        void AddCheer(VisualElement card, Shout sh, bool consol = false)
        {
            // Shouts without an id get no cheer button, because the id keys every cheer set.
            if (sh == null || string.IsNullOrEmpty(sh.id)) return;
            var b = new Button();
            b.AddToClassList("cheer");
            var ico = new Icon(IconKind.Party, 14) { Tint = new Color32(255, 255, 255, 255) };
            ico.pickingMode = PickingMode.Ignore;
            b.Add(ico);
            // The count label is empty when n is zero or negative.
            var n = new Label(sh.n > 0 ? sh.n.ToString() : "");
            n.AddToClassList("cheer-n");
            n.pickingMode = PickingMode.Ignore;
            b.Add(n);
            // 내 응원 집계: 내가 친 카드는 처음부터 까맣게
            var id = sh.id;
            // Shouts the player made are marked done at once, but only a tap adds an id to
            // _myCheers.
            if (sh.mine) _cheerDone.Add(id);
            if (_cheerDone.Contains(id)) { b.AddToClassList("cheer-on"); ico.Tint = new Color32(43, 43, 43, 255); }
            // Stops the click at the button so a cheer tap never triggers the card's own handler,
            // such as the item lookup added after it in RareRow.
            b.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            b.clicked += () => {
                // Repeated taps on a cheered card do nothing, so Cheer is sent at most once per id
                // from this window.
                if (_cheerDone.Contains(id)) return;
                _cheerDone.Add(id); _myCheers.Add(id);
                _chat.Cheer(id);
                b.AddToClassList("cheer-on"); ico.Tint = new Color32(43, 43, 43, 255);
                Firework(card);
            };
            // The latest button for each id is kept. Past 200 entries, the first key the
            // enumeration yields is removed, bringing the count back to 200.
            _cheerLabels[id] = b;
            if (_cheerLabels.Count > 200) { string k = null; foreach (var kv in _cheerLabels) { k = kv.Key; break; } if (k != null) _cheerLabels.Remove(k); }
            card.Add(b);
        }

        /// <summary>
        /// The card's border and item name use the rarity colour, with the rarity clamped to 0..8
        /// so out-of-range values still map to a defined rarity.
        /// </summary>
        void RareRow(Shout sh) {
            var box = new VisualElement(); box.AddToClassList("shout"); box.AddToClassList("shout-rare");
            var rc = Rarities.Color((Rarity)Mathf.Clamp(sh.rarity, 0, 8));
            box.style.borderLeftColor = box.style.borderRightColor = box.style.borderTopColor = box.style.borderBottomColor = rc;
            if (!string.IsNullOrEmpty(sh.item)) { var a = new ItemArt(sh.item, 26f); a.AddToClassList("shout-art"); box.Add(a); }
            var mid = new VisualElement(); mid.AddToClassList("shout-col");
            // The name is wrapped in a rich-text colour tag whose hex comes from ToHtmlStringRGB
            // of the rarity colour.
            var nm = "<color=#" + ColorUtility.ToHtmlStringRGB(rc) + ">" + Items.NameOf(sh.item) + "</color>";
            var head = new Label(sh.kind == "fuse"
                ? sh.name + " 님이 " + sh.fromName + " 조합에서 " + nm + " 합성 성공!"
                : sh.name + " 님이 " + sh.fromName + "에서 " + nm + " 획득!");
            head.AddToClassList("shout-head"); mid.Add(head);
            var sub = new Label(Rarities.Name((Rarity)Mathf.Clamp(sh.rarity, 0, 8)) + " 등급");
            sub.AddToClassList("shout-sub"); mid.Add(sub);
            box.Add(mid);
            // ItemCardClick gets no shout here, so the card is never live and has no snapshot. A
            // click always opens the plain item popup without an exchange button.
            AddCheer(box, sh);
            ItemCardClick(box, sh.item, sh.plus);
            _lastTalkSender = null;
            Push(_talkRows, box, true);
        }

        /// <summary>
        /// Plays five staggered bursts plus a short shake on a card. It is skipped in Simple mode,
        /// and it is ignored while the card is still inside its 2000 ms busy window, whatever the
        /// effect's actual length.
        /// </summary>
        void Firework(VisualElement card)
        {
            if (card == null || Simple) return;
            if (_fireworkBusy.Contains(card)) return;   // 진행 중이면 큐에 안 쌓고 무시
            _fireworkBusy.Add(card);
            card.schedule.Execute(() => _fireworkBusy.Remove(card)).ExecuteLater(2000);
            // Clips the sparks to the card's bounds.
            card.style.overflow = Overflow.Hidden;
            var rnd = new System.Random();
            // Cards not laid out yet report zero size, so at least 60×30 is assumed for placing
            // bursts.
            float w = Mathf.Max(60f, card.layout.width), h = Mathf.Max(30f, card.layout.height);
            var pals = new Color[][] {
                new[] { new Color(1f, .85f, .2f), new Color(1f, .95f, .6f), new Color(1f, 1f, 1f) },
                new[] { new Color(1f, .4f, .4f), new Color(1f, .6f, .9f), new Color(1f, .8f, .8f) },
                new[] { new Color(.4f, .8f, 1f), new Color(.6f, .95f, 1f), new Color(1f, 1f, 1f) },
                new[] { new Color(.5f, .95f, .5f), new Color(.85f, 1f, .6f), new Color(1f, 1f, .7f) },
                new[] { new Color(1f, .7f, .3f), new Color(1f, .5f, .6f), new Color(1f, .9f, .4f) },
            };
            float t0 = Time.realtimeSinceStartup;
            // Bursts start 180 ms apart (0, 180, 360, 540, 720). The first is centred and 1.35×
            // larger. The others land in 15–85% of the width and 20–80% of the height.
            for (int n = 0; n < 5; n++)
            {
                // A per-iteration copy, so each scheduled lambda sees its own index rather than
                // the shared loop variable.
                int k = n;
                var cx = w * (0.15f + 0.7f * (float)rnd.NextDouble());
                var cy = h * (0.2f + 0.6f * (float)rnd.NextDouble());
                if (k == 0) { cx = w * 0.5f; cy = h * 0.5f; }
                card.schedule.Execute(() => Burst(card, cx, cy, pals[k % pals.Length], k == 0 ? 1.35f : 1f, rnd)).ExecuteLater(k * 180);
            }
            IVisualElementScheduledItem shakeJob = null;
            // Shakes the card horizontally every 16 ms. The amplitude starts at 2 px and decays
            // linearly to 0 over 0.3 s, then translate is reset and the job pauses itself.
            shakeJob = card.schedule.Execute(() => {
                float e = (Time.realtimeSinceStartup - t0) / 0.3f;
                card.style.translate = e < 1f
                    ? new Translate(Mathf.Sin(Time.realtimeSinceStartup * 70f) * (1f - e) * 2f, 0)
                    : new Translate(0, 0);
                if (e >= 1f) shakeJob.Pause();
            }).Every(16);
        }

        /// <summary>
        /// Spawns one flash and 36 sparks with trails at (cx, cy), animates them every 16 ms for
        /// 1.1 s, then removes them. It does nothing if the card has left the panel.
        /// </summary>
        void Burst(VisualElement card, float cx, float cy, Color[] pal, float scale, System.Random rnd)
        {
            if (card.panel == null) return;
            const int BagCount = 36;
            const float Gravity = 260f;
            const float Air = 1.6f;
            const float Life = 1.1f;
            const float Fade0 = 0.45f;
            const float FadeSpan = 0.55f;
            const float DtMax = 0.05f;
            const float FrameMs = 16f;
            const float Step = 0.04f;
            var bits = new VisualElement[BagCount];
            var trails = new VisualElement[BagCount];
            var vx = new float[BagCount]; var vy = new float[BagCount];
            var px = new float[BagCount]; var py = new float[BagCount];
            var sz = new float[BagCount];
            var flash = new VisualElement();
            flash.AddToClassList("spark");
            flash.pickingMode = PickingMode.Ignore;
            // The flash radius is 18×scale, so the scale-1.35 centre burst gives a 48.6 px circle
            // centred on the burst point.
            float fs = 18f * scale;
            flash.style.width = fs * 2; flash.style.height = fs * 2;
            flash.style.left = cx - fs; flash.style.top = cy - fs;
            flash.style.backgroundColor = new Color(1, 1, 1, 0.9f);
            flash.style.borderTopLeftRadius = flash.style.borderTopRightRadius =
                flash.style.borderBottomLeftRadius = flash.style.borderBottomRightRadius = fs;
            card.Add(flash);
            for (int n = 0; n < BagCount; n++)
            {
                // Angles are evenly spaced around the circle with up to 0.25 rad of jitter. Speed
                // is 90–250 px/s times scale.
                float a = (n / (float)BagCount) * Mathf.PI * 2 + (float)rnd.NextDouble() * 0.25f;
                float sp = (90f + (float)rnd.NextDouble() * 160f) * scale;
                vx[n] = Mathf.Cos(a) * sp; vy[n] = Mathf.Sin(a) * sp;
                px[n] = cx; py[n] = cy; sz[n] = (2.5f + (float)rnd.NextDouble() * 3f) * scale;
                var c = pal[rnd.Next(pal.Length)];
                var tr = new VisualElement();
                tr.AddToClassList("spark");
                tr.pickingMode = PickingMode.Ignore;
                // Each trail is a 70%-size, half-alpha copy of the spark's colour.
                tr.style.width = sz[n] * 0.7f; tr.style.height = sz[n] * 0.7f;
                tr.style.backgroundColor = new Color(c.r, c.g, c.b, 0.45f);
                card.Add(tr); trails[n] = tr;
                var v = new VisualElement();
                v.AddToClassList("spark");
                v.pickingMode = PickingMode.Ignore;
                v.style.width = sz[n]; v.style.height = sz[n];
                v.style.backgroundColor = c;
                v.style.borderTopLeftRadius = v.style.borderTopRightRadius =
                    v.style.borderBottomLeftRadius = v.style.borderBottomRightRadius = sz[n] * 0.5f;
                card.Add(v); bits[n] = v;
            }
            float t0 = Time.realtimeSinceStartup, last = t0;
            IVisualElementScheduledItem job = null;
            job = card.schedule.Execute(() => {
                float now = Time.realtimeSinceStartup;
                // dt is capped at 0.05 s so a stalled frame cannot throw the sparks far in one
                // step.
                float dt = Mathf.Min(DtMax, now - last); last = now;
                float e = (now - t0) / Life;
                // The flash fades and grows to 2.2× over 0.12 seconds, separate from the
                // particle life.
                float p = Mathf.Clamp01((now - t0) / 0.12f);
                flash.style.opacity = 1f - p;
                flash.style.scale = new Scale(new Vector2(1f + p * 1.2f, 1f + p * 1.2f));
                for (int n = 0; n < BagCount; n++)
                {
                    // The trail sits where the spark would have been 0.04 s earlier at its current
                    // velocity, set before the update.
                    trails[n].style.left = px[n] - vx[n] * Step;
                    trails[n].style.top = py[n] - vy[n] * Step;
                    // Drag scales velocity by 1 − 1.6·dt, which is 0.9744 at 16 ms. Gravity then
                    // adds 260·dt to vy, pulling the sparks down because top grows downward.
                    vx[n] *= 1f - Air * dt;
                    vy[n] = vy[n] * (1f - Air * dt) + Gravity * dt;
                    px[n] += vx[n] * dt; py[n] += vy[n] * dt;
                    bits[n].style.left = px[n]; bits[n].style.top = py[n];
                    // Opacity stays 1 until e reaches 0.45 (about 0.5 s) and then falls linearly
                    // to 0 at e = 1. For example, e = 0.725 gives 0.5.
                    float a = 1f - Mathf.Clamp01((e - Fade0) / FadeSpan);
                    bits[n].style.opacity = a;
                    trails[n].style.opacity = a * 0.5f;
                }
                // After 1.1 s the job pauses, and the flash, sparks and trails are all removed
                // from the card.
                if (e >= 1f) {
                    job.Pause();
                    flash.RemoveFromHierarchy();
                    for (int n = 0; n < BagCount; n++) { bits[n].RemoveFromHierarchy(); trails[n].RemoveFromHierarchy(); }
                }
            }).Every((long)FrameMs);
        }

        /// <summary>
        /// Announces a market listing. The name adds "+plus" only when plus is above 0 and "×count"
        /// only when count is above 1. The price uses N0 group separators, and a click opens the
        /// exchange.
        /// </summary>
        void MarketRow(Shout sh) {
            var box = new VisualElement(); box.AddToClassList("shout"); box.AddToClassList("shout-mk");
            if (!string.IsNullOrEmpty(sh.item)) { var a = new ItemArt(sh.item, 26f); a.AddToClassList("shout-art"); box.Add(a); }
            var mid = new VisualElement(); mid.AddToClassList("shout-col");
            var nm = "<color=#" + ColorUtility.ToHtmlStringRGB(Rarities.Color(Items.RarityOf(sh.item))) + ">" + Items.NameOf(sh.item)
                + (sh.plus > 0 ? " +" + sh.plus : "") + (sh.count > 1 ? " ×" + sh.count : "") + "</color>";
            var head = new Label(sh.name + " 님이 거래소에 " + nm + " 등록");
            head.AddToClassList("shout-head"); mid.Add(head);
            var sub = new Label(sh.price.ToString("N0") + " 골드 · 누르면 거래소");
            sub.AddToClassList("shout-sub"); mid.Add(sub);
            box.Add(mid);
            box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenExchange(); }, TrickleDown.NoTrickleDown);
            _lastTalkSender = null;
            Push(_talkRows, box, true);
        }

        /// <summary>
        /// Announces a sharp price move. The class and arrow follow sh.up, the multiplier shows one
        /// decimal (2.34 becomes "2.3"), and a click opens the price table.
        /// </summary>
        void NewsRow(Shout sh) {
            var box = new VisualElement();
            box.AddToClassList("shout");
            box.AddToClassList(sh.up ? "shout-news-up" : "shout-news-down");
            if (!string.IsNullOrEmpty(sh.item))
            {
                var a = new ItemArt(sh.item, 26f);
                a.AddToClassList("shout-art");
                box.Add(a);
            }
            var mid = new VisualElement();
            mid.AddToClassList("shout-col");
            var head = new Label("[시세] " + Items.NameOf(sh.item)
                + (sh.up ? " 급등 " : " 급락 ") + sh.mult.ToString("0.0") + "배" + (sh.up ? " ▲" : " ▼"));
            head.AddToClassList("shout-head");
            mid.Add(head);
            var sub = new Label("지금 " + sh.price.ToString("N0") + " 골드 · 누르면 시세표");
            sub.AddToClassList("shout-sub");
            mid.Add(sub);
            box.Add(mid);
            box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenPrices(); }, TrickleDown.NoTrickleDown);
            _lastTalkSender = null;
            Push(_talkRows, box, true);
        }
    }
}
