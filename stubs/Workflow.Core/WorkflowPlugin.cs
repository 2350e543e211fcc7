// Stand-in for the workflow engine's plug-in base class (RenvoVio.Workflow.Core), which no registry
// serves here: what the SlackPlugin classes call, and the host's part that runs an action or builds
// a designer form by the name that a process scheme holds.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core
{
    public abstract class WorkflowPlugin<TActions, TActionsAsync, TConditions, TConditionsAsync>
    {
        public abstract string Name { get; protected set; }

        public Dictionary<string, string> PluginSettings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// When on, the designer forms list the setting fields even where the setting is set.
        /// </summary>
        public bool ShowSettingsParameters { get; set; }

        protected Dictionary<TActionsAsync, Func<ProcessInstance, WorkflowRuntime, Dictionary<string, string>,
            CancellationToken, Task>> ActionsAsync { get; } = new Dictionary<TActionsAsync,
            Func<ProcessInstance, WorkflowRuntime, Dictionary<string, string>, CancellationToken, Task>>();

        protected Dictionary<TActionsAsync, Func<List<CodeActionParameterDefinition>>> ActionsAsyncFormats { get; } =
            new Dictionary<TActionsAsync, Func<List<CodeActionParameterDefinition>>>();

        public virtual void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
        }

        public virtual void OnPluginRemove(WorkflowRuntime runtime)
        {
        }

        public virtual Task OnPluginRemoveAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }

        public Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            return ActionsAsync[ActionKey(name)](processInstance, runtime, parameters, token);
        }

        public List<CodeActionParameterDefinition> GetActionFormat(string name)
        {
            return ActionsAsyncFormats[ActionKey(name)]();
        }

        private static TActionsAsync ActionKey(string name)
        {
            return (TActionsAsync)Enum.Parse(typeof(TActionsAsync), name);
        }

        protected string SettingValue(Enum key)
        {
            return PluginSettings.TryGetValue(key.Name(), out var value) ? value : null;
        }

        protected void SetSettingDefaultValue(Enum key, string value)
        {
            SetSettingNewValue(key, value);
        }

        protected void SetSettingNewValue(Enum key, string value)
        {
            PluginSettings[key.Name()] = value;
        }

        protected string GetParameterOrDefault<TParameters>(Dictionary<string, string> parameters, TParameters key,
            string defaultValue) where TParameters : Enum
        {
            return parameters.TryGetValue(key.Name(), out var value) ? value : defaultValue;
        }

        protected string GetParameterOrFromSettingsOrDefault<TParameters>(Dictionary<string, string> parameters,
            TParameters key, string defaultValue) where TParameters : Enum
        {
            return GetParameterOrDefault(parameters, key, SettingValue(key) ?? defaultValue);
        }

        protected void IfSettingNotSetOrShowSettingsParameters(Action add, Enum key)
        {
            if (ShowSettingsParameters || string.IsNullOrEmpty(SettingValue(key)))
                add();
        }
    }
}
