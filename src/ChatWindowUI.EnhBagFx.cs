/*
 * Plays full-screen reward animations inside the chat window: EnhBagFx shows an enchant draw from
 * a gem pouch, and RefineFxRun keeps the state and result screens of a refine animation. EnhBagFx
 * builds one overlay tree (dim backdrop, a camera layer holding pouch, orbiting gems, socket and
 * flash, then captions and a result card) and registers the overlay as _gacha, which QfxStop and
 * its own close use to detach it. A scheduled job runs every frame on a local clock t, advanced by
 * real time with each step capped and frozen during hit-stops, and checks that clock against fixed
 * times to step through the phases. The three gems orbit until 2.75s, the picked one flies into
 * the socket from 3.05s to 3.45s, and a burst fires at 3.45s. After that the gain counts up, a
 * stamp lands, and a confirm button appears at 5.05s. Its done callback runs at most once, whether
 * the overlay is closed by the button or removed from outside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
using TalleNo.Core;
using Enh = TalleNo.Net.EnhanceBonus;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // RFX 색 — 재련 연출(RefineFx)의 금·광석·달빛 색을 그대로 쓴다
        static readonly Color RFX_GOLD = new Color32(255, 211, 90, 255);
        static readonly Color RFX_OR = new Color32(255, 138, 58, 255);
        static readonly Color RFX_BLUE = new Color32(140, 170, 255, 255);
        static readonly Color RFX_GEM = new Color32(192, 140, 255, 255);
        /// <summary>
        /// Also used as the gauge marker colour and as the highlight colour when the first gem
        /// (pick 0) is chosen.
        /// </summary>
        static readonly Color RFX_USK = new Color32(200, 222, 255, 255);

        int _qfxSeq;                              // QFX 모달 회차 — 새 연출이 설 때마다 올라간다
        readonly string _bagName = "보석 주머니";  // 인챈트 뽑기 FX 부제

        // QFX 글자·아이콘 색
        static class T
        {
            /// <summary>
            /// C2 tints the option icons under the orbiting gems, and Good colours the gauge fill
            /// for mid-tier gains.
            /// </summary>
            public static readonly Color C2 = new Color32(94, 116, 136, 255);
            public static readonly Color Good = new Color(0.13f, 0.64f, 0.36f);
        }

        // QFX 그림과 배치 — Resources 에서 읽고, 없으면 null(호출 쪽이 대신 그린다)
        static class R
        {
            /// <summary>
            /// Layout read from an XML asset: x, y, w, h place the pouch in 640×720 container
            /// pixels, and slots hold absolute gem positions that EnhBagFx turns into pouch-local
            /// ones.
            /// </summary>
            internal sealed class Part
            {
                public float x, y, w, h;
                public string src;
                public List<Vector2> slots = new List<Vector2>();
            }

            // "dir/name.png" → Resources "dir/name"
            internal static Texture2D Tex(string path)
            {
                // The extension is stripped only when the last dot comes after the last slash, so
                // "gem_pouch/gem_hot.png" loads "gem_pouch/gem_hot" while a dot in a folder name
                // is left alone.
                int dot = path.LastIndexOf('.');
                return Resources.Load<Texture2D>(dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path);
            }

            // 배치 XML: <part src x y w h><slot x y/>…</part>
            internal static Part Geo(string name)
            {
                // The asset is looked up as "name/name", for example "gem_pouch/gem_pouch". A
                // missing asset returns null and the caller falls back to built-in defaults.
                var ta = Resources.Load<TextAsset>(name + "/" + name);
                if (ta == null) return null;
                var root = System.Xml.Linq.XElement.Parse(ta.text);
                // A missing attribute reads as 0. The invariant culture makes "1.5" parse the same
                // on any device locale.
                float F(System.Xml.Linq.XElement e, string k) => float.Parse((string)e.Attribute(k) ?? "0", System.Globalization.CultureInfo.InvariantCulture);
                var part = new Part { x = F(root, "x"), y = F(root, "y"), w = F(root, "w"), h = F(root, "h"), src = (string)root.Attribute("src") };
                // Only direct slot children of the root are read, in document order.
                foreach (var s in root.Elements("slot")) part.slots.Add(new Vector2(F(s, "x"), F(s, "y")));
                return part;
            }

            // 글자 크기는 1/10px 단위
            internal static Label Label(string text, string cls, int size)
            {
                var l = new Label(text);
                l.AddToClassList(cls);
                l.pickingMode = PickingMode.Ignore;
                l.style.position = Position.Absolute;
                // Sizes are given in tenths, so 120 becomes 12px and the 1920 used for the result
                // number becomes 192px.
                l.style.fontSize = size / 10f;
                return l;
            }
        }

        static StyleBackground Img(string path) => new StyleBackground(R.Tex(path));

        /// <summary>
        /// The transform origin is set only when both ox and oy are given. The camera layer passes
        /// 50%/50% so that its translate and scale act about its centre.
        /// </summary>
        static void QfxAbs(VisualElement e, float x, float y, float w, float h, Length? ox = null, Length? oy = null)
        {
            e.style.position = Position.Absolute;
            FxPlace(e, x, y, w, h);
            if (ox.HasValue && oy.HasValue) e.style.transformOrigin = new TransformOrigin(ox.Value, oy.Value);
        }

        static VisualElement ElemPanel(float x, float y, float w, float h)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            QfxAbs(e, x, y, w, h);
            return e;
        }

        // 모달 바탕 — 누른 것이 아래 화면으로 새지 않게 막는다
        static void QfxDim(PointerDownEvent e) => e.StopPropagation();

        // 떠 있는 전체 화면 연출을 걷는다 — QFX 모달은 한 번에 하나
        void QfxStop()
        {
            // Calling this with nothing open does nothing. Once detached, a running EnhBagFx job
            // sees that its overlay has no panel and finishes by itself.
            if (_gacha == null) return;
            _gacha.RemoveFromHierarchy();
            _gacha = null;
        }

        // 인챈트 뽑기 FX — 꽝과 같은 QFX 컨테이너(모달)를 공유. 파츠 리스트·640×720 컨테이너·RFX 색을 재사용해 룩 통일.
        void EnhBagFx(int slot, Enh b, Action done = null)
        {
            // Any effect still on screen is removed before the new overlay is added, so only the
            // newest one is attached and stored in _gacha.
            _qfxSeq++; QfxStop();
            // The overlay is stretched to all four edges and takes pointer events, so it covers
            // the whole screen while the animation plays.
            var over = new VisualElement(); over.pickingMode = PickingMode.Position; over.style.position = Position.Absolute;
            over.style.left = 0; over.style.top = 0; over.style.right = 0; over.style.bottom = 0;
            GetComponent<UIDocument>().rootVisualElement.Add(over); _gacha = over;
            var ui = over;
            // The camera layer and the dim layer share a 1280×1080 rectangle. The frame loop later
            // moves the camera to centre the 640-wide container in the window.
            var cam = new VisualElement(); QfxAbs(cam, -380, -360, 1280, 1080, new Length(50, LengthUnit.Percent), new Length(50, LengthUnit.Percent));
            var dim = new VisualElement(); QfxAbs(dim, -380, -360, 1280, 1080);
            dim.style.backgroundColor = new Color(0.004f, 0.008f, 0.015f);
            dim.RegisterCallback<PointerDownEvent>(QfxDim);
            var fire = new VisualElement();
            // The fire sprite is centred in the 640 square: (640 − 520) / 2 = 60 on each side.
            QfxAbs(fire, (640 - 520) / 2, (640 - 520) / 2, 520, 520);
            fire.pickingMode = PickingMode.Ignore; fire.style.rotate = new Rotate(0f); fire.style.opacity = 0f;
            fire.AddToClassList("bag-fx-fire");
            var halo = new VisualElement();
            halo.pickingMode = PickingMode.Ignore; halo.style.opacity = 0f; halo.AddToClassList("bag-fx-halo");
            var pickBox = new VisualElement(); QfxAbs(pickBox, 0, 0, 640, 720); pickBox.pickingMode = PickingMode.Ignore;
            // Starts as a detached empty element, so the frame loop can set its styles even when
            // no hot texture exists and it is never attached.
            VisualElement pickHot = new VisualElement();

            // 가방(보석주머니) + 빈 보석 소켓(옵션1) — 가방 XML 위치만 사용. 연출 토큰을 먼저 만든다
            var part = R.Geo("gem_pouch"); var htx = R.Tex("gem_pouch/gpouch_hot.png");
            var box = new VisualElement();
            // Without layout XML the pouch falls back to the box (50, 215) with size 160×260.
            FxPlace(box, part?.x ?? 50, part?.y ?? 215, part?.w ?? 160, part?.h ?? 260);
            // The pouch image and its hot overlay are built only when the XML names a src. The hot
            // overlay also needs its texture to load.
            if (part?.src != null) { var ic = new VisualElement(); QfxAbs(ic, 0, 0, part.w, part.h); ic.pickingMode = PickingMode.Ignore; ic.style.backgroundImage = Img("gem_pouch/gpouch.png");
                if (htx != null) { pickHot = new VisualElement(); QfxAbs(pickHot, 0, 0, 640, 720); pickHot.pickingMode = PickingMode.Ignore;
                    pickHot.style.opacity = 0f; pickHot.style.unityBackgroundImageTintColor = Color.white; pickHot.style.unityBackgroundImageTintColor = Color.white; pickHot.style.backgroundImage = htx; pickBox.Add(pickHot); } box.Add(ic); } else
            { var body = new VisualElement(); box.Add(body); }
            // With no layout, part?.slots.Count is null and the comparison is false, so no slot
            // markers are drawn. Each 38px marker is centred on its slot by subtracting half its
            // size.
            if (R.Tex("icons/ic_gem.png") is Texture2D gt)
                for (int s = 0; s < part?.slots.Count; s++) { var d = new VisualElement(); QfxAbs(d, part.slots[s].x - part.x - 19, part.slots[s].y - part.y - 19, 38, 38); d.pickingMode = PickingMode.Ignore; d.style.backgroundColor = new Color(1, 1f, 1f, 0.4f); d.style.backgroundImage = gt; box.Add(d); }
            // The socket centre in container coordinates. The 40px socket, the 68px glow and the
            // 26px socket gem are each centred on it by subtracting half their size.
            float SX = 320f, SY = 251f;
            var sock = new VisualElement(); QfxAbs(sock, 320 - 20, 251 - 20, 40, 40); sock.pickingMode = PickingMode.Ignore; sock.AddToClassList("bag-fx-sock");
            var sockGlow = new VisualElement(); QfxAbs(sockGlow, 320 - 34, 251 - 34, 68, 68); sockGlow.pickingMode = PickingMode.Ignore;
            var sockGem = new VisualElement(); sockGem.pickingMode = PickingMode.Ignore;
            sockGem.style.display = DisplayStyle.None;

            // 보석 3: 빈 소켓을 가방 위치에 배치, 옵션명만 표시(주황 = 뽑힌 줄). 보석에서 칸 번호는 빼자(혼동)
            var gemEl = new VisualElement[3];
            var gemGlow = new VisualElement[3];
            var gemIc = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                var d = new VisualElement(); d.pickingMode = PickingMode.Ignore; d.AddToClassList("pool-gem");
                gemEl[i] = d;
                var g = new VisualElement(); g.pickingMode = PickingMode.Ignore; g.style.display = DisplayStyle.None;
                g.AddToClassList("pool-gem-glow"); gemGlow[i] = g;
                var icSp = R.Tex($"gem_pouch/gem{(i == slot ? "_hot" : "_cool")}.png");
                var ic = new VisualElement(); ic.pickingMode = PickingMode.Ignore; ic.style.display = DisplayStyle.None;
                // The option icon gets an image and class only when its sprite loads. Otherwise it
                // stays an empty element that is still positioned every frame.
                if (icSp != null) { ic.style.backgroundImage = icSp; ic.AddToClassList("pool-text"); ic.style.unityBackgroundImageTintColor = T.C2; }
            
                gemIc[i] = ic;
            }
            // frontGems is later placed inside the pouch box and backGems inside the camera layer.
            // Every gem starts in backGems, and the frame loop moves it by its orbit depth.
            var frontGems = new VisualElement(); frontGems.pickingMode = PickingMode.Ignore;
            var backGems = new VisualElement(); backGems.pickingMode = PickingMode.Ignore;
            for (int i = 0; i < 3; i++) { backGems.Add(gemGlow[i]); backGems.Add(gemEl[i]); backGems.Add(gemIc[i]); }

            var fly = new VisualElement(); fly.pickingMode = PickingMode.Ignore;
            // The flying gem uses the hot sprite whenever slot is 0–2, and the cool one otherwise.
            var ft = R.Tex($"gem_pouch/gem{(slot < 3 ? "_hot" : "_cool")}.png");
            if (ft != null) { fly.style.display = DisplayStyle.None; fly.style.backgroundImage = ft; fly.style.unityBackgroundImageTintColor = Color.white; fly.AddToClassList("bag-fx-fly"); }
            var flash = new VisualElement();
            QfxAbs(flash, 0, 0, 640, 720);
            flash.pickingMode = PickingMode.Ignore;
            flash.style.opacity = 0f;

            var title = R.Label("보석이 박힌다", "bag-fx-title", 120);
            FxPlace(title, 0, 408, 640, 40);
            title.style.opacity = 0f;
            var sub = R.Label(_bagName, "bag-fx-sub", 120);
            FxPlace(sub, 0, 472, 640, 36);
            sub.style.opacity = 0f;
            var cap = R.Label("보석이 돈다…", "bag-fx-cap", 130);
            FxPlace(cap, 0, 606, 640, 30);
            var card = new VisualElement();
            FxPlace(card, 15, 452, 608, 196);
            card.AddToClassList("bag-fx-card"); card.style.opacity = 0f;
            var num = R.Label("+0%", "bag-fx-num", 1920);
            FxPlace(num, 0, 462, 608, 92);
            num.style.letterSpacing = new Length(2, LengthUnit.Pixel);
            num.style.visibility = Visibility.Hidden;
            // kv is the gain as a fraction of 99, and lo is where the count-up starts. For
            // example, gain 66 gives kv ≈ 0.667 and a count from 36.3 up to 66.
            float kv = b.gain / 99f, lo = b.gain * 0.55f;
            // Gains of 70 or more are orange, 45–69 green, and anything lower blue. A gain of 66
            // is therefore green.
            var kTier = b.gain >= 70 ? RFX_OR : b.gain >= 45 ? T.Good : RFX_BLUE;
            var track = ElemPanel(40, 578, 528, 26);
            track.style.backgroundColor = new Color(0.06f, 0.09f, 0.14f, 0.92f);
            var fillEl = ElemPanel(0, 0, kv * 100, 26);
            // The fill starts at a 3% sliver. The frame loop replaces the width every frame with a
            // percentage of the track.
            fillEl.style.width = new StyleLength(Length.Percent(3));
            fillEl.style.backgroundColor = kTier; track.Add(fillEl);
            // The marker is 20px wide at left −10, so its centre sits exactly on the percentage
            // set in its left style.
            var mark = new VisualElement(); QfxAbs(mark, -10, -5, 20, 36);
            mark.pickingMode = PickingMode.Ignore; mark.style.backgroundColor = RFX_USK;
            mark.style.left = new StyleLength(Length.Percent(0)); track.Add(mark);

            // 카드 한켠의 보라색 도장 — 날아와 쾅 찍힌다(%: 인챈트 뽑기)
            var stamp = new Label("인챈트"); stamp.AddToClassList("bag-fx-stamp");
            QfxAbs(stamp, 345, 456, 118, 52);
            stamp.pickingMode = PickingMode.Ignore;
            stamp.style.opacity = 0f;
            // Added before dim is inserted at index 0, so it stays above the backdrop. It is
            // hidden once the confirm button appears.
            var skipTip = new Label(); skipTip.pickingMode = PickingMode.Ignore; skipTip.AddToClassList("fx-skip"); ui.Add(skipTip);

            var trailCv = new FxCanvas();
            var fxCv = new FxCanvas();
            cam.pickingMode = PickingMode.Ignore;
            // Child order is draw order: dim goes first, beneath everything, and captions, card
            // and canvases are added after the camera layer.
            ui.Insert(0, dim); ui.Add(cam); cam.Add(fire); cam.Add(halo); cam.Add(pickBox); cam.Add(flash);
            cam.Add(backGems);
            box.Add(frontGems); box.Add(fly); box.Add(sock); box.Add(sockGlow); box.Add(sockGem);
            pickBox.Add(box);
            ui.Add(title); ui.Add(sub); ui.Add(cap); ui.Add(card); ui.Add(trailCv); ui.Add(fxCv);
            card.Add(num); card.Add(track); card.Add(mark); card.Add(stamp);

            var rnd = new System.Random();
            var parts = new List<FxQ>();
            var shakes = new List<(float amp, float t0, float dur)>();
            float stopUntil = 0;            // 이 시각(realtime)까지 시뮬레이션 정지(히트스톱)
            // An out-of-range slot falls back to gem 0 for the orbit, and the colour is picked
            // from that index.
            float t = 0; int pick = slot < 3 ? slot : 0;
            var oc = pick == 0 ? RFX_USK : pick == 1 ? RFX_GEM : RFX_GOLD;

            VisualElement btns = null;
            float lastReal = Time.realtimeSinceStartup;
            // Shared by the frame job and close(), so done is invoked exactly once whichever path
            // ends the animation.
            bool done2 = false;
            IVisualElementScheduledItem job = null;
            job = ui.schedule.Execute(() =>
            {
                // Reached when the overlay was removed from outside, for example by QfxStop.
                // _gacha is cleared only if it still points at this overlay, so a newer effect
                // stays registered.
                if (over.panel == null)
                {
                    job.Pause();
                    if (!done2)
                    {
                        done2 = true;
                        if (_gacha == over) _gacha = null;
                        done?.Invoke();
                    }
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // A real-time step is capped at 0.05s, so a 0.3s hitch moves the animation only
                // 0.05s forward and no phase is skipped.
                float raw = Mathf.Min(0.05f, now - lastReal); lastReal = now;
                // During a hit-stop t and the particles freeze. lastReal still advances, so there
                // is no catch-up jump afterwards.
                float dt = now < stopUntil ? 0f : raw;
                float prev = t;
                t += dt;

                // Comparing prev with t makes each cue fire once, on the frame where the clock
                // first crosses the time, even with a zero dt.
                if (prev < 2.75f && t >= 2.75f) // 돌던 보석들이 화려하게 풀리는 날 — 인챈트의 유레카
                {
                    var sRV = BagRV(pick, t);
                    EnhPop(sRV.x, sRV.y, 14, oc, 40, 160, 200, 0.5f);
                    shakes.Add((1.5f, t, 0.12f));
                }
                // The socket impact: a 5px shake for 0.3s, a 0.09s real-time freeze, and 46 sparks
                // at the socket.
                if (prev < 3.45f && t >= 3.45f) { shakes.Add((5f, t, 0.30f)); stopUntil = now + 0.09f; EnhPop(SX, SY, 46, oc, 90, 340, 260, 0.8f); }

                // Iterating backwards keeps indexes valid while expired particles are removed.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    var p = parts[i];
                    p.age += dt;
                    p.vy += p.g * dt; p.x += p.vx * dt; p.y += p.vy * dt;
                    // Horizontal speed keeps 40% per second of elapsed time, which makes the drag
                    // independent of frame rate, while g accelerates vy.
                    p.vx *= Mathf.Pow(0.4f, dt);
                    parts[i] = p;
                    if (p.age >= p.life) parts.RemoveAt(i);
                }

                var lay = over.layout; float W = lay.width;
                // The layout size is 0 until the first layout pass. Particles have already
                // advanced this frame, but nothing is placed until the width is known.
                if (W <= 0) return; float H = lay.height;
                float sh = 0f;
                // Each shake fades linearly and the strongest active one wins. For example,
                // amplitude 5 halfway through gives 2.5. Finished entries stay in the list but are
                // skipped.
                foreach (var q in shakes)
                {
                    float r = (t - q.t0) / q.dur;
                    if (r < 0 || r >= 1) continue;
                    sh = Mathf.Max(sh, q.amp * (1f - r));
                }
                float camX = (W - 380) / 2f, camY = (H - 640) / 2f;
                // Rnd() is ±0.5, so each axis jitters by up to ±sh pixels around the centred
                // camera position.
                cam.style.translate = new Translate(new Length(camX + Rnd() * 2 * sh, LengthUnit.Pixel), new Length(camY + Rnd() * 2 * sh, LengthUnit.Pixel));

                bool chosen = t >= 3.45f;
                float hv = Mathf.Sin(t * 1.8f) * 3;                                 // 통짜 컨테이너가 호버하듯 숨쉰다(2건)
                float enter = Seg(0, 0.35f);                                          // 진입 페이드(짧게 — 지루하지 않게)
                // With Seg running from 0 to 1, the dim starts at 0.85, drops to about 0.41 by
                // 0.35s as enter completes, and then settles at 0.6 by 0.8s.
                dim.style.opacity = 0.35f + 0.25f * Seg(0.2f, 0.6f) + 0.5f * (1 - enter);
                fire.style.unityBackgroundImageTintColor = new Color(1f, 0.51f, 0.20f, 0.22f * (0.85f + 0.15f * Mathf.Sin(t * 9f) * Mathf.Sin(t * 3.3f)));
                FxPlace(halo, 40, 112, 300, 300);
                halo.style.unityBackgroundImageTintColor = chosen ? WithA(oc, 0.5f * (0.85f + 0.15f * Mathf.Sin(t * 4f))) : new Color(0.55f, 0.63f, 0.78f, 0.18f);
                // After the pick the pouch scales up to 1.08 and back over 0.35s, because sin(π·s)
                // rises and falls once.
                float burstK = chosen ? 1f + 0.08f * Mathf.Sin(Seg(3.45f, 0.35f) * Mathf.PI) : 1f;
                pickBox.style.translate = new Translate(new Length(0, LengthUnit.Pixel), new Length(hv, LengthUnit.Pixel));
                pickBox.style.scale = new Scale(Vector2.one * burstK); pickBox.style.opacity = enter;
                // The hot overlay flashes at 0.45 opacity when the gem lands and fades out over
                // 0.9s.
                pickHot.style.opacity = chosen ? 0.45f * (1f - Seg(3.45f, 0.9f)) : 0f;
                pickHot.style.unityBackgroundImageTintColor = oc;

                // The socket rides the same ±3px bob as the pouch container.
                float sY = SY + hv;
                FxPlace(sock, SX - 20, sY - 20, 40, 40); sock.style.opacity = enter;
                FxPlace(sockGlow, SX - 34, sY - 34, 68, 68);
                sockGlow.style.unityBackgroundImageTintColor = chosen ? WithA(oc, 0.6f + 0.2f * Mathf.Sin(t * 5f)) : new Color(0.78f, 0.82f, 1f, (0.25f + 0.15f * Mathf.Sin(t * 6f)) * enter);
                sockGem.style.display = chosen ? DisplayStyle.Flex : DisplayStyle.None;
                FxPlace(sockGem, SX - 13, sY - 13, 26, 26);

                for (int i = 0; i < 3; i++)
                {
                    var pr = BagRV(i, t);
                    bool isPick = i == pick;
                    // The two gems that were not picked fade out between 2.8s and 3.2s. The picked
                    // gem stays opaque.
                    float lf = t >= 2.75f && !isPick ? 1f - Seg(2.8f, 0.4f) : 1f;
                    // The picked gem is hidden from 3.05s, when the flying copy takes over its
                    // path.
                    bool hide = isPick && t >= 3.05f || lf <= 0f;
                    gemGlow[i].style.display = gemIc[i].style.display = gemEl[i].style.display = hide ? DisplayStyle.None : DisplayStyle.Flex;
                    if (hide) continue;
                    var wantParent = pr.z >= 0.5f ? frontGems : backGems;
                    // Parts are re-added only when the depth side changes, so layouts are not
                    // rebuilt every frame.
                    if (gemEl[i].parent != wantParent) { wantParent.Add(gemGlow[i]); wantParent.Add(gemEl[i]); wantParent.Add(gemIc[i]); }
                    // Size goes from 18 at the back to 32 at the front, times each gem's staggered
                    // pop-in (starting at 0.10s, 0.18s, 0.26s), doubled. A fully entered front gem
                    // is 64px, the flying gem's start size.
                    float sz = Mathf.Lerp(18, 32, pr.z) * Seg(0.10f + i * 0.08f, 0.30f) * 2f;
                    float fall = t >= 2.75f && !isPick ? 160f * Mathf.Pow(Seg(2.8f, 0.5f), 3f) : 0f;  // 넘어간 보석은 아래로 스르륵
                    FxPlace(gemEl[i], pr.x - sz / 2, pr.y + fall - sz / 2, sz, sz);
                    gemEl[i].style.opacity = lf;
                    gemEl[i].style.scale = new Scale(Vector2.one * (isPick && t >= 2.75f ? 1f + 0.08f * Mathf.Sin(t * 20f) : 1f));
                    float gs = sz * 2;
                    FxPlace(gemGlow[i], pr.x - gs / 2, pr.y + fall - gs / 2, gs, gs);
                    gemGlow[i].style.unityBackgroundImageTintColor = WithA(BonusCol[i], (isPick && t >= 2.75f ? 0.7f : 0.3f) * lf);
                    // The icon shows only for depth above 0.6 and ramps up to full at 1. For
                    // example, z 0.8 gives half opacity, scaled by the fade, and the icon is gone
                    // from 3.15s.
                    float icA = pr.z > 0.6f && t < 3.15f ? (pr.z - 0.6f) / 0.4f * lf : 0f;  // 옵션 아이콘: 앞 보석 위에만, 박히기 전까지
                    FxPlace(gemIc[i], pr.x - 8, pr.y + fall + sz / 2 + 4, BagFxIcon, BagFxIcon);
                    gemIc[i].style.opacity = icA;
                }
                // The flying gem starts where the picked gem was at 3.05s and reaches the socket
                // at 3.45s. Its cubic ease-in (e = g³) speeds it up toward the end, and
                // sin(π·g)·60 lifts the path up to 60px above the straight line at mid-flight.
                if (t >= 3.05f && t < 3.45f)
                {
                    var jr = BagRV(pick, 3.05f);
                    float g = Seg(3.05f, 3.45f - 3.05f); float e = g * g * g;
                    float fx = Mathf.Lerp(jr.x, SX, e);
                    float fy = Mathf.Lerp(jr.y, sY, e) - Mathf.Sin(g * Mathf.PI) * 60f;
                    // It shrinks from 64px to 26px, the socket gem's size, so the hand-off at
                    // 3.45s looks seamless.
                    float fs = Mathf.Lerp(64, 26, e);
                    fly.style.display = DisplayStyle.Flex; FxPlace(fly, fx - fs / 2, fy - fs / 2, fs, fs);
                    // Six radians over the flight, about 344°, converted to degrees for the rotate
                    // style.
                    fly.style.rotate = new Rotate(g * 6f * Mathf.Rad2Deg);
                }
                                                else fly.style.display = DisplayStyle.None;
                float flU = Seg(3.45f, 0.45f);
                flash.style.backgroundColor = Color.Lerp(oc, Color.white, 0.70f);
                // Once the gem lands, a whitened copy of the pick colour flashes at 0.38 opacity
                // and fades over 0.45s.
                flash.style.opacity = chosen && flU < 1f ? 0.38f * (1f - flU) : 0f;
                title.style.top = new Length(camY + 88, LengthUnit.Pixel);
                sub.style.top = new Length(camY + 116, LengthUnit.Pixel);
                title.style.opacity = sub.style.opacity = enter;

                // The caption reads "spinning" before 2.75s and "set!" until 3.45s. After that it
                // is empty, which also sets its opacity to 0.
                string cText = t < 2.75f ? "보석이 돈다…" : t < 3.45f ? "박힌다!" : "";
                if (cap.text != cText) { cap.text = cText; cap.style.opacity = cText.Length > 0 ? 1f : 0f; }
                cap.style.top = new Length(H - 64, LengthUnit.Pixel);
                // The caption is centred assuming a 240px width and kept 64px above the window
                // bottom.
                cap.style.left = new Length((W - 240) / 2, LengthUnit.Pixel); cap.style.right = StyleKeyword.Auto;
                card.style.top = new Length(camY + 402, LengthUnit.Pixel);

                // 결과 구간
                float appear = Seg(3.75f, 0.25f);
                // The count-up runs from 3.85s to 4.75s through FSmooth, after the card starts
                // fading in at 3.75s.
                float rt = FSmooth(Seg(3.85f, 0.9f));
                card.style.opacity = appear;
                // The value is interpolated from lo to the gain. For example, gain 66 at rt 0.5
                // shows 51.15 before Enh.Str formats it.
                num.text = "+" + Enh.Str(Mathf.Lerp(lo, b.gain, rt));
                // When the count ends the number pops to 1.25× at about 4.9s and returns to 1 by
                // 5.05s.
                float pop = 1f + 0.25f * Mathf.Sin(Seg(4.75f, 0.30f) * Mathf.PI);
                num.style.scale = new Scale(Vector2.one * pop);
                // The bar and marker follow the count, and the bar never drops below 3%. For
                // example, gain 66 ends at about 66.7% of the track.
                fillEl.style.width = new Length(Mathf.Max(kv * 100 * rt, 3f), LengthUnit.Percent);
                mark.style.left = new Length(kv * 100 * rt, LengthUnit.Percent);
                // 도장 — 카드 우상단에서 날아와 쾅 찍힌다
                float sp = Seg(4.8f, 0.35f);
                stamp.style.top = new Length(camY + 396, LengthUnit.Pixel);
                stamp.style.left = new Length(W / 2 + 96, LengthUnit.Pixel);
                stamp.style.opacity = Mathf.Clamp01(sp / 0.5f);
                // The stamp lands from 2.4× down to 0.95× over the first 70% of its 0.35s, then
                // eases to 1×, all scaled by 0.9. It becomes fully opaque halfway through.
                float sc = sp < 0.7f ? Mathf.Lerp(2.4f, 0.95f, sp / 0.7f) : Mathf.Lerp(0.95f, 1f, (sp - 0.7f) / 0.3f);
                stamp.style.scale = new Scale(Vector2.one * sc * 0.9f); stamp.style.rotate = new Rotate(-10f);
                // The confirm button is created once, at 5.05s, and routes to close().
                if (t >= 5.05f && btns == null) { btns = new VisualElement(); btns.AddToClassList("ap-btns"); btns.style.position = Position.Absolute; ui.Add(btns); var bOk = new Button(() => close()) { text = "확인" }; bOk.AddToClassList("ap-btn"); bOk.AddToClassList("ap-ok"); btns.Add(bOk); }
                skipTip.style.opacity = t >= 5.05f ? 0f : 1f;

                trailCv.MarkDirtyRepaint(); fxCv.MarkDirtyRepaint();
            });
            // An interval of 0 runs the job on every scheduler update.
            job.Every(0);

            // 연출 시각 t 기준 구간 진행도(0→1)
            float Seg(float start, float dur) => FK(t, start, dur);
            // 흔들림용 −0.5~0.5
            float Rnd() => (float)rnd.NextDouble() - 0.5f;
            // 보석 i의 궤도 자리 — 0.45~2.75초 사이에 세 바퀴를 돌고 뽑힌 보석이 맨 앞(z 1)에서 멈춘다
            Vector3 BagRV(int i, float tt)
            {
                // Three full turns plus (π/2 − pick·2.094), so the picked gem ends at angle π/2,
                // where sin = 1. That means depth z = 1 and the lowest point of the ellipse.
                float total = 6.283f * 3f + (Mathf.PI * 0.5f - pick * 2.094f);
                // Gems are spaced a third of a turn apart. FIO eases the turn over 0.45s–2.75s,
                // and the 0.02 term adds a slight wobble.
                float ang = i * 2.094f + FIO((tt - 0.45f) / 2.3f) * total + Mathf.Sin(tt * 2f) * 0.02f;
                // The orbit is an ellipse 128px wide and 44px tall, centred 70px below the socket.
                // Depth maps sin(angle) from −1..1 to 0..1.
                return new Vector3(SX + Mathf.Cos(ang) * 128f, SY + 70f + Mathf.Sin(ang) * 44f, (Mathf.Sin(ang) + 1f) / 2f);
            }
            // 불꽃 n개 — 위로 조금 치우쳐 흩어지고, 수명은 60~120%
            void EnhPop(float x, float y, int n, Color c1, float s0, float s1, float g, float life)
            {
                for (int k = 0; k < n; k++)
                {
                    float dir = (float)rnd.NextDouble() * 6.283f;
                    float speed = s0 + (float)rnd.NextDouble() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x, y = y, vx = Mathf.Cos(dir) * speed, vy = Mathf.Sin(dir) * speed - speed * 0.3f, g = g,
                        life = life * (0.6f + (float)rnd.NextDouble() * 0.6f), sz = 1.3f + (float)rnd.NextDouble() * 1.8f,
                        c = k % 3 == 0 ? Color.white : k % 3 == 1 ? c1 : Color.Lerp(c1, Color.white, 0.5f)
                    });
                }
            }
            // 확인 — 한 번만 닫고 done 으로 넘긴다
            void close()
            {
                // Shares done2 with the frame job, so the button and an outside removal cannot
                // both run done. ReopenAfterFx runs only on this path.
                if (done2) return;
                done2 = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                if (_gacha == over) _gacha = null;
                done?.Invoke();
                ReopenAfterFx();
            }
        }

        // 각인 연출 상태 — 결과 문구와 버튼, 파편 경로
        sealed partial class RefineFxRun
        {
            public System.Random rnd;
            /// <summary>
            /// Added to the base 3.2s reveal, which shifts every later cue (hit, text, buttons) by
            /// the same amount.
            /// </summary>
            public float wait;
            public bool ok;
            public float stopUntil;
            public List<(Color c, float a, float t0, float dur)> flashes;
            public float t;
            public List<(float amp, float t0, float dur)> shakes;
            public List<FxQ> parts;
            public Label cap;
            public Vector2 tgt;
            public bool built;
            public ChatWindowUI owner;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public List<FxShard> shards;
            public bool skipReq;
            public VisualElement ui;
            public string itemId;
            public int plus;
            public int to;
            public float[] roll;
            public int from;
            public float chance0;
            public int slot;
            public int at;
            public Color OC2;
            public Color OC;
            public Color GOLDL;
            public Texture2D oreT;
            public VisualElement shardBox;
            public Color GOLD;
            public float lastReal;
            public bool sent;
            public Action send;
            /// <summary>
            /// A set of cue names for the refine animation, kept alongside the timing state.
            /// </summary>
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement skyGlow;
            public Color MOONB;
            public VisualElement[] gems;
            public VisualElement[] gemGlow;
            public Vector2[] sock;
            public VisualElement itemBox;
            public VisualElement itemHot;
            public VisualElement itemGlow;
            public VisualElement oreEl;
            public VisualElement oreGlow;
            public VisualElement flash;
            public string oreId;
            public Label skipTip;
            public FxCanvas beamCv;
            public FxCanvas dustCv;
            public FxCanvas frontCv;

            internal float Rand01() => (float)rnd.NextDouble();
            internal float RandSigned() => Rand01() - 0.5f;
            /// <summary>
            /// For wait 0, a success hits at 3.2s, shows text at 3.65s and buttons at 4.1s. A
            /// failure lands 0.35s later: hit at 3.55s, text at 4.0s, buttons at 4.45s.
            /// </summary>
            internal float RevealTime() => 3.2f + wait;
            internal float HitTime() => ok ? RevealTime() : RevealTime() + 0.35f;   // 실패는 한 박자 늦게
            internal float TextAt() => HitTime() + 0.45f;
            internal float ButtonsTime() => TextAt() + 0.45f;

            /// <summary>
            /// The freeze is measured in real time, like EnhBagFx's stopUntil, so it lasts the same
            /// whatever the frame rate.
            /// </summary>
            internal void HitStop(float s) { stopUntil = Time.realtimeSinceStartup + s; }
            /// <summary>
            /// Both stamp the current animation time as their start, so they must be called when
            /// the cue happens.
            /// </summary>
            internal void Flash(Color c, float a, float d) { flashes.Add((c, a, t, d)); }
            internal void Shake(float a, float d) { shakes.Add((a, t, d)); }

            /// <summary>
            /// Unlike EnhPop, there is no upward bias. The two colours alternate, and dull is
            /// passed through to every particle.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life, bool dull = false)
            {
                for (int i = 0; i < n; i++)
                {
                    float ang = Rand01() * 6.283f;
                    float sp = s0 + Rand01() * (s1 - s0);
                    parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(ang) * sp, vy = Mathf.Sin(ang) * sp, g = g, life = life * (0.6f + Rand01() * 0.6f), sz = 1.2f + Rand01() * 1.6f, c = i % 2 == 0 ? c1 : c2, dull = dull });
                }
            }

            /// <summary>
            /// Unchanged text is ignored. An empty or null caption hides the label.
            /// </summary>
            internal void Caption(string s)
            {
                if (cap.text == s) return;
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            // 파편: 나선으로 돌며 좁혀지다가 곡선을 그리며 목표로 들어간다
            internal Vector2 OrePath(int i, int n, float tt)
            {
                float k = (float)i / n;
                float spin = FK(tt, 1.25f + k * 0.25f, 1.2f);
                float ang = k * 6.283f * 3f + tt * 5.5f;
                float rad = 96f * (1f - FOut(spin)) + 20f;
                // The spiral is squashed to half height around (190, 318).
                var p = new Vector2(190f + Mathf.Cos(ang) * rad, 318f + Mathf.Sin(ang) * rad * 0.5f);
                float go = FK(tt, 2.4f + k * 0.4f, 0.5f);
                if (go > 0f)
                {
                    float s = FSmooth(go);
                    var mid = new Vector2(190f + (tgt.x - 190f) * 0.3f, 388f);
                    p = (1f - s) * (1f - s) * p + 2f * (1f - s) * s * mid + s * s * tgt;
                }
                return p;
            }

            internal void Build()
            {
                // A missing result counts as failure, because ok needs a non-null result that
                // reports success.
                built = true;
                var res = owner._rfxRes;
                ok = res != null && res.success;
            }

            internal void Close()
            {
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                // Unlike the enchant overlay's close, this clears _gacha without checking which
                // overlay it holds, and also clears the abort hook.
                owner._gacha = null;
                owner._rfxAbort = null;
                // Each shard texture is destroyed here.
                if (shards != null)
                    foreach (var s in shards)
                        if (s.tex != null) UnityEngine.Object.Destroy(s.tex);
                // The hold callback is taken and cleared before it runs, so a new hold registered
                // inside it survives.
                var hold = owner._rfxHold;
                owner._rfxHold = null;
                hold?.Invoke();
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                // Before the buttons are due, a click only asks the animation to skip ahead. After
                // that time, and once Build has run, it closes.
                if (built && t >= ButtonsTime()) { Close(); return; }
                skipReq = true;
            }

            /// <summary>
            /// The top of a 640px-tall area centred vertically in the overlay.
            /// </summary>
            internal float TopY() => over.layout.height / 2f - 320f;

            internal void ShowResult()
            {
                float oy = TopY();
                // Each line is placed relative to TopY and added to the overlay root. Its creation
                // time is stored in userData.
                Label Line(string txt, string cls, float y, Color? col = null)
                {
                    var l = new Label(txt);
                    l.AddToClassList(cls);
                    l.pickingMode = PickingMode.Ignore;
                    l.style.top = oy + y;
                    if (col.HasValue) l.style.color = col.Value;
                    ui.Add(l);
                    l.userData = t;
                    return l;
                }

                // The enhancement level is appended only when it is positive.
                string name = Items.NameOf(itemId) + (plus > 0 ? " +" + plus : "");
                if (ok)
                {
                    var banner = Line("★" + to + " 각인 성공", "asc-banner", 84f);
                    banner.AddToClassList("asc-pop");
                    banner.AddToClassList("rfx-gold");
                    Line(name, "fx-rname", 148f, new Color(1f, 0.85f, 0.6f));
                    var opts = new List<string>();
                    if (roll != null)
                        foreach (var o in PickOptions.All)
                        {
                            float v = RolledOf(roll, o);
                            if (v <= 0f) continue;
                            // Each rolled value is scaled by refineMul and rounded to two
                            // decimals. Zero values are skipped, and the leading '+' from Text is
                            // trimmed so it is not shown twice.
                            opts.Add(ShortOpt(o) + " +" + PickOptions.Text(o, Mathf.Round(v * owner._s.refineMul * 100f) / 100f, owner._s.Opt(o).unit).TrimStart('+'));
                        }
                    // The appraisal percent is the new star times refineMul. For example, star 3
                    // with a multiplier of 0.05 shows +15%.
                    Line("감정값 +" + Mathf.RoundToInt(to * owner._s.refineMul * 100f) + "%  ·  " + string.Join(" · ", opts), "fx-rsub", 176f, new Color(0.9f, 0.9f, 1f));
                    return;
                }
                Line("각인 실패…", "fx-rname", 96f, new Color(1f, 0.6f, 0.55f));
                Line(name + " — 별은 ★" + from + " 그대로예요", "fx-rsub", 128f, new Color(0.85f, 0.87f, 0.92f));
                var res = owner._rfxRes;
                // A positive nextChance from the result wins. Otherwise pity is added to the
                // starting chance and capped at 1, so 0.4 with 0.1 pity shows 0.5.
                float next = res != null && res.nextChance > 0f ? res.nextChance : Mathf.Min(1f, chance0 + owner._s.refinePity);
                var pity = new VisualElement();
                pity.AddToClassList("asc-pity");
                pity.pickingMode = PickingMode.Ignore;
                pity.style.top = oy + 156f;
                pity.userData = t;
                ui.Add(pity);
                // Rich text is enabled so the color tag highlights the next chance.
                var pl = new Label("다음 성공률 " + Pct(res != null ? res.chance : chance0) + "  →  <color=#FFD35A>" + Pct(next) + "</color>");
                pl.enableRichText = true;
                pl.AddToClassList("asc-pity-t");
                pity.Add(pl);
            }

            internal void ShowButtons()
            {
                var row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                ui.Add(row);
                var okBtn = new Button(Close) { text = "확인" };
                okBtn.AddToClassList("ap-btn");
                okBtn.AddToClassList("ap-ok");
                row.Add(okBtn);
                // The star used for the next step is the new one after a success and the unchanged
                // one after a failure.
                int star = ok ? to : from;
                int max = Mathf.Max(1, owner._s.refineMax);
                if (star < max)
                {
                    // Ore id and count are indexed by star. When the tables are missing or too
                    // short, they fall back to "ore_moon" and a need of 0.
                    string ore = owner._s.refineOreId != null && star < owner._s.refineOreId.Length ? owner._s.refineOreId[star] : "ore_moon";
                    int need = owner._s.refineOreN != null && star < owner._s.refineOreN.Length ? owner._s.refineOreN[star] : 0;
                    // The retry button appears only while the star is below the maximum and both
                    // the bag count and the gold cover the next attempt.
                    if (owner.BagCount(ore) >= need && owner._s.gold >= owner.RefineGold(itemId, star))
                    {
                        var more = new Button(Again) { text = ok ? "★" + (star + 1) + " 이어서" : "다시 각인" };
                        more.AddToClassList("ap-btn");
                        more.AddToClassList("ap-more");
                        row.Add(more);
                    }
                }
                row.userData = t;
            }

            internal void Again()
            {
                // Closing first runs the hold callback and reopens the window before the next
                // refine starts.
                Close();
                owner.RefineAgain(itemId, slot, at);
            }
        }
    }
}
