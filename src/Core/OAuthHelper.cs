/*
 * Runs browser logins for Twitch and Spotify and catches the redirect on a local HTTP listener
 * bound to the redirect address. The Twitch flow gets a token in the URL fragment, which browsers
 * never send to a server. It therefore serves a script page that reloads with the fragment as a
 * query, and reads that second request. The Spotify flow reads an authorization code from one
 * redirect. Both compare a random state value with the one returned.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace Core
{
    public static class OAuthHelper
    {
        /// <summary>
        /// The redirect must also be a valid listener prefix, which HttpListener requires to end in
        /// a slash; the token is returned on success, otherwise null after an error box.
        /// </summary>
        public static async Task<string> PerformOAuthFlowAsync(string clientId, string[] scopes, string redirect, string authorizeUrl = "https://id.twitch.tv/oauth2/authorize", bool forceVerify = true)
        {
            // A fresh GUID per call, echoed back by the service, ties the reply to this request.
            var state = Guid.NewGuid().ToString();
            // Scopes are space-joined then escaped, so {"chat:read","chat:edit"} becomes
            // chat%3Aread%20chat%3Aedit.
            var scopeStr = string.Join(" ", scopes);

            string authUrl = $"{authorizeUrl}?" +
                             $"client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=token" +
                             $"&scope={Uri.EscapeDataString(scopeStr)}&state={state}&force_verify={(forceVerify ? "true" : "false")}";

            OpenBrowser(authUrl);

            HttpListener listener = null;
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(redirect);
                listener.Start();

                var context = await listener.GetContextAsync();
                var response = context.Response;

                // Schritt 1: Seite mit JS, die den Hash liest
                string hashPageContent = @"
<html><body>
<script>
    // Without a hash the reply, e.g. a denied login, is already in the query and goes on as is.
    const query = window.location.hash ? window.location.hash.substring(1) : window.location.search.substring(1);
    const newUrl = window.location.pathname + '?' + query;
    window.location.replace(newUrl);
</script>
Bitte warten...
</body></html>";

                var buffer = Encoding.UTF8.GetBytes(hashPageContent);
                response.ContentLength64 = buffer.Length;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                // Page rewrites the fragment into a query, or keeps the query, and reloads,
                // producing the second request read next.
                response.OutputStream.Close();

                // Schritt 2: Jetzt den neuen Request mit Query-String abfangen
                var context2 = await listener.GetContextAsync();
                // Trimming the leading ? lets the first pair parse under its plain name, such as
                // access_token.
                var query2 = HttpUtility.ParseQueryString(context2.Request.Url.Query.TrimStart('?'));
                var token = query2["access_token"];
                var returnedState = query2["state"];

                var response2 = context2.Response;
                string successHtml = "<html><body>Login abgeschlossen. Du kannst dieses Fenster schließen.</body></html>";
                var buffer2 = Encoding.UTF8.GetBytes(successHtml);
                response2.ContentLength64 = buffer2.Length;
                await response2.OutputStream.WriteAsync(buffer2, 0, buffer2.Length);
                response2.OutputStream.Close();

                // Both replies are sent before these checks, so the browser tab finishes even when
                // the login fails.
                if (!string.Equals(state, returnedState, StringComparison.Ordinal))
                    throw new Exception("Ungültiger State im OAuth Flow.");
                if (string.IsNullOrEmpty(token))
                    throw new Exception(query2["error_description"] ?? "Kein Token im OAuth Flow.");

                return token;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Login: " + ex.Message, "OAuth Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                // Null or not listening when the constructor or Start threw; stopping frees the
                // redirect port for a later attempt.
                if (listener?.IsListening == true)
                    listener.Stop();
            }
        }

        /// <summary>
        /// Opens the URL in the default browser. Mono's shell execute finds xdg-open but never
        /// runs it for a URL, so there the URL is handed to xdg-open directly.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", "\"" + url + "\""); }
        }

        // Für Spotify: Authorization Code + State
        public static async Task<string> PerformSpotifyOAuthFlowAsync(string clientId, string redirectUri, string[] scope)
        {
            // Here errors reach the caller as exceptions instead of a message box.
            var state = Guid.NewGuid().ToString();
            // UrlEncode turns spaces into +, so scopes x and y join to x+y, where the other flow
            // gives %20.
            var authUrl = $"https://accounts.spotify.com/authorize?client_id={clientId}&response_type=code" +
                          $"&redirect_uri={HttpUtility.UrlEncode(redirectUri)}&scope={HttpUtility.UrlEncode(string.Join(" ", scope))}&state={state}";

            OpenBrowser(authUrl);

            // Disposed when the method ends, so a throw before Stop still frees the port.
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();

            var context = await listener.GetContextAsync();
            var req = context.Request;

            var code = HttpUtility.ParseQueryString(req.Url.Query).Get("code");
            var returnedState = HttpUtility.ParseQueryString(req.Url.Query).Get("state");

            var resp = context.Response;
            string responseString = "<html><body>Login abgeschlossen. Du kannst dieses Fenster schließen.</body></html>";
            var buffer = Encoding.UTF8.GetBytes(responseString);
            resp.ContentLength64 = buffer.Length;
            await resp.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            resp.OutputStream.Close();
            listener.Stop();

            // A missing or mismatched state, or an empty code, raises one exception after the
            // browser already got its page.
            if (state != returnedState || string.IsNullOrEmpty(code))
                throw new Exception("Ungültiger State oder fehlender Code im OAuth Flow.");

            // Under the authorization code flow this value is a code, not itself an access token.
            return code;
        }
    }
}
