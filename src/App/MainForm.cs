/*
 * Creates every tab in the constructor. It puts a ViewerQueueTab and a CalendarTab into
 * ConfigTab's fields before the pages are added, so the instances ConfigTab reaches are the ones
 * shown. Once the window is first shown, the saved config decides whether to press the bot login
 * button and whether to run the music service login, after which the music tab's status is
 * redrawn.
 */
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace App
{
    /// <summary>
    /// Main window: builds every tab in code, joins the tabs that the bot start hands on, and
    /// runs the auto-connects that ConfigTab saves.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "Chat Bot";
            Size = new Size(900, 620);

            var configTab = new ConfigTab();
            var spotifyTab = new SpotifyTab();
            // Set before AddTab reads these fields further down, so the shown pages and ConfigTab
            // share one instance each.
            configTab.viewerqueueTab = new ViewerQueueTab();
            configTab.calendarTab = new CalendarTab();

            var tabs = new TabControl { Dock = DockStyle.Fill };
            void AddTab(string title, Control content)
            {
                var page = new TabPage(title);
                page.Controls.Add(content);
                tabs.TabPages.Add(page);
            }
            AddTab("Einstellungen", configTab);
            AddTab("Chat", new ChatTab(configTab));
            AddTab("Befehle", new CommandsTab());
            AddTab("Auto-Nachrichten", new AutoMessagesTab(configTab));
            AddTab("Spotify", spotifyTab);
            AddTab("Viewer-Queue", configTab.viewerqueueTab);
            AddTab("Kalender", configTab.calendarTab);
            AddTab("Bingo", new BingoTab());
            AddTab("Countdown", new TwitchBotPro.CountdownTab());
            AddTab("Predictions", new PredictionsTab(configTab));
            Controls.Add(tabs);

            Shown += async (s, e) =>
            {
                var config = ConfigManager.Load();
                // PerformClick runs the login button's own click handler, as if the user had
                // pressed it.
                if (config.AutoConnectBot) configTab.btnBotLogin.PerformClick();
                if (!config.AutoConnectSpotify) return;
                // Awaited, so the status refresh below runs only after the login attempt has
                // finished.
                await SpotifyHandler.AuthenticateAsync(config.SpotifyClientId, config.SpotifyClientSecret, "http://127.0.0.1:5000/callback/");
                spotifyTab.UpdateSpotifyStatusUI();
            };
        }
    }
}
