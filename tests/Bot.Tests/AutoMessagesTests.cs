/*
 * Checks that one run of the auto-message timer's tick posts only the message that is due, and
 * that it writes back the send time of that message while leaving the other message's LastSent
 * alone. The test seeds automessages.json and builds the config, chat and auto-message tabs. It
 * then connects the chat client and invokes the private tick through reflection while Ui runs the
 * callbacks posted to the test thread. A Viewer in the channel counts what the bot says.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class AutoMessagesTests
    {
        [Fact]
        public void TickPostsDueMessagesAndKeepsTheOtherTimes()
        {
            // A LastSent only minutes old, with a long TimePeriod, should keep the second message
            // from being due. The first message has no LastSent.
            var lateYesterday = DateTime.Today.AddMinutes(-5);
            File.WriteAllText("automessages.json", JsonSerializer.Serialize(new List<AutoMessage>
            {
                new() { Name = "Gruß", Message = "Hallo Chat", TimePeriod = 10, Active = true },
                new() { Name = "Später", Message = "Noch nicht", TimePeriod = 2880, Active = true, LastSent = lateYesterday }
            }));
            using var ui = new Ui();
            var configTab = new ConfigTab();
            using var chatTab = new ChatTab(configTab);
            using var tab = new AutoMessagesTab(configTab);
            // Reading Handle creates the tab's window handle, which WinForms needs before Invoke
            // can be used on the control.
            _ = tab.Handle;
            using var viewer = new Viewer("zuschauer");
            var connect = configTab.chatClient.ConnectAsync("token", "chatbot", "streamer");
            ui.Until(() => connect.IsCompleted);
            AutoMessagesTab.Init(configTab.chatClient, "streamer");

            // The timer's tick, on a thread-pool thread as the timer runs it.
            var tick = typeof(AutoMessagesTab).GetMethod("CheckAndSendMessages", BindingFlags.NonPublic | BindingFlags.Instance);
            // Invoke returns the tick's Task, which is not awaited here. Until keeps running the
            // callbacks the tick posts back, and waits until the Task completes and the text is
            // heard.
            var run = Task.Run(() => (Task)tick.Invoke(tab, null));
            ui.Until(() => run.IsCompleted && viewer.Count("Hallo Chat") > 0);
            configTab.chatClient.Disconnect();

            // The leading " :" matches only the PRIVMSG text, so this proves exactly one post.
            Assert.Equal(1, viewer.Count(" :Hallo Chat"));
            Assert.Equal(0, viewer.Count("Noch nicht"));
            var saved = JsonSerializer.Deserialize<List<AutoMessage>>(File.ReadAllText("automessages.json"));
            File.Delete("automessages.json");
            Assert.True(saved[0].LastSent > DateTime.Now.AddMinutes(-1));
            // Equality shows that the stored time of the unsent message survived the rewrite
            // unchanged.
            Assert.Equal(lateYesterday, saved[1].LastSent);
        }
    }
}
