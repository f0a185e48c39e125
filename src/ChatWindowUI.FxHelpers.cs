/*
 * Builds the visual-effect pieces and the ascension card used by the chat window's gacha and sheet
 * views. Two 64×64 effect textures are generated once and cached in static fields. RecolorTex,
 * FxEl and FxPlace turn textures into absolutely positioned, click-through elements, and the
 * easing functions and Ramp map a time value to motion and colour. ForgeFxTake and FuseFxTake
 * store a pending action and reward in instance fields, but only while _gacha carries the matching
 * "forgefx" or "fusefx" class. AscCard reads the bag in _s and appends a finished card to
 * _sheetBody.
 */
using System;
using System.Collections.Generic;
using TalleNo.App;
using TalleNo.Core;
using TalleNo.Net;

using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Tints a texture by keeping each pixel's alpha and brightness and replacing its hue with
        /// c. It returns a new point-filtered texture, or null when src is null or any step throws,
        /// for example reading pixels from a texture that cannot be read.
        /// </summary>
        static Texture2D RecolorTex(Texture2D src, Color c)
        {
            if (src == null) return null;
            try
            {
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Weighted luminance in 0..1, so green counts most and blue least.
                    float lum = (px[i].r * 0.30f + px[i].g * 0.59f + px[i].b * 0.11f) / 255f;
                    // Maps luminance 0..1 to a multiplier of 0.6..1.2: a black pixel becomes 60%
                    // of c, and a white one becomes 120% of c, clamped to 255.
                    float bright = 0.6f + 0.6f * lum;
                    px[i] = new Color32(
                        (byte)Mathf.Clamp(c.r * bright * 255, 0, 255),
                        (byte)Mathf.Clamp(c.g * bright * 255, 0, 255),
                        (byte)Mathf.Clamp(c.b * bright * 255, 0, 255),
                        px[i].a);
                }
                var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels32(px); t.Apply();
                return t;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only while the gacha element has the "forgefx" class. A null _gacha counts as not
        /// running.
        /// </summary>
        bool ForgeFxRunning => _gacha != null && _gacha.ClassListContains("forgefx");

        /// <summary>
        /// Returns false when no forge effect is running, so the caller must act itself. Otherwise
        /// it stores the action and reward for the effect and returns true.
        /// </summary>
        bool ForgeFxTake(System.Action handle, string reward, bool burst = false, int tier = 0)
        {
            if (!ForgeFxRunning) return false;
            _forgeHold = handle; _forgeReward = reward;
            // An empty or null reward always forces burst mode.
            _forgeBurst = burst || string.IsNullOrEmpty(reward);
            _forgeTier = tier;
            _forgeGot = true;
            return true;
        }

        bool FuseFxRunning => _gacha != null && _gacha.ClassListContains("fusefx");

        /// <summary>
        /// Same hand-off as ForgeFxTake, gated on "fusefx". It also keeps the optional groups list,
        /// which may be null.
        /// </summary>
        bool FuseFxTake(System.Action handle, string reward, int tier, bool burst,
                        List<FuseAgg> groups = null)
        {
            if (!FuseFxRunning) return false;
            _fuseHold = handle; _fuseReward = reward; _fuseTier = tier; _fuseBurst = burst;
            _fuseGroups = groups;
            _fuseGot = true;
            return true;
        }

        // 부드러운 원형 광원 텍스처(가운데 불투명 → 가장자리 투명)
        static Texture2D FxSoft()
        {
            // Built once and then shared by every caller. The first call creates it, and later
            // calls return the cached texture.
            if (_fxSoft != null) return _fxSoft;
            var pts = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the exact centre (31.5), scaled so the edge midpoints sit at
                    // about 1. At the centre pixels d is about 0.02; at the corners d is about
                    // 1.4.
                    float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                    float a = Mathf.Clamp01(1 - d);
                    // Smoothstep of 1 − d, so alpha fades softly. It is near 255 at the centre and
                    // 0 from radius 1 outward, including all four corners.
                    a = a * a * (3 - 2 * a);
                    pts[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            _fxSoft = t;
            _fxSoft.SetPixels32(pts); _fxSoft.Apply();
            return _fxSoft;
        }

        // 비네팅 그라디언트 텍스처(가장자리로 갈수록 어두워진다)
        static Texture2D FxVignette()
        {
            if (_fxVig != null) return _fxVig;
            var pts = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - 31.5f) / 32f, dy = (y - 31.5f) / 32f;
                    // No darkening inside radius 0.55, then a ramp that reaches full at radius
                    // 1.15. Squaring and scaling by 190 caps the alpha at 190: at radius 0.85, r
                    // is 0.5 and alpha is 47.
                    float r = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.55f) / 0.6f);
                    pts[y * 64 + x] = new Color32(0, 0, 0, (byte)(r * r * 190));
                }
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            _fxVig = t;
            _fxVig.SetPixels32(pts); _fxVig.Apply();
            return _fxVig;
        }

        /// <summary>
        /// Creates an absolutely positioned child of parent that ignores pointer input. When t is
        /// given, the texture is stretched to fill the element.
        /// </summary>
        static VisualElement FxEl(VisualElement parent, Texture2D t = null)
        {
            var e = new VisualElement();
            e.style.position = Position.Absolute;
            e.pickingMode = PickingMode.Ignore;
            if (t != null)
            {
                e.style.backgroundImage = new StyleBackground(t);
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            }
            parent.Add(e);
            return e;
        }

        /// <summary>
        /// Sets position and size in pixels relative to the parent.
        /// </summary>
        static void FxPlace(VisualElement e, float x, float y, float w, float h)
        {
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        }

        // 이징(FK/FOut/FIO/FBack)
        static float FK(float t, float a, float d) { return Mathf.Clamp01((t - a) / d); }
        static float FOut(float k) { k = Mathf.Clamp01(k); return 1 - Mathf.Pow(1 - k, 3); }
        /// <summary>
        /// Cubic ease-in-out. For example, k = 0.25 gives 0.0625 and k = 0.75 gives 0.9375.
        /// </summary>
        static float FIO(float k) { k = Mathf.Clamp01(k); return k < .5f ? 4 * k * k * k : 1 - Mathf.Pow(-2 * k + 2, 3) / 2; }
        static float FBack(float k)
        {
            k = Mathf.Clamp01(k);
            float s = 1.7f;
            // Ease-out with overshoot. It goes from 0 at k = 0 to about 1.09 at k = 0.5, then
            // settles back to 1 at k = 1.
            return 1 + (s + 1) * Mathf.Pow(k - 1, 3) + s * Mathf.Pow(k - 1, 2);
        }
        static float FSmooth(float k) { k = Mathf.Clamp01(k); return k * k * (3 - 2 * k); }

        /// <summary>
        /// Piecewise-linear colour gradient over stops sorted by position. With stops (0, black),
        /// (0.5, red), (1, white) and k = 0.75, it lerps red→white at 0.5, giving pink.
        /// </summary>
        static Color Ramp((float, Color)[] r, float k)
        {
            k = Mathf.Clamp01(k);
            for (int i = 1; i < r.Length; i++)
                if (k <= r[i].Item1)
                    return Color.Lerp(r[i - 1].Item2, r[i].Item2, (k - r[i - 1].Item1) / (r[i].Item1 - r[i - 1].Item1));
            // Reached only when k lies past the last stop position.
            return r[r.Length - 1].Item2;
        }

        static Color WithA(Color c, float a) { c.a = a; return c; }

        // 볼록 다각형 클립 — subj를 clip 다각형의 각 간선 안쪽으로 잘라낸다.
        static List<Vector2> ClipConvex(List<Vector2> subj, List<Vector2> clip)
        {
            // Clips subj against each edge of clip in turn, as in Sutherland–Hodgman. Clockwise or
            // counter-clockwise matters: the kept side is where Side ≥ 0. It stops early once
            // nothing is left. An empty clip returns subj itself.
            var result = subj;
            for (int i = 0; i < clip.Count && result.Count > 0; i++)
            {
                var inp = result;
                result = new List<Vector2>();
                Vector2 A = clip[i], B = clip[(i + 1) % clip.Count];
                // 방향 부호 — 각 간선의 내부쪽
                float Side(Vector2 p) => (B.x - A.x) * (p.y - A.y) - (B.y - A.y) * (p.x - A.x);
                for (int j = 0; j < inp.Count; j++)
                {
                    Vector2 p0 = inp[j], p1 = inp[(j + 1) % inp.Count];
                    float s0 = Side(p0), s1 = Side(p1);
                    // Points exactly on the edge count as inside.
                    bool in0 = s0 >= 0, in1 = s1 >= 0;
                    if (in0) result.Add(p0);
                    // The edge crosses the clip line, so the crossing point is added. With s0 = 2
                    // and s1 = −2 the point lands halfway between p0 and p1.
                    if (in0 != in1)
                        result.Add(p0 + (p1 - p0) * (s0 / (s0 - s1)));
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one recipe card and appends it to _sheetBody. The card has a title, a row of
        /// ingredient cells leading to the result cell, stat boxes, an optional pity bar, a note,
        /// and a button. cands holds indices into _s.bag.
        /// </summary>
        void AscCard(string title, Rarity to, string recipe, Rarity from, List<int> cands, int need,
                     string extraId, int extraHave, int extraNeed,
                     float chance, int fails, bool pity, string matName, string failText,
                     string note, string btnText, bool can, System.Action go)
        {
            var card = new VisualElement(); card.AddToClassList("asc2-card");
            // ── 머리: 제목 + 무엇을→무엇으로 ──
            var head = new VisualElement(); head.AddToClassList("asc2-head");
            var t = new Label(title); t.AddToClassList("asc2-title"); NameColor(t, to); head.Add(t);
            var rc = new Label(recipe); rc.AddToClassList("asc2-sub"); head.Add(rc);
            card.Add(head);

            // ── 본문: [재료 N칸] + 재료N [결과 칸] ──
            int total = need + (extraId != null ? 1 : 0);
            // 5칸 이상이면 한 줄에 안 듦 — 칸을 줄인다.
            float cs = total >= 5 ? 34f : 40f;
            var row = new VisualElement(); row.AddToClassList("asc2-recipe");
            VisualElement Put(VisualElement c) { row.Add(c); return c; }
            for (int i = 0; i < need; i++)
            {
                // Slots beyond the available candidates stay empty. For example, with need 3 and 2
                // candidates, the third cell is drawn empty.
                var art = i < cands.Count ? _s.bag[cands[i]] : null;
                var cell = Put(MakeCell(art != null ? art.id : null, null, 0, cs - 6, art != null ? art.plus : 0,
                                    art != null && !art.graded && Items.CanAppraise(art.id)));
                if (art == null) cell.AddToClassList("asc2-cell-empty");
            }
            if (extraId != null)
            {
                if (need > 0)
                {
                    var plus2 = new Label("+"); plus2.AddToClassList("asc2-op"); row.Add(plus2);
                }
                // 추가 슬롯은 "가방 안에서" 고르는 게 아니라 준비해 와야 하는 재료라
                // ‘몇 개 있는가 / 몇 개 필요한가’를 칸 아래에 붙인다.
                var ecell = Put(MakeCell(extraId, null, 0, cs - 6));
                var cnt = new Label(extraHave + "/" + extraNeed); cnt.AddToClassList("asc2-cnt");
                if (extraHave < extraNeed) cnt.AddToClassList("asc2-cnt-short");
                ecell.Add(cnt);
            }
            var arrow = new Label("→"); arrow.AddToClassList("asc2-op"); row.Add(arrow);
            // The result cell shows only the target rarity, not a specific item.
            var res = Put(MakeCell(Items.Unknown(to), null, 0, cs - 6)); // 무슨 등급으로 될지만 보인다
            var resCol = Rarities.Color(to);
            res.style.borderTopColor = resCol;     // 프레임이 결과 등급을 말한다
            res.style.borderBottomColor = resCol;
            res.style.borderLeftColor = resCol;
            res.style.borderRightColor = resCol;
            res.AddToClassList("asc2-cell-res");
            card.Add(row);

            // ── 예측: 성공 확률 → 실패하면 ──
            var stats = new VisualElement(); stats.AddToClassList("asc2-stats");
            void Stat(string val, string label, Color? col = null)
            {
                var box = new VisualElement(); box.AddToClassList("asc2-stat");
                var v = new Label(val); v.AddToClassList("asc2-stat-val");
                if (col.HasValue) v.style.color = col.Value;
                var l = new Label(label); l.AddToClassList("asc2-stat-label");
                box.Add(v); box.Add(l);
                stats.Add(box);
            }
            // The chance turns orange only while pity is on and at least one failure has built up.
            Stat(Pct(chance), "성공 확률",
                pity && fails > 0 ? (Color?)new Color32(226, 90, 28, 255) : null);
            // When bag slots are needed, the count compares candidates with need. Otherwise it
            // compares the extra material's have and need; a shortfall shows in red.
            int have = need > 0 ? cands.Count : extraHave, short_ = need > 0 ? need : extraNeed;
            Stat(have + "/" + short_, matName,
                have >= short_ ? null : (Color?)new Color32(192, 80, 77, 255));
            Stat(failText, "실패하면");
            card.Add(stats);

            // ── 연속 실패 보정 ──
            if (pity)
            {
                var pbar = new VisualElement(); pbar.AddToClassList("asc2-bar");
                var pfill = new VisualElement(); pfill.AddToClassList("asc2-bar-fill");
                // The bar length is the success chance itself, clamped to 0..100%.
                pfill.style.width = Length.Percent(Mathf.Clamp01(chance) * 100);
                pfill.style.backgroundColor = resCol;
                pbar.Add(pfill); card.Add(pbar);
                var pl = new Label(fails > 0
                    ? "연속 실패 " + fails + "번 — 확률이 올라 있어요 · 성공하면 처음으로"
                    : "실패할 때마다 확률이 올라요 · 성공하면 처음으로");
                pl.AddToClassList("asc2-note"); card.Add(pl);
            }

            // Candidates left over after this attempt. For example, 7 candidates with need 3 gives
            // "4" for the next round.
            int more = need > 0 ? Mathf.Max(0, cands.Count - need) : 0;
            var nt = new Label(note + (more > 0 ? " · 다음 차례 " + more + "개" : ""));
            nt.AddToClassList("asc2-note"); card.Add(nt);

            // The action is both disabled and guarded by can, so a disabled card never runs go,
            // even if the click fires.
            var btn = new Button(() => { if (can) go?.Invoke(); }) { text = btnText };
            btn.AddToClassList("asc2-go");
            btn.SetEnabled(can);
            card.Add(btn);
            _sheetBody.Add(card);
        }

    }
}
