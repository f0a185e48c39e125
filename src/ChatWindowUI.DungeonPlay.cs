/*
 * Drives the chat window's dungeon and quest screens: it sets which alert dots are visible, builds
 * dungeon tab thumbnails and reward popups, replays a dungeon fight and draws quest cards.
 * PlayDungeon takes a finished DungeonResult and replays its damage list against a boss health
 * bar, one hit per second. HitFx draws the hit effects and also sets _dgPunch and _dgPunchAt,
 * which the boss animation loop in PlayDungeon reads to shake the boss. A fight can end in three
 * ways: the last hit is replayed, the player taps the sheet, or _dgSkip runs. Each ending sets the
 * shared `ended` flag, records r.dealt and calls RenderDungeonResult. QuestReady, AttendReady,
 * TitleReady and RobLeft read the `_s` state, and RefreshQuestDot uses them to decide which dots
 * to show.
 */
using System;
using System.Linq;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// The cart dot depends only on a running rob countdown. When `_questDot` is null the
        /// method returns early, so the bag dot is not updated either. The rob notice and alert
        /// refresh run only once `_s` has loaded.
        /// </summary>
        void RefreshQuestDot()
        {
            if (_dispDot != null) _dispDot.style.display = _s.loaded && CartUnderRob() ? DisplayStyle.Flex : DisplayStyle.None;
            if (_s.loaded) { CheckCartRobNotify(); RobAlertRefresh(); }
            if (_questDot == null) return;
            _questDot.style.display = (_s.loaded && (QuestReady() || AttendReady())) ? DisplayStyle.Flex : DisplayStyle.None;
            if (_bagDot != null)
            {
                // If the bag dot has no parent, it is attached again under the "btn-bag" button
                // before its visibility is set.
                if (_bagDot.parent == null) _root.Q<Button>("btn-bag")?.Add(_bagDot);
                _bagDot.style.display = _s.loaded && TitleReady() ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Uses the "dungeon/{id}" texture from Resources as a cover image when one exists.
        /// Otherwise it shows a centred 34px BossArt, with a tint for the ids listed below. Ids not
        /// in the switch get no background colour. Picking is ignored, so clicks reach the tab
        /// button underneath.
        /// </summary>
        static VisualElement DungeonThumb(string id)
        {
            var img = new VisualElement(); img.AddToClassList("dg-tab-img");
            img.pickingMode = PickingMode.Ignore;
            var tex = Resources.Load<Texture2D>("dungeon/" + id);
            if (tex != null)
            {
                img.style.backgroundImage = new StyleBackground(tex);
                img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            else
            {
                img.style.alignItems = Align.Center;
                img.style.justifyContent = Justify.Center;
                img.Add(new BossArt(id, 34f));
                Color? bg = null;
                switch (id)
                {
                    case "d4": bg = new Color32(59, 111, 160, 255); break;
                    case "d5": bg = new Color32(74, 63, 46, 255); break;
                    case "w_egg": bg = new Color32(201, 106, 146, 255); break;
                    case "w_vault": bg = new Color32(201, 154, 30, 255); break;
                    case "w_forge": bg = new Color32(184, 110, 42, 255); break;
                    case "w_all": bg = new Color32(138, 111, 184, 255); break;
                }
                if (bg.HasValue) img.style.backgroundColor = bg.Value;
            }
            return img;
        }

        /// <summary>
        /// The record label and the name band are both added inside the thumbnail, not directly to
        /// the button. The record label is left out when `record` is null or empty. `recordClass`
        /// adds one extra style class to that label.
        /// </summary>
        static Button DungeonTabButton(string id, string name, string record, bool on, Action click, string recordClass = null)
        {
            var btn = new Button(click); btn.AddToClassList("dg-tab");
            if (on) btn.AddToClassList("dg-tab-on");
            var img = DungeonThumb(id); btn.Add(img);
            if (!string.IsNullOrEmpty(record))
            {
                var rec = new Label(record); rec.AddToClassList("dg-tab-b");
                if (recordClass != null) rec.AddToClassList(recordClass);
                img.Add(rec);
            }
            var band = new VisualElement(); band.AddToClassList("dg-tab-band"); band.pickingMode = PickingMode.Ignore;
            img.Add(band);
            var nm = new Label(name); nm.AddToClassList("dg-tab-n"); nm.pickingMode = PickingMode.Ignore;
            band.Add(nm);
            return btn;
        }

        /// <summary>
        /// "*mythic" and "*artifact" are placeholder ids that map to the unknown-item art of that
        /// rarity. Any other id is returned unchanged.
        /// </summary>
        static string RewardArt(string id)
        {
            if (id == "*mythic") return Items.Unknown(Rarity.신화);
            if (id == "*artifact") return Items.Unknown(Rarity.아티팩트);
            return id;
        }

        /// <summary>
        /// Same placeholder mapping as RewardArt. Real ids take the colour of their item rarity.
        /// </summary>
        static Color RewardColor(string id)
        {
            if (id == "*mythic") return Rarities.Color(Rarity.신화);
            if (id == "*artifact") return Rarities.Color(Rarity.아티팩트);
            return Rarities.Color(Items.RarityOf(id));
        }

        void RewardPop(VisualElement anchor, DungeonInfo d, DReward r)
        {
            var pop = NewPop();
            pop.style.width = 240f;
            // The " ×n" count suffix appears only when n is greater than 1.
            var title = new Label(r.name + (r.n > 1 ? " ×" + r.n : "")); title.AddToClassList("item-name");
            title.style.color = RewardColor(r.id);
            var def = Items.Get(r.id);
            // Chest rewards get a "구성품" button beside the title. It opens ChestContentsPop for
            // that chest id, which the lambda captures in `cid`.
            if (def != null && def.Kind == ItemKind.Chest)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.FlexStart;
                title.style.flexGrow = 1f; title.style.flexShrink = 1f;
                row.Add(title);
                string cid = r.id;
                var contents = new Button(() => ChestContentsPop(cid)) { text = "구성품" };
                contents.AddToClassList("bag-tab");
                contents.style.flexShrink = 0f; contents.style.marginLeft = 6f;
                row.Add(contents);
                pop.Add(row);
            }
            else pop.Add(title);
            var meta = new Label(d.name + " 보상"); meta.AddToClassList("item-meta");
            pop.Add(meta);
            // A `min` of 1 or more means the reward needs a boss kill. Below 1 it is a health
            // share within the time limit: for example, min 0.35 with no timeSec gives "60초 동안 체력을
            // 35% 이상…".
            string cond = r.min >= 1f
                ? "보스를 쓰러뜨려야 열립니다."
                : (_s.dungeon != null && _s.dungeon.timeSec > 0 ? _s.dungeon.timeSec : 60) + "초 동안 체력을 " + Mathf.RoundToInt(r.min * 100f) + "% 이상 깎으면 열립니다.";
            // Whole percentages print with no decimals and others with one: pct 5 gives "5", and
            // pct 2.5 gives "2.5".
            pop.Add(HintRow(cond + "\n열렸을 때 확률 " + (r.pct % 1f == 0f ? r.pct.ToString("0") : r.pct.ToString("0.#")) + "% (전부 열렸을 때 기준)"));
            Place(pop, anchor, null);
        }

        void PlayDungeon(DungeonResult r)
        {
            OpenSheet(r.name);
            _reopen = null;
            var wrap = new VisualElement(); wrap.AddToClassList("dg-fight");
            wrap.AddToClassList("dg-arena-" + r.id);
            var stage = new VisualElement(); stage.AddToClassList("dg-stage"); stage.AddToClassList("dg-stage-" + r.id);
            var boss = new BossArt(r.id, 128); boss.AddToClassList("dg-fight-boss"); stage.Add(boss);
            wrap.Add(stage);
            // The boss bobs 4px on a sine wave. It also drops in from 22px lower, and that offset
            // falls linearly to 0 over the first 0.32s.
            float bob0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem bobJob = null;
            bobJob = boss.schedule.Execute(() =>
            {
                // The loop pauses itself once the boss is no longer on a panel, so closing the
                // sheet stops it.
                if (boss.panel == null) { bobJob.Pause(); return; }
                float t = Time.realtimeSinceStartup - bob0;
                float y = Mathf.Sin(t * 3f) * 4f + Mathf.Max(0, 0.32f - t) / 0.32f * 22f;
                // A punch set by HitFx plays over 0.32s. `pe` eases in as a cubic. For the first
                // half the boss moves right and for the second half left, with a sine swell in
                // each half. The punch is cleared once its progress reaches 1.
                if (_dgPunch > 0f)
                {
                    float pt = Mathf.Clamp((Time.realtimeSinceStartup - _dgPunchAt) / 0.32f, 0f, 1f);
                    float pe = _dgPunch * (1f - Mathf.Pow(1f - pt, 3f));
                    float dir = pt < 0.5f ? 1f : -1f;
                    float ph = pt < 0.5f ? pt * 2f : (pt - 0.5f) * 2f;
                    float amp = Mathf.Sin(ph * Mathf.PI) * (1f - pt * 0.3f);
                    boss.style.translate = new Translate(Length.Pixels(dir * 12f * pe * amp), Length.Pixels(y - 8f * pe * amp));
                    if (pt >= 1f) _dgPunch = 0f;
                }
                else boss.style.translate = new Translate(0f, y);
            }).Every(16);
            var name = new Label(r.boss); name.AddToClassList("dg-fight-name"); wrap.Add(name);
            var hpBar = new VisualElement(); hpBar.AddToClassList("dg-hp");
            var fill = new VisualElement(); fill.AddToClassList("dg-hp-fill"); hpBar.Add(fill);
            var hpl = new Label(r.hp.ToString("N0")); hpl.AddToClassList("dg-hp-t"); hpBar.Add(hpl);
            wrap.Add(hpBar);
            // The time limit is the dungeon's timeSec, or 60 seconds when that is missing or not
            // positive.
            int limit = _s.dungeon != null && _s.dungeon.timeSec > 0 ? _s.dungeon.timeSec : 60;
            var tbar = new VisualElement(); tbar.AddToClassList("dg-tbar");
            var tfill = new VisualElement(); tfill.AddToClassList("dg-tbar-fill"); tbar.Add(tfill);
            var tl = new Label(limit + "초"); tl.AddToClassList("dg-tbar-t"); tbar.Add(tl);
            wrap.Add(tbar);
            float tStart = Time.realtimeSinceStartup;
            IVisualElementScheduledItem tjob = null;
            tjob = tbar.schedule.Execute(() =>
            {
                float t = Time.realtimeSinceStartup - tStart;
                // This timer only updates the display: reaching the limit stops the bar but does
                // not end the fight.
                if (t >= limit || boss.panel == null)
                {
                    tl.text = "0초";
                    tjob.Pause();
                    return;
                }
                // Example: limit 60 at t = 15s gives a bar width of 75% and the label "45초".
                tfill.style.width = Length.Percent((limit - t) / limit * 100f);
                tl.text = Mathf.CeilToInt(limit - t) + "초";
            }).Every(33);
            _sheetBody.Add(wrap);
            // `i` and `hp` are shared by the replay job, the tap skip and _dgSkip, so a skip
            // continues from the last hit that was replayed. `d` is the gap between hits in
            // milliseconds.
            int n = r.dmg == null ? 0 : r.dmg.Length;
            long hp = r.hp;
            int i = 0;
            var d = 1000L;
            var rnd = new System.Random();
            IVisualElementScheduledItem job = null;
            bool ended = false;
            var fv = FightOpen(r.name, r.boss, r.id, 1f, r.hp.ToString("N0") + " / " + r.hp.ToString("N0"), limit);
            bool fvEnded = false;
            // A tap does nothing once `fv` is null. Otherwise it closes the fight view first, and
            // returns without rendering again if the fight has already ended.
            FightTapSkip(wrap, () =>
            {
                if (fv == null) return;
                fv.Pause(); fv = null;
                if (ended) return;
                ended = true; job?.Pause(); tjob.Pause();
                // Applies all remaining hits at once, clamping health at zero and stopping early
                // once it reaches zero.
                for (; i < n; i++) { if (hp <= 0) break; hp = Math.Max(0L, hp - r.dmg[i]); }
                fill.style.width = Length.Percent((float)(hp * 100.0 / r.hp));
                hpl.text = hp.ToString("N0");
                var fr = FightRoot(); fr.style.translate = Translate.None();
                stage.RemoveFromClassList("dg-hit"); _dgPunch = 0f; boss.style.translate = Translate.None();
                // Damage dealt is the health lost from the full amount, so overkill is not
                // counted.
                r.dealt = (long)r.hp - hp;
                // `_reopen` lets the result sheet be opened again under the key "d" + id.
                OpenSheet(r.name); _reopen = () => Reopen("d" + r.id);
                RenderDungeonResult(r);
                ItemFly(MapPanel(), _bagToggle, r.name + " 완료!", "✅");
            });
            // Same ending as the tap skip but without the "완료!" fly-out. It is also stored as the
            // fight view's Skip action.
            _dgSkip = () =>
            {
                if (ended) return;
                ended = true;
                if (job != null) job.Pause(); tjob.Pause();
                for (; i < n; i++) { if (hp <= 0) break; hp = Math.Max(0L, hp - r.dmg[i]); }
                fill.style.width = Length.Percent((float)(hp * 100.0 / r.hp));
                hpl.text = hp.ToString("N0");
                if (fv != null) { fv.Pause(); fv = null; }
                var fr = FightRoot();
                fr.style.translate = Translate.None();
                stage.RemoveFromClassList("dg-hit"); _dgPunch = 0f; boss.style.translate = Translate.None();
                r.dealt = (long)r.hp - hp;
                OpenSheet(r.name); _reopen = () => Reopen("d" + r.id);
                RenderDungeonResult(r);
            };
            if (fv != null) fv.Skip = _dgSkip;
            // With no hits to replay, the result is rendered at once and no replay job starts.
            if (n == 0) { RenderDungeonResult(r); return; }
            job = wrap.schedule.Execute(() =>
            {
                // Later ticks after the fight has ended, or after health reaches zero, do nothing.
                if (i >= n || hp <= 0 || ended) return;
                long dmg = r.dmg[i++];
                // A hit is a critical when it is at least twice the average per-hit share.
                // Example: hp 10000 over 20 hits gives an average of 500, so hits of 1000 or more
                // are criticals.
                bool crit = dmg >= Mathf.Max(1f, r.hp / (float)n) * 2f;
                HitFx(stage, boss, crit, rnd);
                hp = Math.Max(0L, hp - dmg);
                fill.style.width = Length.Percent((float)(hp * 100.0 / r.hp));
                hpl.text = hp.ToString("N0");
                if (fvEnded) { if (fv != null) fv.Pause(); fv = null; ended = true; job.Pause(); tjob.Pause(); r.dealt = (long)r.hp - hp; RenderDungeonResult(r); return; }
                if (fv != null) FightUpdate(fv, (float)hp / r.hp, r.name, r.boss, r.id, hp.ToString("N0") + " / " + r.hp.ToString("N0"));
                // After the last hit, a boss at zero health gets the delayed victory sequence.
                // Otherwise the result is shown immediately.
                if (i >= n)
                {
                    ended = true;
                    job.Pause();
                    if (hp <= 0)
                    {
                        tjob.Pause();
                        r.dealt = r.hp;
                        // 180ms after the kill, the stage zooms to 112% and takes a gold tint, and
                        // the boss gets the falling class.
                        stage.schedule.Execute(() =>
                        {
                            if (fv != null) fv.Key = "";
                            stage.style.scale = new Scale(new Vector2(1.12f, 1.12f));
                            stage.style.backgroundColor = new StyleColor(new Color(1f, 0.82f, 0.3f, .55f));
                            boss.AddToClassList("dg-fight-fall");
                        }).ExecuteLater(180);
                        // After ResultDelayMs it plays a tone, closes any popup, reopens the sheet
                        // with the result, shows the "정복!" fly-out and fires a big haptic.
                        stage.schedule.Execute(() =>
                        {
                            Sfx.Tone(69, .9f, 1.25f);
                            if (fv != null) { fv.Key = "6"; fv.Remain = 0f; }
                            if (fv != null) fv.Pause();
                            ClosePop();
                            OpenSheet(r.name);
                            _reopen = () => Reopen("d" + r.id);
                            RenderDungeonResult(r);
                            ItemFly(MapPanel(), _bagToggle, r.name + " 정복!", "✅");
                            Haptic(HapticType.Big);
                        }).ExecuteLater(ResultDelayMs());
                    }
                    else
                    {
                        OpenSheet(r.name);
                        _reopen = () => Reopen("d" + r.id);
                        RenderDungeonResult(r);
                    }
                }
            }).Every(d);
        }

        /// <summary>
        /// Registers a one-time pointer-down handler on `_sheetBody`. Only the primary button
        /// triggers `skip`. If `wrap` has left the panel, the handler removes itself without
        /// calling `skip`.
        /// </summary>
        void FightTapSkip(VisualElement wrap, Action skip)
        {
            EventCallback<PointerDownEvent> cb = null;
            cb = e =>
            {
                if (wrap.panel == null) { _sheetBody.UnregisterCallback<PointerDownEvent>(cb); return; }
                if (e.button != 0) return;
                _sheetBody.UnregisterCallback<PointerDownEvent>(cb);
                skip();
            };
            _sheetBody.RegisterCallback<PointerDownEvent>(cb);
        }

        /// <summary>
        /// A null array sums to 0. The long accumulator keeps large int totals from overflowing.
        /// </summary>
        static long Sum(int[] a)
        {
            long s = 0L;
            if (a != null) foreach (var v in a) s += v;
            return s;
        }

        void HitFx(VisualElement stage, VisualElement boss, bool crit, System.Random rnd)
        {
            // No effects are drawn in Simple mode or when the stage is off the panel.
            if (Simple || stage.panel == null) return;
            // Width and height have a floor of 100, so effects stay near the centre even before
            // the stage has a real layout size.
            float w = Mathf.Max(100f, stage.layout.width);
            float h = Mathf.Max(100f, stage.layout.height);
            // The hit centre is moved randomly within ±35px horizontally and ±30px vertically from
            // the stage centre.
            float cx = w * 0.5f + (float)(rnd.NextDouble() * 70d - 35d);
            float cy = h * 0.5f + (float)(rnd.NextDouble() * 60d - 30d);
            // Critical hits scale the flash, slash, sparks and punch strength by 1.6.
            float k = crit ? 1.6f : 1f;
            var flash = new VisualElement(); flash.AddToClassList("hit-flash"); flash.pickingMode = PickingMode.Ignore;
            float fr = 14f * k;
            flash.style.width = fr * 2f; flash.style.height = fr * 2f;
            flash.style.left = cx - fr; flash.style.top = cy - fr;
            flash.style.borderTopLeftRadius = flash.style.borderTopRightRadius = flash.style.borderBottomLeftRadius = flash.style.borderBottomRightRadius = fr;
            stage.Add(flash);
            var slash = new VisualElement(); slash.AddToClassList("hit-slash"); slash.pickingMode = PickingMode.Ignore;
            float sl = 70f * k;
            slash.style.width = sl; slash.style.height = 4f * k;
            slash.style.left = cx - sl / 2f; slash.style.top = cy - 2f * k;
            // The slash angle is random between -40° and 40°, plus 90° half the time.
            slash.style.rotate = new Rotate((float)(rnd.NextDouble() * 80d - 40d) + (rnd.Next(2) == 0 ? 0f : 90f));
            stage.Add(slash);
            var bits = new VisualElement[8];
            var vx = new float[8]; var vy = new float[8]; var px = new float[8]; var py = new float[8];
            var cols = crit
                ? new[] { new Color(1f, 0.9f, 0.3f), new Color(1f, 0.6f, 0.2f), Color.white }
                : new[] { Color.white, new Color(1f, 0.85f, 0.5f), new Color(0.8f, 0.9f, 1f) };
            for (int m = 0; m < 8; m++)
            {
                var sp = new VisualElement(); sp.AddToClassList("spark"); sp.pickingMode = PickingMode.Ignore;
                float sz = (2.5f + (float)rnd.NextDouble() * 2.5f) * k;
                sp.style.width = sz; sp.style.height = sz;
                sp.style.backgroundColor = cols[rnd.Next(cols.Length)];
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Spark speed is 120–280 px/s before the critical scale is applied, in a random
                // direction.
                float spd = (120f + (float)rnd.NextDouble() * 160f) * k;
                vx[m] = Mathf.Cos(ang) * spd; vy[m] = Mathf.Sin(ang) * spd;
                px[m] = cx; py[m] = cy;
                sp.style.left = cx; sp.style.top = cy;
                stage.Add(sp);
                bits[m] = sp;
            }
            VisualElement white = null;
            if (crit)
            {
                white = new VisualElement(); white.AddToClassList("hit-white"); white.pickingMode = PickingMode.Ignore;
                stage.Add(white);
            }
            // These values start the boss punch that PlayDungeon's animation loop plays.
            _dgPunchAt = Time.realtimeSinceStartup;
            _dgPunch = k;
            float t0 = Time.realtimeSinceStartup;
            float last = t0;
            IVisualElementScheduledItem job = null;
            job = stage.schedule.Execute(() =>
            {
                float now = Time.realtimeSinceStartup;
                // dt is capped at 0.05s so a stalled frame cannot throw sparks too far.
                float dt = Mathf.Min(0.05f, now - last);
                last = now;
                // `t` runs from 0 to 1 over 0.45s. The flash fades and grows over the first 40%,
                // the slash fades by 30%, and the sparks fall at 500 px/s² and fade between 0.3
                // and 1.
                float t = (now - t0) / 0.45f;
                float u = Mathf.Clamp01(t / 0.4f);
                flash.style.opacity = 1f - u;
                flash.style.scale = new Scale(new Vector2(1f + u * 1.5f, 1f + u * 1.5f));
                slash.style.opacity = 1f - Mathf.Clamp01(t / 0.3f);
                slash.style.scale = new Scale(new Vector2(1f + u * 0.4f, 1f));
                for (int x = 0; x < 8; x++)
                {
                    vy[x] += 500f * dt;
                    px[x] += vx[x] * dt;
                    py[x] += vy[x] * dt;
                    bits[x].style.left = px[x];
                    bits[x].style.top = py[x];
                    bits[x].style.opacity = 1f - Mathf.Clamp01((t - 0.3f) / 0.7f);
                }
                if (white != null)
                {
                    white.style.opacity = Mathf.Max(0f, 0.55f - t * 2.2f);
                    // On a critical hit the whole stage shakes sideways for the first quarter of
                    // the effect, then is reset.
                    stage.style.translate = t < 0.25f ? new Translate(Mathf.Sin(now * 80f) * 4f * (1f - t / 0.25f), 0f) : new Translate(0f, 0f);
                }
                // At the end of the effect every element is removed and the stage offset is reset.
                if (t >= 1f)
                {
                    job.Pause();
                    flash.RemoveFromHierarchy();
                    slash.RemoveFromHierarchy();
                    foreach (var b in bits) b.RemoveFromHierarchy();
                    white?.RemoveFromHierarchy();
                    stage.style.translate = new Translate(0f, 0f);
                }
            }).Every(16);
        }

        /// <summary>
        /// For the "time" unit the value is read as seconds: 300 gives "5분", and 3725 gives "1시간
        /// 2분". Other units print with thousands separators.
        /// </summary>
        static string QuestNum(long v, string unit)
        {
            if (unit != "time") return v.ToString("N0");
            if (v < 3600L) return v / 60L + "분";
            return v / 3600L + "시간 " + v % 3600L / 60L + "분";
        }

        VisualElement QuestCard(string art, string title, long have, long goal, bool claimed, string reward, int rewardCount, string which, string unit = "")
        {
            var card = new VisualElement(); card.AddToClassList("quest-card");
            var top = new VisualElement(); top.AddToClassList("quest-top");
            top.Add(new ItemArt(art, 22f));
            var tt = new Label(title); tt.AddToClassList("quest-title"); top.Add(tt);
            var rw = new VisualElement(); rw.AddToClassList("quest-reward");
            rw.Add(new ItemArt(reward, 16f));
            var rn = new Label(Items.NameOf(reward) + (rewardCount > 1 ? " ×" + rewardCount : "")); rn.AddToClassList("quest-reward-name");
            NameColor(rn, Items.RarityOf(reward));
            rw.Add(rn);
            top.Add(rw);
            card.Add(top);
            // Progress is capped at the goal, so the bar and the counter never go past 100%. A
            // goal of 0 shows an empty bar.
            long cur = Math.Min(have, goal);
            var line = new VisualElement(); line.AddToClassList("quest-line");
            var bar = new VisualElement(); bar.AddToClassList("quest-bar");
            var fill = new VisualElement(); fill.AddToClassList("quest-fill");
            fill.style.width = Length.Percent(goal > 0L ? cur * 100f / goal : 0f);
            if (claimed) fill.AddToClassList("quest-fill-done");
            bar.Add(fill);
            var num = new Label(QuestNum(cur, unit) + " / " + QuestNum(goal, unit)); num.AddToClassList("quest-num");
            bar.Add(num);
            line.Add(bar);
            bool done = have >= goal;
            // Passes the server claim for `which`, together with OpenQuests2, to Act.
            var btn = new Button(() => Act(() => _chat.QuestClaim(which), OpenQuests2));
            // The button label is "받음" once claimed and "받기" when ready. Otherwise it shows the
            // amount still needed: a duration for time quests, or for example "150 더".
            btn.text = claimed ? "받음" : done ? "받기" : unit == "time" ? QuestNum(goal - cur, unit) : (goal - cur).ToString("N0") + " 더";
            btn.AddToClassList("quest-btn");
            btn.SetEnabled(done && !claimed);
            if (done && !claimed) btn.AddToClassList("quest-btn-on");
            line.Add(btn);
            card.Add(line);
            return card;
        }

        /// <summary>
        /// True when any quest item is complete but unclaimed, or when the all-done bonus is
        /// unclaimed. False when there is no quest list.
        /// </summary>
        bool QuestReady()
        {
            var q = _s.quest;
            if (q == null || q.list == null) return false;
            foreach (var it in q.list) if (it.cur >= it.goal && !it.claimed) return true;
            return q.allDone && !q.allClaimed;
        }

        bool AttendReady()
        {
            var a = _s.attend;
            // Attendance is ready only when `every` is positive and today's check-in has not been
            // made.
            return a != null && a.every > 0 && !a.today;
        }

        bool TitleReady() => _s.titles != null && _s.titles.claimable > 0;

        bool CartUnderRob() => RobLeft() > 0;

        /// <summary>
        /// Subtracts the whole seconds of `_sinceProg` from the rob's leftSec, clamped at 0.
        /// Example: 90 left with 30.7 elapsed gives 60.
        /// </summary>
        int RobLeft()
        {
            var disp = _s.dispatch;
            if (disp == null || disp.cart == null || disp.cart.rob == null) return 0;
            return Mathf.Max(0, disp.cart.rob.leftSec - Mathf.FloorToInt(_sinceProg));
        }
    }
}
