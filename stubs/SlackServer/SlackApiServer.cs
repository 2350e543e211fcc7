// Stand-in for Slack's Web API server, which can't be reached from here: answers chat.postMessage
// as Slack does, for the one token it accepts and the channels it has, and prints each message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace SlackServer
{
    public class SlackApiServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        private readonly HashSet<string> channels;
        private int posted;

        /// <summary>
        /// The messages posted, in order, with their channels.
        /// </summary>
        public List<(string Channel, string Text)> Messages { get; } = new List<(string Channel, string Text)>();

        public SlackApiServer(string prefix, string token, IEnumerable<string> channels)
        {
            listener.Prefixes.Add(prefix);
            this.token = token;
            this.channels = new HashSet<string>(channels);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/chat.postMessage"))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                // Only a form-encoded body is read here, whereas Slack's chat.postMessage also
                // accepts a JSON body.
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                var reply = JsonSerializer.SerializeToUtf8Bytes(
                    PostMessage(request.Headers["Authorization"], form["channel"], form["text"]));
                context.Response.ContentType = "application/json";
                context.Response.Close(reply, false);
            }
        }

        private object PostMessage(string authorization, string channel, string text)
        {
            var given = authorization != null && authorization.StartsWith("Bearer ")
                ? authorization.Substring("Bearer ".Length).Trim()
                : string.Empty;
            if (given.Length == 0)
                return new { ok = false, error = "not_authed" };
            if (given != token)
                return new { ok = false, error = "invalid_auth" };
            if (channel == null || !channels.Contains(channel))
                return new { ok = false, error = "channel_not_found" };
            if (string.IsNullOrEmpty(text))
                return new { ok = false, error = "no_text" };

            Messages.Add((channel, text));
            Console.WriteLine($"#{channel}: {text}");
            // A successful reply here carries only ok, channel and ts, unlike Slack's, which also
            // includes the posted message object.
            return new { ok = true, channel, ts = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{++posted:D6}" };
        }
    }
}
