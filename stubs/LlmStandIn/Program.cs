// Stand-in for the model servers QUAROTRO talks to: Ollama (/api/tags, /api/chat), Anthropic's
// Messages API (/v1/models, /v1/messages, streamed) and the AlnoTro AI service (/jobs, which
// always answers 401: not signed in with Gold). No model runs here; each reply is computed from
// the request (see Replies.cs). Loopback only.
//
//   dotnet run --project stubs/LlmStandIn [port]      (default port 11434)
using LlmStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 11434;
using var server = StandInServer.Start(port);
Console.WriteLine($"LLM stand-in listening on {server.BaseUrl} (Ollama, Anthropic /v1, AlnoTro /jobs); Ctrl+C stops it");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
