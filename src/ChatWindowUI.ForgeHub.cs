/*
 * Builds the forge sheet, which is either a hub of tiles or one forge tab, and periodically turns
 * off font feature loading on every loaded font asset. OpenForgeAt records the chosen tab, opens
 * the sheet and stores how to rebuild it, then hands off to a tab panel or to BuildForgeHub.
 * Readiness checks and tile badges are worked out fresh on each call by scanning the bag, so they
 * always reflect the current contents. The candidate helpers return bag indices rather than item
 * ids.
 */
using TalleNo.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        void FontFeaturesOffSoon()
        {
            _fontOffScans = 0;
            // Both schedules increment the same _fontOffScans counter, so this 2-second loop can
            // stop before its own thirtieth run. The second schedule keeps scanning every 30
            // seconds with no end.
            _root.schedule.Execute(FontFeaturesOff).StartingIn(50).Every(2000).Until(() => _fontOffScans >= 30);
            _root.schedule.Execute(FontFeaturesOff).StartingIn(60000).Every(30000);
        }

        void FontFeaturesOff()
        {
            _fontOffScans++;
            bool any = false;
            foreach (var f in Resources.FindObjectsOfTypeAll<UnityEngine.TextCore.Text.FontAsset>())
            {
                // Only assets whose flag is still set get logged and switched off, so later scans
                // skip them unless the flag is turned back on.
                if (f != null && f.getFontFeatures)
                {
                    if (_memSnapDir != null)
                    {
                        MemSnapLog("글꼴 에셋 " + f.name + " · " + f.atlasRenderMode + " · 샘플 " + f.faceInfo.pointSize + " · 여백 " + f.atlasPadding + " · " + f.atlasWidth + "x" + f.atlasHeight + " · 다중 " + f.isMultiAtlasTexturesEnabled + " · " + f.atlasPopulationMode + " · 원본 " + (f.sourceFontFile != null ? f.sourceFontFile.name : "-"));
                    }
                    f.getFontFeatures = false;
                    any = true;
                }
            }
            // Font faces are unloaded only when some asset actually changed.
            if (any) FontEngine.UnloadAllFontFaces();
        }

        void OpenForge() { OpenForgeAt(_forgeTab); }

        void OpenForgeHub() { OpenForgeAt(-1); }

        void OpenForgeAt(int tab)
        {
            // Tabs 0 and 1 share one fuse panel, and _combRecomb decides which mode it shows.
            // Other tabs leave it unchanged.
            if (tab == 0) _combRecomb = false;
            else if (tab == 1) _combRecomb = true;
            // _forgeTab is compared before it is overwritten, so reopening the same tab keeps the
            // fuse selection and _ascTab.
            if (tab != _forgeTab) { _fuseSel.Clear(); _ascTab = -1; }
            _forgeTab = tab;
            OpenSheet(tab < 0 ? "조합" : ForgeTabNames[tab], null);
            // OpenForge reads _forgeTab again, so a later rebuild returns to this same tab.
            _reopen = tab < 0 ? (System.Action)OpenForgeHub : OpenForge;

            if (!_s.loaded)
            {
                _sheetBody.Add(HintRow("들어와야 볼 수 있습니다."));
                return;
            }

            // All four flags are computed for every tab, but only the hub uses them.
            bool fuse = FuseLots().Count > 0;
            bool recomb = RecombReady();
            bool ore = OreLotsTotal() > 0;
            bool asc = AscendReady();

            switch (tab)
            {
                case 0: case 1: BuildFusePanel(); break;
                case 2: BuildOrePanel(); break;
                case 3: BuildAscendPanel(); break;
                case 4: BuildCraftPanel(); break;
                default: BuildForgeHub(new[] { fuse, recomb, ore, asc }); break;
            }
        }

        void AddForgeTab(VisualElement tabs, string name, int tab, bool dot)
        {
            var wrap = new VisualElement(); wrap.AddToClassList("tab-wrap");
            // Each tab button captures its own index and reopens the sheet on that tab.
            var b = new Button(() => OpenForgeAt(tab)) { text = name };
            b.AddToClassList("bag-tab"); if (tab == _forgeTab) b.AddToClassList("bag-tab-on");
            wrap.Add(b);
            if (dot) { var d = new VisualElement(); d.AddToClassList("tab-dot"); wrap.Add(d); }
            tabs.Add(wrap);
        }

        bool RecombReady()
        {
            // Grades 0 through 6 are checked. Any grade with two fuse candidates is enough for
            // recombining.
            for (int g = 0; g <= 6; g++) if (FuseCandidates(g).Count >= 2) return true;
            return false;
        }

        struct OreRow { public string id; public int have, lots; public Rarity rarity; }

        // 광석 조합 목록 — 드롭되는 광석만, 등급이 낮은 순으로.
        List<OreRow> OreFuseRows()
        {
            var list = new List<OreRow>();
            // The divisor is floored at 1, which keeps a zero fuseCount from dividing by zero. For
            // example, fuseCount 5 and 12 ores give 2 lots.
            int take = Mathf.Max(1, _s.fuseCount);
            foreach (var d in Items.All)
            {
                if (d.Kind != ItemKind.Ore || d.drop <= 0f) continue;
                int have = BagCount(d.id);
                list.Add(new OreRow { id = d.id, have = have, lots = have / take, rarity = (Rarity)d.rarity });
            }
            // List.Sort is not stable, so ores with equal rarity can come back in any order.
            list.Sort((a, b) => a.rarity.CompareTo(b.rarity));
            return list;
        }

        int OreLotsTotal()
        {
            int n = 0;
            foreach (var r in OreFuseRows()) n += r.lots;
            return n;
        }

        int BagCount(string id)
        {
            int n = 0;
            foreach (var s in _s.bag)
            {
                if (s == null || s.id != id) continue;
                // Each matching stack counts as at least 1. Stacks with counts 0 and 4 add up to
                // 5.
                n += Mathf.Max(1, s.count);
            }
            return n;
        }

        List<int> MythicCandidates()
        {
            var list = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var s = _s.bag[i];
                var d = s != null ? Items.Get(s.id) : null;
                // Null slots, non-equipment, other rarities and locked items are skipped.
                if (d == null || d.Kind != ItemKind.Equip || Items.RarityOf(s.id) != Rarity.신화 || s.@lock) continue;
                list.Add(i);
            }
            return list;
        }

        List<int> LegendCandidates()
        {
            var list = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var s = _s.bag[i];
                var d = s != null ? Items.Get(s.id) : null;
                // Same filter as the mythic list, with eq_pick_basic also excluded.
                if (d == null || d.Kind != ItemKind.Equip || s.id == "eq_pick_basic" || Items.RarityOf(s.id) != Rarity.전설 || s.@lock) continue;
                list.Add(i);
            }
            return list;
        }

        bool AscendReady()
        {
            // Each path counts only when its requirement is positive, so a zero requirement never
            // makes the tab ready. Any single path is enough.
            if (_s.legendNeed > 0 && LegendCandidates().Count >= _s.legendNeed) return true;
            if (_s.ascendNeed > 0 && MythicCandidates().Count >= _s.ascendNeed) return true;
            if (_s.prismNeed > 0 && BagCount("prism") >= _s.prismNeed) return true;
            return TaechoReady();
        }

        List<int> ArtifactCandidates()
        {
            var list = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var s = _s.bag[i];
                var d = s != null ? Items.Get(s.id) : null;
                if (d == null || d.Kind != ItemKind.Equip || Items.RarityOf(s.id) != Rarity.아티팩트 || s.@lock) continue;
                list.Add(i);
            }
            return list;
        }

        bool TaechoReady()
        {
            // Artifacts alone are not enough: the bag must also hold at least taechoOre ore_moon.
            return _s.taechoNeed > 0 && ArtifactCandidates().Count >= _s.taechoNeed
                && !(BagCount("ore_moon") < _s.taechoOre);
        }

        void BuildForgeHub(bool[] hot)
        {
            var hub = new VisualElement(); hub.AddToClassList("forge-hub");
            int fuseLots = FuseLots().Count;
            int oreKinds = 0, oreLots = 0;
            foreach (var r in OreFuseRows())
            {
                // Ores with no full lot are left out, so oreKinds counts only kinds that can fuse
                // now.
                if (r.lots <= 0) continue;
                oreKinds++;
                oreLots += r.lots;
            }
            int mythic = MythicCandidates().Count;

            hub.Add(ForgeTile(1, "장비 합성", "같은 등급 3개 → 한 등급 위",
                fuseLots > 0 ? fuseLots + "묶음 가능" : "장비 3개부터", hot[0], () => OpenForgeAt(0)));
            // The recombine tile never shows a badge or a highlight.
            hub.Add(ForgeTile(2, "재조합", "같은 등급 2개 → 부위 바꾸기", null, false, () => OpenForgeAt(1)));
            hub.Add(ForgeTile(3, "광석 조합", "광석 " + _s.fuseCount + "개 → 그 광석의 장비",
                oreLots > 0 ? oreKinds + "종 · " + oreLots + "묶음" : "광석 " + _s.fuseCount + "개부터", hot[2], () => OpenForgeAt(2)));
            int legend = LegendCandidates().Count;
            hub.Add(ForgeTile(4, "승급", "전설 " + _s.legendNeed + " → 신화 · 신화 " + _s.ascendNeed + " → 아티팩트",
                "전설 " + legend + "/" + _s.legendNeed + " · 신화 " + mythic + "/" + _s.ascendNeed, hot[3], () => OpenForgeAt(3)));

            int craftable = 0;
            if (_s.chestCraft != null)
            {
                foreach (var c in _s.chestCraft)
                {
                    // A cap of zero or less means no daily limit. Otherwise today must be below
                    // cap.
                    if (c.have >= c.oreN && (c.cap <= 0 || c.today < c.cap)) craftable++;
                }
            }
            hub.Add(ForgeTile(5, "상자 제작", "광석을 넣어 상자 만들기",
                craftable > 0 ? craftable + "종 만들 수 있음" : "광석이 모자람", craftable > 0, () => OpenForgeAt(4)));

            int refinable = 0;
            foreach (var t in RefTargets(0))
            {
                // refineMax is floored at 1. Targets below that star count are counted as
                // refinable.
                if (t.star < Mathf.Max(1, _s.refineMax)) refinable++;
            }
            // refineMul is shown as a rounded percentage, so 0.15 is shown as +15%.
            hub.Add(ForgeTile(6, "재련", "별 하나에 감정값 +" + Mathf.RoundToInt(_s.refineMul * 100f) + "%",
                refinable > 0 ? "낀 장비 " + refinable + "개" : "신화부터", false, OpenRefine));

            _sheetBody.Add(hub);
            _sheetBody.Add(HintRow("강화·감정·옵션 재설정은 인벤토리에서 장비를 눌러 합니다."));
        }

        VisualElement ForgeTile(int n, string name, string desc, string badge, bool on, System.Action click)
        {
            // The whole tile is a Button. Every child ignores picking, so clicks anywhere on the
            // tile reach it.
            VisualElement tile = new Button(click);
            tile.AddToClassList("forge-tile");
            var img = new VisualElement(); img.AddToClassList("forge-tile-img");
            img.pickingMode = PickingMode.Ignore;
            // Loads forge/hub1 through forge/hub6 by tile number. If the texture is missing, the
            // image stays blank with no error.
            var tex = Resources.Load<Texture2D>("forge/hub" + n);
            if (tex != null)
            {
                img.style.backgroundImage = new StyleBackground(tex);
                img.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            }
            tile.Add(img);

            var band = new VisualElement(); band.AddToClassList("forge-tile-band");
            band.pickingMode = PickingMode.Ignore;
            img.Add(band);

            var nameL = new Label(name); nameL.AddToClassList("forge-tile-n");
            nameL.pickingMode = PickingMode.Ignore;
            band.Add(nameL);

            var descL = new Label(desc); descL.AddToClassList("forge-tile-d");
            descL.pickingMode = PickingMode.Ignore;
            band.Add(descL);

            // A null badge adds no label. When on is true, the badge gets the highlight class.
            if (badge != null)
            {
                var badgeL = new Label(badge); badgeL.AddToClassList("forge-tile-b");
                if (on) badgeL.AddToClassList("forge-tile-b-on");
                badgeL.pickingMode = PickingMode.Ignore;
                img.Add(badgeL);
            }
            return tile;
        }
    }
}
