/*
 * Animates two full-screen effects frame by frame, and provides small callback holders for confirm
 * buttons, notification settings and pet sorting. AscendFxRun.Tick turns capped real time into a
 * timeline t, which pauses during hit-stop. At 0.3 s it fires the send callback, then waits for
 * the owner's result, applies it once and honours skip requests. It then rewrites every effect
 * element's style from t. The confirm, chip and toggle holders each keep the values one button
 * needs, so the callback can close the effect or write PlayerPrefs and rebuild the owner's view.
 * HatchFxRun keeps the hatching effect's state, and its members cover random helpers, reveal
 * timing, skipping, teardown and carving holes into the rock texture.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;
using Color = UnityEngine.Color;
using Image = UnityEngine.UIElements.Image;

namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class AscendFxRun
        {
            /// <summary>
            /// Each call advances the timeline by at most one capped frame of real time and then
            /// restyles the effect from the new t. Only the shake offsets and the lists fed to Step
            /// carry anything between frames.
            /// </summary>
            internal void Tick()
            {
                // Once the overlay no longer has a panel, the effect tears itself down before it
                // reads any layout.
                if (over.panel == null)
                {
                    Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // The cap keeps a stall from jumping the animation. If 0.5 s of real time has
                // passed since the last call, the timeline still moves only 0.05 s.
                float step = Mathf.Min(0.05f, now - lastReal);
                // lastReal is updated even during hit-stop, so frozen real time is not replayed as
                // a large step once the stop ends.
                lastReal = now;
                // While real time is before stopUntil, dt is zero. The timeline freezes but the
                // frame is still drawn.
                float dt = ((now < stopUntil) ? 0f : step);
                // The sent flag makes the request callback fire a single time, on the first frame
                // t reaches 0.3 s. A null send is skipped.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }
                // From just before RevealAt(), while _ascGot is still false, wait collects timeline
                // seconds. Past 6 s the effect gives up through Close.
                if (!owner._ascGot && t + dt >= RevealAt() - 0.05f)
                {
                    // wait only grows while dt is non-zero, so hit-stop does not count toward the
                    // 6 s limit. After 0.3 s of waiting the caption switches to its longer text.
                    wait += dt;
                    if (wait > 6f)
                    {
                        Close();
                        return;
                    }
                }
                // ApplyResult runs only once _ascGot is set and only while built is false.
                if (owner._ascGot && !built)
                {
                    ApplyResult();
                }
                // A skip request is consumed only after built. It jumps only if t is still before
                // ButtonsAt().
                if (skipReq && built)
                {
                    skipReq = false;
                    if (t < ButtonsAt())
                    {
                        // Jumping to ButtonsAt() clears every particle, flash and shake and drops
                        // hit-stop. dt becomes 0 so this frame adds no further time.
                        t = ButtonsAt();
                        parts.Clear();
                        confs.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        dt = 0f;
                        // The "skip" marker is read further down, where it forces non-banner UI
                        // children straight to full opacity.
                        fired.Add("skip");
                    }
                }
                // prev keeps the previous time, so Step receives the interval from prev to t and the
                // delta dt.
                float prev = t;
                t += dt;
                Step(prev, t, dt);
                // The spin rate is 0.4 + 2.2 × charge per timeline second. At a charge of 0.5 it
                // turns 1.5 units per second.
                rot += dt * (0.4f + 2.2f * ChatWindowUI.AscendCharge(t));
                // Time and Step have already advanced by this point, so an overlay that is not
                // laid out yet still progresses and is only left unstyled.
                Rect area = over.layout;
                float W = area.width;
                float H = area.height;
                // Before the first layout pass the width is zero, and every position below would
                // be wrong, so styling waits for a real size.
                if (W <= 0f)
                {
                    return;
                }
                float shakeX = 0f;
                float shakeY = 0f;
                float gather;
                float charge;
                float itemY;
                float fadeIn;
                bool failRevealed;
                bool shattered;
                bool showPrism;
                float pedAlpha;
                float flashAlpha;
                Color flashColor;
                int gathered;
                float shakeFrac;
                // Each shake is (strength, start, duration). shakeFrac is its 0–1 progress, and the offset
                // fades linearly to zero at the end. Each axis takes its own RandSigned() sample.
                foreach ((float, float, float) shake in shakes)
                {
                    shakeFrac = (t - shake.Item2) / shake.Item3;
                    if (shakeFrac >= 0f && shakeFrac < 1f)
                    {
                        shakeX += RandSigned() * 2f * shake.Item1 * (1f - shakeFrac);
                        shakeY += RandSigned() * 2f * shake.Item1 * (1f - shakeFrac);
                    }
                }
                // The camera offset centres a 380 × 640 stage in the overlay and then adds the
                // shake. For W = 1080 the x offset is 540 − 190 = 350 before shake.
                cam.style.translate = new Translate(W / 2f - 190f + shakeX, H / 2f - 320f + shakeY);
                gather = GatherProgress(t);
                charge = ChatWindowUI.AscendCharge(t);
                itemY = ItemY(t);
                fadeIn = ChatWindowUI.FK(t, 0f, 0.4f);
                // failRevealed means the result failed and RevealAt() is reached. shattered means the failure is past
                // ShatterAt(). showPrism keeps the prism visible until a success reaches BurstAt() or a failure
                // reaches ShatterAt().
                failRevealed = built && !ok && t >= RevealAt();
                shattered = built && !ok && t >= ShatterAt();
                showPrism = !(built && ok && t >= BurstAt()) && !shattered;
                // Opacity is a base of 0.2, plus 0.3 per unit of charge, plus up to 0.15 after the
                // burst, plus 0.5 that fades out with fadeIn. With charge 0 and before the burst,
                // it goes from 0.7 at fadeIn 0 to 0.2 at fadeIn 1.
                dim.style.opacity = 0.2f + 0.3f * charge + ((built && t >= BurstAt()) ? (0.15f * ChatWindowUI.FK(t, BurstAt(), 0.5f)) : 0f) + 0.5f * (1f - fadeIn);
                // Pedestals fade out over 0.35 s from BurstAt(). They stay fully visible until built.
                pedAlpha = (built ? (1f - ChatWindowUI.FK(t, BurstAt(), 0.35f)) : 1f);
                StyleEnum<DisplayStyle> oreDisplay;
                for (int i = 0; i < NM; i++)
                {
                    float beat = beats[i];
                    // windUp ramps up in the 0.4 s before this beat, and absorb runs 0.22 s from the beat.
                    // The material shrinks from 50 to 25 and fades as absorb goes 0 to 1.
                    float windUp = ChatWindowUI.FK(t, beat - 0.4f, 0.4f);
                    float absorb = ChatWindowUI.FK(t, beat, 0.22f);
                    float pedY = PedY(i, t);
                    // The pedestal glow stays at full strength until 0.1 s after its beat, then
                    // drops to 0.35 over 0.5 s.
                    float pedGlowAlpha = 0.35f + 0.65f * (1f - ChatWindowUI.FK(t, beat + 0.1f, 0.5f));
                    
                    // A pedestal and its shadow always share the same opacity.
                    pedEl[i].style.opacity = pedSh[i].style.opacity = pedAlpha;
                    pedGlow[i].style.unityBackgroundImageTintColor = ChatWindowUI.WithA(PINK, 0.45f * pedGlowAlpha * fadeIn * pedAlpha);
                    // Material, glow and white overlay are hidden once absorb reaches 1.
                    matEl[i].style.display = matGlow[i].style.display = matWhite[i].style.display = (absorb < 1f) ? DisplayStyle.Flex : DisplayStyle.None;
                    if (absorb < 1f)
                    {
                        // As an example, at absorb 0.5 the material is 50 × 0.75 = 37.5 px and
                        // stays centred on the pedestal.
                        float matSize = 50f * (1f - absorb * 0.5f);
                        ChatWindowUI.FxPlace(matEl[i], peds[i].x - matSize / 2f, pedY - matSize / 2f, matSize, matSize);
                        matEl[i].style.opacity = (1f - absorb) * fadeIn;
                        ChatWindowUI.FxPlace(matWhite[i], peds[i].x - matSize / 2f, pedY - matSize / 2f, matSize, matSize);
                        // The white overlay rises to 0.28 during wind-up, and absorb then takes
                        // over. At windUp 1 and absorb 0.5 it is 0.14 + 0.25 = 0.39.
                        matWhite[i].style.opacity = 0.28f * windUp * (1f - absorb) + 0.5f * absorb;
                        float glowSize = 88f;
                        ChatWindowUI.FxPlace(matGlow[i], peds[i].x - glowSize / 2f, pedY - glowSize / 2f, glowSize, glowSize);
                        matGlow[i].style.unityBackgroundImageTintColor = ChatWindowUI.WithA(matC, (0.45f + 0.35f * windUp) * (1f - absorb) * fadeIn);
                    }
                }
                // After the shatter the halo fades out over 0.3 s. In every other case it keeps
                // full strength.
                float haloFade = shattered ? (1f - ChatWindowUI.FK(t, ShatterAt(), 0.3f)) : 1f;
                // The halo gets zero size when neither showPrism nor shattered holds.
                float haloSize = (70f + 80f * gather + 40f * charge) * 2f * ((showPrism || shattered) ? 1f : 0f);
                ChatWindowUI.FxPlace(this.halo, 190f - haloSize / 2f, itemY - haloSize / 2f, haloSize, haloSize);
                // Normally the halo is the material colour, lightened toward white by up to 60%
                // with charge. After a failed reveal it blends over 0.3 s from light pink toward a
                // red tone.
                Color haloColor = failRevealed ? Color.Lerp(Color.Lerp(PINKL, Color.white, charge * 0.6f), new Color(1f, 0.47f, 0.5f), ChatWindowUI.FK(t, RevealAt(), 0.3f)) : Color.Lerp(this.matC, Color.white, charge * 0.6f);
                this.halo.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(haloColor, Mathf.Min(1f, (0.3f + 0.5f * gather + 0.35f * charge) * haloFade));
                this.prBox.style.display = (showPrism ? DisplayStyle.Flex : DisplayStyle.None);
                if (showPrism)
                {
                    // High-frequency jitter grows with charge. After a failure it gains up to 3 more
                    // over 0.6 s.
                    float jitter = (charge * 2.2f + (failRevealed ? (ChatWindowUI.FK(t, RevealAt(), 0.6f) * 3f) : 0f)) * Mathf.Sin(t * 70f);
                    float tilt = Mathf.Sin(t * 0.9f) * 3.4f + jitter * 0.23f;
                    // On success, burstRamp climbs from 0 at RevealAt() to 1 at BurstAt() and
                    // brightens prHot. On failure it stays 0.
                    float burstRamp = (built && ok) ? ChatWindowUI.FK(t, RevealAt(), BurstAt() - RevealAt()) : 0f;
                    // The prism follows the item height offset by 214 px, and only 60% of the
                    // jitter moves it sideways.
                    this.prBox.style.translate = new Translate(jitter * 0.6f, itemY - 214f);
                    this.prBox.style.rotate = new Rotate(tilt);
                    this.prBox.style.opacity = fadeIn;
                    // The dark overlay on the prism fades out as gather approaches 1.
                    this.prDark.style.unityBackgroundImageTintColor = new Color(0.05f, 0.063f, 0.14f, 0.72f * (1f - gather));
                    float pulse = 0.6f + 0.4f * Mathf.Sin(t * (10f + 20f * charge));
                    if (failRevealed)
                    {
                        // The blink alternates with sin(t × 38), which is about six on/off cycles
                        // per timeline second.
                        bool blinkOn = Mathf.Sin(t * 38f) > 0f;
                        this.prHot.style.unityBackgroundImageTintColor = new Color(1f, 0.36f, 0.42f, (blinkOn ? 0.55f : 0.18f) * (0.4f + 0.6f * ChatWindowUI.FK(t, RevealAt(), 0.6f)));
                    }
                    else
                    {
                        // The white highlight is capped at 0.85, so a full charge and burst
                        // together cannot turn it opaque.
                        this.prHot.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, Mathf.Min(0.85f, 0.3f * charge * pulse + 0.32f * burstRamp));
                    }
                }
                // When shards is null, shard animation is skipped entirely.
                if (this.shards != null)
                {
                    // Shard time counts from ShatterAt(). Shards fade between 0.5 and 1 s and hide at 0,
                    // and they fall with 380·since² px.
                    float since = t - ShatterAt();
                    float shardAlpha = 1f - ChatWindowUI.FK(since, 0.5f, 0.5f);
                    foreach (ChatWindowUI.FxShard shard in this.shards)
                    {
                        shard.el.style.display = ((shardAlpha > 0f) ? DisplayStyle.Flex : DisplayStyle.None);
                        if (!(shardAlpha <= 0f))
                        {
                            // The spread eases from 40 px to 240 px over the first 0.9 s after the
                            // shatter.
                            float spread = 40f + 200f * ChatWindowUI.FOut(ChatWindowUI.FK(since, 0f, 0.9f));
                            shard.el.style.opacity = shardAlpha;
                            shard.el.style.translate = new Translate(shard.vx * spread, shard.vy * spread + 380f * since * since);
                            // Rotation is w × 3 × since, treated as radians and converted to
                            // degrees with 180/π.
                            shard.el.style.rotate = new Rotate(shard.w * 3f * since * 57.29578f);
                        }
                    }
                }
                // The cone glow shows on success only, from RevealAt() until 0.1 s past BurstAt().
                if (built && ok && t >= RevealAt() && t < BurstAt() + 0.1f)
                {
                    float coneAlpha = ChatWindowUI.FK(t, RevealAt(), 0.18f);
                    float coneGrow = ChatWindowUI.FK(t, RevealAt(), BurstAt() - RevealAt());
                    float coneSize = (50f + 70f * coneGrow) * 2f;
                    // The cone glow is centred at (190, 310) and grows from 100 px to 240 px
                    // across the reveal-to-burst window.
                    ChatWindowUI.FxPlace(this.coneGlow, 190f - coneSize / 2f, 310f - coneSize / 2f, coneSize, coneSize);
                    this.coneGlow.style.opacity = 1f;
                    this.coneGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(CYANL, 0.6f * coneAlpha);
                }
                else
                {
                    this.coneGlow.style.opacity = 0f;
                }
                // After the burst a success shows the pillar, glow and item, a non-legendary
                // failure drops the ore, and a legendary failure shows neither.
                if (built && t >= BurstAt())
                {
                    float since = t - BurstAt();
                    Vector2 center = new Vector2(190f, 300f);
                    if (ok)
                    {
                        float pillarAlpha = ChatWindowUI.FK(since, 0f, 0.4f) * (0.75f + 0.25f * Mathf.Sin(t * 4f));
                        // The pillar starts 300 px above the stage and is center.y + 340 = 640 px
                        // tall, so it extends 340 px below the centre.
                        ChatWindowUI.FxPlace(this.pillar, center.x - 80f, -300f, 160f, center.y + 340f);
                        this.pillar.style.opacity = pillarAlpha * 0.7f;
                        this.pillar.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(CYANL, 0.7f);
                        ChatWindowUI.FxPlace(this.revGlow, center.x - 190f, center.y - 190f, 380f, 380f);
                        this.revGlow.style.opacity = ChatWindowUI.FK(since, 0f, 0.4f);
                        this.revGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Color.Lerp(CYANL, Color.white, 0.2f), 0.6f);
                        float rise = ChatWindowUI.FK(since, 0.04f, 0.6f);
                        // Scale pops from 0.2 to 1.2 over the first 55% of rise, then settles back
                        // to 1. For example, itemSize peaks at 132 × 1.2 = 158.4.
                        float pop = ((rise < 0.55f) ? Mathf.Lerp(0.2f, 1.2f, ChatWindowUI.FOut(rise / 0.55f)) : Mathf.Lerp(1.2f, 1f, ChatWindowUI.FSmooth((rise - 0.55f) / 0.45f)));
                        // The gentle ±4 px bob only starts after 0.8 s, once the pop has settled.
                        float bob = ((since > 0.8f) ? (Mathf.Sin(t * 2.4f) * 4f) : 0f);
                        float itemSize = 132f * pop;
                        ChatWindowUI.FxPlace(this.revAura, center.x - itemSize * 0.85f, center.y + bob - itemSize * 0.85f, itemSize * 1.7f, itemSize * 1.7f);
                        this.revAura.style.opacity = rise;
                        this.revAura.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(CYANL, 0.75f);
                        this.revItem.style.display = DisplayStyle.Flex;
                        ChatWindowUI.FxPlace(this.revItem, center.x - itemSize / 2f, center.y + bob - itemSize / 2f, itemSize, itemSize);
                        this.revItem.style.rotate = new Rotate(Mathf.Sin(t * 1.3f) * 2.3f);
                    }
                    else if (!leg)
                    {
                        float fall = ChatWindowUI.FK(since, 0f, 0.8f);
                        // The ore drops from 120 px above the centre to the centre, eased by
                        // FBounce.
                        float oreY = Mathf.Lerp(center.y - 120f, center.y, ChatWindowUI.FBounce(fall));
                        IStyle oreStyle = this.oreEl.style;
                        this.oreSh.style.display = oreDisplay = DisplayStyle.Flex;
                        oreStyle.display = oreDisplay;
                        ChatWindowUI.FxPlace(this.oreEl, center.x - 32f, oreY - 32f, 64f, 64f);
                        // The shadow widens from 22 px to 44 px as the ore falls, and darkens with
                        // fall.
                        float shadowW = 44f * (0.5f + 0.5f * fall);
                        ChatWindowUI.FxPlace(oreSh, center.x - shadowW / 2f, center.y + 29f, shadowW, 10f);
                        this.oreSh.style.opacity = fall;
                        ChatWindowUI.FxPlace(revGlow, center.x - 70f, center.y - 70f, 140f, 140f);
                        this.revGlow.style.opacity = ChatWindowUI.FK(since, 0.5f, 0.6f) * (0.8f + 0.2f * Mathf.Sin(t * 3f));
                        this.revGlow.style.unityBackgroundImageTintColor = new Color(0.78f, 0.75f, 1f, 0.4f);
                    }
                }
                // Each flash is (colour, peak, start, duration). Only the strongest flash active
                // this frame is drawn, in its own colour.
                flashAlpha = 0f;
                flashColor = Color.white;
                foreach ((Color, float, float, float) fl in flashes)
                {
                    float frac = (t - fl.Item3) / fl.Item4;
                    if (!(frac < 0f) && !(frac > 1f))
                    {
                        // Alpha rises over the first 10% of the flash and falls linearly over the
                        // remaining 90%. With a peak of 1 and frac 0.55, alpha is 1 − 0.45 / 0.9 =
                        // 0.5.
                        float alpha = fl.Item2 * ((frac < 0.1f) ? (frac / 0.1f) : (1f - (frac - 0.1f) / 0.9f));
                        if (alpha > flashAlpha)
                        {
                            flashAlpha = alpha;
                            flashColor = fl.Item1;
                        }
                    }
                }
                flash.style.backgroundColor = flashColor;
                flash.style.opacity = flashAlpha;
                gathered = 0;
                // gathered counts beats that are at least 0.25 s behind, which gives the "gathered / NM"
                // progress in the caption.
                for (int i = 0; i < NM; i++)
                {
                    if (t >= beats[i] + 0.25f)
                    {
                        gathered++;
                    }
                }
                // The caption is empty for the first 0.5 s and shows progress until 0.3 s after
                // the last beat. It then reads the bending text until built and BurstAt(), and is
                // blank after that.
                SetCaption((t < 0.5f) ? "" : ((t < beats[NM - 1] + 0.3f) ? ((tae ? "아티팩트의 빛을 월장석에 모은다  " : (craft ? "프리즘 원석의 빛을 모은다  " : (leg ? "전설의 빛을 프리즘에 모은다  " : "신화의 빛을 프리즘에 모은다  "))) + gathered.ToString() + " / " + NM.ToString()) : ((!built || t < BurstAt()) ? ((!owner._ascGot && wait > 0.3f) ? "빛이 꺾인다… 거의 다 됐어요" : "빛이 꺾인다…") : "")));
                ((VisualElement)cap).style.top = (StyleLength)(H - 64f);
                ((VisualElement)cap).style.left = (StyleLength)((W - 240f) / 2f);
                ((VisualElement)cap).style.right = StyleKeyword.Auto;
                // The fired set makes ShowResult and AddButtons run once each, even if t later passes their
                // times again.
                if (built && t >= CardAt() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    ShowResult();
                }
                if (built && t >= ButtonsAt() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    AddButtons();
                }
                // Only children whose userData is a float are animated, and that float is their
                // start delay. Other children are left as they are.
                foreach (VisualElement child in ui.Children())
                {
                    object obj = child.userData;
                    float delay;
                    float appear;
                    if (obj is float dataDelay)
                    {
                        delay = dataDelay;
                        // Button rows fade in over 0.26 s, faster than the 0.4 s used for other
                        // elements.
                        appear = ChatWindowUI.FK(t, delay, child.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                        if (child.ClassListContains("asc-banner"))
                        {
                            float bannerIn = ChatWindowUI.FK(t, delay + 0.1f, 0.4f);
                            // The banner is fully opaque by the time bannerIn reaches 0.7. At
                            // bannerIn 0.35 its opacity is 0.5.
                            child.style.opacity = Mathf.Clamp01(bannerIn / 0.7f);
                            // The banner slams in from 2.2× scale to 0.95× over 70% of bannerIn, then
                            // settles at 1×.
                            float scale = ((bannerIn < 0.7f) ? Mathf.Lerp(2.2f, 0.95f, bannerIn / 0.7f) : Mathf.Lerp(0.95f, 1f, (bannerIn - 0.7f) / 0.3f));
                            child.style.scale = new Scale(new Vector2(scale, scale));
                            child.style.rotate = new Rotate(-3f * ChatWindowUI.FK(bannerIn, 0f, 0.7f));
                        }
                        else
                        {
                            if (fired.Contains("skip"))
                            {
                                appear = 1f;
                            }
                            child.style.opacity = appear;
                            // Non-banner children slide up from 10 px below as
                            // they fade in.
                            child.style.translate = new Translate(0f, 10f * (1f - ChatWindowUI.FOut(appear)));
                        }
                    }
                }
                ((VisualElement)skipTip).style.opacity = ((built && t >= ButtonsAt()) ? 0f : 1f);
                // The canvases are marked for repaint every frame, so their draw callbacks run
                // again with the current state.
                backCv.MarkDirtyRepaint();
                crackCv.MarkDirtyRepaint();
                coneCv.MarkDirtyRepaint();
                raysCv.MarkDirtyRepaint();
                frontCv.MarkDirtyRepaint();
                confCv.MarkDirtyRepaint();
            }
        }
        /// <summary>
        /// Holds the index and the running effect, so a button callback can end the effect and then
        /// confirm the legendary upgrade for that index.
        /// </summary>
        private sealed class LegendUpConfirm
        {
            public int at;

            public ChatWindowUI.AscendFxRun fx;

            /// <summary>
            /// Close runs before the index is passed to owner.
            /// </summary>
            internal void Confirm()
            {
                fx.Close();
                fx.owner.ConfirmLegendUp(at);
            }
        }
        /// <summary>
        /// Same pattern as the other confirm holders: it closes the effect first, then passes its
        /// stored index to ConfirmTaecho.
        /// </summary>
        private sealed class TaechoConfirm
        {
            public int at;

            public ChatWindowUI.AscendFxRun fx;

            internal void Confirm()
            {
                fx.Close();
                fx.owner.ConfirmTaecho(at);
            }
        }
        /// <summary>
        /// Button callback holder for the ascend confirmation. Close runs before ConfirmAscend
        /// receives the stored index.
        /// </summary>
        private sealed class AscendConfirm
        {
            public int at;

            public ChatWindowUI.AscendFxRun fx;

            internal void Confirm()
            {
                fx.Close();
                fx.owner.ConfirmAscend(at);
            }
        }
        /// <summary>
        /// Shares the current minimum setting and the chip container across every chip that AddChip
        /// builds for the notification settings view.
        /// </summary>
        private sealed class NotifySettingsScope
        {
            public int cur;
            public ChatWindowUI owner;
            public VisualElement chips;
            internal void AddChip(int v, string label, Color? col)
            {
                NotifyChip chip = new NotifyChip();
                chip.scope = this;
                chip.v = v;
                // b marks the chip whose value matches the current setting. It is both styled as
                // "on" and, if coloured, filled.
                bool b = cur == chip.v;
                // A separate NotifyChip is created for each button, so each click callback carries
                // its own value.
                Button d = new Button(chip.Select);
                d.text = label;
                d.AddToClassList("nt-chip");
                if (b)
                {
                    d.AddToClassList("nt-chip-on");
                }
                // A selected coloured chip gets the colour as its background with white text. An
                // unselected one uses the colour for its text only.
                if (col.HasValue)
                {
                    if (b)
                    {
                        d.style.backgroundColor = col.Value;
                        d.style.color = Color.white;
                    }
                    else
                    {
                        d.style.color = col.Value;
                    }
                }
                chips.Add(d);
            }

            /// <summary>
            /// Forwards the preview request to the owner, so a settings button can use this method
            /// as its callback.
            /// </summary>
            internal void Preview()
            {
                owner.NotifyPreview();
            }
        }
        private sealed class NotifyChip
        {
            public int v;
            public ChatWindowUI.NotifySettingsScope scope;
            /// <summary>
            /// Stores the chosen minimum and saves it right away. It then reopens the settings
            /// view, so the chips are rebuilt with the new highlight.
            /// </summary>
            internal void Select()
            {
                PlayerPrefs.SetInt(PrefNotifyMin, v);
                PlayerPrefs.Save();
                scope.owner.OpenNotifySettings();
            }
        }
        private sealed class NotifyToggle
        {
            /// <summary>
            /// Only Item1 is read here, as the id in the preference key.
            /// </summary>
            public (string, string, string, Color32) kk;
            public ChatWindowUI.NotifySettingsScope scope;
            /// <summary>
            /// Flips the stored flag for this type under "talleno.notify." + id, based on its
            /// current NotifyOn state.
            /// </summary>
            internal void Toggle()
            {
                PlayerPrefs.SetInt("talleno.notify." + kk.Item1, (ChatWindowUI.NotifyOn(kk.Item1) ? 0 : 1));
                PlayerPrefs.Save();
                // The view is rebuilt after saving, so the toggle shows the new state.
                scope.owner.OpenNotifySettings();
            }
        }
        /// <summary>
        /// Orders pets with the pet matching rep first, then active pets, then inactive pets.
        /// Within a group, higher r comes first, then higher lv.
        /// </summary>
        private sealed class PetSorter
        {
            public string rep;
            internal int Group(PetRow x)
            {
                if (!(x.u == rep))
                {
                    if (!x.active)
                    {
                        return 2;
                    }
                    return 1;
                }
                return 0;
            }
            internal int Compare(PetRow x, PetRow y)
            {
                // For example, two active non-rep pets with r 3 and 5 compare as 5 − 3 = 2, so the
                // r 5 pet sorts before the r 3 pet.
                return (Group(x) != Group(y)) ? (Group(x) - Group(y)) : ((y.r != x.r) ? (y.r - x.r) : (y.lv - x.lv));
            }
        }
        private sealed partial class HatchFxRun
        {
            public VisualElement stage;
            public System.Random rnd;
            public List<FxP> parts;
            /// <summary>
            /// now is the hatch effect's timeline position. AddParticle stamps each new particle
            /// with it, and OnSkip moves it forward.
            /// </summary>
            public float now;
            public float TC2;
            /// <summary>
            /// wait is added straight into RevealAt(), so growing it pushes the reveal later.
            /// </summary>
            public float wait;
            /// <summary>
            /// Set by the first Close, which makes any later Close call return at once.
            /// </summary>
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public ChatWindowUI owner;
            /// <summary>
            /// Textures created for the effect are collected here so Close can destroy them.
            /// </summary>
            public List<Texture2D> made;
            public HatchResult res;
            public float t0;
            public List<(float x, float y, float vx, float vy, float t0, float sz, float spin, Color col)> chips;
            public List<(float x, float y, float vx, float vy, float t0, float r)> dust;
            public List<(float a, float t0, float d)> shakes;
            public float stopUntil;
            public bool rocksDown;
            public VisualElement rock;
            public VisualElement shardBox;
            public List<(VisualElement el, float vx, float vy, float ang)> rockShards;
            public VisualElement pick;
            public float TCrumble;
            public Texture2D rockT;
            public int RW;
            public float BW;
            public int RH;
            public float BH;
            /// <summary>
            /// rockPx is the RW × RH pixel buffer of rockT. CarveRock edits it and uploads it back.
            /// </summary>
            public Color32[] rockPx;
            public float TGlow;
            public bool revealed;
            public float TC1;
            public float lastReal;
            public Texture2D bgT;
            public VisualElement bg;
            public VisualElement rockShadow;
            public Label cap;
            public float[] hitAt;
            public float[] upFor;
            public Vector2[] tgt;
            public Texture2D crackT;
            public VisualElement egg;
            public FxCanvas cvBack;
            public FxCanvas cvTop;
            public float confettiUntil;
            public VisualElement petArt;
            public VisualElement plate;
            public Label banner;
            public float shakeUntil;
            public VisualElement btnRow;
            /// <summary>
            /// Each layer is absolutely positioned and ignores picking, so it never catches clicks.
            /// A non-null texture is stretched to fill the layer.
            /// </summary>
            internal VisualElement AddLayer(Texture2D t)
            {
                VisualElement visualElement = new VisualElement();
                visualElement.style.position = Position.Absolute;
                visualElement.pickingMode = PickingMode.Ignore;
                if (t != null)
                {
                    visualElement.style.backgroundImage = new StyleBackground(t);
                    visualElement.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                }
                stage.Add(visualElement);
                return visualElement;
            }
            internal float Rand()
            {
                return (float)rnd.NextDouble();
            }
            internal float RandSigned()
            {
                // The result lies in [−0.5, 0.5), centred on zero.
                return Rand() - 0.5f;
            }
            /// <summary>
            /// The particle's birth time is the current now. Gravity defaults to 500 unless a
            /// caller passes another value.
            /// </summary>
            internal void AddParticle(float x, float y, float vx, float vy, float life, Color c, float sz, float g = 500f)
            {
                parts.Add(new FxP
                {
                    x = x,
                    y = y,
                    vx = vx,
                    vy = vy,
                    life = life,
                    at = now,
                    c = c,
                    sz = sz,
                    g = g
                });
            }
            internal float RevealAt()
            {
                // Reveal comes 0.5 s after TC2, plus 0.25 s for rarity 5 and above, plus any wait.
                // With TC2 = 2, rarity 5 and wait 0.3, it is 3.05.
                return TC2 + 0.5f + (fxFellHold() ? 0.25f : 0f) + wait;
            }
            /// <summary>
            /// Stops the scheduled job and removes the overlay. It clears the owner's references to
            /// this effect, destroys the textures it made, and finally lets the owner reopen its
            /// view.
            /// </summary>
            internal void Close()
            {
                if (done)
                {
                    return;
                }
                done = true;
                IVisualElementScheduledItem iVisualElementScheduledItem = job;
                if (iVisualElementScheduledItem != null)
                {
                    iVisualElementScheduledItem.Pause();
                }
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner._hatchHold = null;
                owner._hatchFail = null;
                foreach (Texture2D item in made)
                {
                    if (item != null)
                    {
                        UnityEngine.Object.Destroy(item);
                    }
                }
                owner.ReopenAfterFx();
            }

            internal void OnResult(HatchResult r)
            {
                res = r;
            }
            /// <summary>
            /// A failure only ends the effect if no result has arrived yet. Once res is set, a
            /// failure is ignored.
            /// </summary>
            internal void OnFail()
            {
                if (res == null)
                {
                    Close();
                }
            }
            /// <summary>
            /// Skipping works only when a result exists and the reveal has not been reached. It
            /// jumps to 0.6 s past the reveal and clears rocks, particles and shakes.
            /// </summary>
            internal void OnSkip(ClickEvent e)
            {
                e.StopPropagation();
                if (res != null && !(now >= RevealAt()))
                {
                    float num = RevealAt() + 0.6f;
                    // t0 is moved back by the same amount now moves forward. With now 1.2 and
                    // RevealAt() 3.05, num is 3.65 and t0 drops by 2.45.
                    t0 -= num - now;
                    now = num;
                    parts.Clear();
                    chips.Clear();
                    dust.Clear();
                    shakes.Clear();
                    stopUntil = 0f;
                    rocksDown = true;
                    rock.style.display = DisplayStyle.None;
                    shardBox.Clear();
                    rockShards.Clear();
                    pick.style.display = DisplayStyle.None;
                }
            }
            /// <summary>
            /// Without a pet result, a fixed pale blue-grey is used.
            /// </summary>
            internal Color RarityColor()
            {
                if (res == null || res.pet == null)
                {
                    return new Color(0.85f, 0.88f, 0.95f);
                }
                return ChatWindowUI.CardColor(ChatWindowUI.PetRar(res.pet.r));
            }
            internal int ResultRarity()
            {
                // -1 means there is no result yet, so fxFellHold is false and RevealAt adds no
                // extra delay.
                if (res == null || res.pet == null)
                {
                    return -1;
                }
                return res.pet.r;
            }
            internal bool fxFellHold()
            {
                return ResultRarity() >= 5;
            }
            /// <summary>
            /// From rarity 7 up the colour cycles through hues at 0.35 turns per time unit, about
            /// 2.86 units per full cycle. Below that it uses the rarity colour.
            /// </summary>
            internal Color fxHoldColor(float t2)
            {
                if (ResultRarity() >= 7)
                {
                    return Color.HSVToRGB(t2 * 0.35f % 1f, 0.72f, 1f);
                }
                return RarityColor();
            }
            /// <summary>
            /// The egg stays at 0 until TCrumble and eases in to 44 px over 0.32 s. It then dips
            /// by up to 8 px over 0.22 s.
            /// </summary>
            internal float burstSway(float t)
            {
                if (t < TCrumble)
                {
                    return 0f;
                }
                float num = ChatWindowUI.FK(t, TCrumble, 0.32f);
                if (!(num < 1f))
                {
                    // After the ease-in, the sway is 44 px minus a sine dip. Halfway through the
                    // 0.22 s dip it reaches 36 px, then it returns to 44.
                    return 44f - 8f * Mathf.Sin(ChatWindowUI.FK(t, TCrumble + 0.32f, 0.22f) * (float)Math.PI);
                }
                return 44f * num * num;
            }
            /// <summary>
            /// Converts the layout position and radius into texture pixels using the RW/BW and
            /// RH/BH scales. It clears seven jittered blobs of 35–75% of the radius, each with a
            /// five-lobed wavy edge, then uploads the buffer. A null rockT does nothing.
            /// </summary>
            internal void CarveRock(float lx, float ly, float rad)
            {
                if (!(rockT == null))
                {
                    float num = (float)RW / BW;
                    float num2 = (float)RH / BH;
                    for (int i = 0; i < 7; i++)
                    {
                        float num3 = (lx + RandSigned() * rad) * num;
                        float num4 = (ly + RandSigned() * rad * 0.8f) * num2;
                        float num5 = rad * (0.35f + Rand() * 0.4f) * num;
                        // The blob's bounding box is clamped to the texture, so blobs near an edge
                        // only touch pixels that exist.
                        int num6 = Mathf.Max(0, (int)(num3 - num5));
                        int num7 = Mathf.Min(RW - 1, (int)(num3 + num5));
                        int num8 = Mathf.Max(0, (int)(num4 - num5));
                        int num9 = Mathf.Min(RH - 1, (int)(num4 + num5));
                        for (int j = num8; j <= num9; j++)
                        {
                            for (int k = num6; k <= num7; k++)
                            {
                                float num10 = (float)k - num3;
                                float num11 = (float)j - num4;
                                float num12 = 1f + 0.18f * Mathf.Sin(Mathf.Atan2(num11, num10) * 5f + (float)i);
                                if (!(num10 * num10 + num11 * num11 > num5 * num5 * num12 * num12))
                                {
                                    // Rows are flipped because the pixel buffer starts at the
                                    // bottom row, while j counts down from the top.
                                    rockPx[(RH - 1 - j) * RW + k].a = 0;
                                }
                            }
                        }
                    }
                    rockT.SetPixels32(rockPx);
                    rockT.Apply();
                }
            }
        }
    }
}
