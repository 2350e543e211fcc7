using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using SlackAPI;
using SlackServer;
using Xunit;

namespace RenvoVio.Workflow.Plugins.Tests
{
    /// <summary>
    /// Each case runs for both SlackPlugin classes; ThrowFlags adds each one's setting key of the
    /// throw flag.
    /// </summary>
    public class SlackPluginTests
    {
        public static readonly TheoryData<Type> Plugins = new TheoryData<Type>
        {
            typeof(SlackPlugin),
            typeof(Core.Plugins.SlackPlugin)
        };

        /// <summary>
        /// Pairs each type with the PluginSettings key that its throw flag is stored under; the two
        /// keys are spelled differently, so tests that set or read the flag by key take it from
        /// here.
        /// </summary>
        public static readonly TheoryData<Type, string> ThrowFlags = new TheoryData<Type, string>
        {
            { typeof(SlackPlugin), "ThrowExceptionIfNotSent" },
            { typeof(Core.Plugins.SlackPlugin), "ThrowExeptionIfNotSended" }
        };

        internal static object Create(Type type, Dictionary<string, string> settings = null)
        {
            // With settings, the constructor that takes the dictionary is used; without them, the
            // parameterless one leaves every setting at its default.
            return settings == null ? Activator.CreateInstance(type) : Activator.CreateInstance(type, settings);
        }

        private static List<CodeActionParameterDefinition> Form(object plugin)
        {
            return ((dynamic)plugin).GetActionFormat("SlackSendMessage");
        }

        [Theory]
        [MemberData(nameof(ThrowFlags))]
        public void DesignerFormListsTheSettingsNotSet(Type type, string throwFlag)
        {
            // With nothing set, Token is the only setting field listed beside the step fields
            // Channel and Message, because the other settings already have defaults and a field
            // shows only while its setting is empty.
            Assert.Equal(new[] { "Token", "Channel", "Message" }, Form(Create(type)).Select(f => f.Name));

            var settings = new Dictionary<string, string> { ["Token"] = "xoxb-set", [throwFlag] = "false" };
            // Once Token and the throw flag are set, no setting field remains on the form.
            Assert.Equal(new[] { "Channel", "Message" }, Form(Create(type, settings)).Select(f => f.Name));

            dynamic shown = Create(type, settings);
            shown.ShowSettingsParameters = true;
            var form = Form((object)shown);
            // ShowSettingsParameters lists every setting field after the step fields, and each
            // DefaultValue is that setting's current value: the given token and flag, then the
            // defaults true and SlackSendMessage_Result.
            Assert.Equal(new[] { "Token", "Channel", "Message", throwFlag, "SaveRequestResult",
                "NameParameterForSaveRequestResult" }, form.Select(f => f.Name));
            Assert.Equal(new[] { "xoxb-set", null, null, "false", "true", "SlackSendMessage_Result" },
                form.Select(f => f.DefaultValue));
        }

        [Theory]
        [MemberData(nameof(ThrowFlags))]
        public void SettingsHaveDefaultsThatGivenValuesReplace(Type type, string throwFlag)
        {
            dynamic plugin = Create(type, new Dictionary<string, string> { ["SaveRequestResult"] = "false" });
            Assert.Null(plugin.Token);
            // The property is named ThrowExeptionIfNotSended on both types and defaults to true;
            // only the settings key behind it differs, which is why throwFlag is used for the
            // dictionary check below.
            Assert.True(plugin.ThrowExeptionIfNotSended);
            Assert.False(plugin.SaveRequestResult);
            Assert.Equal("SlackSendMessage_Result", plugin.NameParameterForSaveRequestResult);

            plugin.Token = "xoxb-new";
            plugin.ThrowExeptionIfNotSended = false;
            plugin.SaveRequestResult = true;
            plugin.NameParameterForSaveRequestResult = "Reply";
            // Each setter writes through to PluginSettings as a string, with bools stored as
            // lowercase true or false.
            Assert.Equal("xoxb-new", plugin.PluginSettings["Token"]);
            Assert.Equal("false", plugin.PluginSettings[throwFlag]);
            Assert.Equal("true", plugin.PluginSettings["SaveRequestResult"]);
            Assert.Equal("Reply", plugin.PluginSettings["NameParameterForSaveRequestResult"]);
        }
    }

    /// <summary>
    /// Starts the Slack stand-in on a free loopback port and points SLACK_API_URL at it.
    /// </summary>
    public class SlackServerFixture
    {
        public const string Token = "xoxb-test";

        public SlackApiServer Server { get; }

        public SlackServerFixture()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/api/";
            free.Stop();

            // Only general and random exist, so a post to any other channel gets
            // channel_not_found.
            Server = new SlackApiServer(prefix, Token, new[] { "general", "random" });
            Server.Start();
            Environment.SetEnvironmentVariable("SLACK_API_URL", prefix);
        }
    }

    /// <summary>
    /// The class fixture shares one server across these tests, so Messages keeps growing; tests
    /// read only its last entry or compare counts, and each message carries a fresh Guid.
    /// </summary>
    public class SlackSendMessageTests : IClassFixture<SlackServerFixture>
    {
        private const string Result = "SlackSendMessage_Result";
        private readonly SlackApiServer server;

        public SlackSendMessageTests(SlackServerFixture fixture)
        {
            server = fixture.Server;
        }

        private static object Create(Type type, string key = null, string value = null)
        {
            var settings = new Dictionary<string, string> { ["Token"] = SlackServerFixture.Token };
            if (key != null)
                settings[key] = value;
            return SlackPluginTests.Create(type, settings);
        }

        private static Dictionary<string, string> Step(string channel, string key = null, string value = null)
        {
            var step = new Dictionary<string, string> { ["Channel"] = channel, ["Message"] = "Hi " + Guid.NewGuid() };
            if (key != null)
                step[key] = value;
            return step;
        }

        private static Task Run(object plugin, ProcessInstance processInstance, Dictionary<string, string> step)
        {
            return ((dynamic)plugin).ExecuteActionAsync("SlackSendMessage", processInstance, new WorkflowRuntime(), step,
                CancellationToken.None);
        }

        private static PostMessageResponse Reply(ProcessInstance processInstance)
        {
            return (PostMessageResponse)processInstance.GetParameter(Result);
        }

        [Theory]
        [MemberData(nameof(SlackPluginTests.Plugins), MemberType = typeof(SlackPluginTests))]
        public async Task MessageReachesItsChannelAndTheReplyIsSaved(Type type)
        {
            var processInstance = new ProcessInstance();
            var step = Step("random");
            await Run(Create(type), processInstance, step);

            Assert.Equal(("random", step["Message"]), server.Messages.Last());
            Assert.True(Reply(processInstance).ok);
            Assert.Equal("random", Reply(processInstance).channel);
            Assert.NotEmpty(Reply(processInstance).ts);
        }

        [Theory]
        [MemberData(nameof(SlackPluginTests.ThrowFlags), MemberType = typeof(SlackPluginTests))]
        public async Task FailedPostThrowsUnlessTheFlagIsOff(Type type, string throwFlag)
        {
            var processInstance = new ProcessInstance();
            var error = await Assert.ThrowsAsync<ArgumentException>(() =>
                Run(Create(type), processInstance, Step("nowhere")));
            // Slack's error string becomes the exception message, and because of the throw, no
            // reply is saved.
            Assert.Equal("channel_not_found", error.Message);
            Assert.Null(processInstance.GetParameter(Result));

            // This reuses the same processInstance: with the flag off, the failed reply is saved
            // instead of thrown, with ok false and Slack's error kept.
            await Run(Create(type, throwFlag, "false"), processInstance, Step("nowhere"));
            Assert.False(Reply(processInstance).ok);
            Assert.Equal("channel_not_found", Reply(processInstance).error);
        }

        [Theory]
        [MemberData(nameof(SlackPluginTests.Plugins), MemberType = typeof(SlackPluginTests))]
        public async Task NothingIsSavedWhenSaveRequestResultIsOff(Type type)
        {
            var processInstance = new ProcessInstance();
            var step = Step("general");
            await Run(Create(type, "SaveRequestResult", "false"), processInstance, step);

            Assert.Equal(("general", step["Message"]), server.Messages.Last());
            Assert.Null(processInstance.GetParameter(Result));
        }

        [Theory]
        [MemberData(nameof(SlackPluginTests.Plugins), MemberType = typeof(SlackPluginTests))]
        public async Task TokenStepParameterWinsOverTheSetting(Type type)
        {
            var plugin = Create(type, "Token", "xoxb-other");
            var processInstance = new ProcessInstance();
            var error = await Assert.ThrowsAsync<ArgumentException>(() =>
                Run(plugin, processInstance, Step("general")));
            Assert.Equal("invalid_auth", error.Message);

            await Run(plugin, processInstance, Step("general", "Token", SlackServerFixture.Token));
            Assert.True(Reply(processInstance).ok);
        }

        [Theory]
        [MemberData(nameof(SlackPluginTests.ThrowFlags), MemberType = typeof(SlackPluginTests))]
        public async Task FlagNeitherTrueNorFalseThrowsBeforePosting(Type type, string throwFlag)
        {
            var posted = server.Messages.Count;
            // "yes" does not parse as a bool, so this throws FormatException; the unchanged
            // message count shows the throw happens before any post reaches the server.
            await Assert.ThrowsAsync<FormatException>(() =>
                Run(Create(type), new ProcessInstance(), Step("general", throwFlag, "yes")));
            Assert.Equal(posted, server.Messages.Count);
        }
    }
}
