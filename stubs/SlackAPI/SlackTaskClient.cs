// Stand-in for the SlackAPI package, which no registry serves here: the members that the
// SlackPlugin classes call, posting to Slack's Web API for real. The base URL is the environment
// variable SLACK_API_URL, by default https://slack.com/api/.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SlackAPI
{
    public class SlackTaskClient
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly string token;
        private readonly string baseUrl =
            Environment.GetEnvironmentVariable("SLACK_API_URL") ?? "https://slack.com/api/";

        public SlackTaskClient(string token)
        {
            this.token = token;
        }

        public async Task<PostMessageResponse> PostMessageAsync(string channel, string text)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "chat.postMessage")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["channel"] = channel,
                    ["text"] = text
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using (var reply = await Http.SendAsync(request).ConfigureAwait(false))
            {
                var json = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<PostMessageResponse>(json);
            }
        }
    }

    /// <summary>
    /// Slack's reply to chat.postMessage.
    /// </summary>
    public class PostMessageResponse
    {
        public bool ok;
        public string error;
        public string channel;
        public string ts;
    }
}
