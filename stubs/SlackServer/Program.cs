// Starts the stand-in for Slack's Web API:
// dotnet run --project stubs/SlackServer -- <listen prefix> <accepted token> <channel,channel,...>
using System;
using System.Threading;
using System.Threading.Tasks;
using SlackServer;

var server = new SlackApiServer(args[0], args[1], args[2].Split(','));
server.Start();
Console.WriteLine($"Slack stand-in listening on {args[0]}");
await Task.Delay(Timeout.Infinite);
