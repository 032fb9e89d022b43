// Stand-in for the Codex CLI's app server (the real one is not on these machines). Started as
// `codex app-server --listen ws://127.0.0.1:PORT`, it answers the JSON-RPC subset the mod speaks, one
// message a WebSocket text frame: initialize, account/read, device sign-in (account/login/start, then
// account/login/completed by itself after a moment), thread/start, turn/start with its item and turn
// notifications, turn/interrupt. It is signed out while the file "signed-out" stands in its data
// folder (CODEX_HOME, else ~/.codex). Its research is worked out from the mods listed in the prompt.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Every reply here is made locally, not by a Codex agent and model: signed-in state is only
// whether the signed-out file exists, and each turn yields one agent message computed from the
// prompt text.
int listen = Array.IndexOf(args, "--listen");
if (args.FirstOrDefault() != "app-server" || listen < 0 || listen + 1 >= args.Length || !args[listen + 1].StartsWith("ws://127.0.0.1:"))
{
    Console.Error.WriteLine("usage: codex app-server --listen ws://127.0.0.1:PORT");
    return 2;
}
string home = Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } h ? h : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[listen + 1]["ws://127.0.0.1:".Length..].TrimEnd('/') + "/");
listener.Start();
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    if (!context.Request.IsWebSocketRequest)
    {
        context.Response.StatusCode = context.Request.Url!.AbsolutePath is "/readyz" or "/healthz" ? 200 : 404;
        context.Response.Close();
        continue;
    }
    WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    _ = Task.Run(() => new CodexStandIn.Session(socket, home).RunAsync());
}

namespace CodexStandIn
{
    internal sealed class Session(WebSocket socket, string home)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        private readonly Dictionary<string, CancellationTokenSource> _turns = new();
        private int _next;

        private string SignedOutFile => Path.Combine(home, "signed-out");

        internal async Task RunAsync()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult received;
                try { received = await socket.ReceiveAsync(buffer, CancellationToken.None); }
                catch (WebSocketException) { return; }
                if (received.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                JsonNode request = JsonNode.Parse(message.ToArray());
                message.SetLength(0);
                if (request?["id"] is JsonNode id) _ = Task.Run(() => AnswerAsync(id.DeepClone(), request["method"]?.GetValue<string>(), request["params"]));
            }
        }

        private async Task AnswerAsync(JsonNode id, string method, JsonNode parameters)
        {
            JsonNode result = method switch
            {
                "initialize" => new JsonObject { ["userAgent"] = "codex-stand-in/1.0" },
                "account/read" => File.Exists(SignedOutFile)
                    ? new JsonObject { ["account"] = null, ["requiresOpenaiAuth"] = true }
                    : new JsonObject { ["account"] = new JsonObject { ["type"] = "chatgpt", ["email"] = "player@example.com", ["planType"] = "plus" }, ["requiresOpenaiAuth"] = true },
                "account/login/start" when parameters?["type"]?.GetValue<string>() == "chatgptDeviceCode" => StartLogin(),
                "thread/start" => new JsonObject { ["thread"] = new JsonObject { ["id"] = "thr_" + Interlocked.Increment(ref _next) } },
                "turn/start" => StartTurn(parameters),
                "turn/interrupt" => Interrupt(parameters?["turnId"]?.GetValue<string>()),
                _ => null,
            };
            // JSON-RPC 2.0 reserves -32601 for a method that does not exist. This stub also sends
            // it, with its unsupported-method text, for turn/start while signed out and for
            // account/login/start with any type other than chatgptDeviceCode.
            await SendAsync(result is null
                ? new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "unsupported method: " + method } }
                : new JsonObject { ["id"] = id, ["result"] = result });
        }

        private JsonNode StartLogin()
        {
            string loginId = Guid.NewGuid().ToString();
            string code = $"{Random.Shared.Next(1000, 9999)}-{Random.Shared.Next(1000, 9999)}";
            _ = Task.Run(async () =>
            {
                // A real device-code sign-in completes only after the user enters the code at the
                // verification page. This one deletes the signed-out file and reports success 1.5
                // seconds after the start, whether or not the code was ever used.
                await Task.Delay(1500);
                File.Delete(SignedOutFile);
                await SendAsync(new JsonObject { ["method"] = "account/login/completed", ["params"] = new JsonObject { ["loginId"] = loginId, ["success"] = true, ["error"] = null } });
            });
            return new JsonObject { ["type"] = "chatgptDeviceCode", ["loginId"] = loginId, ["verificationUrl"] = "https://auth.openai.com/codex/device", ["userCode"] = code };
        }

        private JsonNode StartTurn(JsonNode parameters)
        {
            if (File.Exists(SignedOutFile)) return null;
            string turnId = "turn_" + Interlocked.Increment(ref _next);
            string prompt = string.Concat(parameters?["input"]?.AsArray().Select(i => i?["text"]?.GetValue<string>()) ?? []);
            var stop = new CancellationTokenSource();
            lock (_turns) _turns[turnId] = stop;
            _ = Task.Run(async () =>
            {
                await SendAsync(new JsonObject { ["method"] = "turn/started", ["params"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "inProgress" } } });
                bool interrupted = false;
                try { await Task.Delay(1000, stop.Token); } catch (TaskCanceledException) { interrupted = true; }
                if (!interrupted)
                    await SendAsync(new JsonObject { ["method"] = "item/completed", ["params"] = new JsonObject { ["item"] = new JsonObject { ["type"] = "agentMessage", ["id"] = "msg_" + turnId, ["text"] = Research(prompt) } } });
                await SendAsync(new JsonObject { ["method"] = "turn/completed", ["params"] = new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = interrupted ? "interrupted" : "completed", ["error"] = null } } });
            });
            return new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "inProgress" } };
        }

        private JsonNode Interrupt(string turnId)
        {
            lock (_turns) if (turnId is not null && _turns.TryGetValue(turnId, out var stop)) stop.Cancel();
            return new JsonObject();
        }

        private static readonly (string Category, string[] Words)[] Topics =
        [
            ("Multiplayer", ["fusion", "multiplayer", "lobby", "network", "online"]),
            ("Spawning & Sandbox", ["spawn", "sandbox", "npc", "prop"]),
            ("Weapons & Combat", ["gun", "weapon", "ammo", "eject", "combat", "blade"]),
            ("Audio", ["music", "sound", "audio", "echo", "voice"]),
            ("Player & Movement", ["player", "movement", "ragdoll", "fly", "jump", "avatar"]),
            ("Visuals", ["visual", "shader", "light", "color"]),
            ("Performance", ["performance", "fps", "optimize"]),
            ("Interface & Tools", ["hub", "tool", "menu", "save", "ui"]),
            ("Gameplay", ["health", "difficulty", "damage", "gameplay"]),
        ];

        /// <summary>A category for each listed mod from the words of its name, with its https link as the source.</summary>
        private static string Research(string prompt)
        {
            // A model's answer is replaced by this JSON. Each prompt line such as "- id 7 | menu:
            // Spawn Gun | mod: Spawn Gun | ..." takes the first Topics entry, in list order, that
            // has a keyword starting one of its words. So "Spawn Gun" lands in Spawning & Sandbox,
            // not Weapons & Combat, and a line that matches nothing goes to Other.
            var categories = new Dictionary<string, JsonArray>();
            var evidence = new JsonArray();
            foreach (Match mod in Regex.Matches(prompt, @"^- id (\d+) \| menu: (.*?) \| mod: (.*?) \| author: (.*?) \| link: (\S+)\s*$", RegexOptions.Multiline))
            {
                int id = int.Parse(mod.Groups[1].Value);
                string[] words = Regex.Split((mod.Groups[3].Value + " " + mod.Groups[2].Value).ToLowerInvariant(), "[^a-z0-9]+");
                string category = Topics.FirstOrDefault(t => t.Words.Any(w => words.Any(x => x.StartsWith(w)))).Category ?? "Other";
                if (!categories.TryGetValue(category, out JsonArray ids)) categories[category] = ids = new JsonArray();
                ids.Add(id);
                if (mod.Groups[5].Value.StartsWith("https://"))
                    evidence.Add(new JsonObject { ["id"] = id, ["url"] = mod.Groups[5].Value, ["description"] = $"{mod.Groups[3].Value} by {mod.Groups[4].Value}, a {category.ToLowerInvariant()} mod." });
            }
            var answer = new JsonObject
            {
                ["categories"] = new JsonArray(categories.Select(c => (JsonNode)new JsonObject { ["name"] = c.Key, ["ids"] = c.Value }).ToArray()),
                ["evidence"] = evidence,
            };
            return answer.ToJsonString();
        }

        private async Task SendAsync(JsonObject message)
        {
            await _sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _sending.Release(); }
        }
    }
}
