/*
 * Keeps one IRC connection to the chat server. ConnectAsync opens the socket and logs in; on the
 * first connect it also sends a greeting and starts ReceiveLoop in the background. The loop
 * answers PING and turns each PRIVMSG line into an OnMessageReceived call. When the stream ends,
 * the loop waits and calls ReconnectAsync, which runs ConnectAsync again with the stored values.
 * SendChatMessage and the loop share the writer, and Disconnect cancels the loop's token so that a
 * later ConnectAsync starts over.
 */
using App;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public class TwitchChatClient
    {

        /// <summary>
        /// Replaced on every connect, and ReceiveLoop reads these fields on each pass, so after a
        /// reconnect it uses the new stream.
        /// </summary>
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;

        public string accessToken;
        public string botLogin;
        public string streamerLogin;

        public string ChannelName => streamerLogin;

        public event Func<string, string, string, Task> OnMessageReceived;
        private ChatTab chatTab;
        /// <summary>
        /// True while a receive loop runs, so a reconnect through ConnectAsync neither greets again
        /// nor starts a second loop.
        /// </summary>
        private bool _isReceiving;
        private CancellationTokenSource _stop = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task ConnectAsync(string token, string botLogin, string streamerLogin)
        {
            accessToken = token;
            this.botLogin = botLogin;
            this.streamerLogin = streamerLogin;

            try
            {
                client = new TcpClient();
                var config = ConfigManager.Load();
                await client.ConnectAsync(config.ChatServerHost, config.ChatServerPort);
                var stream = client.GetStream();
                reader = new StreamReader(stream);
                // IRC lines end in CR LF, and AutoFlush sends each line at once.
                writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };

                // Login goes first: the token, then the bot's name, then the join to the
                // streamer's channel.
                await writer.WriteLineAsync("PASS oauth:" + accessToken);
                await writer.WriteLineAsync("NICK " + botLogin);
                await writer.WriteLineAsync("JOIN #" + streamerLogin);
                if (!_isReceiving)
                {
                    // chatTab must be set through SetChatTab before connecting, because this
                    // send also writes to it.
                    await SendChatMessage(streamerLogin, "TwitchBotPro 🖤 Online!");
                    _isReceiving = true;
                    var stop = _stop.Token;
                    _ = Task.Run(() => ReceiveLoop(stop));
                }
            }

            catch (Exception ex)
            {
                // Errors are only logged, so every caller, ReconnectAsync included, sees the call
                // complete normally.
                Console.WriteLine("Fehler bei ConnectAsync: " + ex.Message);
            }
        }

        public async Task SendChatMessage(string channel, string message)
        {
            if (writer != null)
            {
                // A CR or LF would end the IRC line early, so "a\nb" is sent as "a b".
                message = message?.Replace("\r", " ").Replace("\n", " ");
                // A StreamWriter takes one write at a time, so a send that overlaps another
                // (two reminders, a reply and an auto message) waits for it to finish.
                await _sendLock.WaitAsync();
                try { await writer.WriteLineAsync($"PRIVMSG #{channel} :{message}"); }
                finally { _sendLock.Release(); }

                chatTab.AppendChatLine(($"{botLogin}: {message}"));
            }
        }

        /// <summary>
        /// Leaves the chat and ends the receive loop with its reconnects; ConnectAsync joins again
        /// with a new greeting and loop.
        /// </summary>
        public void Disconnect()
        {
            _stop.Cancel();
            // A fresh source keeps the loop started by the next ConnectAsync from seeing the old
            // cancellation.
            _stop = new CancellationTokenSource();
            _isReceiving = false;
            // With no writer, SendChatMessage does nothing until the next connect.
            writer = null;
            client?.Close();
        }

        // 🔁 Loop mit Reconnect
        private async Task ReceiveLoop(CancellationToken stop)
        {
            // Runs until Disconnect: each pass reads until the connection ends, then waits and
            // reconnects.
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    while (!stop.IsCancellationRequested && (client?.Connected ?? false))
                    {
                        // The read takes no token; closing the client in Disconnect ends it, and
                        // the check after the catch blocks then stops the loop.
                        string? line = await reader.ReadLineAsync();
                        if (line == null)
                        {
                            Console.WriteLine("Empfangene Zeile ist null – Verbindung vermutlich getrennt.");
                            break;
                        }

                        // Keep-alive requests are answered here and are not logged or parsed.
                        if (line.StartsWith("PING"))
                        {
                            await writer.WriteLineAsync("PONG :tmi.twitch.tv");
                            await writer.FlushAsync();
                            continue;
                        }

                        Console.WriteLine($"RECEIVED: {line}");

                        // For ":viewer!viewer@host PRIVMSG #chan :hi there" this gives user
                        // "viewer", channel "chan" and msg "hi there"; lines that don't match are
                        // only logged.
                        var match = Regex.Match(line, @":(?<user>[^!]+)![^ ]+ PRIVMSG #(?<channel>[^ ]+) :(?<msg>.+)");
                        if (match.Success)
                        {
                            string user = match.Groups["user"].Value;
                            string msg = match.Groups["msg"].Value;
                            string channel = match.Groups["channel"].Value;

                            // The handler is awaited, so the next line is read only after it
                            // finishes.
                            if (OnMessageReceived != null)
                                await OnMessageReceived(user, msg, channel);
                        }
                    }
                }
                catch (IOException ioEx)
                {
                    Console.WriteLine($"IO-Ausnahme: {ioEx.Message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Fehler in ReceiveLoop: {ex.Message}");
                }

                // Checked before waiting, so a Disconnect does not lead to a reconnect.
                if (stop.IsCancellationRequested) break;
                // Versuche Reconnect
                Console.WriteLine("Versuche Reconnect in 5 Sekunden...");
                // Together with the 5 s wait in ReconnectAsync, attempts come about 10 s apart. A
                // failed attempt leaves the client unconnected, so the inner loop is skipped and
                // the next attempt follows.
                await Task.Delay(5000);
                if (!stop.IsCancellationRequested)
                    await ReconnectAsync(stop);
            }
        }

        public void SetChatTab(ChatTab chatTab)
        {
            this.chatTab = chatTab;
        }

        private async Task ReconnectAsync(CancellationToken stop)
        {
            try
            {
                client?.Close();
                Console.WriteLine("Warte 5 Sekunden vor Reconnect...");
                await Task.Delay(5000);
                if (stop.IsCancellationRequested) return;
                // _isReceiving is still true here, so this only logs in again, and the running
                // loop carries on with the new reader.
                await ConnectAsync(accessToken, botLogin, streamerLogin);
                Console.WriteLine("Reconnect erfolgreich.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Reconnect: {ex.Message}");
            }
        }
    }
}
