/*
 * Runs the command-line tool in one of two modes. A trial request is handled first by
 * TrialStarter. Otherwise `--register` turns its `code=folder` pairs into a map from product id to
 * full install path. Registrar then picks the named servers and writes them into Claude's settings
 * files found through the default environment, and one line is printed per settings file and per
 * server problem. A broken Claude Code file is rebuilt only after a yes typed at the console.
 */
using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>McpManager's start: <c>--start-trial &lt;product&gt;</c> and <c>--register &lt;servers&gt; &lt;code&gt;=&lt;folder&gt;...</c>.</summary>
public static class Program
{
    private const string Usage =
        "Usage: McpManager --register <all|codes> <code>=<install folder>... | McpManager --start-trial <product>";

    public static int Main(string[] args)
    {
        // RunFromArgs gives a code only for a trial request; for any other argument list it gives
        // null, so `--register` and the usage text are reached.
        if (TrialStarter.RunFromArgs(args, out string message) is int code)
        {
            Console.WriteLine(message);
            return code;
        }
        if (args.Length > 1 && args[0] == "--register")
            return Register(args[1], args[2..]);
        Console.WriteLine(Usage);
        return 1;
    }

    /// <summary>Registers the servers <paramref name="code"/> names, each <c>&lt;code&gt;=&lt;folder&gt;</c> of
    /// <paramref name="folders"/> giving one installed product's folder, and prints what was done.</summary>
    private static int Register(string code, IEnumerable<string> folders)
    {
        Dictionary<ushort, string> installed = [];
        foreach (string pair in folders)
        {
            int at = pair.IndexOf('=');
            // A pair is dropped without a message when it has no '=', an empty code, an empty
            // folder or an unknown code; a product given twice keeps its last folder.
            if (at > 0 && at + 1 < pair.Length && Products.Find(pair[..at]) is { } product)
                installed[product.Id] = Path.GetFullPath(pair[(at + 1)..]);
        }

        IReadOnlyList<ServerInstall> servers = Registrar.Select(code, installed, out string? error);
        if (error is not null)
        {
            Console.WriteLine(error);
            return 1;
        }

        RegisterReport report = Registrar.Register(servers, RegisterEnvironment.Default, Confirm);
        foreach (ConfigResult result in report.Configs)
            Console.WriteLine($"{result.Kind} {result.Path}: {result.Status}. {result.Message}"
                + (result.Backup is null ? "" : " Backup: " + result.Backup));
        foreach (string problem in report.ServerProblems)
            Console.WriteLine(problem);
        // Exit code is 1 when any server had a problem or any settings file failed; Skipped or
        // Unchanged files still give 0.
        return report.ServerProblems.Count > 0 || report.Configs.Any(r => r.Status == RegisterStatus.Failed) ? 1 : 0;
    }

    /// <summary>Asks on the console whether a broken Claude Code file may be rebuilt; no answer is no.</summary>
    private static bool Confirm(ClaudeCodeRebuildQuestion question)
    {
        Console.WriteLine($"{question.Path} is not valid JSON. A backup of it is in {question.Backup}.");
        Console.WriteLine($"Recovered MCP servers: {List(question.Servers)}; recovered settings: {List(question.Settings)}.");
        Console.Write("Rebuild it from what was recovered? [y/N] ");
        // ReadLine gives null at end of input, which falls through to false, as does any answer
        // other than y or yes.
        return Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes";

        static string List(IReadOnlyList<string> names) => names.Count > 0 ? string.Join(", ", names) : "none";
    }
}
