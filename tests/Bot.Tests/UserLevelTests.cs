using System.Threading.Tasks;
using API;
using Core;
using Shared;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class UserLevelTests
    {
        private readonly StandIns standIns;
        public UserLevelTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public async Task TokenBelongsToTheSignedInAccount()
        {
            Assert.Equal("streamer", await TwitchApi.GetLoginFromToken(standIns.StreamerToken));
            Assert.Null(await TwitchApi.GetLoginFromToken("not-issued"));
        }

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
    }
}
