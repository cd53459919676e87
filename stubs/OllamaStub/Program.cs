// Console entry of the stand-in for Ollama's embedding endpoint (see OllamaStubServer.cs).
// Usage: dotnet run --project stubs/OllamaStub -- [url] [model ...]
using OllamaStub;

var url = args.Length > 0 ? args[0] : "http://localhost:11434/";
string[] models = args.Length > 1 ? args[1..] : ["nomic-embed-text"];

using var server = OllamaStubServer.Start(url, models);
Console.WriteLine($"Ollama stand-in listening on {url} for {string.Join(", ", models)}; Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
