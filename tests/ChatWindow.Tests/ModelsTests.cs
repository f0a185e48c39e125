/*
 * Checks the pure model helpers: how option values are formatted, fallback labels, the static item
 * table, Korean particle choice, and rarity names, classes and colours. The item test installs and
 * then clears the shared static table. That is why these tests sit in the "items" collection,
 * which xUnit runs one test at a time.
 */
using TalleNo.Core;
using Xunit;

namespace ChatWindow.Tests
{
    // The rules of Models.cs that the jobs rest on: option text, the item table, Korean particles, rarities.
    [Collection("items")]
    public class ModelsTests
    {
        [Fact]
        public void OptionTextRoundsByOptionAndFallsBackToFarmName()
        {
            // Gold and Crit round to two decimals and Farm to three, so 12.3456 gives "12.35" and
            // "12.346"; a unit, when passed, is appended.
            Assert.Equal("12.35", PickOptions.Text(PickOption.Gold, 12.3456f));
            Assert.Equal("12.35%", PickOptions.Text(PickOption.Crit, 12.3456f, "%"));
            Assert.Equal("12.346%", PickOptions.Text(PickOption.Farm, 12.3456f, "%"));
            // A whole value prints without decimals.
            Assert.Equal("5", PickOptions.Text(PickOption.Gold, 5f));
            Assert.Equal("골드 획득량", PickOptions.Fallback(PickOption.Gold).name);
            Assert.Equal("%", PickOptions.Fallback(PickOption.Crit).unit);
            Assert.Equal("아이템 파밍률", PickOptions.Fallback(PickOption.Count).name);
        }

        [Fact]
        public void ItemTableLooksUpNamesRaritiesAndRanges()
        {
            // There are four entries: two share an id, one is null and one has an empty id.
            Items.SetTable(new[]
            {
                new ItemDef { id = "eq_pick_3", name = "old", rarity = 2, kind = "equip", slot = 0 },
                new ItemDef { id = "eq_pick_3", name = "강철 곡괭이", rarity = 3, kind = "equip", slot = 0,
                              optMin = new[] { 1f, 2f }, optMax = new[] { 4f, 2f } },
                null,
                new ItemDef { id = "", name = "no id" },
            });
            Assert.True(Items.Ready);
            Assert.Equal(2, Items.All.Count);
            // Lookups return the later of the two duplicates, and its rarity 3 reads as 유니크.
            Assert.Equal("강철 곡괭이", Items.NameOf("eq_pick_3"));
            Assert.Equal(Rarity.유니크, Items.RarityOf("eq_pick_3"));
            Assert.Equal(ItemKind.Equip, Items.Get("eq_pick_3").Kind);
            Assert.True(Items.CanAppraise("eq_pick_3"));
            Assert.Null(Items.Get(null));
            // An id missing from the table falls back to the id itself and the lowest rarity.
            Assert.Equal("ore_x", Items.NameOf("ore_x"));
            Assert.Equal(Rarity.일반, Items.RarityOf("ore_x"));

            // Ids with "unk_" outside the rarity range clamp: 12 goes up to 태초 and -3 down to 일반.
            Assert.Equal("신화 장비", Items.NameOf(Items.Unknown(Rarity.신화)));
            Assert.Equal(Rarity.태초, Items.RarityOf("unk_12"));
            Assert.Equal(Rarity.일반, Items.RarityOf("unk_-3"));

            Items.Range("eq_pick_3", PickOption.Gold, out float lo, out float hi);
            Assert.Equal((1f, 4f), (lo, hi));
            Items.Range("eq_pick_3", PickOption.Farm, out lo, out hi);
            Assert.Equal((0f, 0f), (lo, hi));

            // A null table empties the lookup, so Ready is false and Get returns null.
            Items.SetTable(null);
            Assert.False(Items.Ready);
            Assert.Null(Items.Get("eq_pick_3"));
        }

        [Fact]
        public void JosaFollowsTheLastSyllable()
        {
            // The particle depends on whether the last syllable ends in a consonant. Digits are
            // judged too, and English text or an empty string takes the no-consonant form.
            Assert.Equal("을", Josa.Eul("곡괭이장갑"));
            Assert.Equal("를", Josa.Eul("곡괭이"));
            Assert.Equal("이", Josa.Ee("3"));
            Assert.Equal("가", Josa.Ee("2"));
            Assert.Equal("는", Josa.Eun("pick"));
            Assert.Equal("는", Josa.Eun(""));
            Assert.Equal("과", Josa.Gwa("펫알"));
            Assert.Equal("으로", Josa.Ro("광산"));
            Assert.Equal("로", Josa.Ro("바다"));
        }

        [Fact]
        public void RaritiesNameClassAndClampedPalette()
        {
            Assert.Equal("아티팩트", Rarities.Name(Rarity.아티팩트));
            Assert.Equal("레어", Rarities.Name((Rarity)2));
            Assert.Equal("rare-8", Rarities.Cls(Rarity.태초));
            // A negative rarity gets the 일반 colour, so the palette is clamped.
            Assert.Equal(Rarities.Color(Rarity.일반), Rarities.Color((Rarity)(-4)));
            Assert.NotEqual(Rarities.Tint(Rarity.일반), Rarities.Tint(Rarity.매직));
        }
    }
}
