/*
 * Animates a three-card pick in UI Toolkit. Back cards are dealt from a deck into the slots of
 * `_pick3Cards`. Each card is flipped with a shake, a glow, a jump and a burst scaled by rarity,
 * and top tiers also get falling particles; after that a card can be selected. `card.userData`
 * carries the flip state: null while face-down, `false` during a flip, and the string "front" once
 * the face is drawn. `Pick3Flip` tests for a bool and `Pick3Select` tests for a string. Every
 * animation is a 16 ms scheduled job that reads `Time.realtimeSinceStartup` and pauses itself once
 * its element leaves the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App {

public partial class ChatWindowUI : MonoBehaviour {

    /// <summary>
    /// Raises N back cards into a stack, then sends them one after another onto the pick slots.
    /// Each card fades out as it lands, and `done` runs after the last one. Calling
    /// `_pick3IntroSkip` stops both tweens on their next tick and finishes at once.
    /// </summary>
    void Pick3Deck(VisualElement over, VisualElement row, System.Action done)
    {
        var slots = new Vector2[_pick3Cards.Length];
        // Slot positions are the top-left corners of the pick cards in overlay-local space, so
        // layout must already be resolved. `slots[0]` is read below, so `_pick3Cards` must not be
        // empty.
        for (int j = 0; j < slots.Length; j++) { var wb = _pick3Cards[j].worldBound; slots[j] = over.WorldToLocal(new Vector2(wb.x, wb.y)); }
        // `(CW - PW) / 2` centres a back card inside a slot. For example (140 - 112) / 2 = 14 px.
        const float PW = 112f, CW = 140f;
        const int N = 12;
        // The deck is centred horizontally and sits 180 px (140 + 40) below the top of the first
        // slot.
        float deckX = over.layout.width / 2 - PW / 2, deckY = slots[0].y + CW + 40f;
        var layer = new VisualElement();
        layer.style.position = Position.Absolute; layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.pickingMode = PickingMode.Ignore;
        // Inserting at the row's index puts the layer before the row among the overlay's children,
        // so the dealt cards draw underneath the real cards.
        over.Insert(over.IndexOf(row), layer);
        var deck = new VisualElement[N];
        var px = new float[N]; var py = new float[N];
        for (int i = 0; i < N; i++) {
            var c = Pick3BackCard();
            c.style.position = Position.Absolute;
            c.style.marginLeft = 0; c.style.marginRight = 0; // ベースの12px余白が位置計算を狂わせるのを防ぐ
            c.pickingMode = PickingMode.Ignore;
            c.style.left = deckX; c.style.top = over.layout.height + 20f; // 下から出発
            layer.Add(c);
            deck[i] = c;
        }
        bool skipped = false;
        _pick3Intro = true;
        // `skipped` is captured by every Tween job, and each job pauses when it sees it set.
        // Finish then removes the layer and calls `done` once, because Finish clears
        // `_pick3IntroSkip`.
        _pick3IntroSkip = () => { skipped = true; Finish(); };
        var jobs = new List<IVisualElementScheduledItem>();
        // 交互に配る＝手前と奥の密度が揃う
        int half = N / 2; var order = new int[N];
        // With N = 12 and half = 6, order becomes 0,6,1,7,2,8,3,9,4,10,5,11. Dealing therefore
        // alternates between the lower and upper half of the stack.
        for (int i = 0; i < half; i++) { order[i * 2] = i; order[i * 2 + 1] = i + half; }
        var moved = new bool[N];
        // The first tween lasts 0.45 s with quadratic ease-out: at e = 0.5, k = 0.75. Card i ends
        // at deckY - 2i, so the stack shows a 2 px step per card.
        Tween(0.45f, 0f, e => {
            float k = 1 - (1 - e) * (1 - e);
            for (int i = 0; i < N; i++) deck[i].style.top = Mathf.Lerp(over.layout.height + 20f, deckY - i * 2f, k);
        }, () => {
            // Start positions are recorded only after the rise, because the second tween
            // interpolates from the settled stack.
            for (int i = 0; i < N; i++) { px[i] = deckX; py[i] = deckY - i * 2f; }
            Tween(0.6f, 0f, e => {
                for (int k = 0; k < N; k++) {
                    int i = order[k]; if (moved[i]) continue;
                    // The k-th dealt card starts when e = k/(2N) and lands when e = (1 + k/N)/2.
                    // For k = 11 that is (1 + 11/12)/2 ≈ 0.958, so every card lands before the
                    // tween ends.
                    float p = Mathf.Clamp01(e * 2f - (float)k / N);
                    // The modulo spreads the 12 cards over the slots in turn; with three slots
                    // each slot receives four cards.
                    var to = slots[i % slots.Length];
                    deck[i].style.left = Mathf.Lerp(px[i], to.x + (CW - PW) / 2, p);
                    deck[i].style.top = Mathf.Lerp(py[i], to.y, p);
                    // A landed card is hidden and flagged, so later ticks stop moving it.
                    if (p >= 1) { moved[i] = true; deck[i].style.opacity = 0; }
                }
            }, Finish);
        });

        // Maps real time since start plus delay into e from 0 to 1 and calls `step` each tick. It
        // pauses and calls `end` at e = 1. If the intro was skipped or the overlay left the panel,
        // it pauses without calling `end`.
        void Tween(float secs, float delay, System.Action<float> step, System.Action end)
        {
            float t0 = Time.realtimeSinceStartup + delay;
            IVisualElementScheduledItem job = null;
            job = over.schedule.Execute(() => {
                if (skipped || over.panel == null) { job.Pause(); return; }
                // A negative t means the delay has not passed yet, so the tick does nothing.
                float t = Time.realtimeSinceStartup - t0; if (t < 0) return;
                float e = Mathf.Clamp01(t / secs);
                step(e);
                if (e >= 1) { job.Pause(); end?.Invoke(); }
            }).Every(16);
            jobs.Add(job);
        }

        // Runs from the end of the deal tween or from the skip action. The intro flags are cleared
        // before `done`, so `done` sees the intro as over.
        void Finish()
        {
            layer.RemoveFromHierarchy();
            _pick3Intro = false; _pick3IntroSkip = null;
            done();
        }
    }

    /// <summary>
    /// Draws the image-based front. `FrontLayout` is chosen by rarity clamped to 0..7. `L[0..3]`
    /// place the item tile, inset 1 px on each side. `L[4]` is the top of the text band and `L[5]`
    /// is its height. The equip slot name goes into the rarity line here instead of a separate tag.
    /// </summary>
    void Pick3ShowFrontImg(VisualElement card, string id, ItemDef d, Rarity rar, Color c, Texture2D front)
    {
        card.AddToClassList("p3-front-img");
        card.Add(CardImg(front));
        float[] L = FrontLayout[Mathf.Clamp((int)rar, 0, 7)];
        var glow = new VisualElement(); glow.AddToClassList("p3-glow");
        glow.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
        glow.pickingMode = PickingMode.Ignore; card.Add(glow);
        var tile = new VisualElement(); tile.AddToClassList("p3-tile"); tile.AddToClassList("p3-tile-img");
        tile.style.backgroundColor = Color.Lerp(NcDark, c, 0.22f);
        tile.style.left = L[0]+1; tile.style.top = L[1]+1; tile.style.width = L[2]-2; tile.style.height = L[3]-2;
        tile.style.borderTopColor = tile.style.borderBottomColor = tile.style.borderLeftColor = tile.style.borderRightColor = c;
        tile.pickingMode = PickingMode.Ignore;
        // The item art is 10 px smaller than the tile's shorter side.
        tile.Add(new ItemArt(id, Mathf.Min(L[2], L[3]) - 10f)); card.Add(tile);
        // The name gets 54% of the text band and the rarity line gets the rest. For `L[5]` = 30:
        // nh = 16.2 gives font 12, and rh = 13.8 gives font 10. The rarity label starts 3 px above
        // the name's bottom edge.
        float nh = L[5] * 0.54f, rh = L[5] - nh;
        var nm = new Label(Items.NameOf(id)); nm.AddToClassList("p3-nm"); nm.AddToClassList("p3-nm-img");
        nm.style.top = L[4] + 1.5f; nm.style.height = nh; nm.style.fontSize = nh >= 15 ? 12 : 11; nm.pickingMode = PickingMode.Ignore; card.Add(nm);
        var rr = new Label(Rarities.Name(rar) + (d != null && d.Kind == ItemKind.Equip ? " " + SlotName(d.Slot) : ""));
        rr.AddToClassList("p3-rar"); rr.AddToClassList("p3-rar-img");
        rr.style.top = L[4] + nh - 3; rr.style.height = rh; rr.style.fontSize = rh >= 12 ? 10 : 9;
        rr.style.color = c; rr.pickingMode = PickingMode.Ignore; card.Add(rr);
        card.userData = "front";
    }

    /// <summary>
    /// Strips the back styling and draws the face. It uses the rarity's `card_front` image (falling
    /// back to the generic one) when one loads, and otherwise builds a plain bordered card. Both
    /// paths end with userData "front".
    /// </summary>
    void Pick3ShowFront(VisualElement card, string id)
    {
        card.Clear(); card.RemoveFromClassList("p3-back"); card.RemoveFromClassList("p3-back-img");
        card.style.backgroundImage = StyleKeyword.Null;
        // `d` can be null, so the equip checks below test it before reading `Kind`.
        var d = Items.Get(id); var rar = Items.RarityOf(id); Color c = CardColor(rar);
        // 表面も画像（ui/card_front_N）
        var front = Resources.Load<Texture2D>($"ui/card_front_{Mathf.Clamp((int)rar, 0, 7)}") ?? Resources.Load<Texture2D>("ui/card_front");
        if (front != null) { Pick3ShowFrontImg(card, id, d, rar, c, front); return; }
        card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = c;
        var glow = new VisualElement(); glow.AddToClassList("p3-glow");
        glow.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
        glow.pickingMode = PickingMode.Ignore; card.Add(glow);
        var tile = new VisualElement(); tile.AddToClassList("p3-tile");
        tile.style.backgroundColor = Color.Lerp(NcDark, c, 0.22f);
        tile.style.borderTopColor = tile.style.borderBottomColor = tile.style.borderLeftColor = tile.style.borderRightColor = c;
        tile.pickingMode = PickingMode.Ignore;
        tile.Add(new ItemArt(id, 34)); card.Add(tile);
        var nm = new Label(Items.NameOf(id)); nm.AddToClassList("p3-nm"); nm.pickingMode = PickingMode.Ignore; card.Add(nm);
        var rr = new Label(Rarities.Name(rar)); rr.AddToClassList("p3-rar"); rr.style.color = c; rr.pickingMode = PickingMode.Ignore; card.Add(rr);
        if (d != null && d.Kind == ItemKind.Equip) { // 装備スロットタグ
            var tg = new Label(SlotName(d.Slot)); tg.AddToClassList("p3-tag"); tg.style.backgroundColor = c;
            tg.pickingMode = PickingMode.Ignore; card.Add(tg);
        }
        card.userData = "front";
    }

    /// <summary>
    /// Spawns a one-shot effect layer below the row. It holds a ring, a white second ring when
    /// `big`, rays from tier 2, a flash from tier 4, confetti, and falling shards when `big`. One
    /// job animates everything and removes the layer once both `life` and `raysLife` have passed.
    /// In Simple mode nothing is created.
    /// </summary>
    void Pick3Burst(VisualElement over, VisualElement row, VisualElement card, Rarity rar, bool big = false)
    {
        if (Simple) return;
        Color rc = Rarities.Color(rar);
        const float R = 60; // .p3-card 120*120 の中心
        var wb = card.worldBound; var center = over.WorldToLocal(wb.center);
        int tier = (int)rar;
        var fx = new VisualElement();
        fx.AddToClassList("p3-fx");
        fx.pickingMode = PickingMode.Ignore;
        over.Insert(over.IndexOf(row), fx);
        var ring = new VisualElement(); ring.AddToClassList("p3-ring");
        ring.pickingMode = PickingMode.Ignore;
        ring.style.borderTopColor = ring.style.borderBottomColor = ring.style.borderLeftColor = ring.style.borderRightColor = rc;
        ring.style.left = center.x - R; ring.style.top = center.y - R; fx.Add(ring);
        VisualElement ring2 = null;
        if (big) {
            ring2 = new VisualElement(); ring2.AddToClassList("p3-ring");
            ring2.pickingMode = PickingMode.Ignore;
            ring2.style.borderTopColor = ring2.style.borderBottomColor = ring2.style.borderLeftColor = ring2.style.borderRightColor = Color.white;
            ring2.style.left = center.x - R; ring2.style.top = center.y - R; fx.Add(ring2);
        }
        // 光条（最上位かつ big のときだけ虹6色）
        var rays = new List<VisualElement>();
        // Top-tier big bursts get six rainbow ray sets. Each set's start angle in degrees is kept
        // in userData (0, 5, …, 25). Otherwise tiers 2 and up get one set: tier 3 passes 14 and
        // 0.40 to `Rays`.
        if (tier >= 6 && big) {
            for (int i = 0; i < 6; i++) {
                var ry = new Rays(12, 0.16f, RainbowCols[i]);
                ry.pickingMode = PickingMode.Ignore; ry.style.position = Position.Absolute;
                // The job casts userData back with `(float)`, so both branches must store a boxed
                // float, not an int.
                ry.style.left = center.x - 900; ry.style.top = center.y - 900; ry.userData = i * 5f;
                fx.Insert(0, ry); rays.Add(ry);
            }
        } else if (tier >= 2) {
            var ry = new Rays(8 + tier * 2, 0.22f + 0.06f * tier, rc);
            ry.pickingMode = PickingMode.Ignore; ry.style.position = Position.Absolute;
            ry.style.left = center.x - 900; ry.style.top = center.y - 900; ry.userData = 0f;
            fx.Insert(0, ry); rays.Add(ry);
        }
        // When `keepRays` is set, the rays last 4 s, turn at 30 °/s instead of 60, and fade only
        // during their last 15%.
        bool keepRays = big && tier >= 4;
        VisualElement flash = null;
        if (tier >= 4) {
            flash = new VisualElement(); flash.AddToClassList("p3-flash");
            flash.pickingMode = PickingMode.Ignore;
            flash.style.left = center.x - 52; flash.style.top = center.y - 75; fx.Add(flash);
        }
        // 紙吹雪（big は2倍量）
        int n = (tier <= 0 ? 6 : tier == 1 ? 10 : tier == 2 ? 16 : tier == 3 ? 22 : tier == 4 ? 30 : 40) * (big ? 2 : 1);
        var rnd = new System.Random();
        var parts = new VisualElement[n]; var ang = new float[n]; var sp = new float[n];
        for (int i = 0; i < n; i++) {
            var p = new VisualElement(); p.AddToClassList("wow-p");
            // Particle size runs from 2 to 5 + tier px. Speed runs from 90 to 250 px/s, multiplied
            // by 1 + 0.15·tier.
            float s = 2 + (float)rnd.NextDouble() * (3 + tier);
            p.style.width = s; p.style.height = s;
            p.style.backgroundColor = rnd.NextDouble() < 0.6 ? rc : Color.white;
            p.pickingMode = PickingMode.Ignore; fx.Add(p); parts[i] = p;
            ang[i] = (float)rnd.NextDouble() * Mathf.PI * 2;
            sp[i] = (90 + (float)rnd.NextDouble() * 160) * (1 + tier * 0.15f);
        }
        // かけら（big のときだけ・重力で落ちる平板）
        int ns = big ? 14 + tier * 2 : 0;
        var shards = new VisualElement[ns];
        var sAng = new float[ns]; var sSp = new float[ns]; var sSpin = new float[ns]; var sVy = new float[ns];
        var dark = new[] { new Color(0.06f,0.15f,0.17f), new Color(0.9f,0.72f,0.29f), new Color(0.2f,0.45f,0.5f), new Color(0.98f,0.9f,0.6f) };
        for (int i = 0; i < ns; i++) {
            var s = new VisualElement(); s.AddToClassList("wow-p");
            float w = 5 + (float)rnd.NextDouble() * 9; float h = 4 + (float)rnd.NextDouble() * 8;
            s.style.width = w; s.style.height = h;
            s.style.backgroundColor = dark[rnd.Next(dark.Length)];
            s.style.borderTopWidth = s.style.borderBottomWidth = s.style.borderLeftWidth = s.style.borderRightWidth = 1;
            s.style.borderTopColor = s.style.borderBottomColor = s.style.borderLeftColor = s.style.borderRightColor = new Color(0,0,0,0.6f);
            s.pickingMode = PickingMode.Ignore; fx.Add(s); shards[i] = s;
            // Shard directions centre on straight up (-π/2) and spread ±0.72π. `sVy` adds up to 80
            // px/s of extra lift.
            sAng[i] = -Mathf.PI / 2 + ((float)rnd.NextDouble() - 0.5f) * Mathf.PI * 1.6f;
            sSp[i] = 140 + (float)rnd.NextDouble() * 220;
            sSpin[i] = ((float)rnd.NextDouble() - 0.5f) * 900;
            sVy[i] = (float)rnd.NextDouble() * 80;
        }
        // Tier 4 big example: (0.9 + 0.6) × 1.2 = 1.8 s.
        float life = (0.9f + 0.15f * tier) * (big ? 1.2f : 1f);
        float raysLife = keepRays ? 4f : life;
        float t0 = Time.realtimeSinceStartup;
        IVisualElementScheduledItem job = null;
        job = fx.schedule.Execute(() => {
            if (fx.panel == null) { job.Pause(); return; }
            float e = Time.realtimeSinceStartup - t0;
            // `k` is overall progress. `k1` drives the rings, which finish in 0.6 s for big bursts
            // and 0.5 s otherwise.
            float k = Mathf.Clamp01(e / life), k1 = Mathf.Clamp01(e / (big ? 0.6f : 0.5f));
            // Tier 2, not big: the ring grows from scale 0.5 to 0.5 + 1.7 = 2.2 while fading out.
            float rs = 0.5f + k1 * (1.2f + 0.25f * tier) * (big ? 2.2f : 1f);
            ring.style.scale = new Scale(new Vector2(rs, rs));
            ring.style.opacity = 1 - k1;
            if (ring2 != null) { float rs2 = 0.5f + k1 * 1.6f; ring2.style.scale = new Scale(new Vector2(rs2, rs2)); ring2.style.opacity = (1 - k1) * 0.8f; }
            float kr = Mathf.Clamp01(e / raysLife);
            foreach (var ry in rays) {
                float L = (big ? 0.35f : 0.1f) + 0.06f * tier + 0.08f * kr;
                ry.style.scale = new Scale(new Vector2(L, L));
                ry.style.rotate = new Rotate(new Angle((float)ry.userData + e * (keepRays ? 30f : 60f)));
                // With `keepRays`, kr = 0.925 gives opacity (1 - 0.925)/0.15 = 0.5.
                ry.style.opacity = keepRays ? (kr < 0.85f ? 1f : (1 - kr) / 0.15f) : 1 - kr;
            }
            if (flash != null) { float kf = Mathf.Clamp01(e / 0.45f); flash.style.scale = new Scale(new Vector2(1 + kf * 0.6f, 1 + kf * 0.6f)); flash.style.opacity = (1 - kf) * 0.85f; }
            for (int i = 0; i < n; i++) {
                float d = sp[i] * e;
                parts[i].style.left = center.x + Mathf.Cos(ang[i]) * d;
                // Confetti flies in a straight line plus 260·e² px of downward drift; UI y grows
                // downward. Shards below use 420·e² against their upward start.
                parts[i].style.top = center.y + Mathf.Sin(ang[i]) * d + 260f * e * e;
                parts[i].style.opacity = 1 - k;
            }
            for (int i = 0; i < ns; i++) {
                float d = sSp[i] * e;
                shards[i].style.left = center.x + Mathf.Cos(sAng[i]) * d;
                shards[i].style.top = center.y + Mathf.Sin(sAng[i]) * d - sVy[i] * e + 420f * e * e;
                shards[i].style.rotate = new Rotate(sSpin[i] * e);
                // Shards stay opaque until 70% of life and then fade linearly to zero.
                shards[i].style.opacity = k < 0.7f ? 1 : (1 - k) / 0.3f;
            }
            // The layer is removed only after both timers reach 1, so long-lived rays outlast the
            // particles.
            if (k >= 1 && kr >= 1) { job.Pause(); fx.RemoveFromHierarchy(); }
        }).Every(16);
    }

    /// <summary>
    /// Ignored until the pick is ready and before it is done. A card whose userData is not null is
    /// already flipping or face-up, and setting it to `false` blocks a second click. Over
    /// `DUR[tier]` seconds the card shakes (first 4.2%), rests (to 20%), cycles its glow through
    /// colour steps with cracks (to 50%), jumps and flips (to 5/6), and then bursts.
    /// </summary>
    void Pick3Flip(VisualElement over, VisualElement row, int i)
    {
        if (_pick3 == null || !_pick3Ready || _pick3Done) return;
        var card = _pick3Cards[i];
        if (card.userData != null) return; // 翻済み
        card.userData = false; // 翻済みの目印付与
        string id = _pick3Cands[i];
        var rar = Items.RarityOf(id);
        // The tier is clamped to 0..6 to index the seven-entry `DUR` table. Step 0 is near-white,
        // and the top step uses the card's own colour.
        int tier = Mathf.Clamp((int)rar, 0, 6);
        Color c = Rarities.Color(rar);
        // Each finished flip is counted; once all cards are up, Pick3Select accepts a pick.
        var flip = new Pick3FlipFx { ui = this, over = over };
        // `Pick3Burst` returns at once in Simple mode, so only the face swap and the flip count
        // take effect.
        if (Simple) { Pick3ShowFront(card, id); Pick3Burst(over, row, card, rar); flip.CountFlip(); return; }
        float[] DUR = { 1.0f, 1.2f, 1.6f, 2.0f, 2.6f, 3.2f, 4.0f };
        var steps = new Color[tier + 1];
        for (int k = 0; k <= tier; k++) steps[k] = k == 0 ? new Color(0.92f,0.94f,0.97f) : k >= 6 ? c : Rarities.Color((Rarity)k);
        var center = over.WorldToLocal(card.worldBound.center);
        var fx = new VisualElement();
        fx.AddToClassList("p3-fx");
        fx.pickingMode = PickingMode.Ignore;
        over.Insert(over.IndexOf(row), fx);
        var glow = new Glow(steps[0], 0.6f);
        glow.pickingMode = PickingMode.Ignore;
        glow.style.position = Position.Absolute;
        glow.style.left = center.x - 170; glow.style.top = center.y - 170;
        glow.style.opacity = 0; fx.Add(glow);
        // The crack pattern is seeded from the item id's hash, not from the clock.
        var cracks = new CardCracks(new System.Random(id.GetHashCode()));
        cracks.pickingMode = PickingMode.Ignore;
        card.Add(cracks);
        // Clipping keeps the cracks inside the card's bounds.
        card.style.overflow = Overflow.Hidden;
        if (tier >= 4 && _pick3Dim != null) {
            // Tiers 4 and up darken the backdrop further; tier 5 and above go almost black.
            _pick3Dim.style.backgroundColor = tier >= 5 ? new Color(0,0,0,0.97f) : new Color(0.016f,0.024f,0.047f,0.94f);
        }
        var rnd = new System.Random();
        bool burst = false;
        Anim(card, DUR[tier], 0f, e => {
            cracks.Active = e >= 0.2f && e < 0.5f;
            if (e < 0.042f) { float s = (float)rnd.NextDouble() * 4 - 2; card.style.translate = new Translate(s, 0); return; }
            if (e < 0.2f) { card.style.translate = new Translate(0, 0); return; }
            if (e < 0.5f) { // 段階ごとに光を切り替える
                // Tier 3 at e = 0.35: (0.15/0.3) × 4 = 2, so glow level 2. `Min` keeps the level
                // at or below tier as e approaches 0.5.
                int q = (int)((e - 0.2f) / 0.3f * (tier + 1));
                glow.Level = Mathf.Min(q, tier); glow.style.opacity = 1;
                return;
            }
            if (e < 5f/6f) { // 飛び出して裏返る
                glow.style.opacity = 0;
                // k runs 0→1 across the jump. The height peaks at -120 px when k = 0.5. The
                // horizontal scale |cos| is then at its 0.02 floor, edge-on, so that is where the
                // face is swapped.
                float k = (e - 0.5f) / (5f/6f - 0.5f);
                float y = -120f * Mathf.Sin(k * Mathf.PI);
                float sx = Mathf.Max(Mathf.Abs(Mathf.Cos(k * Mathf.PI)), 0.02f);
                // The `is bool` test stops redrawing once `Pick3ShowFront` has set the string.
                if (k >= 0.5f && card.userData is bool) Pick3ShowFront(card, id);
                card.style.translate = new Translate(0, y);
                card.style.scale = new Scale(new Vector2(sx, 1));
                return;
            }
            // Runs once on the first tick past 5/6. It also draws the face if no tick landed in
            // the second half of the jump.
            if (!burst) { // 着地後のバースト（破片＋紙吹雪）
                burst = true;
                if (card.userData is bool) Pick3ShowFront(card, id);
                card.style.translate = new Translate(0, 0); card.style.scale = new Scale(Vector2.one);
                Pick3Burst(over, row, card, rar, true);
            }
            // The glow fades over the final sixth of the duration: g = (e - 5/6)·6 reaches 1 at e
            // = 1.
            float g = Mathf.Clamp01((e - 5f/6f) * 6f);
            glow.Level = tier; glow.style.opacity = 1 - g;
        }, () => {
            card.style.translate = new Translate(0, 0); card.style.scale = new Scale(Vector2.one);
            flip.CountFlip();
            if (tier >= 4) Pick3Rain(fx, tier, c);
            fx.schedule.Execute(() => fx.RemoveFromHierarchy()).StartingIn(3500);
        });
    }

    /// <summary>
    /// Particle counts are 24, 40 (tier 5) or 60 (tier 6). The particles fall across at least a 380
    /// × 640 area and sway ±8 px along a phased sine wave. Each has its own 1.5–3 s fall and an
    /// opacity of 1 - k².
    /// </summary>
    void Pick3Rain(VisualElement fx, int tier, Color c) // 降り注ぐ粒
    {
        int n = tier >= 6 ? 60 : tier >= 5 ? 40 : 24;
        var rnd = new System.Random();
        float W = Mathf.Max(380, _root.layout.width), H = Mathf.Max(640, _root.layout.height);
        var ps = new VisualElement[n]; var x0 = new float[n]; var dur = new float[n]; var ph = new float[n];
        for (int i = 0; i < n; i++) {
            var p = new VisualElement(); p.AddToClassList("wow-p");
            float s = 2 + (float)rnd.NextDouble() * 3;
            p.style.width = s; p.style.height = s;
            p.pickingMode = PickingMode.Ignore;
            p.style.backgroundColor = tier >= 6 ? RainbowCols[i % 6] : tier >= 5 ? (i % 2 == 0 ? new Color(1f,.48f,.69f) : Color.white) : new Color(1f,.85f,.3f);
            x0[i] = (float)rnd.NextDouble() * W;
            dur[i] = 1.5f + (float)rnd.NextDouble() * 1.5f;
            ph[i] = (float)rnd.NextDouble() * 6;
            p.style.top = -10; fx.Add(p); ps[i] = p;
        }
        float t0 = Time.realtimeSinceStartup + 0.3f; // 0.3秒待ってから降る
        IVisualElementScheduledItem job = null;
        job = fx.schedule.Execute(() => {
            if (fx.panel == null) { job.Pause(); return; }
            float e = Time.realtimeSinceStartup - t0; if (e < 0) return;
            bool alive = false;
            for (int i = 0; i < n; i++) {
                float k = e / dur[i];
                // A finished particle is only hidden. The job pauses when no particle is still
                // falling.
                if (k >= 1) { ps[i].style.opacity = 0; continue; }
                alive = true;
                ps[i].style.left = x0[i] + Mathf.Sin(k * 6 + ph[i]) * 8;
                ps[i].style.top = -10 + k * (H + 20);
                ps[i].style.opacity = 1 - k * k;
            }
            if (!alive) job.Pause();
        }).Every(16);
    }

    /// <summary>
    /// Accepted only once every card is up, before sending, and on a card whose face is drawn. The
    /// chosen card is scaled to 1.1 and lifted 10 px, and the other cards are reset. The OK button
    /// is then shown and enabled, and the hint is cleared.
    /// </summary>
    void Pick3Select(int i) // 翻面完了後だけ（まだ翻していないカードへの予約なし）
    {
        if (_pick3 == null || _pick3Done || _pick3Sent || !_pick3AllUp || !(_pick3Cards[i].userData is string)) return;
        _pick3Sel = i;
        for (int k = 0; k < _pick3Cards.Length; k++) { bool s = k == i; _pick3Cards[k].style.scale = new Scale(new Vector2(s?1.1f:1f,s?1.1f:1f)); _pick3Cards[k].style.translate = new Translate(0, s ? -10 : 0); } // ホバー浮き上がり(.p3-card:hover)
        _pick3Ok.style.display = DisplayStyle.Flex; _pick3Ok.SetEnabled(true);
        _pick3Hint.text = "";
    }

    // 뒷면 카드 — ui/card_back 그림이 있으면 그 그림, 없으면 p3-back 판만.
    VisualElement Pick3BackCard()
    {
        // Without the texture the card keeps only the `p3-card` and `p3-back` classes.
        // `Pick3ShowFront` removes both back classes when revealing.
        var c = new VisualElement(); c.AddToClassList("p3-card"); c.AddToClassList("p3-back");
        var tex = Resources.Load<Texture2D>("ui/card_back");
        if (tex != null) { c.AddToClassList("p3-back-img"); c.style.backgroundImage = new StyleBackground(tex); }
        return c;
    }

    // 카드 앞면 그림 — 카드 전체를 덮고 클릭은 카드로 흘려보낸다.
    static VisualElement CardImg(Texture2D tex)
    {
        var img = new VisualElement { pickingMode = PickingMode.Ignore };
        img.AddToClassList("p3-img");
        img.style.position = Position.Absolute;
        img.style.left = 0; img.style.top = 0; img.style.right = 0; img.style.bottom = 0;
        // A null texture leaves an empty overlay that still covers the card.
        if (tex != null)
        {
            img.style.backgroundImage = new StyleBackground(tex);
            // Both axes stretch to 100%, so the image fills the card without keeping its aspect
            // ratio.
            img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }
        return img;
    }
}
}
