/*
 * Defines a workflow plugin with one asynchronous action, posting a message to a Slack channel,
 * and the parameter list the designer shows for that action. The constructor first stores default
 * settings, then fills the action and format tables through overridable Initial methods. The
 * settings constructor then writes supplied values over those defaults. When the action runs, it
 * resolves each value from the step's parameters, falling back to plugin settings for the token
 * and the result-handling options. It reuses one client while the token is unchanged, and can
 * either throw on a failed post or store the response as a process parameter.
 */
using Newtonsoft.Json;
using SlackAPI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins;
using RenvoVio.Workflow.Core.Runtime;


namespace RenvoVio.Workflow.Core.Plugins
{
    /// <summary>
    /// The generic arguments are the enums that key the sync and async action and condition tables;
    /// only ActionsAsyncSlackPlugin has a member beyond NotCorrect.
    /// </summary>
    public class SlackPlugin
        : WorkflowPlugin<ActionsSlackPlugin, ActionsAsyncSlackPlugin, ConditionsSlackPlugin, ConditionsAsyncSlackPlugin>
    {       
        /// <summary>
        /// Shared by every action call on this plugin instance; it is read and replaced only while
        /// ClientLock is held.
        /// </summary>
        protected SlackTaskClient Client;
        /// <summary>
        /// Token that Client was built with, compared against each call's resolved token to decide
        /// whether to rebuild.
        /// </summary>
        private string OldToken;
        private readonly object ClientLock = new object();

        protected virtual void InitialActions()
        {

        }

        protected virtual void InitialActionsAsync()
        {
            // Uses the same enum key as the format entry registered in InitialFormatsActionsAsync.
            ActionsAsync.Add(ActionsAsyncSlackPlugin.SlackSendMessage, this.ActionSlackSendMessageAsync);
        }

        public virtual async Task ActionSlackSendMessageAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The token and the flags fall back to plugin settings, but channel and message come
            // only from step parameters, so a missing channel or message reaches the post as an
            // empty string.
            var slackToken = GetParameterOrFromSettingsOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.Token, string.Empty);
            var channel  = GetParameterOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.Channel, string.Empty);
            var message = GetParameterOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.Message, string.Empty);
            var nameParameterForSaveRequestResult = GetParameterOrFromSettingsOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.NameParameterForSaveRequestResult, string.Empty);
            // bool.Parse ignores case but throws FormatException on any text other than true or
            // false, and that happens before anything is sent.
            var throwExeptionIfNotSended = bool.Parse(GetParameterOrFromSettingsOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.ThrowExeptionIfNotSended, false.ToLowerCaseString()));
            var saveRequestResult = bool.Parse(GetParameterOrFromSettingsOrDefault<ParametersSlackPlugin>(parameters, ParametersSlackPlugin.SaveRequestResult, false.ToLowerCaseString()));

			// The client is rebuilt only when none exists or the resolved token differs from the
			// one it was built with, so steps that share a token reuse one client; an empty token
			// never matches a stored one, so each such step builds a new client. The lock keeps
			// concurrent steps with different tokens from sending through each other's client.
			SlackTaskClient client;
			lock (ClientLock)
			{
				if (Client == null || string.IsNullOrEmpty(OldToken) || OldToken != slackToken)
				{
					OldToken = slackToken;
					Client = new SlackTaskClient(slackToken);
				}

				client = Client;
			}

			// The post runs outside the lock, so a slow request does not hold up other steps that
			// need a client.
			var result = await client.PostMessageAsync(channel, message).ConfigureAwait(false);

			// When throwing is off, a failed post is silent unless the response is saved for later
			// steps to inspect.
			if (throwExeptionIfNotSended && !result.ok)
			{
				// The exception message is the error text carried in the Slack response.
				throw new ArgumentException(result.error);
			}

			if (saveRequestResult)
			{
				// The whole response object is stored under the resolved name, which defaults to
				// "SlackSendMessage_Result" through InitialSettings.
				await processInstance.SetParameterAsync(nameParameterForSaveRequestResult, result).ConfigureAwait(false);
			}
		}

        protected virtual void InitialConditions()
        {

        }

        protected virtual void InitialConditionsAsync()
        {

        }

		#region Formats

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

		/// <summary>
		/// Builds the designer's parameter list for the send action. Channel and message are added
		/// unconditionally. The token, the two flags and the result name go through
		/// IfSettingNotSetOrShowSettingsParameters keyed by their setting, and each takes the
		/// current setting value as its default.
		/// </summary>
		public virtual List<CodeActionParameterDefinition> FormatSlackSendMessageToChannel()
        {
            var formats = new List<CodeActionParameterDefinition>();

		    // Token is added first so it heads the list ahead of channel and message.
		    IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
			    {
				    Type = ParameterType.String,
				    Name = ParametersSlackPlugin.Token.Name(),
				    Title = ParametersSlackPlugin.Token.Name().CamelCasingToPhrase(),
				    IsRequired = true,
				    Comment = "Token to access",
				    DefaultValue = SettingValue(ParametersSlackPlugin.Token)
			    }), ParametersSlackPlugin.Token);
		    
		    formats.AddRange(new[]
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
                    Type = ParameterType.Expression,
                    Name = ParametersSlackPlugin.Message.Name(),
                    Title = ParametersSlackPlugin.Message.Name().CamelCasingToPhrase(),
                    IsRequired = true
                }
            });

            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
            {
                Type = ParameterType.Bool,
                Name = ParametersSlackPlugin.ThrowExeptionIfNotSended.Name(),
                Title = ParametersSlackPlugin.ThrowExeptionIfNotSended.Name().CamelCasingToPhrase(),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersSlackPlugin.ThrowExeptionIfNotSended)
            }), ParametersSlackPlugin.ThrowExeptionIfNotSended);
            
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
			{
				Type = ParameterType.Bool,
				Name = ParametersSlackPlugin.SaveRequestResult.Name(),
				Title = ParametersSlackPlugin.SaveRequestResult.Name().CamelCasingToPhrase(),
				IsRequired = true,
				DefaultValue = SettingValue(ParametersSlackPlugin.SaveRequestResult)
			}), ParametersSlackPlugin.SaveRequestResult);

			IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition()
			{
				Type = ParameterType.String,
				Name = ParametersSlackPlugin.NameParameterForSaveRequestResult.Name(),
				Title = ParametersSlackPlugin.NameParameterForSaveRequestResult.Name().CamelCasingToPhrase(),
				IsRequired = true,
				DefaultValue = SettingValue(ParametersSlackPlugin.NameParameterForSaveRequestResult)
			}), ParametersSlackPlugin.NameParameterForSaveRequestResult);

			return formats;
        }

		#endregion Formats

		/// <summary>
		/// Defaults to "SlackPlugin", and only this class or a subclass can change it.
		/// </summary>
		public override string Name { get; protected set; } = "SlackPlugin";


        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            
        }

        public override void OnPluginRemove(WorkflowRuntime runtime)
        {
            
        }

        /// <summary>
        /// Settings defaults are stored first, then the actions and conditions, then their formats;
        /// each step is virtual, so a subclass can add or replace entries.
        /// </summary>
        public SlackPlugin() : base()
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
        /// Runs the parameterless constructor first, so supplied values overwrite the defaults and
        /// any key not supplied keeps its default; a null dictionary throws in the foreach.
        /// </summary>
        public SlackPlugin(Dictionary<string, string> pluginSettings) : this()
        {
            foreach (var ps in pluginSettings)
            {
                // A given setting replaces the default set for it in InitialSettings.
                PluginSettings[ps.Key] = ps.Value;
            }
        }

        /// <summary>
        /// The flag defaults are stored as the lowercase string of true, so they parse with
        /// bool.Parse in the action and match the comparison in the bool property getters. Token
        /// gets no default here.
        /// </summary>
        protected virtual void InitialSettings()
        {
	        SetSettingDefaultValue(ParametersSlackPlugin.NameParameterForSaveRequestResult, "SlackSendMessage_Result");
			SetSettingDefaultValue(ParametersSlackPlugin.ThrowExeptionIfNotSended, true.ToLowerCaseString());
			SetSettingDefaultValue(ParametersSlackPlugin.SaveRequestResult, true.ToLowerCaseString());
        }

		#region Settings

	    /// <summary>
	    /// Setting the token does not rebuild Client at once; the next send compares its resolved
	    /// token with OldToken.
	    /// </summary>
	    public string Token
	    {
		    get => SettingValue(ParametersSlackPlugin.Token);
		    set => SetSettingNewValue(ParametersSlackPlugin.Token, value);
	    }

	    public string NameParameterForSaveRequestResult
	    {
		    get => SettingValue(ParametersSlackPlugin.NameParameterForSaveRequestResult);
		    set => SetSettingNewValue(ParametersSlackPlugin.NameParameterForSaveRequestResult, value);
		}

	    public bool ThrowExeptionIfNotSended
	    {
		    // Reads PluginSettings directly and compares against true.ToLowerCaseString(), so any
		    // other stored text reads as false.
		    get => PluginSettings[ParametersSlackPlugin.ThrowExeptionIfNotSended.Name()] == true.ToLowerCaseString();
		    set => SetSettingNewValue(ParametersSlackPlugin.ThrowExeptionIfNotSended, value.ToLowerCaseString());
	    }

            public bool SaveRequestResult
            {
                // Works like ThrowExeptionIfNotSended: only the exact string produced by
                // true.ToLowerCaseString() reads as true.
                get => PluginSettings[ParametersSlackPlugin.SaveRequestResult.Name()] == true.ToLowerCaseString();
		    set => SetSettingNewValue(ParametersSlackPlugin.SaveRequestResult, value.ToLowerCaseString());
	    }

		#endregion Settings
	}

	/// <summary>
	/// Each of these enums reserves NotCorrect = 0, so a default-initialised value is never a real
	/// action, condition or parameter.
	/// </summary>
	public enum ActionsSlackPlugin
    {
        NotCorrect = 0
    }

    public enum ConditionsSlackPlugin
    {
        NotCorrect = 0
    }

    public enum ActionsAsyncSlackPlugin
    {
        NotCorrect = 0,
        SlackSendMessage
    }

    public enum ConditionsAsyncSlackPlugin
    {
        NotCorrect = 0
    }

    /// <summary>
    /// Each member's Name() is the key used in PluginSettings and the Name of the designer
    /// parameter, so renaming a member changes the key that is read.
    /// </summary>
    public enum ParametersSlackPlugin
    {
        NotCorrect = 0,
		Token,
        Channel,
        Message,
        ThrowExeptionIfNotSended,

        SaveRequestResult,
        NameParameterForSaveRequestResult,
	}

    public delegate string CodeRequest(string url);

	
}
