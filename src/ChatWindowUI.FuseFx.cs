using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// 광석 조합 연출 — 광석이 매달린 도가니에 떨어져 녹고, 도가니가 기울어 쇳물을 틀에 붓고,
        /// 식은 틀이 금이 가며 깨져 장비가 떠오른다(터지면 잔해만 남는다). send(서버 요청)는 연출이
        /// 0.3초 돈 뒤 보내고, 결과는 FuseFxTake로 들어와 연출이 닫힐 때 넘겨진다.
        /// </summary>
        void FuseFx(string oreId, int lots, Action send)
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
            // Anything held from an earlier run is cleared, so a stale result cannot leak into
            // this one.
            _fuseHold = null;
            _fuseGot = false;
            _fuseReward = null;
            _fuseTier = 0;
            _fuseBurst = false;
            _fuseGroups = null;

            var fx = new CastFx();
            fx.owner = this;
            fx.rnd = new System.Random();
            fx.send = send;
            fx.oreId = oreId;
            fx.lots = lots;
            // The ore spent: lots bundles of fuseCount each (the caption counts up to it).
            fx.oreTotal = lots * Mathf.Max(1, _s.fuseCount);
            fx.speed = 1f;
            // Ten ores fall 0.12 s apart from 0.5 s; the last lands 0.42 s after it starts, so
            // TDropEnd is 2.0.
            fx.N = 10;
            fx.TDrop = 0.5f;
            fx.GAP = 0.12f;
            fx.TDropEnd = fx.TDrop + (fx.N - 1) * fx.GAP + 0.42f;
            // Scene is 380×640. PV is the crucible's pivot; OPEN (its mouth) and LIP (the pour
            // lip) are relative to it. Tilted 78°, the lip comes near the sprue.
            fx.PV = new Vector2(150f, 300f);
            fx.OPEN = new Vector2(-8f, -36f);
            fx.LIP = new Vector2(50f, -34f);
            // The pivot's place inside the 120×100 crucible element, which turns about it.
            fx.CPX = 60f;
            fx.CPY = 50f;
            // The mould box is 250×171 with its 108×108 cavity at (71, 54).
            fx.MOLD = new Vector2(75f, 344f);
            fx.MC = fx.MOLD + new Vector2(125f, 108f);
            fx.SPRUE = fx.MOLD + new Vector2(125f, 30f);

            Texture2D soft = FxSoft();
            Texture2D bg = Resources.Load<Texture2D>("fuse/forge_bg");
            Texture2D cruT = Resources.Load<Texture2D>("fuse/crucible");
            fx.moldT = Resources.Load<Texture2D>("fuse/mold");
            Texture2D oreT = ItemArt.Tex(oreId);

            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha");
            fx.over.AddToClassList("fusefx");
            fx.over.style.backgroundColor = new Color(0.03f, 0.02f, 0.02f, 1f);
            fx.over.style.overflow = Overflow.Hidden;
            fx.cam = FxEl(fx.over, null);
            // Origin at the top-left, so the camera's scale and move are measured from (0, 0).
            fx.cam.style.transformOrigin = new TransformOrigin(0f, 0f);
            FxPlace(fx.cam, 0f, 0f, 380f, 640f);
            FxPlace(FxEl(fx.cam, bg), -56f, -48f, 492f, 738f);
            fx.lightA = FxEl(fx.cam, soft);
            fx.lightB = FxEl(fx.cam, soft);
            // Chains and hook, drawn in scene coordinates.
            fx.hangCv = new FxCanvas();
            fx.cam.Add(fx.hangCv);

            fx.ores = new VisualElement[fx.N];
            for (int i = 0; i < fx.N; i++)
            {
                if (oreT != null)
                {
                    fx.ores[i] = FxEl(fx.cam, oreT);
                }
                else
                {
                    fx.ores[i] = new ItemArt(oreId, 26f);
                    fx.ores[i].style.position = Position.Absolute;
                    fx.ores[i].pickingMode = PickingMode.Ignore;
                    fx.cam.Add(fx.ores[i]);
                }
                fx.ores[i].style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                fx.ores[i].style.display = DisplayStyle.None;
            }

            fx.cru = FxEl(fx.cam, cruT);
            FxPlace(fx.cru, fx.PV.x - fx.CPX, fx.PV.y - fx.CPY, 120f, 100f);
            fx.cru.style.transformOrigin = new TransformOrigin(fx.CPX, fx.CPY);
            if (cruT == null) fx.cru.style.backgroundColor = new Color(0.22f, 0.2f, 0.2f, 1f);
            // Molten metal in the crucible's own coordinates, so it tilts with it.
            fx.cruCv = new FxCanvas();
            fx.cru.Add(fx.cruCv);

            fx.moldSh = FxEl(fx.cam, soft);
            FxPlace(fx.moldSh, fx.MOLD.x - 10f, fx.MOLD.y + 150f, 270f, 40f);
            fx.moldSh.style.unityBackgroundImageTintColor = new Color(0f, 0f, 0f, 0.7f);
            fx.moldBox = FxEl(fx.cam, fx.moldT);
            FxPlace(fx.moldBox, fx.MOLD.x, fx.MOLD.y, 250f, 171f);
            fx.moldBox.style.transformOrigin = new TransformOrigin(125f, 108f);
            if (fx.moldT == null) fx.moldBox.style.backgroundColor = new Color(0.45f, 0.36f, 0.25f, 1f);
            // The cavity: a pale rim under a dark hollow, both in the shape's silhouette (BuildReveal).
            fx.cavEdge = FxEl(fx.moldBox, null);
            FxPlace(fx.cavEdge, 70f, 53f, 110f, 110f);
            fx.cavEdge.style.unityBackgroundImageTintColor = new Color(0.62f, 0.52f, 0.4f, 0.9f);
            fx.cavEdge.style.opacity = 0f;
            fx.cavDark = FxEl(fx.moldBox, null);
            FxPlace(fx.cavDark, 71f, 54f, 108f, 108f);
            fx.cavDark.style.unityBackgroundImageTintColor = new Color(0.06f, 0.05f, 0.05f, 1f);
            fx.cavDark.style.opacity = 0f;
            // The fill grows up from the cavity's bottom; its children stay fixed to the mould.
            fx.fillBox = FxEl(fx.moldBox, null);
            fx.fillBox.style.overflow = Overflow.Hidden;
            FxPlace(fx.fillBox, 71f, 162f, 108f, 0f);
            fx.fillSil = FxEl(fx.fillBox, null);
            fx.fillDet = FxEl(fx.fillBox, null);
            fx.fillDet.style.opacity = 0f;
            fx.speckCv = new FxCanvas();
            fx.fillBox.Add(fx.speckCv);
            fx.fillGlow = FxEl(fx.moldBox, soft);
            FxPlace(fx.fillGlow, 41f, 24f, 168f, 168f);
            fx.fillGlow.style.opacity = 0f;
            fx.coolArt = FxEl(fx.moldBox, null);
            FxPlace(fx.coolArt, 71f, 54f, 108f, 108f);
            fx.coolArt.style.opacity = 0f;
            fx.finGlow = FxEl(fx.moldBox, soft);
            FxPlace(fx.finGlow, 31f, 14f, 188f, 188f);
            fx.finGlow.style.opacity = 0f;
            // Sprue channel and cracks, in mould coordinates.
            fx.moldCv = new FxCanvas();
            fx.moldBox.Add(fx.moldCv);

            fx.dim = FxEl(fx.cam, null);
            FxPlace(fx.dim, -400f, -400f, 1180f, 1440f);
            fx.dim.style.backgroundColor = new Color(0.02f, 0.01f, 0.01f, 1f);
            fx.dim.style.opacity = 0f;
            fx.pillar = FxEl(fx.cam, soft);
            fx.pillar.style.opacity = 0f;
            fx.revGlow = FxEl(fx.cam, soft);
            fx.revGlow.style.opacity = 0f;
            fx.raysCv = new FxCanvas();
            fx.cam.Add(fx.raysCv);
            // The burst's slag splits in two halves of one 108×108 silhouette.
            fx.slagL = FxEl(fx.cam, null);
            fx.slagL.style.overflow = Overflow.Hidden;
            fx.slagL.style.display = DisplayStyle.None;
            fx.slagLi = FxEl(fx.slagL, null);
            fx.slagR = FxEl(fx.cam, null);
            fx.slagR.style.overflow = Overflow.Hidden;
            fx.slagR.style.display = DisplayStyle.None;
            fx.slagRi = FxEl(fx.slagR, null);
            fx.revItem = FxEl(fx.cam, null);
            fx.revItem.style.display = DisplayStyle.None;
            fx.shardBox = FxEl(fx.cam, null);
            FxPlace(fx.shardBox, 0f, 0f, 380f, 640f);
            // Stream, sparks, beams, glints and steam, in scene coordinates.
            fx.streamCv = new FxCanvas();
            fx.cam.Add(fx.streamCv);
            fx.sparkCv = new FxCanvas();
            fx.cam.Add(fx.sparkCv);

            (fx.flash, fx.confCv, fx.cap, fx.ui, fx.skipTip) = FxChrome(fx.over);

            fx.flashes = new List<(Color, float, float, float)>();
            fx.shakes = new List<(float, float, float)>();
            fx.parts = new List<FxQ>();
            fx.bubbles = new List<Vector3>();
            fx.ripples = new List<Vector2>();
            fx.beams = new List<FxBeam>();
            fx.glints = new List<Vector3>();
            fx.steam = new List<FxSteam>();
            fx.confs = new List<FxConf>();
            fx.CAM = new List<float[]>();
            fx.fired = new HashSet<string>();
            fx.shards = null;
            // 틀의 금 — 구멍 가운데(125, 108)에서 바깥으로 뻗고, 단계가 갈수록 많고 길고 멀다.
            // t는 그 단계 안에서 자라기 시작하는 차례(0~1)라 단계가 끝날 때 모두 다 자란다.
            fx.cracks = new List<FxCrack>();
            for (int st = 1; st <= 3; st++)
            {
                int n = 3 + st;
                for (int i = 0; i < n; i++)
                {
                    float ang = (i + fx.Rand01() * 0.8f) / n * 6.283f + st * 0.7f;
                    float r0 = 30f + 22f * (st - 1) + fx.Rand01() * 14f;
                    float len = 20f + 16f * st + fx.Rand01() * 20f;
                    // The mould is wider than tall, so the spread is flattened a little.
                    float dx = Mathf.Cos(ang), dy = Mathf.Sin(ang) * 0.8f;
                    float x1 = Mathf.Clamp(125f + dx * r0, 4f, 246f), y1 = Mathf.Clamp(108f + dy * r0, 4f, 167f);
                    fx.cracks.Add(new FxCrack
                    {
                        st = st,
                        t = (i + fx.Rand01()) / n,
                        x1 = x1,
                        y1 = y1,
                        x2 = Mathf.Clamp(x1 + dx * len + fx.RandSigned() * 12f, 4f, 246f),
                        y2 = Mathf.Clamp(y1 + dy * len + fx.RandSigned() * 12f, 4f, 167f),
                        w1 = 1.2f + fx.Rand01() * 0.6f,
                        w2 = 0.2f + fx.Rand01() * 0.2f,
                    });
                }
            }
            fx.t = 0f;
            fx.wait = 0f;
            fx.stopUntil = 0f;
            fx.lastReal = Time.realtimeSinceStartup;
            fx.sent = false;
            fx.done = false;
            fx.built = false;
            fx.skipReq = false;

            // Setting _gacha marks the overlay as running; FuseFxRunning reads its class.
            _gacha = fx.over;
            _root.Add(fx.over);
            fx.over.RegisterCallback<ClickEvent>(fx.OnClick);
            fx.hangCv.Draw = fx.DrawChains;
            fx.cruCv.Draw = fx.DrawMelt;
            fx.moldCv.Draw = fx.DrawMold;
            fx.speckCv.Draw = fx.DrawEmbers;
            fx.streamCv.Draw = fx.DrawPour;
            fx.raysCv.Draw = fx.DrawRays;
            fx.sparkCv.Draw = fx.DrawSparkles;
            fx.confCv.Draw = fx.DrawConfetti;
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
        }
    }
}
