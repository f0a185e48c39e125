using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using Xunit;

namespace ChatWindow.Tests
{
    // The state rules the bag, exchange and forge screens rest on.
    public class GameStateTests
    {
        [Fact]
        public void BagCountsAndSellableLeaveOutTheShopBoughtPart()
        {
            var s = new GameState
            {
                bag = new List<ItemStack> { new ItemStack { id = "ore_copper", count = 5 }, new ItemStack { id = "ore_copper", count = 3 } },
                bought = new[] { new BoughtRow { id = "ore_copper", n = 6, avg = 40 } },
            };
            Assert.Equal(8, s.CountItem("ore_copper"));
            Assert.Equal(2, s.SellableOf("ore_copper"));
            s.SetItem("ore_copper", 4);
            Assert.Equal(4, s.CountItem("ore_copper"));
            Assert.Equal(0, s.SellableOf("ore_copper"));
            s.SetItem("ore_copper", 0);
            Assert.Equal(0, s.CountItem("ore_copper"));
            Assert.Equal(0, s.SellableOf("ore_stone"));
        }

        [Fact]
        public void OptionsAndSlotsFallBackWhenTheServerLeftThemOut()
        {
            var s = new GameState
            {
                opts = new[] { new OptionInfo { total = 12.5f }, null },
                equipped = new[] { new EquipSlotEntry { slot = EquipSlot.Glove, itemId = "eq_glove_1", roll = new[] { 1.5f } } },
                chanceBy = new[] { 90f, 70f, 50f },
            };
            Assert.Equal("골드 획득량", s.Opt(PickOption.Gold).name);
            Assert.Equal(12.5f, s.PickTotal(PickOption.Gold));
            Assert.Equal("%", s.Opt(PickOption.Crit).unit);
            Assert.Equal("eq_glove_1", s.GetEquipped(EquipSlot.Glove));
            Assert.Null(s.GetEquipped(EquipSlot.Pickaxe));
            Assert.Equal(1.5f, s.EquippedEntry(EquipSlot.Glove).Rolled(PickOption.Gold));
            Assert.Equal(0f, s.EquippedEntry(EquipSlot.Glove).Rolled(PickOption.Farm));
            Assert.Equal(50f, s.ChanceWith(9));
            Assert.Equal(90f, s.ChanceWith(-1));
        }
    }
}
