/*
 * Drives ChatTab and the chat client against the local chat server on port 6667, using a raw TCP
 * connection that acts as a viewer in #streamer. It expects the bot's greeting ending in "
 * Online!" right after ConnectAsync. It then checks that a viewer line shows up in the chat log,
 * and that text typed into the input box and sent with Senden reaches the channel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class ChatTests
    {
        [Fact]
        public async Task BotGreetsShowsChatAndSendsTypedLines()
        {
            var configTab = new ConfigTab();
            using var chatTab = new ChatTab(configTab);
            using var viewer = new TcpClient("127.0.0.1", 6667);
            var reader = new StreamReader(viewer.GetStream(), Encoding.UTF8);
            var writer = new StreamWriter(viewer.GetStream()) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("NICK viewer\r\nJOIN #streamer");
            // Reads until the server echoes the JOIN, so the viewer is in the channel before the
            // bot connects and greets.
            while (!(await reader.ReadLineAsync()).Contains(" JOIN ")) { }

            await configTab.chatClient.ConnectAsync("token", "chatbot", "streamer");
            var greeting = await reader.ReadLineAsync();
            Assert.StartsWith(":chatbot!chatbot@chatbot.tmi.twitch.tv PRIVMSG #streamer :", greeting);
            Assert.EndsWith(" Online!", greeting);

            await writer.WriteLineAsync("PRIVMSG #streamer :hallo bot");
            var log = chatTab.Controls.OfType<TextBox>().First();
            // Polls up to 50 times at 100 ms, about five seconds, because the log fills
            // asynchronously after the line arrives.
            for (int i = 0; i < 50 && !log.Text.Contains("viewer: hallo bot"); i++) await Task.Delay(100);
            Assert.Contains("viewer: hallo bot", log.Text);

            chatTab.Controls.OfType<TextBox>().Last().Text = "Hallo Chat";
            chatTab.Controls.OfType<Button>().Single(b => b.Text == "Senden").PerformClick();
            Assert.Equal(":chatbot!chatbot@chatbot.tmi.twitch.tv PRIVMSG #streamer :Hallo Chat", await reader.ReadLineAsync());
        }
    }
}
