/*
 * Builds a full-screen UI Toolkit overlay for a boss fight and keeps it in step with calls from
 * its owner. The constructor lays out the title, boss art, a health bar, a countdown bar, an
 * effects layer and a hidden skip button. It then starts a 100 ms clock that drains Remain by real
 * elapsed time. Set, Hit, Fx and StageBreak update health or spawn short-lived labels, each
 * animated by its own 16 ms job that pauses and removes itself. End stops the clock, hides skip
 * and adds a result card whose button removes the whole view before calling onDone.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 보스전 화면: 제목, 보스 그림, 체력 바와 글, 남은 시간 바, 타격 글씨, 건너뛰기, 끝나면 결과 카드.
    // 만든 쪽이 화면에 붙이고, Set/Fx 로 진행을 알리고, End 로 결과를 보여 준다.
    public class FightView : VisualElement
    {
        private readonly Label _title, _hpText, _timeText;
        private readonly VisualElement _hpFill, _timeFill, _bossBox, _fxLayer;
        private readonly Button _skip;
        private readonly string _bossId;
        private readonly int _limit;
        private BossArt _boss;
        /// <summary>
        /// Starts as "", so setting Key to "" or null before any other pose returns early and keeps
        /// the plain picture built in the constructor.
        /// </summary>
        private string _key = "";
        private float _remain;
        /// <summary>
        /// Real time of the previous clock tick; elapsed time is measured from it with
        /// realtimeSinceStartup, so the countdown ignores Time.timeScale.
        /// </summary>
        private float _lastTick;
        private readonly IVisualElementScheduledItem _clock;
        private Action _skipAct;
        /// <summary>
        /// Once End sets this it stays true, so a later Skip assignment cannot show the button
        /// again.
        /// </summary>
        private bool _ended;

        /// <summary>Pressing the skip button calls this; null hides the button.</summary>
        public Action Skip
        {
            get => _skipAct;
            // The button is visible only while a handler is set and the fight has not ended.
            set { _skipAct = value; _skip.style.display = value != null && !_ended ? DisplayStyle.Flex : DisplayStyle.None; }
        }

        /// <summary>The boss's pose: "" is the plain picture, otherwise Resources/boss/&lt;id&gt;_&lt;key&gt; when there is one.</summary>
        public string Key
        {
            get => _key;
            set
            {
                string k = value ?? "";
                if (k == _key) return;
                _key = k;
                string id = _bossId;
                // The pose texture is probed under Resources and otherwise falls back to the base
                // id: boss "b" with key "k" uses "b_k" only if "boss/b_k" loads.
                if (k != "" && Resources.Load<Texture2D>("boss/" + _bossId + "_" + k) != null) id = _bossId + "_" + k;
                // The art is replaced rather than updated: the old BossArt leaves _bossBox and a
                // new 128-size one is added.
                _boss.RemoveFromHierarchy();
                _boss = new BossArt(id, 128f);
                _bossBox.Add(_boss);
            }
        }

        /// <summary>Seconds left on the clock; the bar and the label follow it.</summary>
        public float Remain
        {
            get => _remain;
            // Clamping at 0 keeps the bar and label from going negative when a tick overshoots;
            // the clock keeps running at 0 until Pause.
            set { _remain = Mathf.Max(0f, value); ShowTime(); }
        }

        public FightView(string title, string boss, string bossId, float frac, string hpText, int limit)
        {
            _bossId = bossId ?? "";
            // At least 1, so ShowTime's division by _limit never divides by zero.
            _limit = Mathf.Max(1, limit);
            AddToClassList("fight-view");
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            style.alignItems = Align.Center;

            _title = new Label(title) { pickingMode = PickingMode.Ignore };
            _title.AddToClassList("fv-title");
            Add(_title);
            var name = new Label(boss) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("fv-boss");
            Add(name);

            _bossBox = new VisualElement { pickingMode = PickingMode.Ignore };
            _bossBox.AddToClassList("fv-stage");
            _boss = new BossArt(_bossId, 128f);
            _bossBox.Add(_boss);
            Add(_bossBox);

            var hpBar = new VisualElement { pickingMode = PickingMode.Ignore };
            hpBar.AddToClassList("fv-hp");
            _hpFill = new VisualElement { pickingMode = PickingMode.Ignore };
            _hpFill.AddToClassList("fv-hp-fill");
            hpBar.Add(_hpFill);
            Add(hpBar);
            _hpText = new Label { pickingMode = PickingMode.Ignore };
            _hpText.AddToClassList("fv-hp-text");
            Add(_hpText);

            var timeBar = new VisualElement { pickingMode = PickingMode.Ignore };
            timeBar.AddToClassList("fv-time");
            _timeFill = new VisualElement { pickingMode = PickingMode.Ignore };
            _timeFill.AddToClassList("fv-time-fill");
            timeBar.Add(_timeFill);
            Add(timeBar);
            _timeText = new Label { pickingMode = PickingMode.Ignore };
            _timeText.AddToClassList("fv-time-text");
            Add(_timeText);

            _fxLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            _fxLayer.style.position = Position.Absolute;
            _fxLayer.style.left = 0; _fxLayer.style.top = 0; _fxLayer.style.right = 0; _fxLayer.style.bottom = 0;
            Add(_fxLayer);

            // The lambda reads _skipAct at click time, so the button follows later Skip
            // assignments.
            _skip = new Button(() => _skipAct?.Invoke()) { text = "건너뛰기" };
            _skip.AddToClassList("fv-skip");
            _skip.style.display = DisplayStyle.None;
            Add(_skip);

            Set(frac, hpText);
            _remain = _limit;
            ShowTime();
            // Taken just before scheduling, so the first tick subtracts only the time since
            // construction.
            _lastTick = Time.realtimeSinceStartup;
            // 남은 시간은 실제 시간으로 줄어든다 (Pause 로 멈춘다).
            _clock = schedule.Execute(() =>
            {
                float now = Time.realtimeSinceStartup;
                // With a 30 s limit, a tick 0.1 s later gives 29.9, which the label still shows as
                // 30초.
                Remain = _remain - (now - _lastTick);
                _lastTick = now;
            }).Every(100);
        }

        /// <summary>Boss health as the share left (0–1) and its text.</summary>
        public void Set(float frac, string hpText)
        {
            _hpFill.style.width = Length.Percent(Mathf.Clamp01(frac) * 100f);
            _hpText.text = hpText ?? "";
        }

        /// <summary>Health of a staged pool: front is the damage inside the stage, cap its size.</summary>
        public void Set(long front, long cap)
        {
            // cap is floored at 1 and left at 0: cap 1000 with front 250 gives left 750, a 75% bar
            // and "750 / 1,000"; front 1200 gives left 0.
            long c = Math.Max(1L, cap), left = Math.Max(0L, c - front);
            Set((float)left / c, left.ToString("N0") + " / " + c.ToString("N0"));
        }

        /// <summary>A hit: the text pops over the boss and floats up; "crit" is big and red, others plain.</summary>
        public void Fx(string kind, string text)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("fv-fx");
            // kind also becomes a class suffix for styling; in code only "crit" changes colour and
            // size.
            l.AddToClassList("fv-fx-" + kind);
            bool crit = kind == "crit";
            l.style.position = Position.Absolute;
            l.style.color = crit ? new Color(1f, 0.3f, 0.25f) : Color.white;
            l.style.fontSize = crit ? 22f : 15f;
            // x is a percentage of the layer width between 40 and 100; every label starts 150 px
            // from the top.
            float x = 40f + UnityEngine.Random.value * 60f, y0 = 150f;
            l.style.left = Length.Percent(x);
            l.style.top = y0;
            _fxLayer.Add(l);
            // Bumps the boss to 1.1 on a crit or 1.05 otherwise; the label's job resets it once
            // past 15% of 0.7 s, about 0.1 s.
            _boss.style.scale = new Scale(new Vector2(crit ? 1.1f : 1.05f, crit ? 1.1f : 1.05f));
            float t0 = Time.realtimeSinceStartup;
            // Declared before assignment so the lambda can pause its own job.
            IVisualElementScheduledItem job = null;
            job = l.schedule.Execute(() =>
            {
                // k runs 0 to 1 over 0.7 s; at k = 0.5 the label sits at 130 px with opacity 0.75
                // (1 − k²).
                float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / 0.7f);
                l.style.top = y0 - 40f * k;
                l.style.opacity = 1f - k * k;
                if (k > 0.15f) _boss.style.scale = new Scale(Vector2.one);
                if (k >= 1f) { job.Pause(); l.RemoveFromHierarchy(); }
            }).Every(16);
        }

        /// <summary>One hit of dmg: the number pops (big when crit) and the health moves to frac.</summary>
        public void Hit(long dmg, bool crit, float frac, string hpText)
        {
            // A crit of 12345 shows "CRIT -12,345" with class fv-fx-crit; a plain hit drops the
            // prefix.
            Fx(crit ? "crit" : "hit", (crit ? "CRIT " : "") + "-" + dmg.ToString("N0"));
            Set(frac, hpText);
        }

        /// <summary>A stage of the boss's pool broke: a banner slams in over the boss and fades after 1.1 s.</summary>
        public void StageBreak(string text)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("fv-break");
            l.style.position = Position.Absolute;
            l.style.left = 0; l.style.right = 0; l.style.top = 110f;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.fontSize = 24f;
            l.style.color = new Color(1f, 0.85f, 0.3f);
            l.style.rotate = new Rotate(-7f);
            _fxLayer.Add(l);
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = l.schedule.Execute(() =>
            {
                float a = Time.realtimeSinceStartup - t0;
                // Scale drops from 1.9 to 0.95 over the first 0.18 s and then settles to 1 by 0.3
                // s; at a = 0.09 it is 1.425.
                float s = a < 0.18f ? Mathf.Lerp(1.9f, 0.95f, a / 0.18f) : a < 0.3f ? Mathf.Lerp(0.95f, 1f, (a - 0.18f) / 0.12f) : 1f;
                l.style.scale = new Scale(new Vector2(s, s));
                // Fully opaque until 1.1 s, then fades linearly over 0.4 s; the job removes the
                // banner at 1.5 s.
                l.style.opacity = a < 1.1f ? 1f : 1f - Mathf.Clamp01((a - 1.1f) / 0.4f);
                if (a >= 1.5f) { job.Pause(); l.RemoveFromHierarchy(); }
            }).Every(16);
        }

        /// <summary>Stops the clock.</summary>
        public void Pause() => _clock.Pause();

        /// <summary>
        /// Shows the result card: the two lines, the time left, the final health; the button closes
        /// the view and calls onDone.
        /// </summary>
        public void End(bool win, string line1, string line2, int timeLeft, float frac, string hpText, Action onDone)
        {
            // Set before Skip = null, so the button stays hidden from here on.
            _ended = true;
            // The clock stops before Remain takes timeLeft, so the final time shown is not drained
            // further.
            Pause();
            Skip = null;
            Set(frac, hpText);
            Remain = timeLeft;
            var card = new VisualElement();
            card.AddToClassList("fv-result");
            card.AddToClassList(win ? "fv-win" : "fv-lose");
            var head = new Label(win ? "승리!" : "전투 종료") { pickingMode = PickingMode.Ignore };
            head.AddToClassList("fv-result-head");
            card.Add(head);
            var a = new Label(line1) { pickingMode = PickingMode.Ignore };
            a.AddToClassList("fv-result-l1");
            card.Add(a);
            var b = new Label(line2) { pickingMode = PickingMode.Ignore };
            b.AddToClassList("fv-result-l2");
            card.Add(b);
            // Removes the whole FightView from its parent first, then calls onDone if one was
            // given.
            var ok = new Button(() => { RemoveFromHierarchy(); onDone?.Invoke(); }) { text = "확인" };
            ok.AddToClassList("fv-result-ok");
            card.Add(ok);
            Add(card);
        }

        void ShowTime()
        {
            // The bar is the share of the limit: 12.3 s of 30 gives 41%, and the label rounds up
            // to 13초.
            _timeFill.style.width = Length.Percent(Mathf.Clamp01(_remain / _limit) * 100f);
            _timeText.text = Mathf.CeilToInt(_remain) + "초";
        }
    }
}
