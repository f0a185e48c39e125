/*
 * Plays two overlay animations for the chat window, each advanced one frame at a time.
 * SoldCard.Tick fades a sale card in, stamps it, folds it away, and then throws coins toward the
 * gold counter. TaechoFxRun holds the state of the Taecho effect. Its timeline is built off
 * RevealAt(), with the burst, card and button times chained after it and spaced differently when
 * the result succeeded. ApplyResult() sets ok and built from owner._ascRes, which reshapes that
 * timeline and stops the idle pulse. Helpers queue flashes, shakes and particles stamped with the
 * current time t, and ShowResult/ShowButtons build the stamped result text and buttons. Close()
 * tears it all down once.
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
        private sealed partial class SoldCard
        {
            /// <summary>
            /// Every pose is computed from real time since t0 plus jump, never from a per-frame
            /// delta, so slow frames land on the correct pose and a larger jump moves the whole
            /// sequence ahead. Once done is set, every later call returns at once.
            /// </summary>
            internal void Tick()
            {
                if (done)
                {
                    return;
                }
                float elapsed = Time.realtimeSinceStartup - t0 + jump;
                // fadeIn ramps over the first 0.25 s, and fold runs from 2.6 s to 2.95 s. For
                // example, at elapsed 2.775 fold is 0.5, so the card's opacity is 0.5 and the dim
                // layer's is 0.2.
                float fadeIn = Mathf.Clamp01(elapsed / 0.25f);
                float fold = Mathf.Clamp01((elapsed - 2.6f) / 0.35f);
                dim.style.opacity = 0.4f * fadeIn * (1f - fold);
                card.style.opacity = fadeIn * (1f - fold);
                // The card rises from 40 × U below its rest position, with the progress fed to
                // FfEaseOut reaching 1 at 0.35 s.
                card.style.translate = new Translate(0f, (1f - FfEaseOut(elapsed / 0.35f)) * 40f * U);
                // Only the Y scale shrinks, so the fold collapses the card vertically while it
                // keeps its width.
                card.style.scale = new Scale(new Vector2(1f, 1f - FfEaseIn(fold)));

                float sinceStamp = elapsed - 0.7f;
                // The stamp is placed once, on the first frame after 0.7 s, from the fee row's
                // rect in root coordinates. Reading the layout that late means the card has
                // already slid into place.
                if (sinceStamp > 0f && !placed)
                {
                    placed = true;
                    Rect feeRect = owner.RootRect(feeRow);
                    stamp.style.left = feeRect.center.x + 6f * U;
                    stamp.style.top = feeRect.center.y;
                }
                if (sinceStamp > 0f)
                {
                    // The stamp slams from 2.6× down to 0.92× over 0.16 s, then settles to 1× by
                    // 0.28 s. At sinceStamp 0.22, for example, the second branch gives a lerp of
                    // 0.92 to 1 at 0.5, which is 0.96.
                    float stampScale = sinceStamp < 0.16f
                        ? Mathf.Lerp(2.6f, 0.92f, FfEaseIn(sinceStamp / 0.16f))
                        : sinceStamp < 0.28f
                            ? Mathf.Lerp(0.92f, 1f, (sinceStamp - 0.16f) / 0.12f)
                            : 1f;
                    // The stamp's opacity reaches its 0.92 cap after 0.06 s and fades out together
                    // with the card fold.
                    stamp.style.opacity = Mathf.Clamp01(sinceStamp / 0.06f) * 0.92f * (1f - fold);
                    stamp.style.scale = new Scale(new Vector2(stampScale, stampScale));
                    stamp.style.rotate = new Rotate(new Angle(-14f));
                }

                // This runs once, when the fold completes at elapsed 2.95. owner._gacha is cleared
                // only while it still points at this overlay, so a newer overlay stored there is
                // left alone.
                if (!folded && fold >= 1f)
                {
                    folded = true;
                    over.RemoveFromHierarchy();
                    if (owner._gacha == over)
                    {
                        owner._gacha = null;
                    }
                    owner._root.Add(plus);
                    plus.BringToFront();
                    for (int n = 0; n < 8; n++)
                    {
                        float size = 14f * U;
                        VisualElement coin = new VisualElement { pickingMode = PickingMode.Ignore };
                        coin.style.position = Position.Absolute;
                        coin.style.width = size;
                        coin.style.height = size;
                        coin.style.backgroundColor = new Color(1f, 0.85f, 0.29f);
                        coin.style.borderTopLeftRadius = size / 2f;
                        coin.style.borderTopRightRadius = size / 2f;
                        coin.style.borderBottomLeftRadius = size / 2f;
                        coin.style.borderBottomRightRadius = size / 2f;
                        coin.style.borderTopWidth = 2f;
                        coin.style.borderBottomWidth = 2f;
                        coin.style.borderLeftWidth = 2f;
                        coin.style.borderRightWidth = 2f;
                        Color rim = new Color(0.91f, 0.66f, 0.1f);
                        coin.style.borderTopColor = rim;
                        coin.style.borderBottomColor = rim;
                        coin.style.borderLeftColor = rim;
                        coin.style.borderRightColor = rim;
                        owner._root.Add(coin);
                        // The angle is -π/2 ± 1.2 rad, which points upward because UI top grows
                        // downward. The speed is 120–260 × U, and the random phase of 0–6 rad
                        // desynchronises each coin's spin.
                        float angle = -1.5707964f + ((float)rnd.NextDouble() - 0.5f) * 2.4f;
                        float speed = (120f + (float)rnd.NextDouble() * 140f) * U;
                        coins.Add((coin, new Vector2(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed), (float)rnd.NextDouble() * 6f));
                    }
                }

                if (folded)
                {
                    // since counts from the moment the fold reached 1, which is elapsed 2.95.
                    float since = elapsed - 2.6f - 0.35f;
                    // The "+" label pops from 0.5× to 1.15× through FfBack over 0.14 s, then snaps
                    // to 1×.
                    float pop = since < 0.14f ? Mathf.Lerp(0.5f, 1.15f, FfBack(since / 0.14f)) : 1f;
                    // The label fades between since 1.2 and 1.6 while drifting up by 20 × U above
                    // goldR.y − 24 × U.
                    plus.style.opacity = 1f - Mathf.Clamp01((since - 1.2f) / 0.4f);
                    plus.style.top = goldR.y - 24f * U - 20f * U * FfEaseOut(since / 1.6f);
                    plus.style.scale = new Scale(new Vector2(pop, pop));
                    if (owner._noticeGold != null)
                    {
                        // glow falls from 1 to 0 over 0.9 s, brightening the gold counter's colour
                        // and scaling it up by as much as 12%.
                        float glow = Mathf.Clamp01(1f - since / 0.9f);
                        owner._noticeGold.style.color = Color.Lerp(new Color(1f, 0.83f, 0.23f), new Color(1f, 0.94f, 0.6f), glow);
                        owner._noticeGold.style.scale = new Scale(Vector2.one * (1f + 0.12f * glow));
                    }
                    Vector2 origin = new Vector2(goldR.x + goldR.width * 0.3f, goldR.center.y);
                    foreach (var (coin, velocity, phase) in coins)
                    {
                        // The spin is faked by squeezing the coin's X scale between 0.15 and 1 as
                        // |cos| cycles.
                        float spin = Mathf.Abs(Mathf.Cos(since * 12f + phase));
                        coin.style.left = origin.x + velocity.x * since - 7f * U;
                        // This is a ballistic path where the 420 × U × since² term pulls the coin
                        // back down. With vy = −200 × U at since 0.5, for example, the offset is
                        // −100U + 105U = +5U, before the 7 × U that centres the 14 × U coin.
                        coin.style.top = origin.y + velocity.y * since + 420f * U * since * since - 7f * U;
                        coin.style.scale = new Scale(new Vector2(0.15f + 0.85f * spin, 1f));
                        coin.style.opacity = 1f - Mathf.Clamp01((since - 0.5f) / 0.4f);
                    }
                    // Cleanup happens at 1.7 s, after the "+" label and every coin have already
                    // faded to zero. Setting done makes every later Tick a no-op.
                    if (since > 1.7f)
                    {
                        done = true;
                        job.Pause();
                        plus.RemoveFromHierarchy();
                        foreach (var coin in coins)
                        {
                            coin.Item1.RemoveFromHierarchy();
                        }
                        if (owner._noticeGold != null)
                        {
                            // StyleKeyword.Null drops the inline colour so the counter's
                            // stylesheet colour applies again.
                            owner._noticeGold.style.color = StyleKeyword.Null;
                            owner._noticeGold.style.scale = new Scale(Vector2.one);
                        }
                    }
                }
            }
        }

        // 결과 문구 배치 기준 — ShowResult 가 잡은 세로 원점을 AddText 에 넘긴다
        private struct TaechoResultOrigin
        {
            public float oy;
        }

        private sealed partial class TaechoFxRun
        {
            /// <summary>
            /// This one generator feeds Rand01, RandSigned and Burst, so the order of calls decides
            /// every later random value.
            /// </summary>
            public System.Random rnd;
            /// <summary>
            /// Seconds added to RevealAt(), pushing the reveal, burst, card and buttons later by
            /// the same amount.
            /// </summary>
            public float wait;
            /// <summary>
            /// Until ApplyResult() runs, this holds whatever value it had before the result. The
            /// timeline helpers read it on every call.
            /// </summary>
            public bool ok;
            /// <summary>
            /// Real-time deadline written by HitStop(); it is measured on
            /// Time.realtimeSinceStartup, not on t.
            /// </summary>
            public float stopUntil;
            /// <summary>
            /// Each entry is (colour, alpha, start t, duration), as queued by Flash().
            /// </summary>
            public List<(Color, float, float, float)> flashes;
            /// <summary>
            /// Effect timeline time. Flash, Shake, Close timing and every userData stamp read it.
            /// </summary>
            public float t;
            /// <summary>
            /// Each entry is (amplitude, start t, duration), as queued by Shake().
            /// </summary>
            public List<(float, float, float)> shakes;
            public List<FxQ> parts;
            public Label cap;
            /// <summary>
            /// Pulse start times on t. PulseAt scans all of them, and HeatAt reads indices 0–2, so
            /// at least three are required.
            /// </summary>
            public float[] pulses;
            /// <summary>
            /// Set only by ApplyResult(). It stops the repeating reveal pulse and lets a click
            /// close the effect once the buttons are due.
            /// </summary>
            public bool built;
            /// <summary>
            /// Rest positions indexed by pedestal number, read by PedestalPos.
            /// </summary>
            public Vector2[] peds;
            public ChatWindowUI owner;
            public string reward;
            public VisualElement revItem;
            public VisualElement revHot;
            /// <summary>
            /// Guards Close() so teardown happens once.
            /// </summary>
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public List<FxShard> shards;
            /// <summary>
            /// Set by a click that arrives before the result can be closed.
            /// </summary>
            public bool skipReq;
            public VisualElement ui;
            public Color LAVAL;
            /// <summary>
            /// Success chance shown in the failure text, and the base for the fallback next-chance
            /// value.
            /// </summary>
            public float chance0;
            /// <summary>
            /// Three streak times read by PaintBack, one per pedestal index.
            /// </summary>
            public float[] beats;
            public Color CYAN;
            public Color MOON;
            public Color LAVA;
            public Color GOLD;
            public Texture2D coreB;
            public VisualElement shardBox;
            public Texture2D coreA;
            public float lastReal;
            public bool sent;
            public Action send;
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement poolGlow;
            public VisualElement[] matEl;
            public VisualElement[] matGlow;
            public VisualElement coreBox;
            public VisualElement coreBEl;
            public VisualElement coreDark;
            public VisualElement coreGlow;
            public VisualElement haloEl;
            public VisualElement revGlow;
            public VisualElement oreEl;
            public VisualElement flash;
            public Label skipTip;
            public FxCanvas backCv;
            public FxCanvas raysCv;
            public FxCanvas frontCv;

            /// <summary>
            /// Returns a value in [0, 1); RandSigned shifts it to [−0.5, 0.5).
            /// </summary>
            internal float Rand01()
            {
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                return Rand01() - 0.5f;
            }

            /// <summary>
            /// Anchor of the result timeline. The later steps chain off it: with wait 0, a success
            /// gives burst 4.3, card 4.85 and buttons 5.3, while a failure gives 4.65, 5.25 and
            /// 5.7.
            /// </summary>
            internal float RevealAt()
            {
                return 3.75f + wait;
            }

            /// <summary>
            /// A failure waits 0.9 s after the reveal instead of 0.55 s. Because ok is read on each
            /// call, the answer can change once ApplyResult() runs.
            /// </summary>
            internal float BurstAt()
            {
                if (!ok)
                {
                    return RevealAt() + 0.9f;
                }
                return RevealAt() + 0.55f;
            }

            internal float CardAt()
            {
                return BurstAt() + (ok ? 0.55f : 0.6f);
            }

            internal float ButtonsAt()
            {
                return CardAt() + 0.45f;
            }

            /// <summary>
            /// Stores only the deadline s seconds ahead in real time; a repeated call replaces the
            /// old deadline rather than extending it.
            /// </summary>
            internal void HitStop(float s)
            {
                stopUntil = Time.realtimeSinceStartup + s;
            }

            /// <summary>
            /// The start is the current t, so a flash's decay is measured from when it was queued.
            /// </summary>
            internal void Flash(Color c, float a, float d)
            {
                flashes.Add((c, a, t, d));
            }

            internal void Shake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            /// <summary>
            /// Spawns n particles at (x, y) with random direction and a speed between s0 and s1.
            /// Subtracting 0.3 × speed from vy biases them upward. Each life is scaled by 0.6–1.2,
            /// each size is 1.5–3.5, and the colours alternate c1/c2 by index parity.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life, bool dull = false)
            {
                for (int index = 0; index < n; index++)
                {
                    float angle = Rand01() * 6.283f;
                    float speed = s0 + Rand01() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(angle) * speed,
                        vy = Mathf.Sin(angle) * speed - speed * 0.3f,
                        g = g,
                        life = life * (0.6f + Rand01() * 0.6f),
                        sz = 1.5f + Rand01() * 2f,
                        c = index % 2 == 0 ? c1 : c2,
                        dull = dull
                    });
                }
            }

            /// <summary>
            /// Skipping unchanged text avoids touching the style every frame, and null or empty
            /// text hides the label.
            /// </summary>
            internal void SetCaption(string s)
            {
                if (cap.text == s)
                {
                    return;
                }
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            /// <summary>
            /// Each pulse decays linearly from 1 to 0 over 0.38 s, and overlapping pulses take the
            /// maximum rather than summing. For example, 0.19 s after a start the value is 0.5.
            /// </summary>
            internal float PulseAt(float tt)
            {
                float peak = 0f;
                foreach (float start in pulses)
                {
                    float since = tt - start;
                    if (since >= 0f && since < 0.38f)
                    {
                        peak = Mathf.Max(peak, 1f - since / 0.38f);
                    }
                }
                if (tt > RevealAt() - 0.05f && !built)
                {
                    // C# % keeps the sign of its left side, so during the 0.05 s before RevealAt() the
                    // phase is negative and the check below skips it. After RevealAt() a pulse repeats
                    // every 0.55 s until ApplyResult() sets built.
                    float phase = (tt - RevealAt()) % 0.55f;
                    if (phase >= 0f && phase < 0.38f)
                    {
                        peak = Mathf.Max(peak, 1f - phase / 0.38f);
                    }
                }
                return peak;
            }

            /// <summary>
            /// Weights the first three pulses' FK ramps by 0.3, 0.3 and 0.35, for a total of 0.95,
            /// then clamps the sum to 0–1.
            /// </summary>
            internal float HeatAt(float tt)
            {
                return Mathf.Clamp01(FK(tt, pulses[0], 0.2f) * 0.3f + FK(tt, pulses[1], 0.2f) * 0.3f + FK(tt, pulses[2], 0.2f) * 0.35f);
            }

            /// <summary>
            /// Pedestal i rises by up to 22, with each pedestal starting 0.12 s after the previous
            /// one, and bobs by ±3 with a per-index phase so the three never move in step.
            /// </summary>
            internal Vector2 PedestalPos(int i, float tt)
            {
                Vector2 ped = peds[i];
                return new Vector2(ped.x, ped.y - 22f * FOut(FK(tt, 0.1f + i * 0.12f, 0.6f)) + Mathf.Sin(tt * 2.2f + i * 2f) * 3f);
            }

            internal void ApplyResult()
            {
                // built is set first so PulseAt() stops its repeating pulse from this frame on.
                built = true;
                AscendResult result = owner._ascRes;
                // Success needs a result that exists, is not marked burst, and has a non-empty
                // reward. Anything else counts as failure, and reward is left null.
                ok = result != null && !result.burst && !string.IsNullOrEmpty(result.reward);
                reward = ok ? result.reward : null;
                if (ok)
                {
                    // When a texture exists, both the plain image and its FxWhite copy are
                    // stretched to 100%, and the method returns. Without one, an ItemArt element
                    // of size 132 is added instead.
                    Texture2D tex = ItemArt.Tex(reward);
                    if (tex != null)
                    {
                        revItem.style.backgroundImage = new StyleBackground(tex);
                        revItem.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                        revHot.style.backgroundImage = new StyleBackground(FxWhite(tex));
                        revHot.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                        return;
                    }
                    revItem.Add(new ItemArt(reward, 132f));
                }
            }

            /// <summary>
            /// Unlike SoldCard, this clears owner._gacha without checking what it currently holds.
            /// Each shard texture is destroyed here.
            /// </summary>
            internal void Close()
            {
                if (done)
                {
                    return;
                }
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner._ascAbort = null;
                if (shards != null)
                {
                    foreach (FxShard shard in shards)
                    {
                        if (shard.tex != null)
                        {
                            UnityEngine.Object.Destroy(shard.tex);
                        }
                    }
                }
                // Take and clear the held action before invoking it, so it runs at most once even
                // if Close() is re-entered. _ascQuiet is reset in finally even when the action
                // throws.
                Action hold = owner._ascHold;
                owner._ascHold = null;
                owner._ascQuiet = true;
                try
                {
                    hold?.Invoke();
                }
                finally
                {
                    owner._ascQuiet = false;
                }
                owner.ReopenAfterFx();
            }

            /// <summary>
            /// Stopping propagation keeps the click from reaching elements beneath the overlay. A
            /// click only closes once the result is built and the button time has passed; earlier
            /// clicks just set skipReq.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (built && t >= ButtonsAt())
                {
                    Close();
                    return;
                }
                skipReq = true;
            }

            /// <summary>
            /// Anchors the result layout 320 above the overlay's vertical centre. For example, a
            /// 1000-high overlay gives 180.
            /// </summary>
            internal float TopY()
            {
                return over.layout.height / 2f - 320f;
            }

            /// <summary>
            /// Every row sits at frame.oy plus a fixed offset: 86 to 486 on success, 384 to 468 on
            /// failure. Each element is stamped with the current t through userData.
            /// </summary>
            internal void ShowResult()
            {
                TaechoResultOrigin frame;
                frame.oy = TopY();
                if (ok)
                {
                    Label banner = AddText("태초 승급!", "asc-banner", 86f, null, ref frame);
                    banner.AddToClassList("asc-pop");
                    banner.AddToClassList("asc-tae");
                    VisualElement tagRow = new VisualElement();
                    tagRow.AddToClassList("asc-tagrow");
                    tagRow.pickingMode = PickingMode.Ignore;
                    tagRow.style.top = frame.oy + 404f;
                    tagRow.userData = t;
                    ui.Add(tagRow);
                    Label tag = new Label(Rarities.Name(Rarity.태초));
                    tag.AddToClassList("asc-tag");
                    owner.RarityBg(tag, Rarity.태초);
                    tagRow.Add(tag);
                    AddText(Items.NameOf(reward), "fx-rname", 430f, Color.Lerp(LAVAL, Color.white, 0.45f), ref frame);
                    AddText("아티팩트 " + owner._s.taechoNeed.ToString() + "개 + 월장석 " + owner._s.taechoOre.ToString() + "개 → 태초 · 미감정", "fx-rsub", 460f, new Color(0.93f, 0.84f, 0.78f), ref frame);
                    Label hint = AddText("가방에 넣었어요 · 감정하면 옵션이 정해져요", "fx-hint", 486f, null, ref frame);
                    // This assumes a hint width of 250 and centres it by setting left and freeing
                    // right.
                    hint.style.left = (over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                    return;
                }
                VisualElement failRow = new VisualElement();
                failRow.AddToClassList("asc-tagrow");
                failRow.pickingMode = PickingMode.Ignore;
                failRow.style.top = frame.oy + 384f;
                failRow.userData = t;
                ui.Add(failRow);
                Label failTag = new Label("실패");
                failTag.AddToClassList("asc-tag");
                failTag.style.backgroundColor = new StyleColor(new Color32(91, 75, 72, 255));
                failRow.Add(failTag);
                AddText("승급 실패", "fx-rname", 410f, Color.white, ref frame);
                // With no result, the refund shows as 0.
                int refund = owner._ascRes?.refund ?? 0;
                AddText("아티팩트 " + owner._s.taechoNeed.ToString() + "개가 사라지고 월장석 " + refund.ToString() + "개를 돌려받았어요", "fx-rsub", 440f, new Color(0.85f, 0.8f, 0.78f), ref frame);
                // A positive server value wins; otherwise the next chance is chance0 + 0.1, capped
                // at 1. For example, 0.3 gives 0.4.
                float nextChance = owner._ascRes != null && owner._ascRes.nextChance > 0f ? owner._ascRes.nextChance : Mathf.Min(1f, chance0 + 0.1f);
                VisualElement pityRow = new VisualElement();
                pityRow.AddToClassList("asc-pity");
                pityRow.pickingMode = PickingMode.Ignore;
                pityRow.style.top = frame.oy + 468f;
                pityRow.userData = t;
                ui.Add(pityRow);
                Label pityText = new Label("다음 성공률 " + Pct(chance0) + "  →  <color=#FF8A50>" + Pct(nextChance) + "</color>")
                {
                    enableRichText = true
                };
                pityText.AddToClassList("asc-pity-t");
                pityText.AddToClassList("asc-tae");
                pityRow.Add(pityText);
            }

            /// <summary>
            /// Adds a non-clickable label at frame.oy + y, applying col only when one is given and
            /// stamping t like the other result elements.
            /// </summary>
            internal Label AddText(string txt, string cls, float y, Color? col, ref TaechoResultOrigin frame)
            {
                Label label = new Label(txt);
                label.AddToClassList(cls);
                label.pickingMode = PickingMode.Ignore;
                label.style.top = frame.oy + y;
                if (col.HasValue)
                {
                    label.style.color = col.Value;
                }
                ui.Add(label);
                label.userData = t;
                return label;
            }

            /// <summary>
            /// Always offers "확인", which closes. A retry button appears only when the bag still
            /// holds enough unlocked artifact-rarity equipment and moon ore.
            /// </summary>
            internal void ShowButtons()
            {
                VisualElement buttons = new VisualElement();
                buttons.AddToClassList("ap-btns");
                buttons.style.position = Position.Absolute;
                ui.Add(buttons);
                Button okButton = new Button(Close) { text = "확인" };
                okButton.AddToClassList("ap-btn");
                okButton.AddToClassList("ap-ok");
                buttons.Add(okButton);
                int firstIndex = -1;
                int count = 0;
                // Counts every matching stack and remembers the first one's index, which the retry
                // passes to ConfirmTaecho.
                for (int index = 0; index < owner._s.bag.Count; index++)
                {
                    ItemStack stack = owner._s.bag[index];
                    ItemDef def = stack == null ? null : Items.Get(stack.id);
                    if (def != null && def.Kind == ItemKind.Equip && Items.RarityOf(stack.id) == Rarity.아티팩트 && !stack.@lock)
                    {
                        count++;
                        if (firstIndex < 0)
                        {
                            firstIndex = index;
                        }
                    }
                }
                if (count >= owner._s.taechoNeed && owner.BagCount("ore_moon") >= owner._s.taechoOre)
                {
                    int slot = firstIndex;
                    // slot is a local copy captured by the lambda. Close() runs first, so the
                    // overlay is gone and the owner's fields are reset before the next
                    // confirmation opens.
                    Button againButton = new Button(() =>
                    {
                        Close();
                        owner.ConfirmTaecho(slot);
                    })
                    {
                        text = ok ? "한 번 더 승급" : "다시 승급"
                    };
                    againButton.AddToClassList("ap-btn");
                    againButton.AddToClassList("ap-more");
                    buttons.Add(againButton);
                }
                buttons.userData = t;
            }

            /// <summary>
            /// For each pedestal, a streak travels to the fixed point (190, 262), which is also the
            /// swirl's centre. Its window opens 0.05 s before that pedestal's beat and lasts 0.55
            /// s.
            /// </summary>
            internal void PaintBack(Painter2D p, float w, float h)
            {
                for (int index = 0; index < 3; index++)
                {
                    float beat = beats[index];
                    float progress = FK(t, beat - 0.05f, 0.55f);
                    if (progress <= 0f || progress >= 1f)
                    {
                        continue;
                    }
                    Vector2 from = PedestalPos(index, t);
                    Vector2 to = new Vector2(190f, 262f);
                    float midX = (from.x + to.x) / 2f;
                    float bend = index == 1 ? 40f : index == 0 ? -40f : 0f;
                    // This is a quadratic Bézier control point. It sits 30 above the higher
                    // endpoint, with pedestals 0 and 1 bowed 40 to opposite sides.
                    Vector2 control = new Vector2(midX + bend, Mathf.Min(from.y, to.y) - 30f);
                    float head = FSmooth(progress);
                    // The tail trails the head by 0.45 of the curve, so a comet-like segment moves
                    // along it rather than the whole curve.
                    float tail = Mathf.Max(0f, head - 0.45f);
                    // Three passes draw a 14-wide faint glow, a 5-wide mid band and a 1.8-wide
                    // white core, all fading as progress approaches 1.
                    for (int layer = 0; layer < 3; layer++)
                    {
                        Color tint = layer == 2 ? Color.white : Color.Lerp(CYAN, Color.white, layer * 0.4f);
                        float alpha = layer == 1 ? 0.6f : layer == 0 ? 0.25f : 0.9f;
                        p.strokeColor = WithA(tint, (1f - progress) * alpha);
                        p.lineWidth = layer == 1 ? 5f : layer == 0 ? 14f : 1.8f;
                        p.lineCap = LineCap.Round;
                        p.BeginPath();
                        // 17 sample points form the polyline between tail and head.
                        for (int step = 0; step <= 16; step++)
                        {
                            float m = Mathf.Lerp(tail, head, step / 16f);
                            Vector2 point = (1f - m) * (1f - m) * from + 2f * (1f - m) * m * control + m * m * to;
                            if (step == 0)
                            {
                                p.MoveTo(point);
                            }
                            else
                            {
                                p.LineTo(point);
                            }
                        }
                        p.Stroke();
                    }
                }
                // The whole swirl is gated on one window. Inside it, each of the 34 dots has its
                // own 0.9 s window starting at 0.6 + q × 0.8.
                float swirl = FK(t, 0.6f, 1.6f);
                if (swirl > 0f && swirl < 1f)
                {
                    for (int o = 0; o < 34; o++)
                    {
                        float q = o / 34f;
                        float r = FK(t, 0.6f + q * 0.8f, 0.9f);
                        if (!(r <= 0f) && !(r >= 1f))
                        {
                            // The dots spread over two full turns and rotate at 3 rad/s. Each
                            // radius shrinks from 170 toward the centre, and the vertical radius
                            // is squashed to 0.6 to form an ellipse.
                            float angle = q * 6.283f * 2f + t * 3f;
                            float radius = 170f * (1f - FOut(r));
                            p.fillColor = WithA(o % 2 == 0 ? MOON : Color.white, 0.9f * (1f - r * 0.5f));
                            FxRect(p, 190f + Mathf.Cos(angle) * radius - 1.5f, 262f + Mathf.Sin(angle) * radius * 0.6f - 1.5f, 3f, 3f);
                        }
                    }
                }
            }
        }
    }
}
