/*
 * Styles chat bubbles by tier and runs a timed chest-opening animation for the reel overlay.
 * SkinBubble sets each bubble's border width, radius and colour through SkinBorder/SkinTick, and
 * returns a hidden, click-through decoration layer. That layer's mesh callback calls DrawSkin,
 * which uses SkinRR for its halo and inner outline. ReelScene builds the layered overlay, resets
 * the shared _reel* state and schedules ReelSceneTick every 16 ms. The tick reads that state to
 * shake and open the chest (ReelOpenChest, ReelChestSize), fly spill items to the frame, grow the
 * revealed item, and advance sparks and confetti before repainting the two FxCanvas layers.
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
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into a Color, one byte per channel divided by 255, with alpha
        /// passed separately; for example 0xcfd6dd gives red 0xcf/255.
        /// </summary>
        private static Color Hex(uint rgb, float a = 1f)
        {
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, a);
        }

        /// <summary>气泡皮肤：按档设置边框宽度、圆角与颜色，并返回一个装饰层（外光环在其 generateVisualContent 里画，可含探头图）。</summary>
        private VisualElement SkinBubble(VisualElement row, Label bub, string sp, int r, bool mine, bool grouped)
        {
            // Any tier outside 0..7 is clamped, so SkinBorder and DrawSkin only ever see tiers 0
            // to 7.
            int t = Mathf.Clamp(r, 0, 7);
            // Border width by tier: 1 for tier 0, 1.5 for tier 1, 2.5 for tier 7, and 2 for tiers
            // 2 to 6.
            float bw = t == 0 ? 1 : t == 1 ? 1.5f : t == 7 ? 2.5f : 2;
            bub.style.borderTopWidth = bub.style.borderBottomWidth = bub.style.borderLeftWidth = bub.style.borderRightWidth = bw;
            // The max width shrinks by both borders plus 6, so the outer size stays put as the
            // border thickens; with bw 2 this is 250 - 4 - 6 = 240.
            bub.style.maxWidth = 250 - bw * 2 - 6;                 /* 描边内缩，尺寸不变 */
            bub.style.borderTopLeftRadius = bub.style.borderTopRightRadius = bub.style.borderBottomLeftRadius = bub.style.borderBottomRightRadius = 8;
            SkinBorder(bub, t);
            // The mode stored here (4 for tier 6, 3 for tier 7) matches the mode SkinBorder passes
            // to SkinTick for the same tier.
            if (t == 6) _rainbow.Add((bub, -1, 4));
            else if (t == 7) _rainbow.Add((bub, -1, 3));

            /* 装饰层绝对定位、不接收点击，只含 peek；外光环按气泡外沿画。 */
            bool full = !grouped;
            // The layer starts hidden, ignores picking and is positioned absolutely; the caller
            // receives it as the return value.
            var deco = new VisualElement();
            deco.pickingMode = PickingMode.Ignore;
            deco.style.position = Position.Absolute;
            deco.style.display = DisplayStyle.None;                /* 默认隐藏 */
            // The rectangle is read from the bubble's resolved style each time the mesh is
            // generated, so the halo follows later layout changes; DrawSkin itself only uses its
            // width and height.
            deco.generateVisualContent += mgc => DrawSkin(mgc, new Rect(bub.resolvedStyle.left, bub.resolvedStyle.top,
                bub.resolvedStyle.width, bub.resolvedStyle.height), sp, t, mine, full, bw);
            /* peek：非连续消息时加载 petpeek/ 下的探头图，自己发的消息水平翻转。 */
            VisualElement peek = null;
            // A peek image is only added to a bubble that starts a group, and only when the
            // petpeek/ resource for sp exists; otherwise the layer holds no child.
            if (full)
            {
                var tex = Resources.Load<Texture2D>("petpeek/" + sp);
                if (tex != null)
                {
                    peek = new VisualElement();
                    peek.pickingMode = PickingMode.Ignore;
                    peek.style.position = Position.Absolute;
                    peek.style.width = tex.width;
                    peek.style.height = tex.height;
                    peek.style.backgroundImage = new StyleBackground(tex);
                    // A scale of (-1, 1) mirrors the image horizontally for the user's own
                    // messages.
                    if (mine) peek.style.scale = new Scale(new Vector2(-1, 1));
                    deco.Add(peek);
                }
            }
            // One handler instance carries all the per-bubble values. It is registered on both the
            // row and the bubble, so a geometry change on either one reaches the same state.
            EventCallback<GeometryChangedEvent> onGeometry = new BubbleSkin { deco = deco, sp = sp, t = t, mine = mine, full = full, bw = bw, row = row, bub = bub, peek = peek }.OnGeometry;
            row.RegisterCallback(onGeometry);
            bub.RegisterCallback(onGeometry);
            return deco;
        }

        /// <summary>
        /// Tiers 0 to 3 use one flat colour on all four sides. Tiers 4 and 5 give top and left a
        /// lighter shade than right and bottom. Tier 6 and any other value go to SkinTick (mode 4
        /// and mode 3).
        /// </summary>
        private static void SkinBorder(VisualElement ve, int t)
        {
            Color c;
            switch (t)
            {
                case 0: c = Hex(0xcfd6dd); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = c; break;
                case 1: c = Hex(0x22a45d); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = c; break;
                case 2: c = Hex(0x2d7ff9); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = c; break;
                case 3: c = Hex(0x9b3de0); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = c; break;
                case 4:
                    // The lighter top/left and darker right/bottom shades make the border look
                    // bevelled.
                    ve.style.borderTopColor = ve.style.borderLeftColor = Hex(0xffd65a);
                    ve.style.borderRightColor = Hex(0xe8a800); ve.style.borderBottomColor = Hex(0xc98a00); break;
                case 5:
                    ve.style.borderTopColor = ve.style.borderLeftColor = Hex(0xff7ab0);
                    ve.style.borderRightColor = Hex(0xe8367d); ve.style.borderBottomColor = Hex(0xffb347); break;
                case 6: SkinTick(ve, 4); break;
                default: SkinTick(ve, 3); break;
            }
        }

        /// <summary>逐边设置 border-color：mode 3 四边取彩虹色；mode 4 在两色之间按 2.4s 周期正弦过渡，四边相位各差四分之一。</summary>
        private static void SkinTick(VisualElement ve, int mode)
        {
            // Mode 3 sets four fixed rainbow samples that are offset by 0.15 per side; this branch
            // does not depend on time.
            if (mode == 3)
            {
                ve.style.borderTopColor = Rarities.Rainbow(0.62f, 1f, 0.00f);
                ve.style.borderRightColor = Rarities.Rainbow(0.62f, 1f, 0.15f);
                ve.style.borderBottomColor = Rarities.Rainbow(0.62f, 1f, 0.30f);
                ve.style.borderLeftColor = Rarities.Rainbow(0.62f, 1f, 0.45f);
            }
            else
            {
                // One colour cycle takes 2.4 seconds of real time, so a single call only sets the
                // colours for the current moment. The animation needs repeated calls.
                float ph = Time.realtimeSinceStartup / 2.4f;
                Color a = Hex(0x0891b2), b = Hex(0x9ff3e6);
                // The blend weight 0.5 + 0.5·sin(2π(ph+k)) stays within 0..1. At ph = 0 the top
                // side is halfway, the right side is fully the light colour, the bottom is halfway
                // and the left is fully the dark colour.
                Color S(float k) { return Color.Lerp(a, b, .5f + .5f * Mathf.Sin((ph + k) * Mathf.PI * 2)); }
                ve.style.borderTopColor = S(0f);
                ve.style.borderRightColor = S(.25f);
                ve.style.borderBottomColor = S(.5f);
                ve.style.borderLeftColor = S(.75f);
            }
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path clockwise from just past the top-left corner.
        /// Each ArcTo takes the corner point and the start of the next edge, so rad should not
        /// exceed half the width or height.
        /// </summary>
        private static void SkinRR(Painter2D p, float x0, float y0, float x1, float y1, float rad)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x0 + rad, y0));
            p.LineTo(new Vector2(x1 - rad, y0));
            p.ArcTo(new Vector2(x1, y0), new Vector2(x1, y0 + rad), rad);
            p.LineTo(new Vector2(x1, y1 - rad));
            p.ArcTo(new Vector2(x1, y1), new Vector2(x1 - rad, y1), rad);
            p.LineTo(new Vector2(x0 + rad, y1));
            p.ArcTo(new Vector2(x0, y1), new Vector2(x0, y1 - rad), rad);
            p.LineTo(new Vector2(x0, y0 + rad));
            p.ArcTo(new Vector2(x0, y0), new Vector2(x0 + rad, y0), rad);
            p.ClosePath();
        }

        /// <summary>气泡皮肤装饰：5 档以上画三圈同心外光环，3 档画一圈细内描边。</summary>
        private static void DrawSkin(MeshGenerationContext ctx, Rect cr, string sp, int t, bool mine, bool full, float bw)
        {
            // A width of 16 or less is treated as not yet laid out; nothing is drawn until a later
            // repaint.
            if (cr.width <= 16f) return;                     /* 气泡尚未布局，下一次 GeometryChanged 再画 */
            Painter2D p = ctx.painter2D;
            // The drawing box is inset by SkinPad on every side inside the layer's own coordinate
            // space, starting at zero.
            float im = SkinPad, x0 = im, y0 = im, x1 = cr.width - im, y1 = cr.height - im, rad = 8;
            float bx = (x0 + x1) / 2;
            float ox = 0, oy = 0;
            Color fillBub = mine ? Theme.BubbleMine : Theme.BubbleThem, edge = Hex(SkinTcol[t]);
            // Only tiers 5 to 7 get the halo, in pink, teal and violet respectively. The teal
            // matches the dark end of SkinTick mode 4.
            if (t >= 5)
            {                                                       /* 外光环：三圈同心外扩，逐圈变淡 */
                uint hex = t == 5 ? 0xe8367du : t == 6 ? 0x0891b2u : 0xb478ffu;
                // The three rings step outward by 1.2, 2.7 and 4.2 px with alpha 0.36, 0.19 and
                // 0.08. The radius grows by the same offset (8 to 9.2, 10.7, 12.2), so the corners
                // stay concentric.
                float[] ofs = { 1.2f, 2.7f, 4.2f }; float[] a = { .36f, .19f, .08f };
                p.lineWidth = 1.6f;
                for (int i = 0; i < 3; i++)
                {
                    p.strokeColor = Hex(hex, a[i]);
                    SkinRR(p, x0 - ofs[i], y0 - ofs[i], x1 + ofs[i], y1 + ofs[i], rad + ofs[i]);
                    p.Stroke();
                }
            }

            if (t == 3)
            {                                                       /* 内缩 0.5px、与边框同色 22% 的细内描边 */
                p.lineWidth = 1f;
                p.strokeColor = Hex(0x9b3de0, .22f);
                // The inner outline sits bw + 0.5 inside the box; with bw 2 it is inset by 2.5 px
                // on each side, with a tighter 6 px radius.
                SkinRR(p, x0 + bw + .5f, y0 + bw + .5f, x1 - bw - .5f, y1 - bw - .5f, 6);
                p.Stroke();
            }
        }

        /// <summary>元素相对 reel 根节点的矩形。</summary>
        private Rect ReelLocal(VisualElement e)
        {
            // Subtracting the reel root's world position turns world bounds into coordinates local
            // to _reel. The tick positions spill items and the big item with these values.
            Rect w = e.worldBound, o = _reel.worldBound;
            return new Rect(w.x - o.x, w.y - o.y, w.width, w.height);
        }

        /// <summary>开箱场景：背景、压暗、暗角、前后特效画布、宝箱与溢出物品，并启动 16ms 的场景调度。</summary>
        private void ReelScene(VisualElement over, VisualElement frame, string chestId, IList<string> spillIds)
        {
            // Resets all shared reel state for a new run. With no chest id the scene counts as
            // already opened, so the tick never triggers the opening step.
            _reelChestId = chestId;
            _reelT0 = Time.realtimeSinceStartup;
            _reelRevealAt = -1;
            _reelOpened = chestId == null;
            _reelParts.Clear();
            _reelConf.Clear();
            _reelSpill.Clear();
            over.AddToClassList("reel3");

            // The layers are inserted in a fixed order: background at 0, dim at 1, vignette at 2,
            // back canvas at 3, then the stage just before frame. The front canvas is appended
            // last so it draws above everything.
            var bgTex = Resources.Load<Texture2D>("hatch/bg_tunnel");
            var bg = new VisualElement();
            bg.pickingMode = PickingMode.Ignore;
            bg.AddToClassList("reel3-bg");
            if (bgTex != null)
            {
                bg.style.backgroundImage = new StyleBackground(bgTex);
                bg.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            }
            over.Insert(0, bg);

            var dim = new VisualElement();
            dim.pickingMode = PickingMode.Ignore;
            dim.AddToClassList("reel3-dim");
            over.Insert(1, dim);

            var vignette = new VisualElement();
            vignette.pickingMode = PickingMode.Ignore;
            vignette.AddToClassList("reel3-dim");
            // The vignette reuses the dim class for layout but clears its inline background colour
            // and shows a generated image stretched to 100% by 100%.
            vignette.style.backgroundColor = StyleKeyword.Null;
            vignette.style.backgroundImage = new StyleBackground(FxVignette());
            vignette.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            over.Insert(2, vignette);

            _reelBack = new FxCanvas();
            over.Insert(3, _reelBack);

            _reelStage = new VisualElement();
            _reelStage.pickingMode = PickingMode.Ignore;
            _reelStage.AddToClassList("reel3-stage");
            over.Insert(over.IndexOf(frame), _reelStage);

            _reelChestEl = null;
            if (chestId != null)
            {
                // Only the id "chest" gets the closed-chest texture and the large sizing. Any
                // other id uses item art at 110 px, or an ItemArt child element when no texture is
                // found.
                bool chest = chestId == "chest";
                Texture2D tex = chest ? Resources.Load<Texture2D>("chest/closed") : ItemArt.Tex(chestId);
                _reelChestEl = new VisualElement();
                _reelChestEl.pickingMode = PickingMode.Ignore;
                _reelChestEl.style.position = Position.Absolute;
                // A pivot at the bottom centre makes the tick's rotation and squash rock and
                // squash the chest around its base.
                _reelChestEl.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                if (tex != null)
                {
                    _reelChestEl.style.backgroundImage = new StyleBackground(tex);
                    _reelChestEl.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                }
                else _reelChestEl.Add(new ItemArt(chestId, 110));
                ReelChestSize(chest, false);

                _reelChestGlow = FxEl(_reelStage, FxSoft());
                // The 260 px glow starts at left 40, so its centre lies at x 170, the same centre
                // line the chest uses.
                _reelChestGlow.style.left = 40;
                _reelChestGlow.style.top = -10;
                _reelChestGlow.style.width = 260;
                _reelChestGlow.style.height = 260;
                _reelStage.Add(_reelChestEl);
                // The frame passed in starts transparent.
                frame.style.opacity = 0;
            }

            if (chestId != null && spillIds != null)
            {
                // At most five spill items are created, each hidden, with its index stored in
                // userData. The tick uses that index to stagger and spread their flights.
                for (int i = 0; i < Mathf.Min(5, spillIds.Count); i++)
                {
                    var spill = FxEl(over, ItemArt.Tex(spillIds[i]));
                    spill.style.width = 30;
                    spill.style.height = 30;
                    spill.style.display = DisplayStyle.None;
                    spill.userData = i;
                    _reelSpill.Add(spill);
                }
            }

            _reelFront = new FxCanvas();
            over.Add(_reelFront);
            _reelBack.Draw = ReelBackDraw;
            _reelFront.Draw = ReelFrontDraw;
            // The job handle is kept so the tick can pause itself once the reel is gone.
            _reelSceneJob = over.schedule.Execute(ReelSceneTick).Every(16);
        }

        /// <summary>宝箱尺寸：小图标 110×110；大宝箱按 150/284 缩放，打开后换开盖尺寸，底边对齐舞台 174px。</summary>
        private void ReelChestSize(bool big, bool open)
        {
            if (_reelChestEl == null) return;
            if (!big)
            {
                _reelChestEl.style.width = 110;
                _reelChestEl.style.height = 110;
                _reelChestEl.style.left = 115;
                _reelChestEl.style.top = 64;
                return;
            }
            // k is about 0.528. Closed it is 150 × 135.2; open it is about 157.4 × 163.7 and
            // shifted right by about 4.75. Setting top = 174 - h keeps the base at 174 in both
            // states.
            float k = 150f / 284f;
            float w = open ? 298 * k : 150;
            float h = open ? 310 * k : 256 * k;
            float dx = open ? 9 * k : 0;
            _reelChestEl.style.width = w;
            _reelChestEl.style.height = h;
            _reelChestEl.style.left = 170 - w / 2 + dx;
            _reelChestEl.style.top = 174 - h;
        }

        /// <summary>场景逐帧：宝箱抖动与开盖、物品飞向转轮、大奖放大与光晕、火花与彩纸推进。</summary>
        private void ReelSceneTick()
        {
            // Pausing instead of running on stops the 16 ms job once the reel is removed or
            // detached from its panel.
            if (_reel == null || _reel.panel == null)
            {
                _reelSceneJob?.Pause();
                return;
            }
            float now = Time.realtimeSinceStartup;
            float t = now - _reelT0;
            // Physics steps by a fixed 16 ms per tick, not by measured elapsed time.
            float dt = .016f;
            bool chest = _reelChestId == "chest";

            if (_reelChestEl != null)
            {
                if (!_reelOpened && t >= ReelOpenAt) ReelOpenChest();
                // Shake rises from 0 to 1 between t = 0.15 and 0.75 while closed. Rotation then
                // reaches about ±5 degrees and the hop reaches 4 px.
                float shake = !_reelOpened ? Mathf.Clamp01((t - .15f) / .6f) : 0;
                float pop = _reelOpened ? Mathf.Clamp01((t - .8f) / .3f) : 0;
                float rot = shake > 0 ? Mathf.Sin(t * 42) * (1.5f + 3.5f * shake) : 0;
                float hop = shake > 0 ? Mathf.Abs(Mathf.Sin(t * 21)) * 4 * shake : 0;
                // Squash peaks at 1.14 at pop 0.5, between t 0.8 and 1.1. Scaling x by the inverse
                // stretches the chest tall and thin at about constant area.
                float squash = pop > 0 && pop < 1 ? 1 + .14f * Mathf.Sin(pop * Mathf.PI) : 1;
                _reelChestEl.style.rotate = new Rotate(rot);
                _reelChestEl.style.translate = new Translate(0f, -hop);
                _reelChestEl.style.scale = new Scale(new Vector2(1 / squash, squash));

                float gone = _reelRevealAt > 0 ? Mathf.Clamp01((now - _reelRevealAt) / .35f) : 0;
                // The chest fades in over the first 0.15 s and fades out over 0.35 s after the
                // reveal time is set.
                _reelChestEl.style.opacity = Mathf.Clamp01(t / .15f) * (1 - gone);
                if (_reelChestGlow != null)
                    _reelChestGlow.style.unityBackgroundImageTintColor = new Color(1, .8f, .48f,
                        (_reelOpened ? .42f + .35f * Mathf.Exp(-(t - .8f) * 3) : .16f) * Mathf.Clamp01(t / .3f) * (1 - gone));

                // Before the reveal, the frame and pointers fade in between t = 0.75 and 1.0. Only
                // _reelPtrTop is null-checked; _reelPtrBot is assumed to exist with it.
                float show = _reelRevealAt < 0 ? Mathf.Clamp01((t - .8f + .05f) / .25f) : 1;
                if (_reelFrame != null) _reelFrame.style.opacity = show;
                if (_reelPtrTop != null)
                {
                    _reelPtrTop.style.opacity = show;
                    _reelPtrBot.style.opacity = show;
                }

                if (_reelOpened && _reelStage.worldBound.width > 0 && _reelFrame != null)
                {
                    Rect stage = ReelLocal(_reelStage), fr = ReelLocal(_reelFrame);
                    // The chest mouth is 170 px across the stage, and 78 px down for the big chest
                    // or 104 px down for an icon.
                    var mouth = new Vector2(stage.x + 170, stage.y + 190 - 16 - (chest ? 96 : 70));
                    foreach (var spill in _reelSpill)
                    {
                        int i = (int)spill.userData;
                        // Item i flies for 0.5 s starting at t = 0.82 + 0.07·i and is hidden
                        // outside that window. Its target is 18% + 16%·i across the frame, so 18%
                        // to 82% for five items.
                        float k = Mathf.Clamp01((t - .8f - .02f - i * .07f) / .5f);
                        if (k <= 0 || k >= 1)
                        {
                            spill.style.display = DisplayStyle.None;
                            continue;
                        }
                        var dst = new Vector2(fr.x + fr.width * (.18f + .16f * i), fr.center.y);
                        float e = FIO(k);
                        float x = Mathf.Lerp(mouth.x + (i - 2) * 10, dst.x, e);
                        // Each item rises by up to 70 px at mid-flight, spins 340 degrees, and
                        // fades out over the last 20% of the flight.
                        float y = Mathf.Lerp(mouth.y, dst.y, e) - Mathf.Sin(k * Mathf.PI) * 70;
                        spill.style.display = DisplayStyle.Flex;
                        spill.style.left = x - 15;
                        spill.style.top = y - 15;
                        spill.style.rotate = new Rotate(k * 340);
                        spill.style.opacity = k < .8f ? 1 : 1 - (k - .8f) / .2f;
                    }
                }
            }

            if (_reelRevealAt > 0 && _reelBigItem != null)
            {
                // The revealed item animates over 0.55 s, starting 0.12 s after the reveal. It
                // moves from the point stored in its userData to the stage centre at (170, 92),
                // growing from 36 to 112 px.
                float k = Mathf.Clamp01((now - _reelRevealAt - .12f) / .55f);
                float grow = FBack(k);
                var from = (Vector2)_reelBigItem.userData;
                Rect stage = ReelLocal(_reelStage);
                var mid = new Vector2(stage.x + 170, stage.y + 92);
                float x = Mathf.Lerp(from.x, mid.x, FOut(k));
                // Once the move finishes, the item keeps bobbing by ±3 px.
                float y = Mathf.Lerp(from.y, mid.y, FOut(k)) + (k >= 1 ? Mathf.Sin((now - _reelRevealAt) * 2.4f) * 3 : 0);
                float size = Mathf.Lerp(36, 112, grow);
                _reelBigItem.style.display = k > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                _reelBigItem.style.left = x - size / 2;
                _reelBigItem.style.top = y - size / 2;
                _reelBigItem.style.width = size;
                _reelBigItem.style.height = size;

                // The glow reaches its full 280 px once k is about 0.71. Its alpha is 0.6 at
                // Rarity.레어 or above and 0.35 otherwise, pulsing by ±15%.
                float gs = 280 * Mathf.Clamp01(k * 1.4f);
                _reelBigGlow.style.left = mid.x - gs / 2;
                _reelBigGlow.style.top = mid.y - gs / 2;
                _reelBigGlow.style.width = gs;
                _reelBigGlow.style.height = gs;
                _reelBigGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(_reelRevCol, Color.white, .25f),
                    (_reelRevRar >= Rarity.레어 ? .6f : .35f) * (.85f + .15f * Mathf.Sin(now * 5)));
            }

            // Iterating backwards lets RemoveAt drop expired sparks without skipping the next one.
            for (int i = _reelParts.Count - 1; i >= 0; i--)
            {
                var q = _reelParts[i];
                q.age += dt;
                q.vy += q.g * dt;
                q.x += q.vx * dt;
                q.y += q.vy * dt;
                // Horizontal speed keeps 40% per second, which is about 0.9855 per 16 ms tick,
                // while gravity adds to vy with y pointing down.
                q.vx *= Mathf.Pow(.4f, dt);
                _reelParts[i] = q;
                if (q.age >= q.life) _reelParts.RemoveAt(i);
            }

            for (int i = 0; i < _reelConf.Count; i++)
            {
                var cf = _reelConf[i];
                // Each confetti piece stays put until its start time; none are removed here.
                if (now < cf.at) continue;
                cf.x += cf.vx * dt;
                cf.y += cf.vy * dt;
                cf.r += cf.w * dt;
                _reelConf[i] = cf;
            }

            // Marking both canvases dirty makes them redraw through ReelBackDraw and ReelFrontDraw
            // with the updated positions.
            _reelBack?.MarkDirtyRepaint();
            _reelFront?.MarkDirtyRepaint();
        }

        /// <summary>开盖：大宝箱换开盖图与尺寸，并从箱口向上喷出 26 颗火花。</summary>
        private void ReelOpenChest()
        {
            // The opened flag is set first, so the tick does not call this again even when there
            // is no chest element.
            _reelOpened = true;
            if (_reelChestEl == null) return;
            bool chest = _reelChestId == "chest";
            if (chest)
            {
                var open = Resources.Load<Texture2D>("chest/open");
                if (open != null) _reelChestEl.style.backgroundImage = new StyleBackground(open);
                ReelChestSize(true, true);
            }

            // Sparks are only spawned once the stage has a laid-out width, because their origin
            // comes from the stage position.
            if (_reelStage != null && _reelStage.worldBound.width > 0)
            {
                Rect stage = ReelLocal(_reelStage);
                float mx = stage.x + 170;
                float my = stage.y + 190 - 16 - (chest ? 96 : 70);
                var rnd = new System.Random();
                for (int i = 0; i < 26; i++)
                {
                    // The launch angle is straight up ±1.2 rad (about ±69°). Speed is 80 to 300
                    // px/s, spread ±30 px sideways, with life 0.5 to 0.9 s.
                    float ang = -Mathf.PI / 2 + ((float)rnd.NextDouble() - .5f) * 2.4f;
                    float speed = 80 + (float)rnd.NextDouble() * 220;
                    _reelParts.Add(new FxQ
                    {
                        x = mx + ((float)rnd.NextDouble() - .5f) * 60,
                        y = my,
                        vx = Mathf.Cos(ang) * speed,
                        vy = Mathf.Sin(ang) * speed,
                        g = 520,
                        life = .5f + (float)rnd.NextDouble() * .4f,
                        sz = 1.4f + (float)rnd.NextDouble() * 1.6f,
                        c = i % 3 == 0 ? Color.white : new Color(1, .86f + (float)rnd.NextDouble() * .1f, .5f)
                    });
                }
            }
        }
    }
}
