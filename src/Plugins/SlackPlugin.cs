/*
 * Provides a workflow plugin with one asynchronous action that posts a message to a Slack channel
 * through SlackAPI's SlackTaskClient. The constructor sets default settings, then registers the
 * send action and its parameter-format builder under the same SlackSendMessage key, so the runtime
 * can both describe and run it. When the action runs, the token and result options come from
 * GetParameterOrFromSettingsOrDefault, while channel and message come only from the call's
 * parameters. The send then either throws on failure or stores the response in the process
 * instance. One client is cached across calls and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using SlackAPI;

namespace RenvoVio.Workflow.Plugins
{
    public delegate string CodeRequest(string url);

    public enum ActionsSlackPlugin
    {
        NotCorrect = 0, // 0 - NotCorrect
    }

    public enum ConditionsSlackPlugin
    {
        NotCorrect = 0, // 0 - NotCorrect
    }

    public enum ActionsAsyncSlackPlugin
    {
        NotCorrect = 0,
        SlackSendMessage = 1
    }

    public enum ConditionsAsyncSlackPlugin
    {
        NotCorrect = 0 // 0 - NotCorrect
    }

    /// <summary>
    /// Each member's Name() string is the key used in PluginSettings and the Name of the matching
    /// parameter definition, so renaming a member changes the key that settings and workflows must
    /// use.
    /// </summary>
    public enum ParametersSlackPlugin
    {
        NotCorrect = 0, // 0 - NotCorrect
        Token = 1,
        Channel = 2,
        Message = 3,
        ThrowExceptionIfNotSent = 4,
        SaveRequestResult = 5,
        NameParameterForSaveRequestResult = 6
    }

    public class SlackPlugin : WorkflowPlugin<ActionsSlackPlugin, ActionsAsyncSlackPlugin, ConditionsSlackPlugin,
        ConditionsAsyncSlackPlugin>
    {
        public override string Name { get; protected set; } = "SlackPlugin";

        protected SlackTaskClient Client;
        private string OldToken;
        private readonly object ClientLock = new object();

        /// <summary>
        /// Every Initial step is virtual, so a subclass can add or replace registrations. Settings
        /// passed to the dictionary constructor are applied only after all of these steps have run.
        /// </summary>
        public SlackPlugin()
        {
            InitialSettings();

            InitialActions();
            InitialActionsAsync();

            InitialConditions();
            InitialConditionsAsync();

            InitialFormatsActions();
            InitialFormatsActionsAsync();

            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
        }

        /// <summary>
        /// Runs after the default constructor, so defaults already exist; a given setting replaces
        /// its default.
        /// </summary>
        public SlackPlugin(Dictionary<string, string> pluginSettings) : this()
        {
            foreach (var setting in pluginSettings)
                PluginSettings[setting.Key] = setting.Value;
        }

        protected virtual void InitialSettings()
        {
            SetSettingDefaultValue(ParametersSlackPlugin.NameParameterForSaveRequestResult,
                "SlackSendMessage_Result");

            // Both flags default to the lowercase string of true here, while the action's own
            // fallback is false. That fallback therefore only applies when neither a parameter nor
            // a setting supplies the value.
            SetSettingDefaultValue(ParametersSlackPlugin.ThrowExceptionIfNotSent, true.ToLowerCaseString());
            SetSettingDefaultValue(ParametersSlackPlugin.SaveRequestResult, true.ToLowerCaseString());
        }

        #region Settings

        public string Token
        {
            get { return SettingValue(ParametersSlackPlugin.Token); }
            set { SetSettingNewValue(ParametersSlackPlugin.Token, value); }
        }

        public string NameParameterForSaveRequestResult
        {
            get { return SettingValue(ParametersSlackPlugin.NameParameterForSaveRequestResult); }
            set { SetSettingNewValue(ParametersSlackPlugin.NameParameterForSaveRequestResult, value); }
        }

        public bool ThrowExeptionIfNotSended
        {
            get
            {
                // Reads true only when the stored string equals true.ToLowerCaseString() exactly.
                // Any other text, including a different letter case, reads as false, unlike the
                // action's bool.Parse.
                return PluginSettings[ParametersSlackPlugin.ThrowExceptionIfNotSent.Name()] ==
                       true.ToLowerCaseString();
            }
            set { SetSettingNewValue(ParametersSlackPlugin.ThrowExceptionIfNotSent, value.ToLowerCaseString()); }
        }

        public bool SaveRequestResult
        {
            get { return PluginSettings[ParametersSlackPlugin.SaveRequestResult.Name()] == true.ToLowerCaseString(); }
            set { SetSettingNewValue(ParametersSlackPlugin.SaveRequestResult, value.ToLowerCaseString()); }
        }

        #endregion Settings

        #region Initial

        protected virtual void InitialActions()
        {
        }

        protected virtual void InitialActionsAsync()
        {
            // The action and its format are both keyed by SlackSendMessage, which ties the
            // parameters described in FormatSlackSendMessageToChannel to this method.
            ActionsAsync.Add(ActionsAsyncSlackPlugin.SlackSendMessage, ActionSlackSendMessageAsync);
        }

    #endregion Initial

        #region Actions

    public virtual async Task ActionSlackSendMessageAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
        Dictionary<string, string> parameters, CancellationToken token)
        {
            var slackToken = GetParameterOrFromSettingsOrDefault(parameters, ParametersSlackPlugin.Token, string.Empty);
            var channel = GetParameterOrDefault(parameters, ParametersSlackPlugin.Channel, string.Empty);
            var message = GetParameterOrDefault(parameters, ParametersSlackPlugin.Message, string.Empty);
            var nameParameterForSaveRequestResult = GetParameterOrFromSettingsOrDefault(parameters,
                ParametersSlackPlugin.NameParameterForSaveRequestResult, string.Empty);
            // bool.Parse throws FormatException for any value other than true or false
            // (case-insensitive), so a misspelt flag fails the action before anything is sent.
            var throwExceptionIfNotSent =
                bool.Parse(GetParameterOrFromSettingsOrDefault(parameters,
                    ParametersSlackPlugin.ThrowExceptionIfNotSent, false.ToLowerCaseString()));
            var saveRequestResult = bool.Parse(GetParameterOrFromSettingsOrDefault(parameters,
                ParametersSlackPlugin.SaveRequestResult, false.ToLowerCaseString()));

            // The client is rebuilt only when none exists or the resolved token differs from the
            // one it was built with, so consecutive actions sharing a token reuse one client.
            // The lock keeps concurrent actions with different tokens from sending through each
            // other's client.
            SlackTaskClient client;
            lock (ClientLock)
            {
                // Example: with the token "a" cached, a call with "a" reuses the client, while a
                // call with "b" rebuilds it and records "b". An empty token never matches, so
                // every such call builds a fresh client.
                if (Client == null || string.IsNullOrEmpty(OldToken) || OldToken != slackToken)
                {
                    OldToken = slackToken;
                    Client = new SlackTaskClient(slackToken);
                }

                // The client is copied to a local under the lock, so the await below keeps using
                // it even if another call replaces Client in the meantime.
                client = Client;
            }

            var res = await client.PostMessageAsync(channel, message).ConfigureAwait(false);

            // When the flag is on, a failed response throws before anything is saved. When it is
            // off, a failed response is still saved below, and the workflow must check its ok
            // field itself.
            if (throwExceptionIfNotSent && !res.ok)
            {
                // The exception message is the error text returned in the Slack response.
                throw new ArgumentException(res.error);
            }

            if (saveRequestResult)
            {
                // The whole response object is stored, not just the ok flag, under the resolved
                // name. The default setting for that name is "SlackSendMessage_Result".
                await processInstance.SetParameterAsync(nameParameterForSaveRequestResult, res).ConfigureAwait(false);
            }
        }

        #endregion Actions

        #region InitialConditions

        protected virtual void InitialConditions()
        {
        }

        protected virtual void InitialConditionsAsync()
        {
        }

        #endregion InitialConditions

        #region InitialFormats

        protected virtual void InitialFormatsActions()
        {
        }

        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncSlackPlugin.SlackSendMessage, FormatSlackSendMessageToChannel);
        }

        protected virtual void InitialFormatsConditions()
        {
        }

        protected virtual void InitialFormatsConditionsAsync()
        {
        }

        #endregion InitialFormats

        #region Formats

        /// <summary>
        /// Builds the parameter list on each call, reading current setting values for the defaults,
        /// so changes to settings after construction show up in the next description.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatSlackSendMessageToChannel()
        {
            var formats = new List<CodeActionParameterDefinition>();

            // The definition is wrapped in a lambda and passed with its parameter to
            // IfSettingNotSetOrShowSettingsParameters, which decides whether Token is added to the
            // list.
            IfSettingNotSetOrShowSettingsParameters( () => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.String,
                Name = ParametersSlackPlugin.Token.Name(),
                Title = ParametersSlackPlugin.Token.Name().CamelCasingToPhrase(),
                IsRequired = true,
                Comment = "Token to access",
                DefaultValue = SettingValue(ParametersSlackPlugin.Token)
            }),ParametersSlackPlugin.Token);

            // Channel and Message are added unconditionally and have no setting-backed default,
            // matching the action, which reads them only from parameters. Message uses the Text
            // type, while Channel uses String.
            formats.AddRange(new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.String,
                    Name = ParametersSlackPlugin.Channel.Name(),
                    Title = ParametersSlackPlugin.Channel.Name().CamelCasingToPhrase(),
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersSlackPlugin.Message.Name(),
                    Title = ParametersSlackPlugin.Message.Name().CamelCasingToPhrase(),
                    IsRequired = true
                }
            });

            IfSettingNotSetOrShowSettingsParameters( () => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Boolean,
                Name = ParametersSlackPlugin.ThrowExceptionIfNotSent.Name(),
                Title = ParametersSlackPlugin.ThrowExceptionIfNotSent.Name().CamelCasingToPhrase(),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersSlackPlugin.ThrowExceptionIfNotSent)
            }),ParametersSlackPlugin.ThrowExceptionIfNotSent);

            IfSettingNotSetOrShowSettingsParameters( () => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Boolean,
                Name = ParametersSlackPlugin.SaveRequestResult.Name(),
                Title = ParametersSlackPlugin.SaveRequestResult.Name().CamelCasingToPhrase(),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersSlackPlugin.SaveRequestResult)
            }),ParametersSlackPlugin.SaveRequestResult);

            // This is the only definition marked not required. Its default comes from the
            // NameParameterForSaveRequestResult setting.
            IfSettingNotSetOrShowSettingsParameters( () =>  formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.String,
                Name = ParametersSlackPlugin.NameParameterForSaveRequestResult.Name(),
                Title = ParametersSlackPlugin.NameParameterForSaveRequestResult.Name().CamelCasingToPhrase(),
                IsRequired = false,
                DefaultValue = SettingValue(ParametersSlackPlugin.NameParameterForSaveRequestResult)
            }),ParametersSlackPlugin.NameParameterForSaveRequestResult);

            return formats;
        }


        #endregion Formats

        /// <summary>
        /// Adding the plugin to a runtime needs no work here, since the Slack client is created by
        /// the send action when it first runs.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            
        }

        /// <summary>
        /// Removal does nothing, and the returned task completes at once; the cached client stays
        /// in the Client field.
        /// </summary>
        public override async Task OnPluginRemoveAsync(WorkflowRuntime runtime)
        {

        }
    }
}
