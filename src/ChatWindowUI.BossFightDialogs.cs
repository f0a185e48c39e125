/*
 * Animates a boss-fight overlay frame by frame and holds the state behind the craft and fuse
 * quantity dialogs and an ascension card. Tick measures real time since t0 and applies queued hits
 * once their time arrives. It then drives screen shake, boss recoil, the shatter with shards and
 * coins, stamp labels, the pickaxe swing, particles, damage numbers, the HP and timer bars, and
 * finally a result card, after which it calls Close. Each frame the canvas draw delegate is set
 * either to DrawFx with that frame's swing values or to a cached DrawIdle. In the dialog closures
 * every quantity change goes through Refresh, which clamps qty and rewrites the field and text,
 * and the action methods copy qty before they close the popup.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class BossFightFxRun
        {
            /// <summary>
            /// Per-frame tick of the boss-fight overlay. If the overlay is closed or no longer
            /// attached to a panel, the scheduled job is paused. The cleanup then runs once, and it
            /// clears owner._gacha only while that still points at this overlay.
            /// </summary>
            internal void Tick()
            {
                if (closed || over.panel == null)
                {
                    job?.Pause();
                    if (!closed)
                    {
                        closed = true;
                        if (owner._gacha == over) { owner._gacha = null; }
                    }
                    return;
                }
                // Time.realtimeSinceStartup ignores Time.timeScale, so the animation keeps running
                // even when game time is scaled or paused.
                float elapsed = Time.realtimeSinceStartup - t0;
                // The frame delta is clamped to 0..0.05 s, so a 0.3 s stall moves particles by
                // only 0.05 s of physics; only the particle loop uses step.
                float step = Mathf.Clamp(elapsed - lastT, 0f, 0.05f);
                lastT = elapsed;
                // A queue entry's first item is its hit time. After a removal, qi-- keeps the
                // index on the entry that slid into the freed slot, so two hits due in the same
                // frame both fire.
                for (int qi = 0; qi < queue.Count; qi++)
                {
                    if (elapsed >= queue[qi].Item1) { ApplyHit(elapsed, queue[qi]); queue.RemoveAt(qi); qi--; }
                }
                float sinceHit = elapsed - lastHit;
                bool crit = lastCrit;
                // Shake decays exponentially from the last hit. It starts at 12*U for a crit and
                // 4*U otherwise, and after 0.1 s it is about e^-1.4 ≈ 0.25 of that. Sine and
                // cosine at different rates give a jittery path, with the vertical axis at 60%.
                float shake = (crit ? 12f : 4f) * U * Mathf.Exp(-sinceHit * 14f);
                world.style.translate = new Translate((new Length(Mathf.Sin(elapsed * 90f) * shake)), (new Length(Mathf.Cos(elapsed * 77f) * shake * 0.6f)));
                // The dim pulse only follows a crit and fades linearly from 0.35 to 0 over 0.35 s,
                // so 0.175 s after a crit its opacity is 0.175.
                dim.style.opacity = crit && sinceHit < 0.35f ? 0.35f * (1f - sinceHit / 0.35f) : 0f;
                // The boss keeps bobbing and reacting unless the fight is ending with a kill and
                // 0.5 s have passed since endAt; after that the else branch shatters it once.
                if (!(ending & killed && elapsed >= endAt + 0.5f))
                {
                    float bob = Mathf.Sin(elapsed * 2.2f) * 4f * U;
                    float recoil = Mathf.Exp(-sinceHit * 10f) * (crit ? 26f : 12f) * U;
                    // A hit cuts the height by up to 8% (16% on a crit), and the width is scaled
                    // by the reciprocal, so the sprite's area stays roughly constant.
                    float squash = 1f - 0.08f * Mathf.Exp(-sinceHit * 12f) * (crit ? 2f : 1f);
                    bossWrap.style.translate = new Translate((new Length(-recoil * 0.3f)), (new Length(bob - recoil * 0.5f)));
                    bossWrap.style.scale = new Scale(new Vector2(1f / squash, squash));
                    float flash = Mathf.Clamp01(1f - sinceHit / 0.12f) * (crit ? 0.95f : 0.7f);
                    // In the 0.5 s before the shatter, the white overlay blinks every 0.08 s
                    // between 0.85 and 0.2, and it never drops below the normal hit flash.
                    if (ending & killed && elapsed >= endAt) { flash = Mathf.Max(flash, Mathf.FloorToInt((elapsed - endAt) / 0.08f) % 2 == 0 ? 0.85f : 0.2f); }
                    bossWhite.style.opacity = flash;
                }
                else if (!shattered)
                {
                    // The shattered flag makes sure the pieces, stamp and coins are built only
                    // once.
                    shattered = true;
                    bossWrap.style.display = DisplayStyle.None;
                    shadow.style.display = DisplayStyle.None;
                    // The sprite is cut into a 5x5 grid. Each piece is a clipped box S/5 wide
                    // holding a full-size copy of the texture, shifted back by the piece's offset,
                    // so together the pieces reproduce the boss image.
                    float cell = S / 5f;
                    for (int gridY = 0; gridY < 5; gridY++)
                    {
                        for (int gridX = 0; gridX < 5; gridX++)
                        {
                            var piece = ChatWindowUI.PlaceBox(fxLayer, bx - S / 2f + gridX * cell, by - S / 2f + gridY * cell, cell, cell);
                            piece.style.overflow = Overflow.Hidden;
                            var image = ChatWindowUI.PlaceBox(piece, -gridX * cell, -gridY * cell, S, S);
                            if (bossTex != null) { image.style.backgroundImage = new StyleBackground(bossTex); }
                            float dx = (gridX + 0.5f - 2.5f) * cell;
                            // Each shard flies away from the grid centre (2.5 cells) with up to
                            // ±0.4 rad of random spread, and the -120*U adds an upward kick. The
                            // stored tuple holds the piece, its velocity, a spin of up to ±230
                            // degrees per second, and its birth time.
                            float dir = Mathf.Atan2((gridY + 0.5f - 2.5f) * cell, dx) + ((float)rnd.NextDouble() - 0.5f) * 0.8f;
                            float speed = (120f + (float)rnd.NextDouble() * 200f) * U;
                            shards.Add((piece, new Vector2(Mathf.Cos(dir) * speed, Mathf.Sin(dir) * speed - 120f * U), ((float)rnd.NextDouble() - 0.5f) * 460f, elapsed));
                        }
                    }
                    stampL = ChatWindowUI.AddLabel(over, "격파!", "ff-stamp");
                    stampL.style.left = 0f;
                    stampL.style.width = W;
                    stampL.style.top = by - 90f * U;
                    // The stamp starts at opacity 0 and is faded in by its own block further down,
                    // beginning 0.05 s after the shatter.
                    stampAt = elapsed + 0.05f;
                    stampL.style.opacity = 0f;
                    for (int coinIndex = 0; coinIndex < 18; coinIndex++)
                    {
                        var coin = ChatWindowUI.PlaceBox(fxLayer, bx, by, 26f * U, 26f * U);
                        coin.style.backgroundColor = new Color(0.91f, 0.66f, 0.1f);
                        ChatWindowUI.SetRadius(coin, 13f * U);
                        var face = ChatWindowUI.PlaceBox(coin, 3f * U, 3f * U, 20f * U, 20f * U);
                        face.style.backgroundColor = new Color(1f, 0.85f, 0.29f);
                        ChatWindowUI.SetRadius(face, 10f * U);
                        // -1.5707964 is -π/2, which points straight up because screen y grows
                        // downward; the random spread is ±1.1 rad. Each coin starts 0.1 s after
                        // the shatter, lands on a floor 150–180*U below by, and gets a random spin
                        // phase between 0 and 6.
                        float coinDir = -1.5707964f + ((float)rnd.NextDouble() - 0.5f) * 2.2f;
                        float coinSpeed = (220f + (float)rnd.NextDouble() * 180f) * U;
                        coins.Add((coin, face, new Vector2(Mathf.Cos(coinDir) * coinSpeed, Mathf.Sin(coinDir) * coinSpeed), elapsed + 0.1f, by + (150f + (float)rnd.NextDouble() * 30f) * U, (float)rnd.NextDouble() * 6f));
                    }
                }
                foreach (var shard in shards)
                {
                    float shardAge = elapsed - shard.at;
                    // The offset is v*t + 700*U*t², which is constant downward gravity. Opacity
                    // stays full until an age of 0.5 s and reaches 0 at 1.1 s. Shards stay in the
                    // list after they fade.
                    var offset = new Vector2(shard.vel.x * shardAge, shard.vel.y * shardAge + 700f * U * shardAge * shardAge);
                    shard.el.style.translate = new Translate((new Length(offset.x)), (new Length(offset.y)));
                    shard.el.style.rotate = new Rotate((new Angle(shard.ang * shardAge)));
                    shard.el.style.opacity = Mathf.Clamp01(1f - (shardAge - 0.5f) / 0.6f);
                }
                foreach (var coinFx in coins)
                {
                    float coinAge = elapsed - coinFx.at;
                    // A coin whose start time has not yet come stays invisible.
                    if (coinAge < 0f) { coinFx.box.style.opacity = 0f; continue; }
                    float posX = bx + coinFx.vel.x * coinAge;
                    float posY = by + coinFx.vel.y * coinAge + 620f * U * coinAge * coinAge;
                    // Clamping y at the floor makes a coin stop falling while x keeps moving.
                    // Opacity 1.9 - age keeps the coin fully visible until 0.9 s of age and fades
                    // it out by 1.9 s.
                    if (posY > coinFx.floor) { posY = coinFx.floor; }
                    float spin = Mathf.Abs(Mathf.Cos(coinAge * 10f + coinFx.ph));
                    coinFx.box.style.left = posX - 13f * U;
                    coinFx.box.style.top = posY - 13f * U;
                    // The width follows |cos|, which fakes a spinning coin; the width never drops
                    // below 0.12.
                    coinFx.box.style.scale = new Scale(new Vector2(0.12f + 0.88f * spin, 1f));
                    coinFx.box.style.opacity = Mathf.Clamp01(1.9f - coinAge);
                }
                if (stampL != null)
                {
                    float stampAge = elapsed - stampAt;
                    // The stamp shrinks from 2.6 to 0.92 with an ease-in over 0.18 s, settles to 1
                    // by 0.3 s, and fades in during its first 0.08 s.
                    float stampScale = stampAge < 0.18f ? Mathf.Lerp(2.6f, 0.92f, ChatWindowUI.FfEaseIn(stampAge / 0.18f)) : stampAge < 0.3f ? Mathf.Lerp(0.92f, 1f, (stampAge - 0.18f) / 0.12f) : 1f;
                    stampL.style.opacity = stampAge < 0f ? 0f : Mathf.Clamp01(stampAge / 0.08f);
                    stampL.style.scale = new Scale(new Vector2(stampScale, stampScale));
                    stampL.style.rotate = new Rotate((new Angle(-7f)));
                }
                if (breakL != null)
                {
                    float breakAge = elapsed - breakAt;
                    float breakScale = breakAge < 0.18f ? Mathf.Lerp(1.9f, 0.95f, breakAge / 0.18f) : breakAge < 0.3f ? Mathf.Lerp(0.95f, 1f, (breakAge - 0.18f) / 0.12f) : 1f;
                    breakL.style.scale = new Scale(new Vector2(breakScale, breakScale));
                    breakL.style.rotate = new Rotate((new Angle(-7f)));
                    // The break label stays fully visible for 1.1 s, fades out over 0.4 s, and is
                    // removed once it is older than 1.6 s.
                    breakL.style.opacity = breakAge < 1.1f ? 1f : 1f - Mathf.Clamp01((breakAge - 1.1f) / 0.4f);
                    // For the first 0.45 s the dim layer is borrowed as a white flash fading from
                    // 0.85. After that its color goes back to black, and the crit rule above sets
                    // its opacity.
                    if (breakAge < 0.45f) { dim.style.backgroundColor = Color.white; dim.style.opacity = 0.85f * (1f - breakAge / 0.45f); }
                    else { dim.style.backgroundColor = Color.black; }
                    if (breakAge > 1.6f) { breakL.RemoveFromHierarchy(); breakL = null; }
                }
                (float at, bool crit)? swing = default;
                if (queue.Count > 0) { swing = (queue[0].at, queue[0].c); }
                else if (sinceHit < 0.3f) { swing = (lastHit, lastCrit); }
                if (swing.HasValue)
                {
                    if (!ending || !(elapsed > endAt))
                    {
                        // swingT reaches 0 at 0.24 s before the hit time, so the blow lands
                        // exactly on the hit. From 0 to 0.1 s the pick winds up from +40° to +95°,
                        // by 0.24 s it strikes down to baseAng, and then it dips 6° and fades out
                        // between 0.3 s and 0.52 s.
                        float swingT = elapsed - (swing.Value.at - 0.24f);
                        // This aims the pickaxe from its pivot (PX, PY) at the boss; 57.29578
                        // converts radians to degrees. The -225° offset pairs with the +225° used
                        // for the trail arc in DrawFx.
                        float baseAng = Mathf.Atan2(by + 10f * U - PY, bx - 10f * U - PX) * 57.29578f - 225f;
                        float pickAlpha = 1f;
                        float ang;
                        if (swingT < 0.1f) { ang = baseAng + Mathf.Lerp(40f, 95f, ChatWindowUI.FfEaseOut(swingT / 0.1f)); }
                        else if (swingT < 0.24f) { ang = baseAng + Mathf.Lerp(95f, 0f, ChatWindowUI.FfEaseIn((swingT - 0.1f) / 0.14f)); }
                        else { ang = baseAng - 6f * Mathf.Sin(Mathf.Clamp01((swingT - 0.24f) / 0.1f) * 3.1415927f); pickAlpha = 1f - Mathf.Clamp01((swingT - 0.3f) / 0.22f); }
                        pick.style.display = pickAlpha > 0.01f ? DisplayStyle.Flex : DisplayStyle.None;
                        pick.style.rotate = new Rotate((new Angle(ang)));
                        pick.style.opacity = pickAlpha;
                        // The trail has alpha 1 from 0.17 s to 0.24 s, then falls linearly to 0 at
                        // 0.34 s.
                        float trail = swingT > 0.17f && swingT < 0.34f ? swingT < 0.24f ? 1f : 1f - (swingT - 0.24f) / 0.1f : 0f;
                        bool swingCrit = swing.Value.crit;
                        // The lambda captures this frame's angle, trail and crit values, so a new
                        // delegate is created on every swing frame.
                        canvas.Draw = (Painter2D painter, float width, float height) => { DrawFx(painter, trail, ang, swingCrit); };
                    }
                    else { pick.style.display = DisplayStyle.None; canvas.Draw = drawOverlay ?? (drawOverlay = new Action<Painter2D, float, float>(DrawIdle)); }
                }
                else { pick.style.display = DisplayStyle.None; canvas.Draw = drawOverlay ?? (drawOverlay = new Action<Painter2D, float, float>(DrawIdle)); }
                // The repaint request makes the canvas redraw every frame, even when Draw still
                // holds the same delegate.
                canvas.MarkDirtyRepaint();
                for (int pi = 0; pi < parts.Count; pi++)
                {
                    var particle = parts[pi];
                    particle.life += step;
                    particle.pos += particle.vel * step;
                    // Gravity adds 520*U per second to downward velocity, using the clamped step.
                    particle.vel.y += 520f * U * step;
                    parts[pi] = particle;
                    // The tuple's third item is the particle's lifetime, and the particle is
                    // dropped once its life passes it.
                    if (particle.life > particle.Item3) { parts.RemoveAt(pi); pi--; }
                }
                for (int ni = 0; ni < nums.Count; ni++)
                {
                    var num = nums[ni];
                    float numAge = elapsed - num.at;
                    // A damage number pops from 0.2 to 1.3 (1.6 on a crit) over 0.16 s through
                    // FfBack, then eases back to 1 over the next 0.12 s. It rises 46*U over 0.9 s,
                    // fades between 0.65 s and 1 s, and is removed together with its sh label
                    // after 1 s.
                    float numScale = numAge < 0.16f ? Mathf.Lerp(0.2f, num.crit ? 1.6f : 1.3f, ChatWindowUI.FfBack(numAge / 0.16f)) : Mathf.Lerp(num.crit ? 1.6f : 1.3f, 1f, Mathf.Clamp01((numAge - 0.16f) / 0.12f));
                    float numY = num.oy - ChatWindowUI.FfEaseOut(numAge / 0.9f) * 46f * U;
                    float numAlpha = 1f - Mathf.Clamp01((numAge - 0.65f) / 0.35f);
                    num.lbl.style.left = num.ox - 90f * U;
                    num.lbl.style.width = 180f * U;
                    num.lbl.style.top = numY - 24f * U;
                    num.lbl.style.scale = new Scale(new Vector2(numScale, numScale));
                    num.lbl.style.opacity = numAlpha;
                    if (num.sh != null)
                    {
                        num.sh.style.left = num.ox - 90f * U;
                        num.sh.style.width = 180f * U;
                        // The sh label's offset above the number is multiplied by numScale, so the
                        // gap grows and shrinks as the number pops.
                        num.sh.style.top = numY - 50f * U * numScale;
                        num.sh.style.scale = new Scale(new Vector2(numScale, numScale));
                        num.sh.style.opacity = numAlpha;
                    }
                    if (numAge > 1f) { num.lbl.RemoveFromHierarchy(); num.sh?.RemoveFromHierarchy(); nums.RemoveAt(ni); ni--; }
                }
                // The ghost bar's easing input is 0 at 0.25 s after ghostAt and 1 at 0.7 s. Taking
                // the Max keeps the ghost bar from ever being narrower than the fill.
                float ghostNow = Mathf.Lerp(ghostFrom, shownFrac, ChatWindowUI.FfEaseOut((elapsed - ghostAt - 0.25f) / 0.45f));
                fill.style.width = BW * shownFrac;
                ghost.style.width = BW * Mathf.Max(ghostNow, shownFrac);
                barFlash.style.opacity = sinceHit < 0.12f ? 0.7f : 0f;
                // A non-negative timeStop freezes the clock. During an ending, a non-negative
                // timeLeft replaces the computed remaining time.
                float clock = timeStop >= 0f ? timeStop : elapsed;
                float remain = Mathf.Max(0f, limitSec - clock);
                if (ending && timeLeft >= 0) { remain = timeLeft; }
                // Max(1, limitSec) keeps the divisor at least 1. The label below rounds up, so 0.2
                // s left is shown as 1.
                tfill.style.width = BW * Mathf.Clamp01(remain / Mathf.Max(1, limitSec));
                tlab.text = Mathf.CeilToInt(remain).ToString() + "초";
                comboL.style.opacity = ending && elapsed > endAt ? 0f : 1f;
                float comboScale = sinceHit < 0.12f ? Mathf.Lerp(1.5f, 1f, sinceHit / 0.12f) : 1f;
                comboL.style.scale = new Scale(new Vector2(comboScale, comboScale));
                if (ending && cardAt < 0f)
                {
                    // The result card is scheduled 1.3 s after endAt on a kill, which leaves time
                    // for the shatter at 0.5 s, or 0.35 s after endAt otherwise.
                    if (elapsed >= endAt + (killed ? 1.3f : 0.35f)) { cardAt = elapsed; }
                }
                if (cardAt >= 0f && card == null && elapsed >= cardAt)
                {
                    card = ChatWindowUI.PlaceBox(over, 30f * U, H * 0.72f, W - 60f * U, 104f * U);
                    card.AddToClassList("ff-card");
                    ChatWindowUI.AddLabel(card, line1, "ff-card-t");
                    ChatWindowUI.AddLabel(card, line2, "ff-card-g");
                    ChatWindowUI.AddLabel(card, "눌러서 계속", "ff-card-s");
                    hint.style.display = DisplayStyle.None;
                }
                if (card != null)
                {
                    float cardT = ChatWindowUI.FfEaseOut((elapsed - cardAt) / 0.35f);
                    card.style.opacity = cardT;
                    card.style.translate = new Translate((new Length(0f)), (new Length((1f - cardT) * 60f * U)));
                    // The card fades in and slides up 60*U over 0.35 s, and the overlay closes
                    // itself 2.6 s after the card appears.
                    if (elapsed - cardAt > 2.6f) { Close(); }
                }
            }
            /// <summary>
            /// DrawIdle matches the canvas draw signature and ignores the width and height. It
            /// draws the crit rays and the particles with no swing trail.
            /// </summary>
            internal void DrawIdle(Painter2D p, float w, float h)
            {
                DrawFx(p, 0f, 0f, false);
            }
            internal void DrawFx(Painter2D p, float trail, float ang, bool crit)
            {
                // DrawFx recomputes sinceHit from the clock itself, so the idle delegate needs no
                // captured values.
                float sinceHit = Time.realtimeSinceStartup - t0 - lastHit;
                if (lastCrit && sinceHit < 0.28f)
                {
                    // The fixed seed gives the 26 rays the same directions and lengths every
                    // frame, so the burst holds still while it fades over 0.28 s.
                    var seeded = new System.Random(5);
                    p.lineWidth = 3f * U;
                    p.strokeColor = new Color(1f, 0.95f, 0.69f, 0.85f * (1f - sinceHit / 0.28f));
                    for (int ray = 0; ray < 26; ray++)
                    {
                        float dir = (float)seeded.NextDouble() * 3.1415927f * 2f;
                        float inner = (70f + (float)seeded.NextDouble() * 40f) * U;
                        float outer = (240f + (float)seeded.NextDouble() * 120f) * U;
                        p.BeginPath();
                        p.MoveTo(new Vector2(bx + Mathf.Cos(dir) * inner, by + Mathf.Sin(dir) * inner));
                        p.LineTo(new Vector2(bx + Mathf.Cos(dir) * outer, by + Mathf.Sin(dir) * outer));
                        p.Stroke();
                    }
                }
                if (trail > 0.01f)
                {
                    p.lineWidth = (crit ? 18f : 11f) * U;
                    p.lineCap = LineCap.Round;
                    p.strokeColor = crit ? new Color(1f, 0.89f, 0.48f, 0.55f * trail) : new Color(1f, 1f, 1f, 0.55f * trail);
                    p.BeginPath();
                    // The trail is a 32° clockwise arc starting at 225 + ang at radius 1.02*PL
                    // around the pickaxe pivot, so it follows the pick's head.
                    p.Arc(new Vector2(PX, PY), PL * 1.02f, Angle.Degrees(225f + ang), Angle.Degrees(225f + ang + 32f), ArcDirection.Clockwise);
                    p.Stroke();
                }
                foreach (var particle in parts)
                {
                    float lifeFrac = particle.life / particle.Item3;
                    // Over its life a particle shrinks to 40% of its dot size while its alpha
                    // falls to 0.
                    float size = particle.dot * (1f - lifeFrac * 0.6f);
                    p.fillColor = new Color(particle.col.r, particle.col.g, particle.col.b, 1f - lifeFrac);
                    ChatWindowUI.FxRect(p, particle.pos.x - size / 2f, particle.pos.y - size / 2f, size, size);
                    p.Fill();
                }
            }
        }
        /// <summary>
        /// Shared state for the craft quantity dialog: the buttons and the text field change qty
        /// and then call Refresh, which keeps the field and both text lines in step.
        /// </summary>
        private sealed class CraftDialogClosure
        {
            public int qty;
            public int maxN;
            public TextField field;
            public CraftRow row;
            public Label costLine;
            public Label leftLine;
            public ChatWindowUI owner;
            public string id;
            internal void Refresh()
            {
                // The floor of 1 is applied before the cap, so if maxN is below 1, qty ends up
                // equal to maxN.
                if (qty < 1) { qty = 1; }
                if (qty > maxN) { qty = maxN; }
                // Writing without notify avoids re-entering OnQtyChanged, and skipping an equal value
                // leaves the user's typing alone.
                if (field.value != qty.ToString()) { field.SetValueWithoutNotify(qty.ToString()); }
                // Cost is the per-item ore count times qty. For example, oreN 3 and qty 4 give 12,
                // and with have 20 the left line shows 8. The limit note appears only when row.cap
                // is above 0.
                int oreCost = row.oreN * qty;
                string oreName = Items.NameOf(row.oreId);
                costLine.text = "드는 것   " + oreName + " " + oreCost.ToString("N0") + "개   (하나에 " + row.oreN.ToString() + "개)";
                leftLine.text = "만들고 나면 " + oreName + " " + (row.have - oreCost).ToString("N0") + "개 남습니다" + (row.cap > 0 ? " · 한도까지 " + maxN.ToString() + "개" : "");
                leftLine.style.color = new Color(0.11f, 0.6f, 0.29f);
            }
            internal void Dec()
            {
                qty--;
                Refresh();
            }
            internal void Inc()
            {
                qty++;
                Refresh();
            }
            internal void Max()
            {
                qty = maxN;
                Refresh();
            }
            internal void OnQtyChanged(ChangeEvent<string> e)
            {
                int parsed;
                // Text that does not parse, such as empty input, letters or a value beyond int
                // range, is ignored, and both qty and the field stay as they were. A parsed value
                // is clamped and written back by Refresh.
                if (int.TryParse(e.newValue, out parsed))
                {
                    qty = parsed;
                    Refresh();
                }
            }
            internal void Craft()
            {
                // The count is copied before ClosePop, and CraftGo receives that copy.
                int count = qty;
                owner.ClosePop();
                owner.CraftGo(id, count);
            }
        }
        /// <summary>
        /// The same quantity-dialog pattern for fusing: each output uses need of the item, and have
        /// is the current stock used for the remaining count.
        /// </summary>
        private sealed class FuseDialogClosure
        {
            public int qty;
            public int maxN;
            public TextField field;
            public Label costLine;
            public string id;
            public int need;
            public Label leftLine;
            public int have;
            public ChatWindowUI owner;
            internal void Refresh()
            {
                if (qty < 1) { qty = 1; }
                if (qty > maxN) { qty = maxN; }
                // As in the craft dialog, writing without notify and skipping an equal value keeps
                // Refresh from re-entering OnQtyChanged.
                if (field.value != qty.ToString()) { field.SetValueWithoutNotify(qty.ToString()); }
                costLine.text = "드는 것   " + Items.NameOf(id) + " " + (need * qty).ToString("N0") + "개   → 장비 " + qty.ToString("N0") + "개";
                // The bag-capacity note is added only when qty is above 400.
                leftLine.text = "조합하고 나면 " + (have - need * qty).ToString("N0") + "개 남습니다" + (qty > 400 ? " · 가방이 500칸에 닿으면 거기서 멈춰요" : "");
                leftLine.style.color = new Color(0.11f, 0.6f, 0.29f);
            }
            internal void Dec()
            {
                qty--;
                Refresh();
            }
            internal void Inc()
            {
                qty++;
                Refresh();
            }
            internal void Max()
            {
                qty = maxN;
                Refresh();
            }
            internal void OnQtyChanged(ChangeEvent<string> e)
            {
                int parsed;
                if (int.TryParse(e.newValue, out parsed))
                {
                    qty = parsed;
                    Refresh();
                }
            }
            internal void Fuse()
            {
                // n is a local copy, so the callbacks passed to FuseFx use the confirmed quantity.
                // That callback runs the fuse through Act and then reopens the forge.
                int n = qty;
                owner.ClosePop();
                owner.FuseFx(id, n, () => owner.Act(() => owner._chat.Fuse(id, n), () => owner.OpenForge()));
            }
        }
        /// <summary>
        /// Holds the cell size, the row and stats containers and the action for building an
        /// ascension card; its methods append elements to those containers.
        /// </summary>
        private sealed class AscCardClosure
        {
            public float cs;
            public VisualElement row;
            public VisualElement stats;
            public bool can;
            public Action go;
            internal VisualElement AddCell(VisualElement cell)
            {
                cell.AddToClassList("asc2-cell");
                // Each cell is cs + 6 on each side, and the added cell is returned so the caller
                // can fill it.
                cell.style.width = cs + 6f;
                cell.style.height = cs + 6f;
                row.Add(cell);
                return cell;
            }
            internal void AddStat(string v, string k, Color? col = null)
            {
                var stat = new VisualElement();
                stat.AddToClassList("asc2-stat");
                var valueLabel = new Label(v);
                valueLabel.AddToClassList("asc2-stat-v");
                if (col.HasValue) { valueLabel.style.color = col.Value; }
                stat.Add(valueLabel);
                var keyLabel = new Label(k);
                keyLabel.AddToClassList("asc2-stat-k");
                stat.Add(keyLabel);
                stats.Add(stat);
            }
            internal void TryGo()
            {
                // go is invoked only when can is true; otherwise the tap does nothing.
                if (can) { go.Invoke(); }
            }
        }
    }
}
