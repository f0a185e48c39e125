/*
 * Builds and starts two full-screen UI Toolkit effect overlays on the chat window: an item
 * appraisal reveal and an ascension or craft sequence. Each entry method fills a run object, then
 * returns at once if another overlay is already open (_gacha is set). In Simple mode it just
 * invokes the send callback with no animation. Otherwise it resets the shared result fields,
 * builds layered elements and FxCanvas layers into the run, stores the overlay in _gacha, adds it
 * to _root, and schedules the run's Tick every 16 ms. AscendFxTake and AscendFxFail hand ascend
 * results or failures to the running ascend effect, which is detected by its "ascfx" class.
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
        /// <summary>
        /// Appraisal state shared with the running appraisal effect. AppraiseFx clears all six
        /// fields before building a new overlay, so a new run never starts with the previous run's
        /// values.
        /// </summary>
        AppraiseResult _apRes;
        AppraiseResult[] _apAll;
        Action _apHold;
        bool _apGot;
        bool _apFail;
        float[] _apBefore;
        // 각성석 연출이 돌고 있을 때 들어온 결과와 실패를 그 연출이 받도록 쥔다.
        Action _ascHold;
        /// <summary>
        /// Set to the running ascend effect's Close in AscendFx, and invoked by AscendFxFail.
        /// </summary>
        Action _ascAbort;
        /// <summary>
        /// Filled by AscendFxTake. _ascGot stays true once a result is taken, which stops
        /// AscendFxFail from closing the effect afterwards.
        /// </summary>
        AscendResult _ascRes;
        bool _ascGot;

        // ── 감정 연출 ────────────────────────────────────────────
        void AppraiseFx(string itemId, int count, Action send, bool reroll = false, int rrAt = -1, int rrSlot = -1)
        {
            var fx = new AppraiseFxRun();
            fx.owner = this;
            fx.send = send;
            fx.itemId = itemId;
            fx.reroll = reroll;
            fx.rrAt = rrAt;
            fx.rrSlot = rrSlot;
            // If any overlay is already showing, the call returns without invoking send, and the
            // run built above is dropped.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            // Simple mode skips the whole animation and sends the request immediately.
            if (Simple)
            {
                fx.send?.Invoke();
                return;
            }
            _apRes = null;
            _apAll = null;
            _apHold = null;
            _apGot = false;
            _apFail = false;
            _apBefore = null;
            // The silhouette may be null. In that case the outline copies and the black silhouette
            // are hidden, and only the full-colour layer remains.
            Texture2D tex = ItemArt.Tex(fx.itemId);
            Texture2D sil = ItemArt.Silhouette(fx.itemId);
            fx.over = new VisualElement();
            fx.over.AddToClassList("apfx");
            fx.backCv = new FxCanvas();
            fx.over.Add(fx.backCv);
            fx.hero = ApBox(fx.over, null);
            fx.hero.style.left = 0f;
            fx.hero.style.top = 0f;
            fx.hero.style.right = 0f;
            fx.hero.style.bottom = 0f;
            fx.heroCv = new FxCanvas();
            fx.hero.Add(fx.heroCv);
            fx.ibox = ApBox(fx.hero, null);
            fx.ibox.style.width = 128f;
            fx.ibox.style.height = 128f;
            // Four copies of the silhouette are tinted pale blue and nudged 1.5 px each way: i=0
            // left -1.5, i=1 left +1.5, i=2 top -1.5, i=3 top +1.5. The black silhouette added
            // after them covers the middle, so only a thin rim shows.
            fx.outl = new VisualElement[4];
            for (int i = 0; i < 4; i++)
            {
                fx.outl[i] = ApArt(fx.ibox, sil, fx.itemId, 128f);
                fx.outl[i].style.unityBackgroundImageTintColor = new Color(0.6f, 0.75f, 0.9f, 0.85f);
                fx.outl[i].style.left = i == 1 ? 1.5f : i == 0 ? -1.5f : 0f;
                fx.outl[i].style.top = i == 3 ? 1.5f : i == 2 ? -1.5f : 0f;
                if (sil == null) fx.outl[i].style.display = DisplayStyle.None;
            }
            fx.sil = ApArt(fx.ibox, sil, fx.itemId, 128f);
            fx.sil.style.unityBackgroundImageTintColor = Color.black;
            if (sil == null) fx.sil.style.display = DisplayStyle.None;
            // The full-colour art is added last in the box, so it draws over the silhouette. It
            // starts fully transparent.
            fx.col = ApArt(fx.ibox, tex, fx.itemId, 128f);
            fx.col.style.opacity = 0f;
            fx.q = ApLabel(fx.over, "?", "ap-q");
            fx.pt = ApLabel(fx.over, fx.reroll ? "다시 굴리는 중…" : "살펴보는 중…", "ap-pt");
            fx.pb = ApBox(fx.over, "ap-pb");
            fx.pbi = ApBox(fx.pb, "ap-pbi");
            // Only options whose range for this item has hi greater than lo get a chip, and at
            // most the first three of them. For example, five qualifying options give NC=3, and
            // none give NC=0 with no chips.
            var opts = new List<PickOption>();
            foreach (PickOption o in PickOptions.All)
            {
                Items.Range(fx.itemId, o, out float lo, out float hi);
                if (hi > lo) opts.Add(o);
            }
            fx.NC = Mathf.Min(3, opts.Count);
            fx.chips = new Label[fx.NC];
            for (int i = 0; i < fx.NC; i++)
            {
                fx.chips[i] = ApLabel(fx.over, _s.Opt(opts[i]).name + " <color=#FFE9A8>???</color>", "ap-chip");
                fx.chips[i].style.opacity = 0f;
            }
            // The magnifier is a hidden 100×100 box. It holds a handle at (78,85) and a masked
            // full-colour copy of the item, with the two rims and the glare stacked above in the
            // order they are added.
            fx.lens = ApBox(fx.over, null);
            fx.lens.style.width = 100f;
            fx.lens.style.height = 100f;
            fx.lens.style.display = DisplayStyle.None;
            fx.handle = ApBox(fx.lens, "ap-handle");
            fx.handle.style.left = 78f;
            fx.handle.style.top = 85f;
            VisualElement lensMask = ApBox(fx.lens, "ap-lens-mask");
            fx.limg = ApArt(lensMask, tex, fx.itemId, 128f);
            ApBox(fx.lens, "ap-rim2");
            ApBox(fx.lens, "ap-rim");
            ApBox(fx.lens, "ap-glare");
            // A second, clipping container (overflow hidden) holding another full-colour copy. It
            // starts hidden.
            fx.rmask = ApBox(fx.over, null);
            fx.rmask.style.overflow = Overflow.Hidden;
            fx.rmask.style.display = DisplayStyle.None;
            fx.rimg = ApArt(fx.rmask, tex, fx.itemId, 128f);
            fx.n1 = ApLabel(fx.over, "", "ap-n1");
            fx.n2 = ApLabel(fx.over, "", "ap-n2");
            fx.n1.style.opacity = 0f;
            fx.n2.style.opacity = 0f;
            // The result card and its parts start empty and the built flag below is false. The
            // rows list starts empty.
            fx.card = null;
            fx.shim = null;
            fx.vrow = null;
            fx.vw = null;
            fx.vp = null;
            fx.hint = null;
            fx.rows = new List<ApRow>();
            // Added after the labels, so its drawing sits above them. The flash, skip tip and
            // button row are added later still and stack on top.
            fx.topCv = new FxCanvas();
            fx.over.Add(fx.topCv);
            fx.flash = ApBox(fx.over, null);
            fx.flash.style.left = 0f;
            fx.flash.style.top = 0f;
            fx.flash.style.right = 0f;
            fx.flash.style.bottom = 0f;
            fx.flash.style.opacity = 0f;
            fx.skipTip = ApLabel(fx.over, "화면을 누르면 바로 결과", "ap-skip");
            fx.btns = ApBox(fx.over, "ap-btns");
            // Ignore makes the button row itself not catch pointer events. Its children keep their
            // own picking mode.
            fx.btns.pickingMode = PickingMode.Ignore;
            fx.btns.style.display = DisplayStyle.None;
            // Setting _gacha is what makes later AppraiseFx and AscendFx calls return early while
            // this overlay exists.
            _gacha = fx.over;
            _root.Add(fx.over);
            fx.parts = new List<FxP>();
            fx.confs = new List<ApConf>();
            fx.glints = new List<Vector3>();
            fx.rnd = new System.Random();
            fx.t = 0f;
            fx.speed = 1f;
            fx.wait = 0f;
            // Time.realtimeSinceStartup is not affected by Time.timeScale, so this baseline
            // measures real elapsed time.
            fx.lastReal = Time.realtimeSinceStartup;
            fx.glT = -1f;
            fx.sent = false;
            fx.done = false;
            fx.built = false;
            fx.sparked = false;
            fx.tierFx = false;
            fx.tier = 0;
            fx.top = 0f;
            fx.shownId = fx.itemId;
            fx.rc = Rarities.Color(Items.RarityOf(fx.itemId));
            // Layout is in a fixed 380×640 frame. IX and IY place the 128 px item box centred on
            // (CX,CY): 190-64=126 and 250-64=186.
            fx.W = 380f;
            fx.H = 640f;
            fx.CX = 190f;
            fx.CY = 250f;
            fx.IX = fx.CX - 64f;
            fx.IY = fx.CY - 64f;
            fx.job = null;
            fx.skipReq = false;
            // Pointer-down and click are both handled by the run. The tip label suggests a tap
            // jumps straight to the result.
            fx.over.RegisterCallback<PointerDownEvent>(fx.OnSkipDown);
            fx.over.RegisterCallback<ClickEvent>(fx.OnClick);
            fx.backCv.Draw = fx.DrawMotes;
            fx.heroCv.Draw = fx.DrawGlow;
            fx.topCv.Draw = fx.DrawTop;
            // The ~60 Hz tick is kept in job so the run can control it later.
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
        }

        /// <summary>
        /// True only while the open overlay is the ascend effect. The appraisal overlay uses the
        /// "apfx" class instead, so it does not count.
        /// </summary>
        bool AscendFxRunning => _gacha != null && _gacha.ClassListContains("ascfx");

        /// <summary>
        /// Returns false when no ascend effect is open, leaving the caller to handle the result
        /// itself. Otherwise it parks the handler and result for the running effect and marks a
        /// result as received.
        /// </summary>
        bool AscendFxTake(Action handle, AscendResult r)
        {
            if (!AscendFxRunning) return false;
            _ascHold = handle;
            _ascRes = r;
            _ascGot = true;
            return true;
        }

        /// <summary>
        /// Closes the running ascend effect only if no result has been taken yet. A failure after
        /// AscendFxTake succeeded is ignored here.
        /// </summary>
        void AscendFxFail()
        {
            if (AscendFxRunning && !_ascGot) _ascAbort?.Invoke();
        }

        /// <summary>
        /// Makes a copy of the texture with every pixel's RGB set to white and its alpha kept,
        /// cached per source texture. GetPixels32 throws on a texture that is not CPU-readable.
        /// That null is stored, but the cache check also requires a non-null value, so a failed
        /// texture is retried on each call.
        /// </summary>
        static Texture2D FxWhite(Texture2D src)
        {
            if (src == null) return null;
            if (_fxWhite.TryGetValue(src, out Texture2D white) && white != null) return white;
            try
            {
                Color32[] px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(255, 255, 255, px[i].a);
                white = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                white.filterMode = FilterMode.Point;
                white.wrapMode = TextureWrapMode.Clamp;
                white.SetPixels32(px);
                white.Apply();
            }
            catch
            {
                white = null;
            }
            _fxWhite[src] = white;
            return white;
        }

        /// <summary>
        /// Cuts the source into up to eight S×S shard textures, one per Voronoi cell around fixed
        /// seed points. Each cell keeps its own pixels, sampled nearest-neighbour from the source,
        /// with cell borders painted in a lightened rim colour. Cells with no visible pixels are
        /// skipped, so the list can be shorter than eight, and it is empty for a null or unreadable
        /// texture.
        /// </summary>
        static List<FxShard> PrismShards(Texture2D src, int S, Color rim)
        {
            var shards = new List<FxShard>();
            if (src == null) return shards;
            Color32[] sp;
            try
            {
                sp = src.GetPixels32();
            }
            catch
            {
                return shards;
            }
            int sw = src.width;
            int sh = src.height;
            // Maps a shard coordinate (y counted from the top) to a source pixel by integer
            // scaling, flipping y because GetPixels32 rows run bottom-up. For example, with S=64
            // and sw=128, x=10 reads source column 20, and y=0 reads the top row sh-1.
            Color32 Src(int x, int y)
            {
                int px = Mathf.Clamp(x * sw / S, 0, sw - 1);
                int py = Mathf.Clamp(y * sh / S, 0, sh - 1);
                return sp[(sh - 1 - py) * sw + px];
            }
            // Seed positions in 0..1 units of the shard size, one row per cell.
            float[,] seeds =
            {
                { 0.5f, 0.18f }, { 0.28f, 0.34f }, { 0.72f, 0.34f }, { 0.22f, 0.62f },
                { 0.5f, 0.5f }, { 0.78f, 0.62f }, { 0.36f, 0.84f }, { 0.64f, 0.84f },
            };
            int n = seeds.GetLength(0);
            // Owner seed index for every pixel. With eight seeds it fits in a byte. Ties keep the
            // lower index because the comparison is strict.
            var cell = new byte[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    int best = 0;
                    float bestD = 1e9f;
                    for (int k = 0; k < n; k++)
                    {
                        float dx = x - seeds[k, 0] * S;
                        float dy = y - seeds[k, 1] * S;
                        float d2 = dx * dx + dy * dy;
                        if (d2 < bestD)
                        {
                            bestD = d2;
                            best = k;
                        }
                    }
                    cell[y * S + x] = (byte)best;
                }
            }
            // Cell borders use the rim colour mixed 55% toward white.
            Color32 edge = Color.Lerp(rim, Color.white, 0.55f);
            // A fixed seed gives the same per-shard spin values on every call.
            var rng = new System.Random(17);
            for (int k = 0; k < n; k++)
            {
                var px = new Color32[S * S];
                bool any = false;
                for (int y = 0; y < S; y++)
                {
                    for (int x = 0; x < S; x++)
                    {
                        if (cell[y * S + x] != k) continue;
                        Color32 c = Src(x, y);
                        // Nearly transparent source pixels (alpha below 20) stay empty and do not
                        // count as visible.
                        if (c.a < 20) continue;
                        any = true;
                        // A pixel is a border when any of its four neighbours belongs to another
                        // cell. The outer edge of the image is never a border.
                        bool border = (x + 1 < S && cell[y * S + x + 1] != k)
                            || (x > 0 && cell[y * S + x - 1] != k)
                            || (y + 1 < S && cell[(y + 1) * S + x] != k)
                            || (y > 0 && cell[(y - 1) * S + x] != k);
                        // The row is flipped back to bottom-up order for SetPixels32.
                        px[(S - 1 - y) * S + x] = border ? new Color32(edge.r, edge.g, edge.b, 255) : c;
                    }
                }
                if (!any) continue;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(px);
                tex.Apply();
                // The direction runs from the image centre to the seed. The centre seed (0.5,0.5)
                // gives Atan2(0,0)=0, so that shard moves along +x (vx=1, vy=0).
                float ang = Mathf.Atan2(seeds[k, 1] - 0.5f, seeds[k, 0] - 0.5f);
                shards.Add(new FxShard
                {
                    tex = tex,
                    sx = seeds[k, 0] * S,
                    sy = seeds[k, 1] * S,
                    vx = Mathf.Cos(ang),
                    vy = Mathf.Sin(ang),
                    w = ((float)rng.NextDouble() - 0.5f) * 2f + ang,
                });
            }
            return shards;
        }

        /// <summary>
        /// The tae and leg flags pick variants of colours, success chance, material count and
        /// pedestal layout. The same early-return rules as the appraisal effect apply.
        /// </summary>
        void AscendFx(string[] mats, bool craft, Action send, bool tae = false, bool leg = false)
        {
            var fx = new AscendFxRun();
            fx.owner = this;
            fx.tae = tae;
            fx.craft = craft;
            fx.leg = leg;
            fx.mats = mats;
            fx.send = send;
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            if (Simple)
            {
                fx.send?.Invoke();
                return;
            }
            _ascHold = null;
            _ascRes = null;
            _ascGot = false;
            // tae takes precedence over leg when choosing the chance setting.
            fx.chance0 = fx.tae ? _s.taechoChance : fx.leg ? _s.legendChance : _s.ascendChance;
            // Legendary uses four pedestals and material slots, and the others use three. peds and
            // beats below have NM entries to match.
            fx.NM = fx.leg ? 4 : 3;
            Texture2D bg = Resources.Load<Texture2D>("ascend/bg_crystal");
            Texture2D pedTex = Resources.Load<Texture2D>("ascend/pedestal");
            fx.prT = ItemArt.Tex(fx.tae ? "ore_moon" : "prism");
            Texture2D prWhite = FxWhite(fx.prT);
            Texture2D soft = FxSoft();
            // Keeps the pedestal's aspect ratio at 76 px wide, with 66 px when the texture is
            // missing. For example, a 200×100 texture gives 38 px.
            float pedH = pedTex != null ? 76f * pedTex.height / pedTex.width : 66f;
            fx.peds = fx.leg
                ? new[] { new Vector2(52f, 486f), new Vector2(140f, 514f), new Vector2(240f, 514f), new Vector2(328f, 486f) }
                : new[] { new Vector2(74f, 486f), new Vector2(190f, 516f), new Vector2(306f, 486f) };
            fx.beats = fx.leg ? new[] { 0.9f, 1.28f, 1.66f, 2.04f } : new[] { 0.9f, 1.45f, 2f };
            // Base palette. The tae block overrides the pinks, and CYANL is already chosen above.
            // The leg block runs last, so if both flags are set, the legendary colours win.
            fx.PINK = new Color32(232, 54, 125, 255);
            fx.PINKL = new Color32(255, 150, 196, 255);
            fx.CYANL = fx.tae ? new Color32(255, 138, 80, 255) : new Color32(80, 215, 240, 255);
            fx.GOLD = new Color32(255, 212, 120, 255);
            if (fx.tae)
            {
                fx.PINK = new Color32(8, 145, 178, 255);
                fx.PINKL = new Color32(127, 230, 250, 255);
            }
            if (fx.leg)
            {
                Color legC = Rarities.Color(Rarity.전설);
                fx.PINK = Color.Lerp(legC, Color.black, 0.15f);
                fx.PINKL = Color.Lerp(legC, Color.white, 0.35f);
                fx.CYANL = Color.Lerp(Rarities.Color(Rarity.신화), Color.white, 0.25f);
            }
            fx.matC = fx.craft ? (Color)new Color32(232, 224, 255, 255) : fx.PINKL;
            // Fills every slot, repeating the last material when fewer are given, or "prism" when
            // none are. For example, {a,b} with NM=3 gives a,b,b.
            var matIds = new string[fx.NM];
            for (int i = 0; i < fx.NM; i++)
                matIds[i] = fx.mats != null && fx.mats.Length != 0 ? fx.mats[Mathf.Min(i, fx.mats.Length - 1)] : "prism";
            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha");
            fx.over.AddToClassList("ascfx");
            fx.over.style.backgroundColor = new Color(0.02f, 0.02f, 0.05f, 1f);
            fx.over.style.overflow = Overflow.Hidden;
            // All scene layers are children of cam, so any transform applied to cam moves them
            // together. The origin is top-left.
            fx.cam = FxEl(fx.over, null);
            fx.cam.style.transformOrigin = new TransformOrigin(0f, 0f);
            FxPlace(fx.cam, 0f, 0f, 380f, 640f);
            // The background is larger than the 380×640 frame on every side. The dim layer below
            // is larger still.
            FxPlace(FxEl(fx.cam, bg), -56f, -48f, 492f, 738f);
            fx.dim = FxEl(fx.cam, null);
            FxPlace(fx.dim, -400f, -400f, 1180f, 1440f);
            fx.dim.style.backgroundColor = new Color(0.016f, 0.024f, 0.063f, 1f);
            fx.pedGlow = new VisualElement[fx.NM];
            fx.pedSh = new VisualElement[fx.NM];
            fx.pedEl = new VisualElement[fx.NM];
            // For each pedestal: a soft glow above it, a flattened shadow near its base, and the
            // pedestal sprite centred on peds[i].
            for (int i = 0; i < fx.NM; i++)
            {
                fx.pedGlow[i] = FxEl(fx.cam, soft);
                FxPlace(fx.pedGlow[i], fx.peds[i].x - 44f, fx.peds[i].y - 48f, 88f, 88f);
                fx.pedSh[i] = FxEl(fx.cam, soft);
                FxPlace(fx.pedSh[i], fx.peds[i].x - 42f, fx.peds[i].y + pedH * 0.42f - 8f, 84f, 16f);
                fx.pedSh[i].style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.7f);
                fx.pedEl[i] = FxEl(fx.cam, pedTex);
                FxPlace(fx.pedEl[i], fx.peds[i].x - 38f, fx.peds[i].y - pedH / 2f, 76f, pedH);
            }
            fx.halo = FxEl(fx.cam, soft);
            fx.backCv = new FxCanvas();
            fx.cam.Add(fx.backCv);
            fx.matGlow = new VisualElement[fx.NM];
            fx.matEl = new VisualElement[fx.NM];
            fx.matWhite = new VisualElement[fx.NM];
            // A material without a texture falls back to an ItemArt element. Its white copy then
            // gets a null texture from FxWhite.
            for (int i = 0; i < fx.NM; i++)
            {
                Texture2D matTex = ItemArt.Tex(matIds[i]);
                fx.matGlow[i] = FxEl(fx.cam, soft);
                if (matTex != null)
                {
                    fx.matEl[i] = FxEl(fx.cam, matTex);
                }
                else
                {
                    fx.matEl[i] = new ItemArt(matIds[i], 50f);
                    fx.matEl[i].style.position = Position.Absolute;
                    fx.matEl[i].pickingMode = PickingMode.Ignore;
                    fx.cam.Add(fx.matEl[i]);
                }
                fx.matEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                fx.matWhite[i] = FxEl(fx.cam, FxWhite(matTex));
                fx.matWhite[i].style.unityBackgroundImageTintColor = new Color(1f, 0.8f, 0.9f, 1f);
            }
            // The 116 px prism box is centred at (190,214) and pivots on its middle. It stacks the
            // art, two white-silhouette copies and the crack canvas.
            fx.prBox = FxEl(fx.cam, null);
            FxPlace(fx.prBox, 132f, 156f, 116f, 116f);
            fx.prBox.style.transformOrigin = new TransformOrigin(58f, 58f);
            FxPlace(FxEl(fx.prBox, fx.prT), 0f, 0f, 116f, 116f);
            fx.prDark = FxEl(fx.prBox, prWhite);
            FxPlace(fx.prDark, 0f, 0f, 116f, 116f);
            fx.prHot = FxEl(fx.prBox, prWhite);
            FxPlace(fx.prHot, 0f, 0f, 116f, 116f);
            fx.crackCv = new FxCanvas();
            fx.prBox.Add(fx.crackCv);
            // Full-frame container, initially empty.
            fx.shardBox = FxEl(fx.cam, null);
            FxPlace(fx.shardBox, 0f, 0f, 380f, 640f);
            fx.coneCv = new FxCanvas();
            fx.cam.Add(fx.coneCv);
            fx.coneGlow = FxEl(fx.cam, soft);
            fx.coneGlow.style.opacity = 0f;
            fx.pillar = FxEl(fx.cam, soft);
            fx.pillar.style.opacity = 0f;
            fx.revGlow = FxEl(fx.cam, soft);
            fx.revGlow.style.opacity = 0f;
            fx.raysCv = new FxCanvas();
            fx.cam.Add(fx.raysCv);
            fx.revAura = FxEl(fx.cam, soft);
            fx.revAura.style.opacity = 0f;
            fx.revItem = FxEl(fx.cam, null);
            fx.revItem.style.display = DisplayStyle.None;
            fx.oreSh = FxEl(fx.cam, soft);
            fx.oreSh.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.55f);
            fx.oreSh.style.display = DisplayStyle.None;
            fx.oreEl = FxEl(fx.cam, fx.prT);
            fx.oreEl.style.display = DisplayStyle.None;
            fx.frontCv = new FxCanvas();
            fx.cam.Add(fx.frontCv);
            // The vignette, flash, confetti, caption, ui layer and skip tip sit outside cam, so
            // cam transforms do not move them.
            VisualElement vignette = FxEl(fx.over, FxVignette());
            vignette.style.left = 0f;
            vignette.style.top = 0f;
            vignette.style.right = 0f;
            vignette.style.bottom = 0f;
            fx.flash = FxEl(fx.over, null);
            fx.flash.style.left = 0f;
            fx.flash.style.top = 0f;
            fx.flash.style.right = 0f;
            fx.flash.style.bottom = 0f;
            fx.flash.style.opacity = 0f;
            fx.confCv = new FxCanvas();
            fx.over.Add(fx.confCv);
            fx.cap = new Label("");
            fx.cap.AddToClassList("fx-cap");
            fx.cap.AddToClassList("asc-cap");
            fx.cap.pickingMode = PickingMode.Ignore;
            fx.over.Add(fx.cap);
            fx.cap.style.opacity = 0f;
            fx.ui = FxEl(fx.over, null);
            fx.ui.style.left = 0f;
            fx.ui.style.top = 0f;
            fx.ui.style.right = 0f;
            fx.ui.style.bottom = 0f;
            fx.skipTip = new Label("화면을 누르면 바로 결과");
            fx.skipTip.AddToClassList("ap-skip");
            fx.skipTip.pickingMode = PickingMode.Ignore;
            fx.over.Add(fx.skipTip);
            // The "ascfx" class added above is how AscendFxRunning recognises this overlay through
            // _gacha.
            _gacha = fx.over;
            _root.Add(fx.over);
            fx.rnd = new System.Random();
            fx.parts = new List<FxQ>();
            fx.confs = new List<FxConf>();
            fx.flashes = new List<(Color, float, float, float)>();
            fx.shakes = new List<(float, float, float)>();
            fx.t = 0f;
            fx.wait = 0f;
            fx.stopUntil = 0f;
            // Real-time baseline, unaffected by Time.timeScale.
            fx.lastReal = Time.realtimeSinceStartup;
            fx.rot = 0f;
            fx.sent = false;
            fx.done = false;
            fx.built = false;
            fx.ok = false;
            fx.skipReq = false;
            fx.fired = new HashSet<string>();
            fx.reward = null;
            fx.shards = null;
            fx.cracks = new List<Vector2[]>();
            // Six crack polylines in prism-box coordinates start at (56,54). A fixed seed makes
            // the same cracks every time. Base angles are spaced 2π/6 apart plus up to 0.5 rad of
            // jitter. Each step adds 7–12 px, with y stretched by 1.1.
            var crackRnd = new System.Random(5);
            for (int i = 0; i < 6; i++)
            {
                float baseAng = i / 6f * 6.283f + (float)crackRnd.NextDouble() * 0.5f;
                float len = 0f;
                var pts = new Vector2[6];
                pts[0] = new Vector2(56f, 54f);
                for (int j = 1; j < 6; j++)
                {
                    len += 7f + (float)crackRnd.NextDouble() * 5f;
                    float ang = baseAng + ((float)crackRnd.NextDouble() - 0.5f) * 0.8f;
                    pts[j] = pts[0] + new Vector2(Mathf.Cos(ang) * len, Mathf.Sin(ang) * len * 1.1f);
                }
                fx.cracks.Add(pts);
            }
            fx.job = null;
            // Lets AscendFxFail close this specific run.
            _ascAbort = fx.Close;
            fx.over.RegisterCallback<ClickEvent>(fx.OnClick);
            fx.backCv.Draw = fx.DrawBeams;
            fx.crackCv.Draw = fx.DrawCracks;
            fx.coneCv.Draw = fx.DrawPillar;
            fx.raysCv.Draw = fx.DrawBurst;
            fx.frontCv.Draw = fx.DrawParticles;
            fx.confCv.Draw = fx.DrawConfetti;
            // Same ~60 Hz tick scheduling as the appraisal effect.
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
        }
    }
}
