/*
 * Builds and animates the chat window's pop-up views, each as a small nested helper class that
 * keeps a back-reference to the owning ChatWindowUI and calls its methods (Sys, Toast, Act,
 * ClosePop, MakeCell and others) to post messages, open pop-ups and send requests. PlaqueFx runs a
 * title-award effect: Tick advances a clock t from real time, spawns particles once at the landing
 * moment t = 0.55 and sets element styles, while Draw paints those particles and confetti with the
 * same stage origin. DungeonFight drives the boss-fight screen with per-tick boss, timer and
 * result methods; both of its end paths converge on ShowResult, which runs at most once. The box,
 * avatar, profile, block, market-history and rename classes each build or act on one piece of UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // === 칭호 획득 FX ===
        // 판이 떨어져 바닥에 부딪히면(0.55s) 먼지·폭죽·색종이가 터지고 이름이 한 글자씩 찍힌다.
        private sealed partial class PlaqueFx
        {
            /// <summary>파티클·색종이를 무대 중심(190, 320) 기준으로 그린다.</summary>
            internal void Draw(Painter2D p, float w, float h)
            {
                // Shifts stage coordinates, whose centre is (190, 320), onto the canvas; with w =
                // 800 and h = 600 the offset is (210, -20). Tick gives the camera the same offset,
                // plus any shake.
                float ox = w / 2f - 190f;
                float oy = h / 2f - 320f;
                foreach (FxQ q in parts)
                {
                    // Tick removes a part as soon as age reaches life, so parts drawn here are at
                    // most fully opaque and fade out linearly toward the end of their life.
                    float fade = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, fade);
                    // Each particle is a square of side 2 × sz centred on (x, y).
                    FxRect(p, ox + q.x - q.sz, oy + q.y - q.sz, q.sz * 2f, q.sz * 2f);
                }
                foreach (FxConf c in confs)
                {
                    // Confetti stays hidden until its staggered start time.
                    if (t < c.at) continue;
                    float cos = Mathf.Cos(c.r);
                    float sin = Mathf.Sin(c.r);
                    var at = new Vector2(ox + c.x, oy + c.y);
                    p.fillColor = c.c;
                    p.BeginPath();
                    // The four corners are the local points (±3, ±5) rotated by angle r, so each
                    // piece is a 6 × 10 rectangle that spins as Tick changes r.
                    p.MoveTo(at + new Vector2(-3f * cos + 5f * sin, -3f * sin - 5f * cos));
                    p.LineTo(at + new Vector2(3f * cos + 5f * sin, 3f * sin - 5f * cos));
                    p.LineTo(at + new Vector2(3f * cos - 5f * sin, 3f * sin + 5f * cos));
                    p.LineTo(at + new Vector2(-3f * cos - 5f * sin, -3f * sin + 5f * cos));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }

            /// <summary>한 프레임. 판이 패널에서 떨어지면 정리한다. 착지 순간엔 0.06초 멈춘다(히트스톱).</summary>
            internal void Tick()
            {
                // A null panel means the plaque has been detached, so the effect shuts itself down
                // before it advances any state.
                if (over.panel == null)
                {
                    Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Caps a step at 0.05 s, so a 0.5 s frame hitch moves the simulation only 0.05 s
                // and particles don't jump.
                float dt = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // During the hit-stop dt is zero, so t, the particles and the confetti freeze.
                // lastReal still advances, so nothing catches up once the stop ends.
                if (now < stopUntil) dt = 0f;
                float prev = t;
                t += dt;

                // 착지: 흔들림 + 바닥 먼지, 큰 칭호면 폭죽과 색종이까지
                if (prev < 0.55f && t >= 0.55f)
                {
                    // Because t only grows, this branch runs on exactly one frame. The stop is
                    // measured from the current real time and freezes the next 0.06 s.
                    stopUntil = Time.realtimeSinceStartup + 0.06f;
                    // Shake entries are (amplitude, start time, duration): 7 for a big title, 4
                    // otherwise, lasting 0.35 s from the landing time.
                    shakes.Add((big ? 7f : 4f, t, 0.35f));
                    // Adds 26 dust puffs spread about ±270 around x = 190 at y = 290 + PH/2 - 4.
                    // Each starts rising at 20–80, is pulled down by g = 160, and drifts sideways
                    // at up to ±160.
                    for (int k = 0; k < 26; k++)
                    {
                        parts.Add(new FxQ
                        {
                            x = 190f + RandSigned() * 300f * 0.9f,
                            y = 290f + PH / 2f - 4f,
                            vx = RandSigned() * 160f,
                            vy = -20f - Rand01() * 60f,
                            g = 160f,
                            life = 0.6f + Rand01() * 0.4f,
                            sz = 1.5f + Rand01() * 2f,
                            c = new Color(0.78f, 0.74f, 0.7f, 0.8f)
                        });
                    }
                    if (big)
                    {
                        // Adds 60 sparks bursting from (190, 290) in random directions at speeds
                        // from 120 to 440. Special titles get random hues; other big titles get
                        // gold or white at even odds.
                        for (int k = 0; k < 60; k++)
                        {
                            // 6.283 is about 2π, so the angle covers the full circle.
                            float ang = Rand01() * 6.283f;
                            float spd = 120f + Rand01() * 320f;
                            parts.Add(new FxQ
                            {
                                x = 190f,
                                y = 290f,
                                vx = Mathf.Cos(ang) * spd,
                                vy = Mathf.Sin(ang) * spd,
                                g = 220f,
                                life = 0.9f + Rand01() * 0.6f,
                                sz = 1.4f + Rand01() * 1.6f,
                                c = special ? Color.HSVToRGB(Rand01(), 0.8f, 1f) : Rand01() < 0.5f ? new Color(1f, 0.85f, 0.3f) : Color.white
                            });
                        }
                        // Adds 70 pieces above the stage (x 0–380, y from -20 to -140) that fall
                        // at 110–260, drift up to ±50 sideways and spin at up to ±12 rad/s.
                        // Outside special titles, k % 3 cycles through three fixed colours, and
                        // start times are spread up to 0.3 s after landing.
                        for (int k = 0; k < 70; k++)
                        {
                            confs.Add(new FxConf
                            {
                                x = Rand01() * 380f,
                                y = -20f - Rand01() * 120f,
                                vx = RandSigned() * 50f,
                                vy = 110f + Rand01() * 150f,
                                r = Rand01() * 6f,
                                w = RandSigned() * 12f,
                                c = special ? Color.HSVToRGB(Rand01(), 0.8f, 1f)
                                    : (Color)(k % 3 == 0 ? new Color32(255, 211, 107, 255)
                                        : k % 3 == 1 ? new Color32(255, 255, 255, 255)
                                        : new Color32(255, 154, 90, 255)),
                                at = t + Rand01() * 0.3f
                            });
                        }
                    }
                }

                // Walks backwards so RemoveAt(i) leaves the indices still to be visited unchanged.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Damps horizontal speed by a factor of 0.4 per simulated second whatever the
                    // frame rate. A 0.02 s step multiplies vx by about 0.982.
                    q.vx *= Mathf.Pow(0.4f, dt);
                    parts[i] = q;
                    if (q.age >= q.life) parts.RemoveAt(i);
                }
                // Confetti has no gravity and is never removed; once its start time passes it
                // moves at a constant velocity and spin.
                for (int i = 0; i < confs.Count; i++)
                {
                    FxConf c = confs[i];
                    if (t >= c.at)
                    {
                        c.x += c.vx * dt;
                        c.y += c.vy * dt;
                        c.r += c.w * dt;
                        confs[i] = c;
                    }
                }

                Rect lay = over.layout;
                float w = lay.width;
                float h = lay.height;
                // Before the first layout pass the width is zero. The simulation has already
                // advanced, but styles are skipped for that frame.
                if (w <= 0f) return;

                float sx = 0f, sy = 0f;
                foreach (var s in shakes)
                {
                    // k runs 0→1 over the shake's duration and the amplitude falls linearly. For
                    // example, a big shake (7) halfway through moves up to 7 × |RandSigned()| on each
                    // axis.
                    float k = (t - s.Item2) / s.Item3;
                    // Entries are never removed from shakes; once k reaches 1 an entry simply adds
                    // nothing.
                    if (k >= 0f && k < 1f)
                    {
                        sx += RandSigned() * 2f * s.Item1 * (1f - k);
                        sy += RandSigned() * 2f * s.Item1 * (1f - k);
                    }
                }
                // Keeps the stage centre at the panel centre and adds the summed shake offset on
                // top.
                cam.style.translate = new Translate(w / 2f - 190f + sx, h / 2f - 320f + sy);
                dim.style.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 0.72f * FK(t, 0f, 0.3f));

                // 판: 위에서 떨어져 착지 후 통통 튀며 찌그러졌다 돌아온다
                float drop = FK(t, 0.1f, 0.55f - 0.1f);
                // Before landing the plaque moves from -290 - PH to 0, driven by drop squared, so
                // the fall speeds up toward the floor.
                float py = t < 0.55f ? Mathf.Lerp(-290f - PH, 0f, drop * drop) : 0f;
                float sq = 1f;
                if (t >= 0.55f)
                {
                    float since = t - 0.55f;
                    // Bounces are |sin| arches shrinking by e^(-7s). The first peak, at s = π/18 ≈
                    // 0.175, is about 0.29 × 16 above rest.
                    py = -Mathf.Abs(Mathf.Sin(since * 9f)) * 16f * Mathf.Exp(-since * 7f);
                    // At the moment of landing sq = 1 - 0.12, the deepest squash. It then
                    // wobbles at cos(30s) and dies out by e^(-14s).
                    sq = 1f - 0.12f * Mathf.Exp(-since * 14f) * Mathf.Cos(since * 30f);
                }
                plBox.style.translate = new Translate(0f, py);
                // Width scale is 2 - sq, so the width grows by as much as the height shrinks. At
                // landing sq = 0.88, giving a scale of 1.12 × 0.88.
                plBox.style.scale = new Scale(new Vector2(2f - sq, sq));
                plBox.style.opacity = FK(t, 0.1f, 0.1f);

                float gs = 450f;
                float ga = FK(t, 0.55f, 0.3f);
                // The glow is a 450 × 315 box centred on x = 190, with its top at 290 - 157.5 =
                // 132.5.
                FxPlace(glow, 190f - gs / 2f, 290f - gs * 0.35f, gs, gs * 0.7f);
                glow.style.opacity = ga;
                // Special titles cycle the hue by 0.2 per second, one full cycle every 5 s. Big
                // titles use gold and others use tc, at alpha 0.55 for big titles and 0.35
                // otherwise.
                glow.style.unityBackgroundImageTintColor = WithA(
                    special ? Color.HSVToRGB(t * 0.2f % 1f, 0.6f, 1f) : big ? new Color(1f, 0.82f, 0.35f) : tc,
                    big ? 0.55f : 0.35f);

                float sw = FK(t, 0.55f + 0.15f, 0.55f);
                // The sweep slides across 320 units and is shown only while sw lies strictly
                // between 0 and 1.
                sweep.style.translate = new Translate(320f * sw, 0f);
                sweep.style.opacity = sw > 0f && sw < 1f ? 1f : 0f;

                // 칭호 이름은 한 글자씩 찍힌다
                string full = r.name ?? "";
                // For a four-letter name the typing runs over 0.05 + 0.28 = 0.33 s from t = 0.8.
                // The +0.001 keeps a value such as 3.9999 from flooring to 3, and the clamp keeps
                // Substring in range. An empty or null name shows nothing.
                int shown = Mathf.Clamp(Mathf.FloorToInt(FK(t, 0.8f, 0.05f + 0.07f * full.Length) * full.Length + 0.001f), 0, full.Length);
                // Text is reassigned only when the letter count changes, not on every frame.
                if (nameL.text.Length != shown) nameL.text = full.Substring(0, shown);
                head.style.opacity = FK(t, 0.55f + 0.1f, 0.3f);

                float ca = FK(t, 1.05f, 0.3f);
                chip.style.opacity = ca;
                chip.style.left = 158f;
                chip.style.top = 290f + PH / 2f + 12f;
                // The chip grows from 0.6 to full size as ca rises.
                chip.style.scale = new Scale(Vector2.one * Mathf.Lerp(0.6f, 1f, FOut(ca)));
                rw.style.opacity = FK(t, 1.25f, 0.3f);
                tip.style.opacity = FK(t, 1.8f, 0.4f);
                // Asks both canvases to repaint so painted content follows this tick's state.
                raysCv.MarkDirtyRepaint();
                frontCv.MarkDirtyRepaint();
            }
        }

        // === 상자 열기 알림 ===
        private sealed class BoxOpen
        {
            public string boxName;
            public string reward;
            public ChatWindowUI owner;
        }

        /// <summary>여러 개를 한 번에 열었을 때 — 요약 한 줄 + 가장 좋은 것 토스트.</summary>
        private sealed class BoxMultiOpen
        {
            public int n;
            public string summary;
            public string best;
            public Rarity bestR;
            public List<ToastLine> lines;
            public BoxOpen box;

            internal void Announce()
            {
                // Posts the one-line summary to chat, then a toast built around the best item with
                // its rarity name and colour. The item list goes along in lines.
                box.owner.Sys(box.boxName + " " + n + "개 — " + summary);
                box.owner.Toast(Items.NameOf(best), n + "개 중 가장 좋은 것 · " + Rarities.Name(bestR) + "\n" + summary,
                    true, Rarities.Color(bestR), best, -1, lines, 0, false);
            }
        }

        /// <summary>하나만 열었을 때. 릴 연출을 거쳤다면 토스트는 생략한다.</summary>
        private sealed class BoxSingleOpen
        {
            public string nm;
            public bool reeled;
            public BoxOpen box;

            internal void Announce()
            {
                box.owner.Sys(box.boxName + "에서 " + nm + Josa.Ee(Items.NameOf(box.reward)) + " 나왔습니다.");
                // When the reel animation has already shown the reward, only the chat line is
                // posted.
                if (!reeled)
                {
                    var rar = Items.RarityOf(box.reward);
                    box.owner.Toast(nm, Rarities.Name(rar), true, Rarities.Color(rar), box.reward, -1, null, 0, false);
                }
            }
        }

        // === 프로필 사진 고르기 ===
        private sealed class AvatarPicker
        {
            public ChatWindowUI owner;
            public VisualElement pop;

            /// <summary>사진 한 칸. 잠긴 칸(후원자 전용)은 흐리게 + 자물쇠.</summary>
            internal VisualElement MakePick(int k, bool locked)
            {
                var cell = new VisualElement();
                cell.AddToClassList("avatar-pick");
                // Marks the avatar currently in use.
                if (k == owner._s.avatar) cell.AddToClassList("avatar-pick-on");
                var av = new VisualElement();
                av.AddToClassList("avatar");
                // The inner avatar and the label ignore picking, so clicks land on the cell.
                av.pickingMode = PickingMode.Ignore;
                FillAvatar(av, k, 40f, AvatarFx.IsSponsor(k));
                cell.Add(av);
                if (locked)
                {
                    av.style.opacity = 0.45f;
                    var lockIcon = new Icon(IconKind.Lock, 16f) { Tint = new Color32(51, 65, 77, 255) };
                    lockIcon.style.position = Position.Absolute;
                    lockIcon.style.top = 14f;
                    cell.Add(lockIcon);
                }
                // Effect avatars get a short name; the others take their name from AvatarArt.Names
                // by index.
                var lb = new Label(AvatarFx.Is(k) ? AvatarShort(k) : AvatarArt.Names[k]);
                lb.AddToClassList("avatar-pick-lb");
                lb.pickingMode = PickingMode.Ignore;
                cell.Add(lb);
                cell.RegisterCallback<ClickEvent>(e =>
                {
                    // Keeps the click from reaching parent elements.
                    e.StopPropagation();
                    if (locked)
                    {
                        // A locked cell only shows a notice and leaves the picker open.
                        owner.Notify("후원자 전용 프로필이에요");
                        return;
                    }
                    owner.ClosePop();
                    // The picker closes before the avatar request is sent through Act, which also
                    // receives OpenBag.
                    owner.Act(() => owner._chat.SetAvatar(k), owner.OpenBag);
                });
                return cell;
            }

            internal void AddSection(string h)
            {
                var lb = new Label(h);
                lb.AddToClassList("avatar-sec");
                pop.Add(lb);
            }
        }

        // 펫 보기 탭 줄 — AddPetTab 이 만든 탭을 여기에 붙인다
        private struct PetTabRow
        {
            public VisualElement tabs;
        }

        // === 상대 프로필 시트 ===
        private sealed class ProfileView
        {
            public ChatWindowUI owner;
            public string name;
            public EquipSlotEntry[] worn;

            internal void Redraw()
            {
                owner.DrawProfile(name, worn);
            }

            internal EquipSlotEntry FindWorn(EquipSlot slot)
            {
                // Returns the first entry for the slot. Null entries are skipped, and a null array
                // or no match gives null.
                if (worn != null)
                {
                    foreach (var e in worn)
                    {
                        if (e != null && e.slot == slot) return e;
                    }
                }
                return null;
            }

            /// <summary>장비칸 한 줄. 낀 칸을 누르면 아이템 상세 팝업.</summary>
            internal VisualElement MakeSlotColumn(EquipSlot[] slots)
            {
                var col = new VisualElement();
                col.AddToClassList("doll2-col");
                foreach (var slot in slots)
                {
                    var e = FindWorn(slot);
                    // An empty slot passes a null item with plus 0 and star 0, so the cell shows
                    // only the slot name.
                    var cell = owner.MakeCell(e != null ? e.itemId : null, SlotName(slot), 0, 30f, e != null ? e.plus : 0, false, e != null ? e.star : 0);
                    cell.AddToClassList("doll2-slot");
                    // Only filled slots with an item id open the detail pop-up on click.
                    if (e != null && !string.IsNullOrEmpty(e.itemId))
                    {
                        cell.RegisterCallback<ClickEvent>(ev =>
                        {
                            ev.StopPropagation();
                            owner.Place(owner.MakePop(e.itemId, e.plus, e.opt, e.graded, e.roll, null, null, null, e.bon, e.cnt, 0L, e.star), cell, null);
                        });
                    }
                    col.Add(cell);
                }
                return col;
            }

            internal void AddPetTab(int k, string text, ref PetTabRow a)
            {
                var b = new Button(() =>
                {
                    // Stores the chosen tab on the owner and redraws the whole profile, so the
                    // highlighted tab is worked out again from _profPetTab.
                    owner._profPetTab = k;
                    owner.DrawProfile(name, worn);
                }) { text = text };
                b.AddToClassList("bag-tab");
                if (owner._profPetTab == k) b.AddToClassList("bag-tab-on");
                a.tabs.Add(b);
            }

            internal void AddKeyValue(string k, string v, bool last = false)
            {
                var row = new VisualElement();
                row.AddToClassList("prof-kv");
                // The last row drops its bottom divider.
                if (last) row.style.borderBottomWidth = 0f;
                var kl = new Label(k);
                kl.AddToClassList("prof-k");
                row.Add(kl);
                var vl = new Label(v);
                vl.AddToClassList("prof-v");
                row.Add(vl);
                owner._sheetBody.Add(row);
            }

            internal void Report()
            {
                owner.OpenReport(name);
            }
        }

        /// <summary>차단 / 차단 해제 후 시트를 닫는다.</summary>
        private sealed class BlockToggle
        {
            public bool isBlocked;
            public ProfileView profile;

            internal void Toggle()
            {
                // isBlocked is the state when the sheet was built, so the action is its opposite.
                // The sheet closes either way.
                if (isBlocked) profile.owner._chat.Unblock(profile.name);
                else profile.owner._chat.Block(profile.name);
                profile.owner.CloseSheet();
            }
        }

        // === 장터 거래 내역 ===
        private sealed class MarketHistory
        {
            public ScrollView sv;
            public ChatWindowUI owner;

            /// <summary>mine=내 거래(판매 초록/구매 빨강), 아니면 전체 시세 내역.</summary>
            internal void AddSection(string title, MkHistRec[] list, bool mine)
            {
                var head = new Label(title);
                head.AddToClassList("opt-title");
                sv.Add(head);
                // A null or empty list shows a hint under the title instead of rows.
                if (list == null || list.Length == 0)
                {
                    var empty = new Label("아직 거래가 없어요");
                    empty.AddToClassList("hint");
                    sv.Add(empty);
                    return;
                }
                foreach (var g in list)
                {
                    var def = Items.Get(g.id);
                    // Records whose item id has no definition are skipped.
                    if (def == null) continue;
                    // In personal mode a record counts as a sale when the seller is this user, and
                    // as a purchase otherwise. In market-wide mode it is never marked sold.
                    bool sold = mine && g.seller == owner._chat.MyName;
                    var row = new VisualElement();
                    row.AddToClassList("mkh-row");
                    var cell = owner.MakeCell(g.id, null, g.count, 22f, g.plus, false, 0);
                    cell.AddToClassList("mkh-cell");
                    row.Add(cell);
                    var col = new VisualElement();
                    col.AddToClassList("mkh-col");
                    var nm = new Label(Items.NameOf(g.id) + (g.plus > 0 ? " +" + g.plus : "") + (g.count > 1 ? " ×" + g.count : ""));
                    nm.AddToClassList("mkh-name");
                    owner.NameColor(nm, def.Rarity);
                    col.Add(nm);
                    var sub = new Label(MsgTime(g.at).ToString("M/d HH:mm") + " · "
                        + (mine ? (sold ? "판매 → " + g.buyer : "구매 ← " + g.seller) : g.seller + " → " + g.buyer));
                    sub.AddToClassList("mkh-sub");
                    col.Add(sub);
                    row.Add(col);
                    // Sales show the gain with a plus sign; purchases and market-wide rows show
                    // the price.
                    var price = new Label((sold ? "+" + g.gain.ToString("N0") : g.price.ToString("N0")) + " 골드");
                    price.AddToClassList("mkh-price");
                    if (mine) price.style.color = sold ? new Color(0.13f, 0.64f, 0.36f) : new Color(0.85f, 0.3f, 0.3f);
                    row.Add(price);
                    // When a card snapshot is attached, the row becomes clickable and shows the
                    // item's stats as they were at trade time.
                    if (g.card != null && !string.IsNullOrEmpty(g.card.id))
                    {
                        var card = g.card;
                        row.AddToClassList("shout-click");
                        row.RegisterCallback<ClickEvent>(e =>
                        {
                            e.StopPropagation();
                            owner.ClosePop();
                            owner.ShowCardPop(card, false, "거래 당시 값");
                        });
                    }
                    sv.Add(row);
                }
            }
        }

        // === 닉네임 변경 ===
        private sealed class RenameDialog
        {
            public TextField tf;
            public ChatWindowUI owner;
            public bool first;   // 첫 변경은 무료
            public long cost;

            internal void Submit()
            {
                // The value is trimmed first, so a name of one letter with spaces around it is
                // still rejected as too short.
                string v = tf.value.Trim();
                if (v.Length < 2)
                {
                    owner.Sys("닉네임은 2자 이상이어야 합니다");
                    return;
                }
                // The first change skips the gold check. Otherwise gold below cost stops the
                // request before anything is sent.
                if (!first && owner._s.gold < cost)
                {
                    owner.Toast("골드가 모자랍니다", cost.ToString("N0") + " 골드가 필요합니다", false, null, null, 0, null, 0, false);
                    return;
                }
                owner.ClosePop();
                owner.Act(() => owner._chat.Rename(v), null);
            }

            internal void OnKeyDown(KeyDownEvent e)
            {
                // Both Enter keys submit, and the event is stopped so it goes no further.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    Submit();
                }
            }

            internal void FocusField()
            {
                tf.Focus();
            }
        }

        // === 던전 보스전 ===
        private sealed partial class DungeonFight
        {
            public BossArt boss;
            public IVisualElementScheduledItem bobJob;
            public float bob0;
            public ChatWindowUI owner;
            public VisualElement tbar;
            public IVisualElementScheduledItem tjob;
            public int limit;        // 제한 시간(초)
            public float tStart;
            public VisualElement tfill;
            public Label tl;
            public FightView fv;
            public bool fvEnded;
            public IVisualElementScheduledItem job;
            public DungeonResult r;
            public long hp;
            public bool ended;
            public VisualElement fill;
            public Label hpl;
            public VisualElement wrap;
            public int i;
            public System.Random rnd;
            public VisualElement stage;
            public int n;

            /// <summary>보스 숨쉬기 + 맞을 때 잠깐 부푼다.</summary>
            internal void BobTick()
            {
                // When the boss is detached the scheduled job pauses itself.
                if (boss.panel == null)
                {
                    bobJob.Pause();
                    return;
                }
                float el = Time.realtimeSinceStartup - bob0;
                // The hit bulge decays linearly over 0.15 s after _dgPunchAt, scaled by _dgPunch.
                // Halfway through with _dgPunch = 1 it is 0.5, adding 0.06 to the scale.
                float punch = Mathf.Clamp01(1f - (Time.realtimeSinceStartup - owner._dgPunchAt) / 0.15f) * owner._dgPunch;
                // Breathing runs at 2.2 rad/s, moving 0.02 wide and 0.03 tall.
                boss.style.scale = new Scale(new Vector2(
                    1f + 0.02f * Mathf.Sin(el * 2.2f) + 0.12f * punch,
                    1f + 0.03f * Mathf.Sin(el * 2.2f) + 0.12f * punch));
            }

            /// <summary>남은 시간 바와 초 표시.</summary>
            internal void TimerTick()
            {
                if (tbar.panel == null)
                {
                    tjob.Pause();
                    return;
                }
                // Elapsed time is capped at the limit, so the bar stops at empty and the label at
                // 0초.
                float el = Mathf.Min((float)limit, Time.realtimeSinceStartup - tStart);
                // With limit = 60 and 15 s elapsed the bar is 75% full.
                tfill.style.width = Length.Percent(Mathf.Clamp01((limit - el) / limit) * 100f);
                // Rounds up, so 59.2 s left shows as 60초.
                tl.text = Mathf.CeilToInt(limit - el) + "초";
            }

            /// <summary>전투 화면이 있으면 결과를 보여 주고 닫힐 때 마무리, 없으면 바로 마무리.</summary>
            internal void Finish()
            {
                // Without a fight view the result screen opens at once.
                if (fv == null)
                {
                    ShowResult();
                    return;
                }
                // fvEnded ensures the fight view is ended only once.
                if (fvEnded) return;
                fvEnded = true;
                job?.Pause();
                // A win always reports 100%; a loss uses the ratio, so 0.42 becomes 42.
                int pct = Mathf.RoundToInt((r.win ? 1f : r.ratio) * 100f);
                // Passes the win text, the gold line, the seconds left (never below 0), the HP
                // fraction (0 on a win) and its label, and ShowResult as the callback for when the
                // view closes.
                fv.End(r.win,
                    r.win ? r.boss + Josa.Eul(r.boss) + " " + r.seconds + "초 만에 쓰러뜨렸습니다!" : "시간 초과 — 체력 " + pct + "% 깎았습니다",
                    "싸우며 캔 골드 +" + r.gold.ToString("N0"),
                    Mathf.Max(0, limit - r.seconds),
                    r.win ? 0f : Mathf.Clamp01((float)hp / (float)r.hp),
                    (r.win ? 0L : hp).ToString("N0") + " / " + r.hp.ToString("N0"),
                    ShowResult);
            }

            /// <summary>결과 화면 — 전투 화면의 마무리와 바로 가는 길이 모두 여기로 온다.</summary>
            internal void ShowResult()
            {
                // Runs once; both the fight view's callback and the direct path land here.
                if (ended) return;
                ended = true;
                // Both jobs stop so no further ticks change the bars.
                job?.Pause();
                tjob?.Pause();
                // The bar snaps to the HP left after the replayed hits.
                fill.style.width = Length.Percent((float)(hp * 100.0 / r.hp));
                hpl.text = hp.ToString("N0");
                // Damage dealt is total HP minus what remains: 1,000 HP with 250 left gives 750.
                r.dealt = r.hp - hp;
                owner.RenderDungeonResult(r);
            }
        }
    }
}
