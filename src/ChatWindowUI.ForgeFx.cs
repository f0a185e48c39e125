using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// 합성·재조합·상자 제작 연출 — 재료가 모루로 날아들어 한 덩어리가 되고, 망치로 세 번
        /// 두드린 뒤 결과가 떠오른다. send(서버 요청)는 연출이 0.3초 돈 뒤 보내고, 결과는
        /// ForgeFxTake로 들어와 연출이 닫힐 때 넘겨진다. batch는 한꺼번에 여럿을 만드는 요청(상자
        /// 제작, 묶음 합성)이라는 표시다 — 결과 글은 _forgeSub로 오므로 연출은 같다.
        /// </summary>
        void ForgeFx(string[] mats, bool recomb, Action send, string title = null, bool batch = false)
        {
            // Same single-overlay rule as AscendFx: with another effect showing, the effect and
            // its send are both skipped.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            if (Simple)
            {
                send?.Invoke();
                return;
            }
            // Anything held from an earlier run is cleared, so a stale caption or result cannot
            // leak into this one.
            _forgeHold = null;
            _forgeGot = false;
            _forgeReward = null;
            _forgeBurst = false;
            _forgeTier = 0;
            _forgeSub = null;
            _forgeBurstCap = null;

            var fx = new ForgeHammerFx();
            fx.owner = this;
            fx.recomb = recomb;
            fx.mats = mats;
            fx.send = send;
            fx.title = title;
            fx.rnd = new System.Random();
            // Up to six materials fly in; an empty list still shows one (MatPos and Tick fall back
            // to a fixed id).
            fx.N = Mathf.Clamp(mats != null ? mats.Length : 0, 1, 6);
            fx.FACE = 430f;
            fx.IY = fx.FACE - 26f;
            fx.B0 = 0.5f;
            fx.GAP = 0.18f;
            fx.FLY = 0.55f;
            // The ingot forms as the last material lands. With three materials TM is 1.46.
            fx.TM = fx.B0 + (fx.N - 1) * fx.GAP + fx.FLY + 0.05f;
            fx.ups = new[] { 0.35f, 0.3f, 0.5f };
            // Each windup starts as the previous recoil (0.25 s) ends, so the hammer never jumps
            // between two swings.
            fx.h0 = fx.TM + 0.55f;
            fx.h1 = fx.h0 + 0.25f + fx.ups[1] + 0.08f;
            fx.h2b = fx.h1 + 0.25f + fx.ups[2] + 0.08f;
            fx.from = new Vector2[fx.N];
            float span = fx.N > 1 ? Mathf.Min(300f, 70f * (fx.N - 1)) : 0f;
            for (int i = 0; i < fx.N; i++)
            {
                float x = fx.N > 1 ? 190f - span / 2f + span * i / (fx.N - 1) : 190f;
                // Alternate rows keep neighbours from overlapping when six are shown.
                fx.from[i] = new Vector2(x, 236f + (i % 2) * 30f);
            }

            Texture2D soft = FxSoft();
            Texture2D bg = Resources.Load<Texture2D>("fuse/forge_bg");
            Texture2D anvilT = Resources.Load<Texture2D>("forge/anvil");
            Texture2D hammerT = Resources.Load<Texture2D>("forge/hammer");
            fx.made = new List<Texture2D>();
            fx.lumpT = ForgeLumpTex();
            Texture2D lumpWhite = FxWhite(fx.lumpT);

            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha");
            fx.over.AddToClassList("forgefx");
            fx.over.style.backgroundColor = new Color(0.03f, 0.02f, 0.02f, 1f);
            fx.over.style.overflow = Overflow.Hidden;
            fx.cam = FxEl(fx.over, null);
            // Origin at the top-left, so the camera's scale and move are measured from (0, 0).
            fx.cam.style.transformOrigin = new TransformOrigin(0f, 0f);
            FxPlace(fx.cam, 0f, 0f, 380f, 640f);
            FxPlace(FxEl(fx.cam, bg), -56f, -48f, 492f, 738f);
            fx.fireA = FxEl(fx.cam, soft);
            FxPlace(fx.fireA, -90f, 360f, 300f, 300f);
            fx.fireB = FxEl(fx.cam, soft);
            FxPlace(fx.fireB, 170f, 400f, 280f, 280f);
            fx.dim = FxEl(fx.cam, null);
            FxPlace(fx.dim, -400f, -400f, 1180f, 1440f);
            fx.dim.style.backgroundColor = new Color(0.02f, 0.01f, 0.01f, 1f);
            fx.anvSh = FxEl(fx.cam, soft);
            FxPlace(fx.anvSh, 68f, fx.FACE + 96f, 220f, 34f);
            fx.anvSh.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.7f);
            fx.anvil = FxEl(fx.cam, anvilT);
            FxPlace(fx.anvil, 78f, fx.FACE - 8f, 200f, 120f);
            if (anvilT == null) fx.anvil.style.backgroundColor = new Color(0.2f, 0.2f, 0.23f, 1f);
            fx.faceGlow = FxEl(fx.cam, soft);
            fx.backCv = new FxCanvas();
            fx.cam.Add(fx.backCv);

            fx.matGlow = new VisualElement[fx.N];
            fx.matEl = new VisualElement[fx.N];
            fx.matHot = new VisualElement[fx.N];
            for (int i = 0; i < fx.N; i++)
            {
                string id = mats != null && mats.Length != 0 ? mats[i] : "eq_pick_basic";
                Texture2D matTex = ItemArt.Tex(id);
                fx.matGlow[i] = FxEl(fx.cam, soft);
                if (matTex != null)
                {
                    fx.matEl[i] = FxEl(fx.cam, matTex);
                }
                else
                {
                    fx.matEl[i] = new ItemArt(id, 52f);
                    fx.matEl[i].style.position = Position.Absolute;
                    fx.matEl[i].pickingMode = PickingMode.Ignore;
                    fx.cam.Add(fx.matEl[i]);
                }
                fx.matEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                // A white copy tinted red-hot, which shows more as the material nears the ingot.
                fx.matHot[i] = FxEl(fx.cam, FxWhite(matTex));
                fx.matHot[i].style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                fx.matHot[i].style.unityBackgroundImageTintColor = new Color(1f, 0.5f, 0.16f, 1f);
                fx.matHot[i].style.opacity = 0f;
            }

            fx.ingGlow = FxEl(fx.cam, soft);
            fx.ingGlow.style.display = DisplayStyle.None;
            fx.ingot = FxEl(fx.cam, fx.lumpT);
            fx.ingot.style.display = DisplayStyle.None;
            fx.ingHot = FxEl(fx.ingot, lumpWhite);
            FxFill(fx.ingHot);
            fx.ingRar = FxEl(fx.ingot, lumpWhite);
            FxFill(fx.ingRar);
            fx.ingRar.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0f);
            fx.shardBox = FxEl(fx.cam, null);
            FxPlace(fx.shardBox, 0f, 0f, 380f, 640f);
            fx.crackCv = new FxCanvas();
            fx.cam.Add(fx.crackCv);
            fx.revGlow = FxEl(fx.cam, soft);
            fx.revGlow.style.opacity = 0f;
            fx.raysCv = new FxCanvas();
            fx.cam.Add(fx.raysCv);
            fx.revAura = FxEl(fx.cam, soft);
            fx.revAura.style.opacity = 0f;
            fx.revItem = FxEl(fx.cam, null);
            fx.revItem.style.display = DisplayStyle.None;
            fx.revWhite = FxEl(fx.revItem, null);
            FxFill(fx.revWhite);

            // The hammer turns about a point near its lower-right corner, as in the enhance
            // hammer; the two ghosts trail it just before each hit.
            fx.ghost = new VisualElement[2];
            for (int g = 0; g < 2; g++)
            {
                fx.ghost[g] = FxEl(fx.cam, hammerT);
                FxPlace(fx.ghost[g], 190f, fx.FACE - 104f, 120f, 120f);
                fx.ghost[g].style.transformOrigin = new TransformOrigin(Length.Percent(85f), Length.Percent(85f));
                fx.ghost[g].style.display = DisplayStyle.None;
            }
            fx.hammer = FxEl(fx.cam, hammerT);
            FxPlace(fx.hammer, 190f, fx.FACE - 104f, 120f, 120f);
            fx.hammer.style.transformOrigin = new TransformOrigin(Length.Percent(85f), Length.Percent(85f));
            fx.hammer.style.display = DisplayStyle.None;
            fx.sparkCv = new FxCanvas();
            fx.cam.Add(fx.sparkCv);

            (fx.flash, fx.confCv, fx.cap, fx.ui, fx.skipTip) = FxChrome(fx.over);

            fx.parts = new List<FxQ>();
            fx.puffs = new List<Vector4>();
            fx.confs = new List<FxConf>();
            fx.flashes = new List<(Color, float, float, float)>();
            fx.shakes = new List<(float, float, float)>();
            fx.fired = new HashSet<string>();
            fx.shards = null;
            fx.t = 0f;
            fx.wait = 0f;
            fx.stopUntil = 0f;
            fx.lastReal = Time.realtimeSinceStartup;
            fx.sent = false;
            fx.done = false;
            fx.built = false;
            fx.skipReq = false;

            // Setting _gacha marks the overlay as running; ForgeFxRunning reads its class.
            _gacha = fx.over;
            _root.Add(fx.over);
            fx.over.RegisterCallback<ClickEvent>(fx.OnClick);
            fx.backCv.Draw = fx.DrawBack;
            fx.crackCv.Draw = fx.DrawCrack;
            fx.sparkCv.Draw = fx.DrawSparks;
            fx.raysCv.Draw = fx.DrawRays;
            fx.confCv.Draw = fx.DrawConfetti;
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
        }

        // 요소를 부모 전체에 깐다.
        static void FxFill(VisualElement e)
        {
            e.style.left = 0f; e.style.top = 0f; e.style.right = 0f; e.style.bottom = 0f;
        }

        static Texture2D _forgeLump;

        /// <summary>
        /// 모루 위 쇳덩이 그림 — 위가 좁은 사다리꼴에 위는 밝고 아래는 어둡게. 한 번 만들어 두고
        /// 같이 쓰므로 연출이 닫혀도 지우지 않는다.
        /// </summary>
        static Texture2D ForgeLumpTex()
        {
            if (_forgeLump != null) return _forgeLump;
            const int W = 66, H = 50;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                // y counts from the bottom row. The top edge is 10 px narrower on each side, so
                // the sides slope.
                float k = y / (H - 1f);
                float inset = 10f * k;
                byte shade = (byte)(120 + 90 * k);
                for (int x = 0; x < W; x++)
                {
                    bool inside = x >= inset && x < W - inset && y < H - 2;
                    px[y * W + x] = inside ? new Color32(shade, (byte)(shade - 6), (byte)(shade - 14), 255) : new Color32(0, 0, 0, 0);
                }
            }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply();
            _forgeLump = t;
            return t;
        }

        /// <summary>
        /// The layers every forge-room overlay puts over its scene, back to front: vignette, flash,
        /// confetti canvas, caption, button layer and the skip tip.
        /// </summary>
        static (VisualElement flash, FxCanvas confCv, Label cap, VisualElement ui, Label skipTip) FxChrome(VisualElement over)
        {
            FxFill(FxEl(over, FxVignette()));
            var flash = FxEl(over, null);
            FxFill(flash);
            flash.style.opacity = 0f;
            var confCv = new FxCanvas();
            over.Add(confCv);
            var cap = new Label("");
            cap.AddToClassList("fx-cap");
            cap.pickingMode = PickingMode.Ignore;
            cap.style.position = Position.Absolute;
            cap.style.width = 240f;
            cap.style.opacity = 0f;
            over.Add(cap);
            var ui = FxEl(over, null);
            FxFill(ui);
            var skipTip = new Label("화면을 누르면 바로 결과");
            skipTip.AddToClassList("ap-skip");
            skipTip.pickingMode = PickingMode.Ignore;
            over.Add(skipTip);
            return (flash, confCv, cap, ui, skipTip);
        }
    }
}
