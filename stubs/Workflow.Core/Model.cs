// Stand-in for the workflow engine's runtime and process model (RenvoVio.Workflow.Core), which no
// registry serves here: the members that the SlackPlugin classes and their host use.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class WorkflowRuntime
    {
    }
}

namespace RenvoVio.Workflow.Core.Model
{
    public class ProcessInstance
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public Task SetParameterAsync(string name, object value)
        {
            parameters[name] = value;
            return Task.CompletedTask;
        }

        public object GetParameter(string name)
        {
            return parameters.TryGetValue(name, out var value) ? value : null;
        }
    }

    public enum ParameterType
    {
        String,
        Text,
        Expression,
        Boolean,
        Bool = Boolean
    }

    /// <summary>
    /// One field of an action's designer form.
    /// </summary>
    public class CodeActionParameterDefinition
    {
        public ParameterType Type { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsRequired { get; set; }
        public string Comment { get; set; }
        public string DefaultValue { get; set; }
    }
}
