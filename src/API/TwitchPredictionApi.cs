/*
 * Wraps the Twitch predictions endpoint. CreatePredictionAsync opens a prediction with a POST, and
 * three public methods change its status through a shared PATCH helper. Every request goes through
 * one static HttpClient, and its default Authorization and Client-Id headers are rewritten just
 * before each send. A successful creation returns the new prediction id and rebuilds
 * ActiveOutcomes, which maps outcome titles to ids so a caller can pass the winning id to
 * ResolvePredictionAsync. Non-success responses are written to the console instead of being
 * thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Shared;      // For AppConfig
using Core;        // For ConfigManager

namespace API 
{
    public static class TwitchPredictionApi
    {
        /// <summary>
        /// One client serves every request. Its default headers are shared state that each request
        /// method overwrites before sending.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Replaced as a whole on each successful CreatePredictionAsync. A failed creation returns
        /// before this point, so the previous map stays in place.
        /// </summary>
        public static Dictionary<string, string> ActiveOutcomes { get; private set; } = new Dictionary<string, string>();
        /// <summary>
        /// Loaded once, when the class is first used, and never reloaded here. Both the base URL
        /// and the creation Client-Id come from it.
        /// </summary>
        private static AppConfig currentConfig = ConfigManager.Load();

        public static async Task<string> CreatePredictionAsync(App.PredictionTemplate template, string accessToken, string clientId, string broadcasterId)
        {
            var url = currentConfig.TwitchApiUrl + "/predictions";
            var outcomes = new List<Dictionary<string, string>>();
            foreach (var outcome in template.Outcomes)
            {
                // Each outcome is sent as an object holding only its title, in template order. The
                // response supplies the ids.
                outcomes.Add(new Dictionary<string, string> { { "title", outcome } });
            }
            // prediction_window is in seconds, so a SubmissionTime of "5m" sends 300.
            var payload = new Dictionary<string, object>
            {
                { "broadcaster_id", broadcasterId },
                { "title", template.Name },
                { "outcomes", outcomes },
                { "prediction_window", ParseDuration(template.SubmissionTime) }
            };

            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            
            // Remove comes first because Add on a header that is already present appends a second
            // value rather than replacing it.
            client.DefaultRequestHeaders.Remove("Client-Id");
            client.DefaultRequestHeaders.Add("Client-Id", currentConfig.StreamerClientId);

            var response = await client.PostAsync(url, content);
            
            var responseBody = await response.Content.ReadAsStringAsync();

            // On failure the body is logged and null returned, and ActiveOutcomes is left
            // untouched.
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Prediction Error: {responseBody}");
                return null;
            }
            // The created prediction is the first element of the response's data array, and its
            // outcomes come back carrying ids.
            var dataObj = JsonDocument.Parse(responseBody).RootElement.GetProperty("data")[0];
            var predictionId = dataObj.GetProperty("id").GetString();
            // Titles that occur more than once are dropped entirely, not reduced to one. For
            // example, outcomes "Yes", "Yes", "No" give a map holding only "No".
            var outcomesElem = dataObj.GetProperty("outcomes");
            
            // Store outcome mapping with unique titles
            var outcomesList = outcomesElem.EnumerateArray()
                .Select(o => new { Title = o.GetProperty("title").GetString(), Id = o.GetProperty("id").GetString() })
                .ToList();
            
            // Create dictionary with only unique outcome titles
            ActiveOutcomes = outcomesList
                .GroupBy(x => x.Title)
                .Where(g => g.Count() == 1)  // Only keep unique outcomes
                .ToDictionary(g => g.Key, g => g.First().Id);

            return predictionId;
        }

        public static async Task EndPredictionSubmissionAsync(string predictionId, string accessToken, string clientId, string broadcasterId)
        {
            // To lock submissions (stop betting), use LOCKED status.
            await PatchPredictionStatus(predictionId, accessToken, clientId, broadcasterId, "LOCKED");
        }

        public static async Task CancelPredictionAsync(string predictionId, string accessToken, string clientId, string broadcasterId)
        {
            await PatchPredictionStatus(predictionId, accessToken, clientId, broadcasterId, "CANCELED");
        }

        public static async Task ResolvePredictionAsync(string predictionId, string outcomeId, string accessToken, string clientId, string broadcasterId)
        {
            await PatchPredictionStatus(predictionId, accessToken, clientId, broadcasterId, "RESOLVED", outcomeId);
        }

        /// <summary>
        /// Shared by lock, cancel and resolve. It sends broadcaster, prediction id and the target
        /// status to the same URL that creation posts to.
        /// </summary>
        private static async Task PatchPredictionStatus(string predictionId, string accessToken, string clientId, string broadcasterId, string status, string winningOutcomeId = null)
        {
            var url = currentConfig.TwitchApiUrl + "/predictions";
            var payload = new Dictionary<string, object>
            {
                { "broadcaster_id", broadcasterId },
                { "id", predictionId },
                { "status", status }
            };

            // winning_outcome_id is sent only when resolving, and only if an id was given.
            if (status == "RESOLVED" && !string.IsNullOrEmpty(winningOutcomeId))
            {
                payload.Add("winning_outcome_id", winningOutcomeId);
            }
            
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Remove("Client-Id");
            // Unlike creation, the header here takes the clientId argument.
            client.DefaultRequestHeaders.Add("Client-Id", clientId); // Use the passed clientId

            var response = await client.PatchAsync(url, content);
            
            var responseBody = await response.Content.ReadAsStringAsync();
            // Errors are only logged, and the returned task completes normally either way. Callers
            // cannot tell from it whether the status changed.
            if (!response.IsSuccessStatusCode)
            {
                 Console.WriteLine($"Prediction Patch Error ({status}): {responseBody}");
            }
        }

        // Helper to convert string duration (e.g. "1m") to int seconds
        private static int ParseDuration(string durationText) 
        {
            // Assumes inputs are from the dropdown: 30s to 30m
            switch (durationText)
            {
                case "30s": return 30;
                case "1m": return 60;
                case "2m": return 120;
                case "5m": return 300;
                case "10m": return 600;
                case "15m": return 900;
                case "20m": return 1200;
                case "30m": return 1800;
                // Any other text, null included, becomes 60 seconds.
                default: return 60;
            }
        }
    }

    public static class HttpClientExtensions
    {
         /// <summary>
         /// Builds a PATCH request carrying the given content and sends it through SendAsync, so
         /// the client's default headers apply.
         /// </summary>
         public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content)
         {
             var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri)
             {
                 Content = content
             };
             return await client.SendAsync(requestMessage);
         }
    }
}
