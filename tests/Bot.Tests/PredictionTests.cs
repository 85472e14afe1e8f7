/*
 * Starts a prediction through PredictionsTab, then locks and resolves it with TwitchPredictionApi.
 * After each step it reads the prediction back from the helix predictions endpoint on port 7101,
 * sending the streamer token and client id. CurrentPrediction returns the first element of the
 * data array, and the asserted status moves from ACTIVE to LOCKED to RESOLVED.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using API;
using App;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class PredictionTests
    {
        private readonly StandIns standIns;
        public PredictionTests(StandIns standIns) => this.standIns = standIns;

        private async Task<JsonElement> CurrentPrediction()
        {
            using var client = new HttpClient();
            // broadcaster_id 1000 is the same id passed to every TwitchPredictionApi call below.
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:7101/helix/predictions?broadcaster_id=1000");
            request.Headers.Add("Authorization", "Bearer " + standIns.StreamerToken);
            request.Headers.Add("Client-Id", "streamer-client");
            var body = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
            return JsonDocument.Parse(body).RootElement.GetProperty("data")[0];
        }

        [Fact]
        public async Task StartedPredictionCanBeLockedAndResolved()
        {
            // The tab takes its token and login from these ConfigTab fields.
            var configTab = new ConfigTab { streamertoken = standIns.StreamerToken, streamerlogin = "streamer" };
            using var tab = new PredictionsTab(configTab);
            var template = new PredictionTemplate { Name = "Wer gewinnt?", SubmissionTime = "2m", Outcomes = { "Rot", "Blau", "Grün" } };

            Assert.True(await tab.StartPredictionAsync(template));
            var prediction = await CurrentPrediction();
            Assert.Equal("ACTIVE", prediction.GetProperty("status").GetString());
            // The submission time "2m" must arrive as a 120-second prediction window.
            Assert.Equal(120, prediction.GetProperty("prediction_window").GetInt32());
            // Outcome titles keep the template's order: Rot, Blau, Grün.
            Assert.Equal(template.Outcomes, prediction.GetProperty("outcomes").EnumerateArray().Select(o => o.GetProperty("title").GetString()));

            var id = prediction.GetProperty("id").GetString();
            await TwitchPredictionApi.EndPredictionSubmissionAsync(id, standIns.StreamerToken, "streamer-client", "1000");
            Assert.Equal("LOCKED", (await CurrentPrediction()).GetProperty("status").GetString());
            // ActiveOutcomes maps outcome titles to ids. The id for "Blau" is sent as the winner
            // and must come back as winning_outcome_id.
            await TwitchPredictionApi.ResolvePredictionAsync(id, TwitchPredictionApi.ActiveOutcomes["Blau"], standIns.StreamerToken, "streamer-client", "1000");
            prediction = await CurrentPrediction();
            Assert.Equal("RESOLVED", prediction.GetProperty("status").GetString());
            Assert.Equal(TwitchPredictionApi.ActiveOutcomes["Blau"], prediction.GetProperty("winning_outcome_id").GetString());
        }
    }
}
