/*
 * Checks GameState's item counts: CountItem adds up every bag stack of an id, SellableOf leaves
 * out what the bought rows record for that id, and SetItem replaces the total.
 */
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
            // The two stacks of 5 and 3 make 8 held, and 8 less the 6 bought leaves 2 to sell;
            // after SetItem to 4, 4 less 6 shows as 0 rather than as a negative number.
            Assert.Equal(2, s.SellableOf("ore_copper"));
            s.SetItem("ore_copper", 4);
            Assert.Equal(4, s.CountItem("ore_copper"));
            Assert.Equal(0, s.SellableOf("ore_copper"));
            s.SetItem("ore_copper", 0);
            Assert.Equal(0, s.CountItem("ore_copper"));
            Assert.Equal(0, s.SellableOf("ore_stone"));
        }
    }
}
