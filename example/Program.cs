// Does the engine's part for one SlackSendMessage step:
// dotnet run --project example -- [core] <channel> <message>
// "core" picks the SlackPlugin of src/Core/Plugins, else the one of src/Plugins is used; the token
// comes from SLACK_TOKEN and Slack's address from SLACK_API_URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using SlackAPI;

var core = args.Length > 0 && args[0] == "core";
var step = new Dictionary<string, string>
{
    ["Channel"] = args[core ? 1 : 0],
    ["Message"] = args[core ? 2 : 1]
};
var token = Environment.GetEnvironmentVariable("SLACK_TOKEN");

if (core)
{
    var plugin = new RenvoVio.Workflow.Core.Plugins.SlackPlugin { Token = token };
    return await RunAsync(plugin, plugin.NameParameterForSaveRequestResult, step);
}
else
{
    var plugin = new RenvoVio.Workflow.Plugins.SlackPlugin { Token = token };
    return await RunAsync(plugin, plugin.NameParameterForSaveRequestResult, step);
}

static async Task<int> RunAsync<TActions, TActionsAsync, TConditions, TConditionsAsync>(
    WorkflowPlugin<TActions, TActionsAsync, TConditions, TConditionsAsync> plugin, string resultName,
    Dictionary<string, string> step)
{
    var runtime = new WorkflowRuntime();
    plugin.OnPluginAdd(runtime);
    var form = plugin.GetActionFormat("SlackSendMessage");
    Console.WriteLine($"{plugin.GetType().FullName} SlackSendMessage form: {string.Join(", ", form.Select(f => f.Name))}");

    var processInstance = new ProcessInstance();
    try
    {
        await plugin.ExecuteActionAsync("SlackSendMessage", processInstance, runtime, step, CancellationToken.None);
    }
    catch (ArgumentException e)
    {
        Console.Error.WriteLine($"Post failed: {e.Message}");
        return 1;
    }

    var reply = (PostMessageResponse)processInstance.GetParameter(resultName);
    Console.WriteLine($"{resultName}: ok={reply.ok}, channel={reply.channel}, ts={reply.ts}");
    return 0;
}
