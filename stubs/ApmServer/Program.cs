// Stand-in for the Elastic APM server, run by hand: listens on 127.0.0.1 at the given port
// (default 8200; 0 picks a free one), prints its URL, then prints each event the agent sends, one
// line each, until the process is stopped.
using ApmServer;

using var server = new ApmIntakeServer(args.Length > 0 ? int.Parse(args[0]) : 8200);
server.Received += (type, body) => Console.WriteLine($"{type}: {body.GetRawText()}");
Console.WriteLine(server.Url);

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
