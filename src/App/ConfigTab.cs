/*
 * Builds a settings tab for a Twitch chat bot: masked boxes for client IDs and the Spotify secret,
 * a Chrome path picker and start-up checkboxes, filled from ConfigManager.Load when the control is
 * built. Saving writes back only these fields. One start/stop button branches on botIsOnline.
 * Starting opens Chrome on the bot authorize page, gets tokens and login names for bot and
 * streamer, attaches a chat handler, connects, starts the overlay server, and then hands the chat
 * client to the other handlers and tabs. Stopping undoes this. Within this class only SetBotState
 * changes botIsOnline, and it updates the button and status label with it.
 */
using Core;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Shared;
using API;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace App
{
    public class ConfigTab : UserControl
    {
        /// <summary>
        /// Starts false to match the masked boxes built below; the show/hide button flips it and
        /// derives each box's masking from it.
        /// </summary>
        private bool showSecrets = false;
        /// <summary>
        /// Loaded at the end of InitializeConfigUI and reloaded on every save; the update check and
        /// the bot start read client IDs, Chrome path and update URL from it, not from the text
        /// boxes.
        /// </summary>
        private AppConfig currentConfig;
        /// <summary>
        /// One client instance for the tab's lifetime; start connects it and stop disconnects it,
        /// so it is reused across restarts.
        /// </summary>
        public TwitchChatClient chatClient = new TwitchChatClient();
        /// <summary>
        /// Set by the bot start and captured by the chat handler, which reads the current value
        /// each time it runs.
        /// </summary>
        public string bottoken;
        public string streamertoken;
        private bool botIsOnline = false;
        public string botlogin;
        public string streamerlogin;
        private Label lblBotStatus;
        public Button btnBotLogin;
        /// <summary>
        /// Must be assigned by the owning form before the bot is started, because start passes it
        /// to CommandHandler.Init.
        /// </summary>
        public ViewerQueueTab viewerqueueTab;
        /// <summary>
        /// Must be assigned before the bot is started; start calls Init on it directly, so a null
        /// here throws after the bot is already marked online.
        /// </summary>
        public CalendarTab calendarTab;
        /// <summary>
        /// Created lazily on start and set back to null on stop, so each restart builds a new
        /// server.
        /// </summary>
        public HttpOverlayServer _overlayServer;
        /// <summary>
        /// Shown in the version label and compared as a plain string with the version from the
        /// update info.
        /// </summary>
        private const string CurrentVersion = "0.0.8";

        /// <summary>
        /// Target of the update-info JSON; names are matched case-insensitively, so lower-case keys
        /// such as version also bind.
        /// </summary>
        public class BotInfo
        {
            public string Version { get; set; }
            public string UpdateUrl { get; set; }
        }

        public ConfigTab()
        {
            InitializeConfigUI();
        }

        private void InitializeConfigUI()
        {
            this.Dock = DockStyle.Fill;

            // 🔐 Streamer Client ID
            Label lblStreamerID = new Label { Text = "Streamer Client ID:", Top = 10, Left = 10, Width = 120 };
            // UseSystemPasswordChar hides the client ID while showSecrets is false.
            TextBox txtStreamerID = new TextBox { Name = "txtStreamerID", Top = 10, Left = 130, Width = 300, UseSystemPasswordChar = true };

            // 🔐 Bot Client ID
            Label lblBotID = new Label { Text = "Bot Client ID:", Top = 40, Left = 10, Width = 100 };
            TextBox txtBotID = new TextBox { Name = "txtBotID", Top = 40, Left = 130, Width = 300, UseSystemPasswordChar = true };

            // 🔐 Spotify Client ID
            Label lblSpotifyID = new Label { Text = "Spotify Client ID:", Top = 70, Left = 10, Width = 100 };
            TextBox txtSpotifyID = new TextBox { Name = "txtSpotifyID", Top = 70, Left = 130, Width = 300, UseSystemPasswordChar = true };

            // 🔐 Spotify Client Secret
            Label lblSpotifySecret = new Label { Text = "Spotify Client Secret:", Top = 100, Left = 10, Width = 120 };
            TextBox txtSpotifySecret = new TextBox { Name = "txtSpotifySecret", Top = 100, Left = 130, Width = 300, UseSystemPasswordChar = true };

            // 🌐 Chrome Pfad
            Label lblChrome = new Label { Text = "Chrome.exe Pfad:", Top = 130, Left = 10, Width = 100 };
            // This default is replaced by the stored ChromePath when the values are loaded at the
            // end of this method.
            TextBox txtChromePath = new TextBox { Name = "txtChromePath", Top = 130, Left = 130, Width = 260, Text = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" };
            Button btnBrowseChrome = new Button { Text = "Durchsuchen", Top = 130, Left = 400, Width = 90 };
            btnBrowseChrome.Click += (s, e) =>
            {
                using OpenFileDialog ofd = new OpenFileDialog();
                // The filter only offers files named chrome.exe, so another browser cannot be
                // picked through the dialog.
                ofd.Filter = "Chrome (*.exe)|chrome.exe";
                if (ofd.ShowDialog() == DialogResult.OK)
                    txtChromePath.Text = ofd.FileName;
            };

            // 🕶️ Inkognito
            CheckBox chkIncognito = new CheckBox { Text = "Inkognito-Modus für Chrome verwenden", Top = 160, Left = 130, Width = 300 };

            // 🔄 Autoconnect
            CheckBox chkSpotifyConnect = new CheckBox { Text = "Spotify Login bei Start verbinden", Top = 300, Left = 10, Width = 300 };
            CheckBox chkBotConnect = new CheckBox { Text = "Bot bei Start verbinden", Top = 330, Left = 10, Width = 300 };

            // 👁️ Zeigen/Verstecken Button
            Button btnShowSecrets = new Button
            {
                Text = "Zeigen",
                Top = 360,
                Left = 10,
                Width = 100
            };
            btnShowSecrets.Click += (s, e) =>
            {
                // All four secret boxes follow the same flag, so they are always shown or hidden
                // together.
                showSecrets = !showSecrets;
                txtStreamerID.UseSystemPasswordChar = !showSecrets;
                txtBotID.UseSystemPasswordChar = !showSecrets;
                txtSpotifyID.UseSystemPasswordChar = !showSecrets;
                txtSpotifySecret.UseSystemPasswordChar = !showSecrets;
                btnShowSecrets.Text = showSecrets ? "Verstecken" : "Zeigen";
            };

            // 💾 Speichern Button
            Button btnSave = new Button { Text = "Speichern", Top = 360, Left = 120, Width = 100 };
            // Save reads the file again and sets only this tab's fields, so what other tabs saved
            // since stays.
            btnSave.Click += (s, e) =>
            {
                currentConfig = ConfigManager.Load();
                currentConfig.StreamerClientId = txtStreamerID.Text;
                currentConfig.BotClientId = txtBotID.Text;
                currentConfig.SpotifyClientId = txtSpotifyID.Text;
                currentConfig.SpotifyClientSecret = txtSpotifySecret.Text;
                currentConfig.ChromePath = txtChromePath.Text;
                currentConfig.UseIncognito = chkIncognito.Checked;
                currentConfig.AutoConnectSpotify = chkSpotifyConnect.Checked;
                currentConfig.AutoConnectBot = chkBotConnect.Checked;

                ConfigManager.Save(currentConfig);
                MessageBox.Show("Konfiguration gespeichert!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // 🔁 Update-Check Button
            Button btnUpdate = new Button { Text = "Nach Update suchen", Top = 360, Left = 230, Width = 130 };
            // Any failure in the request or in parsing lands in the catch below and is shown as a
            // message instead of escaping the async handler.
            btnUpdate.Click += async (s, e) =>
            {
                try
                {
                    using var client = new HttpClient();
                    string json = await client.GetStringAsync(currentConfig.UpdateInfoUrl);

                    // A JSON body of null gives a null result, which the check below treats like
                    // missing update information.
                    var info = JsonSerializer.Deserialize<BotInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (info == null || string.IsNullOrEmpty(info.UpdateUrl))
                    {
                        MessageBox.Show("Fehler beim Laden der Update-Informationen.");
                        return;
                    }

                    // Any difference counts as a new version. For example, "0.0.9" and "0.0.7"
                    // against "0.0.8" both show the download message.
                    if (info.Version != CurrentVersion)
                        MessageBox.Show($"Neue Version verfügbar: {info.Version}\n Herunterladen auf www.bot-updates.example/bot.php");
                    else
                        MessageBox.Show("Du hast bereits die neueste Version.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Update-Check:\n" + ex.Message);
                }
            };

            // 🔵 Bot Login Status
            lblBotStatus = new Label
            {
                Text = "🔴 Bot offline",
                Top = 340,
                Left = 370,
                Width = 200,
                ForeColor = Color.Red
            };

            // 🔵 Bot Login Button
            btnBotLogin = new Button
            {
                Text = "Bot Starten!",
                Top = 360,
                Left = 370,
                Width = 100
            };
            // Declared outside the click lambda so both branches of every click share one
            // variable. Stop can only run after a start set it, so the removal there gets the same
            // delegate that was added.
            Func<string, string, string, Task> messageHandler = null;
            btnBotLogin.Click += async (s, e) =>
            {
                if (!botIsOnline)
                {
                    var botScopes = new[]
                    {
                        "chat:read",
                        "chat:edit",
                        "channel:read:subscriptions",
                        "moderation:read",
                        "user:read:email"
                    };
                    var streamerScopes = new[]
                    {
                        "chat:read chat:edit channel:read:subscriptions channel:manage:vips moderator:read:followers channel:manage:predictions channel:read:redemptions channel:manage:moderators"
                    };

                    // Only the short botScopes list feeds the bot authorize URL here and the bot
                    // OAuth flow below, so both request the same scopes; streamerScopes is used only
                    // for the streamer login.
                    string scopeString = string.Join(" ", botScopes);
                    // response_type=token asks for the token in the redirect, and force_verify
                    // makes Twitch show the consent page again even for an app already approved.
                    string authUrlBot = $"https://id.twitch.tv/oauth2/authorize?client_id=" +
                        $"{currentConfig.BotClientId}&redirect_uri={Uri.EscapeDataString("http://localhost:8889/web/")}" +
                        $"&response_type=token&scope={Uri.EscapeDataString(scopeString)}&force_verify=true";

                    string chrome = currentConfig.ChromePath;
                    // The URL is wrapped in quotes so its & separators stay one argument; the
                    // incognito flag is put in front when enabled.
                    string args = (currentConfig.UseIncognito ? "--incognito " : "") + $"\"{authUrlBot}\"";

                    try
                    {
                        // With UseShellExecute false the path must name an executable, so a wrong
                        // Chrome path fails here and the start stops before any OAuth flow.
                        Process.Start(new ProcessStartInfo { FileName = chrome, Arguments = args, UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Fehler beim Start von Chrome:\n{ex.Message}");
                        return;
                    }

                    // The redirect must equal the one in the Chrome link above.
                    bottoken = await OAuthHelper.PerformOAuthFlowAsync(
                    currentConfig.BotClientId,
                    botScopes,
                        redirect: "http://localhost:8889/web/"   // GLEICHER Port wie im Chrome-Link!
                    );


                    // Each login name is looked up from its own token; the bot login authenticates
                    // the chat connection and the streamer login names the channel joined and
                    // passed to the other components.
                    botlogin = await API.TwitchApi.GetLoginFromToken(bottoken);
                    // The streamer flow runs only after the bot token and login are in, so the two
                    // consents happen one after the other.
                    streamertoken = await OAuthHelper.PerformOAuthFlowAsync(
                       currentConfig.StreamerClientId,
                        streamerScopes,
                       redirect: "http://localhost:8888/web/",
                       authorizeUrl: "https://id.twitch.tv/oauth2/authorize",
                        forceVerify: true
                    );

                    streamerlogin = await API.TwitchApi.GetLoginFromToken(streamertoken);

                    // The handler is created once and reused; it is added to OnMessageReceived on
                    // every start and removed again when the bot stops or its start fails.
                    messageHandler ??= async (username, message, channel) =>
                    {
                        string response = await CommandHandler.HandleCommandAsync(username, message, channel, bottoken, currentConfig.BotClientId, currentConfig.StreamerClientId, streamertoken);
                        // Only a non-blank response starting with ❌ is written back to the channel
                        // from here; any other response is not sent at this point.
                        if (!string.IsNullOrWhiteSpace(response) && response.StartsWith("❌", StringComparison.Ordinal))
                            await chatClient.SendChatMessage(channel, response);
                    };
                    // Attached before connecting so messages arriving right after the join reach
                    // the handler.
                    chatClient.OnMessageReceived += messageHandler;

                    await chatClient.ConnectAsync(bottoken, botlogin, streamerlogin);

                    // Reuses a server left from an earlier start and only creates one when none
                    // exists.
                    if (_overlayServer == null)
                        _overlayServer = new HttpOverlayServer(7070);

                    try
                    {
                        _overlayServer.Start();
                    }
                    catch (HttpListenerException hle)
                    {
                        // HttpListener needs a URL reservation to listen without admin rights, so
                        // the message shows the netsh commands to add it.
                        MessageBox.Show(
                            "Konnte Overlay-Server nicht starten:\n" +
                            hle.Message +
                            "\n\nFix (einmalig als Admin ausführen):\n" +
                            @"netsh http add urlacl url=http://127.0.0.1:7070/ user=%USERNAME%" + "\n" +
                            @"netsh http add urlacl url=http://localhost:7070/ user=%USERNAME%",
                            "Overlay-Server Fehler",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );

                        // The bot stays offline, so the chat is left again before returning.
                        chatClient.OnMessageReceived -= messageHandler;
                        chatClient.Disconnect();
                        return;
                    }

                    // The overlay has started, so the bot is marked online before the other
                    // components receive the chat client.
                    SpotifyHandler.StartStatusUpdates();
                    SetBotState(true);
                    SpotifyHandler.Init(chatClient, streamerlogin);
                    CommandHandler.Init(chatClient, streamerlogin, viewerqueueTab);
                    AutoMessagesTab.Init(chatClient, streamerlogin);
                    // The streamer login is the channel name each component uses with the shared
                    // chat client.
                    calendarTab.Init(chatClient, streamerlogin);
                }
                else
                {
                    // Stopping leaves the chat, detaches the handler, ends the Spotify status
                    // updates and the overlay server, and resets the UI state.
                    chatClient.OnMessageReceived -= messageHandler;
                    chatClient.Disconnect();
                    SpotifyHandler.StopStatusUpdates();
                    _overlayServer?.Stop();
                    _overlayServer = null;
                    SetBotState(false);
                    MessageBox.Show("Bot wurde getrennt.", "Bot stoppen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // Shows the same constant that the update check compares against.
            Label lblVersion = new Label
            {
                Text = CurrentVersion,
                Top = 400,
                Left = 10,
                Width = 300
            };

            // Positions are absolute; the status label sits just above the start/stop button.
            this.Controls.AddRange(new Control[]
            {
    lblStreamerID, txtStreamerID,
    lblBotID, txtBotID,
    lblSpotifyID, txtSpotifyID,
    lblSpotifySecret, txtSpotifySecret,
    lblChrome, txtChromePath, btnBrowseChrome,
    chkIncognito,
    chkSpotifyConnect,
    chkBotConnect,
    btnShowSecrets,
    btnSave,
    btnUpdate,
    btnBotLogin,
    lblVersion,
    lblBotStatus
            });

            // 📂 Werte laden
            currentConfig = ConfigManager.Load();
            // The stored values overwrite the defaults set when the controls were created.
            txtStreamerID.Text = currentConfig.StreamerClientId;
            txtBotID.Text = currentConfig.BotClientId;
            txtSpotifyID.Text = currentConfig.SpotifyClientId;
            txtSpotifySecret.Text = currentConfig.SpotifyClientSecret;
            txtChromePath.Text = currentConfig.ChromePath;
            chkIncognito.Checked = currentConfig.UseIncognito;
            chkSpotifyConnect.Checked = currentConfig.AutoConnectSpotify;
            chkBotConnect.Checked = currentConfig.AutoConnectBot;
        }
        /// <summary>
        /// Only flips the flag and the UI; it neither connects nor disconnects, so a caller must do
        /// that itself to keep the flag true to the chat state.
        /// </summary>
        public void SetBotState(bool online)
        {
            // The next click on the start/stop button takes the branch this flag selects.
            botIsOnline = online;

            if (online)
            {
                lblBotStatus.Text = "🟢 Bot eingeloggt";
                lblBotStatus.ForeColor = Color.Green;
                btnBotLogin.Text = "Bot Stoppen!";
            }
            else
            {
                lblBotStatus.Text = "🔴 Bot offline";
                lblBotStatus.ForeColor = Color.Red;
                btnBotLogin.Text = "Bot Starten!";
            }
        }
    }
}
