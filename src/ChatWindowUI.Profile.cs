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
        // 순위표에서 누른 사람의 프로필 — 내 줄은 아무것도 하지 않는다(다른 순위표와 같다).
        void OpenOthers(string who, string from, bool me)
        {
            if (me) return;
            OpenProfile(who);
        }

        // 상대 프로필의 장비칸 한 줄 — 낀 칸을 누르면 아이템 상세.
        VisualElement DollColumn(EquipSlotEntry[] worn, params EquipSlot[] slots) =>
            new ProfileView { owner = this, worn = worn }.MakeSlotColumn(slots);

        // 기록 한 줄(이름 · 값). last면 밑줄을 뺀다.
        void Stat(VisualElement parent, string k, string v, bool last = false)
        {
            var row = new VisualElement();
            row.AddToClassList("prof-kv");
            if (last) row.style.borderBottomWidth = 0f;
            var kl = new Label(k);
            kl.AddToClassList("prof-k");
            row.Add(kl);
            var vl = new Label(v);
            vl.AddToClassList("prof-v");
            row.Add(vl);
            parent.Add(row);
        }

        // 다른 사람의 펫 격자(읽기 전용) — 대표 펫은 'rep' 표시를 단 보기로 그린다.
        VisualElement PetGrid(List<(string sp, string name, int r, int lv, string label, string unit, float eff, bool rep, string skin)> pets, PetView view)
        {
            var list = new VisualElement();
            list.AddToClassList("pet-grid");
            foreach (var p in pets)
            {
                var row = new PetRow { u = p.rep ? "rep" : "", sp = p.sp, name = p.name, r = p.r, lv = p.lv, label = p.label, unit = p.unit, eff = p.eff, active = p.eff > 0 };
                var pv = p.rep ? new PetView { mode = view.mode, lvMax = view.lvMax, on = "rep" } : view;
                list.Add(PetTile(row, pv, true));
            }
            return list;
        }

        // 프로필 사진 고르기 칸 / 묶음 제목 — AvatarPicker가 그린다.
        VisualElement AvatarCell(VisualElement pop, int id, bool locked) =>
            new AvatarPicker { owner = this, pop = pop }.MakePick(id, locked);

        void AvatarSection(VisualElement pop, string title) =>
            new AvatarPicker { owner = this, pop = pop }.AddSection(title);
    }
}
