/*
 * Runs chat lines through CommandHandler.HandleCommandAsync as different users and checks either
 * the reply or the rows of the viewer-queue grid. Custom commands are written with
 * CommandManager.Save before they are used. Queue commands reach the grid read back in the test
 * because the constructor gives CommandHandler this class's ViewerQueueTab.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Core;
using Shared;
using Xunit;

namespace Bot.Tests
{
    /// <summary>
    /// Custom commands from commands.json and the viewer queue commands, through CommandHandler.
    /// </summary>
    [Collection("stand-ins")]
    public class ChatCommandTests
    {
        private readonly StandIns standIns;
        private readonly ViewerQueueTab queueTab = new();

        public ChatCommandTests(StandIns standIns)
        {
            this.standIns = standIns;
            // xUnit builds a new instance for each test, so each test starts with its own empty
            // queue tab.
            CommandHandler.Init(new TwitchChatClient(), "streamer", queueTab);
        }

        private Task<string> Say(string user, string message)
            => CommandHandler.HandleCommandAsync(user, message, "streamer", null, "bot-client", "streamer-client", standIns.StreamerToken);

        [Fact]
        public async Task CustomCommandsFillPlaceholdersAndKeepTheirLevel()
        {
            CommandManager.Save(new List<CommandDefinition>
            {
                new() { Trigger = "!aus", Response = "nie", MinUserlevel = "Everyone", Active = false },
                new() { Trigger = "!hallo", Response = "Hallo {Username}!", MinUserlevel = "Everyone", Active = true },
                new() { Trigger = "!mods", Response = "Nur für Mods", MinUserlevel = "Moderator", Active = true }
            });

            Assert.Equal("Hallo viewer!", await Say("viewer", "!hallo"));
            // An inactive command gives no reply (null) even for its lowest level.
            Assert.Null(await Say("viewer", "!aus"));
            // A null reply means the user's level is below MinUserlevel: vip1 does not reach
            // Moderator, while mod1 does.
            Assert.Null(await Say("vip1", "!mods"));
            Assert.Equal("Nur für Mods", await Say("mod1", "!mods"));
        }

        [Fact]
        public async Task InAndOutChangeTheQueueOnlyWhenItIsOn()
        {
            var names = new System.Func<string[]>(() => queueTab.Controls.OfType<DataGridView>().Single().Rows
                .Cast<DataGridViewRow>().Select(r => r.Cells[0].Value.ToString()).ToArray());

            // With the queue off, !in is ignored and the grid stays empty.
            queueTab.QueueEnabled = false;
            await Say("viewer", "!in");
            Assert.Empty(names());

            queueTab.QueueEnabled = true;
            await Say("viewer", "!in");
            await Say("sub1", "!in");
            Assert.Equal(new[] { "viewer", "sub1" }, names());
            // !out finds the name regardless of case, so "VIEWER" removes the entry "viewer".
            await Say("VIEWER", "!out");
            Assert.Equal(new[] { "sub1" }, names());
        }
    }
}
