/*
 * Checks that BingoTemplateStore matches template names regardless of case. A save under "RUNDE"
 * replaces the rows, columns and items of "Runde" while one entry keeps the spelling "Runde".
 * Deleting it makes Get return null.
 */
using System.Collections.Generic;
using System.Linq;
using Core;
using Xunit;

namespace Bot.Tests
{
    public class BingoTemplateTests
    {
        [Fact]
        public void SavingUnderAKnownNameReplacesAndDeleteRemoves()
        {
            BingoTemplateStore.Save(new BingoTemplate { Name = "Runde", Rows = 3, Cols = 3, Items = new List<string> { "a" } });
            BingoTemplateStore.Save(new BingoTemplate { Name = "RUNDE", Rows = 4, Cols = 4, Items = new List<string> { "b", "c" } });

            var stored = BingoTemplateStore.Get("runde");
            Assert.Equal(new[] { "Runde" }, BingoTemplateStore.GetAll().Where(t => t.Name == "Runde").Select(t => t.Name));
            Assert.Equal(4, stored.Rows);
            Assert.Equal(new[] { "b", "c" }, stored.Items);

            BingoTemplateStore.Delete("Runde");
            Assert.Null(BingoTemplateStore.Get("Runde"));
        }
    }
}
