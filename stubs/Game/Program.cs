// The host example: `dotnet run --project stubs/Game -- <mods file> [--user-data <folder>]`, then one
// command a line on stdin: show, select N, set N VALUE, click TEXT, back, next, prev, ok, cancel, root,
// wait SECONDS, quit.
using System.Reflection;
using Game;

string modsFile = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "sample-mods.txt");
int option = Array.IndexOf(args, "--user-data");
string userData = option >= 0 && option + 1 < args.Length ? args[option + 1] : Path.Combine(Environment.CurrentDirectory, "UserData");

var host = new GameHost(Path.GetFullPath(userData));
host.AddMods(modsFile);
host.Load(Assembly.Load("BoneMenuOrganizer"));
host.Frames();
Console.WriteLine("Ready. Type show, select N, set N VALUE, click TEXT, back, next, prev, ok, cancel, root, wait SECONDS or quit.");
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    string answer = host.Run(line);
    if (answer.Length > 0) Console.Write(answer.EndsWith('\n') ? answer : answer + "\n");
}
host.Unload();
