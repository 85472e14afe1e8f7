/*
 * Checks how a chat user's level in a channel is worked out: a token maps to its account login,
 * each channel role gives its level, and a level that came from failed role checks is not kept, so
 * the next call asks the API again. The last test points the API URL at a local listener through
 * the written config, then writes an empty config before its second call.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using API;
using Core;
using Shared;
using Xunit;

namespace Bot.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which matters because the last
    /// test rewrites config through a static call.
    /// </summary>
    [Collection("stand-ins")]
    public class UserLevelTests
    {
        private readonly StandIns standIns;
        public UserLevelTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public async Task TokenBelongsToTheSignedInAccount()
        {
            Assert.Equal("streamer", await TwitchApi.GetLoginFromToken(standIns.StreamerToken));
            // A token that was never issued yields null rather than a login.
            Assert.Null(await TwitchApi.GetLoginFromToken("not-issued"));
        }

        /// <summary>
        /// A user with no role in the channel, such as "nobody-known", falls to Everyone, the same
        /// as a plain viewer.
        /// </summary>
        [Theory]
        [InlineData("viewer", UserLevel.Everyone)]
        [InlineData("follower1", UserLevel.Follower)]
        [InlineData("sub1", UserLevel.Subscriber)]
        [InlineData("vip1", UserLevel.VIP)]
        [InlineData("mod1", UserLevel.Moderator)]
        [InlineData("streamer", UserLevel.Streamer)]
        [InlineData("nobody-known", UserLevel.Everyone)]
        public async Task LevelComesFromTheChannelRoles(string user, UserLevel expected)
        {
            Assert.Equal(expected, await UserLevelService.DetermineUserLevelAsync(user, "streamer", standIns.StreamerToken, "streamer-client"));
        }

        [Fact]
        public async Task LevelFromAFailedRoleCheckIsAskedForAgain()
        {
            using var api = new HttpListener();
            api.Prefixes.Add("http://127.0.0.1:7109/");
            api.Start();
            _ = Task.Run(async () =>
            {
                // Users are found, and every role check fails.
                while (true)
                {
                    var context = await api.GetContextAsync();
                    // Only /users succeeds, so the user lookup works and each role check gets 503;
                    // the same body goes out with either status.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/users" ? 200 : 503;
                    var body = Encoding.UTF8.GetBytes("{\"data\":[{\"id\":\"1\"}]}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            StandIns.WriteConfig(new Dictionary<string, object> { ["TwitchApiUrl"] = "http://127.0.0.1:7109" });
            Assert.Equal(UserLevel.Everyone, await UserLevelService.DetermineUserLevelAsync("chatbot", "streamer", standIns.StreamerToken, "streamer-client"));
            StandIns.WriteConfig(new Dictionary<string, object>());
            // With the empty config the same call returns Moderator, showing the Everyone result
            // from the failed checks was not reused.
            Assert.Equal(UserLevel.Moderator, await UserLevelService.DetermineUserLevelAsync("chatbot", "streamer", standIns.StreamerToken, "streamer-client"));
        }
    }
}
