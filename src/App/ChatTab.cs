/*
 * Shows incoming chat lines and sends typed text to the chat channel. The chat client is taken
 * from the ConfigTab, its OnMessageReceived event appends "user: message" lines, and the tab
 * registers itself with the client through SetChatTab. The button and the Enter key both send the
 * trimmed text to the client's ChannelName and clear the box once the send has finished.
 */
using System;
using System.Windows.Forms;
using Core;

namespace App
{
    public class ChatTab : UserControl
    {
        private TextBox txtChatLog;
        private TextBox txtSend;
        private Button btnSend;
        private TwitchChatClient chatClient;

        public ChatTab(ConfigTab configTab)
        {
            // Must be set before InitializeUI, which calls SetChatTab on this field.
            chatClient = configTab.chatClient;
            InitializeUI();
            configTab.chatClient.OnMessageReceived += async (username, message, channel) =>
            {
                // AppendChatLine itself handles being called off the UI thread.
                AppendChatLine(username + ": " + message);
            };
        }

        private void InitializeUI()
        {
            Dock = DockStyle.Fill;

            txtChatLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Top = 10,
                Left = 10,
                Width = 580,
                Height = 300
            };

            txtSend = new TextBox
            {
                Top = 320,
                Left = 10,
                Width = 480,
                Height = 30
            };

            btnSend = new Button
            {
                Text = "Senden",
                Top = 320,
                Left = 500,
                Width = 90
            };

            btnSend.Click += async (s, e) =>
            {
                string msg = txtSend.Text.Trim();
                if (!string.IsNullOrEmpty(msg))
                {
                    await chatClient.SendChatMessage(chatClient.ChannelName, msg);
                    // Clearing happens after the await, so if sending throws the typed text stays
                    // in the box.
                    txtSend.Clear();
                }
            };

            txtSend.KeyDown += async (s, e) =>
            {
                string msg = txtSend.Text.Trim();
                if (e.KeyCode == Keys.Enter)
                {
                    // Keeps the Enter key press from being passed on to the text box.
                    e.SuppressKeyPress = true;
                    if (!string.IsNullOrEmpty(msg))
                    {
                        await chatClient.SendChatMessage(chatClient.ChannelName, msg);
                        txtSend.Clear();
                    }
                }
            };

            Controls.Add(txtChatLog);
            Controls.Add(txtSend);
            Controls.Add(btnSend);

            chatClient.SetChatTab(this);

        }

        public void AppendChatLine(string text)
        {
            // Invoke blocks the calling thread until the UI thread has appended the line through
            // the recursive call.
            if (txtChatLog.InvokeRequired)
            {
                txtChatLog.Invoke(new Action(() => AppendChatLine(text)));
                return;
            }

            txtChatLog.AppendText(text + Environment.NewLine);
        }
    }
}
