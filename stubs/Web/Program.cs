// The web stand-in: `dotnet run --project stubs/Web [-- --port 5071]`; runs until stopped (Ctrl+C).
using Web;

int option = Array.IndexOf(args, "--port");
int port = option >= 0 && option + 1 < args.Length ? int.Parse(args[option + 1]) : 5071;
using var web = new WebStandIn(port);
Console.WriteLine($"Web stand-in on {web.Address} (package pages under /mods/, Images API under /v1). OPENAI_BASE_URL={web.Address}v1");
Thread.Sleep(Timeout.Infinite);
