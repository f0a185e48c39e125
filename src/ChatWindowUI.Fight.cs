using System;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 보스가 쓰러진 뒤 결과 화면까지 기다리는 시간(ms) — 쓰러지는 모습(180ms)을 보고 넘어간다.
        long ResultDelayMs() => Simple ? 200L : 900L;

        // 전투 중 흔들리는 틀 — 시트가 있으면 시트, 없으면 화면 전체.
        VisualElement FightRoot() => _sheet ?? _root;

        // 던전 지도(시트 본문) — 결과 글씨가 여기서 날아간다.
        VisualElement MapPanel() => _sheetBody ?? _root;

        // 가방 단추 — 날아간 글씨가 들어가는 곳.
        VisualElement _bagToggle => _root.Q("btn-bag");

        // 다시 열 화면을 글자 키로 — "d<던전 id>": 그 던전을 고른 던전 화면.
        void Reopen(string key)
        {
            if (string.IsNullOrEmpty(key) || key[0] != 'd') return;
            var dv = _s.dungeon;
            string id = key.Substring(1);
            if (dv != null && dv.list != null)
                for (int i = 0; i < dv.list.Length; i++)
                    if (dv.list[i] != null && dv.list[i].id == id) { _dgSel = i; break; }
            OpenDungeons();
        }

        // 전투 화면의 체력 바와 글씨를 고친다.
        void FightUpdate(FightView fv, float front, string name, string boss, string id, string cap)
        {
            if (fv == null) return;
            fv.Set(front, cap);
        }

        // 보스전 화면을 연다 — 시트 본문 위에 깔려서 다음 화면이 열리면(본문을 비우면) 함께 사라진다.
        // 간단 모드에서는 만들지 않는다(null): 부르는 쪽은 fv가 없으면 시트의 바만 움직인다.
        FightView FightOpen(string title, string boss, string bossId, float frac, string hpText, int limit)
        {
            if (Simple) return null;
            var fv = new FightView(title, boss, bossId, frac, hpText, limit);
            MapPanel().Add(fv);
            return fv;
        }

        // 단계가 있는 체력(길드 레이드): front는 이 단계에서 깎은 양, cap은 단계 풀.
        FightView FightOpen(string title, string boss, string bossId, long front, long cap, int limit)
        {
            var fv = FightOpen(title, boss, bossId, 1f, "", limit);
            fv?.Set(front, cap);
            return fv;
        }

        // 던전 결과 — 이긴/진 글, 싸우며 캔 골드, 채팅 한 줄, 던전으로 돌아가는 단추.
        void RenderDungeonResult(DungeonResult r)
        {
            if (r == null || _sheetBody == null) return;
            // The share is dealt over max HP unless the server sent a ratio.
            float ratio = r.win ? 1f : (r.ratio > 0f ? r.ratio : (r.hp > 0 ? Mathf.Clamp01((float)r.dealt / r.hp) : 0f));
            int pct = Mathf.RoundToInt(ratio * 100f);
            var result = new Label(r.win
                ? r.boss + Josa.Eul(r.boss) + " " + r.seconds + "초 만에 쓰러뜨렸습니다!"
                : "시간 초과 — 체력 " + pct + "% 깎았습니다");
            result.AddToClassList("dg-result");
            _sheetBody.Add(result);
            var dealt = new Label("준 피해 " + r.dealt.ToString("N0") + " / " + r.hp.ToString("N0"));
            dealt.AddToClassList("dg-gold");
            dealt.style.fontSize = 12f;
            _sheetBody.Add(dealt);
            var gold = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
            gold.AddToClassList("dg-gold");
            _sheetBody.Add(gold);
            Sys("[던전] " + r.name + " — " + (r.win ? r.boss + " 처치" : "체력 " + pct + "% 깎음") + " · 골드 +" + r.gold.ToString("N0"));
            var back = new Button(() => { _dgTab = 0; OpenDungeons(); }) { text = "던전으로" };
            back.AddToClassList("quest-btn");
            back.AddToClassList("quest-btn-on");
            back.AddToClassList("dg-back");
            _sheetBody.Add(back);
        }

        // 글씨 한 줄이 from 가운데에서 to 가운데로 날아가며 사라진다.
        void ItemFly(VisualElement from, VisualElement to, string text, string icon)
        {
            if (Simple || from == null || _root == null) return;
            Rect a = RootRect(from);
            // Without a target the label just rises 60 px from where it started.
            Rect b = to != null ? RootRect(to) : new Rect(a.center.x, a.center.y - 60f, 0f, 0f);
            var fly = new Label((string.IsNullOrEmpty(icon) ? "" : icon + " ") + text) { pickingMode = PickingMode.Ignore };
            fly.AddToClassList("item-fly");
            fly.style.position = Position.Absolute;
            _root.Add(fly);
            fly.BringToFront();
            Vector2 p0 = a.center, p1 = b.center;
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = fly.schedule.Execute(() =>
            {
                // 0.9 s: a short pop, then an arc toward the target that shrinks and fades at the end.
                float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / 0.9f);
                float e = 1f - (1f - k) * (1f - k);
                Vector2 p = Vector2.Lerp(p0, p1, e) + new Vector2(0f, -40f * Mathf.Sin(k * Mathf.PI));
                fly.style.left = p.x;
                fly.style.top = p.y;
                float s = k < 0.15f ? Mathf.Lerp(0.6f, 1.1f, k / 0.15f) : Mathf.Lerp(1.1f, 0.5f, (k - 0.15f) / 0.85f);
                fly.style.scale = new Scale(new Vector2(s, s));
                fly.style.opacity = k < 0.75f ? 1f : 1f - (k - 0.75f) / 0.25f;
                if (k >= 1f) { job.Pause(); fly.RemoveFromHierarchy(); }
            }).Every(16);
        }
    }
}
