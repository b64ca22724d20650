// Stand-in for the host program: `list`, `call <methodname> [param=value ...] [--body file.json]`,
// `form <form unique name> --body file.json`,
// `provider <provider class> [method] --body file.json` (a provider's public entry).
using System;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Platform.Host;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        PluginHost.Start();
        var command = args.FirstOrDefault() ?? "list";
        var bodyAt = Array.IndexOf(args, "--body");
        var body = bodyAt >= 0 && bodyAt + 1 < args.Length ? PluginHost.ReadBody(args[bodyAt + 1]) : null;
        var rest = args.Skip(1).Where((a, i) => i + 1 != bodyAt && i + 1 != bodyAt + 1).ToArray();
        switch (command)
        {
            case "list":
                foreach (var m in PluginHost.Methods.OrderBy(m => m.Attribute.MethodName))
                    Console.WriteLine($"{m.Attribute.MethodName}\t{m.Attribute.UniqueName}\t{string.Join(",", m.Attribute.ParamNames.Where(p => p != null))}");
                foreach (var p in PluginHost.FormActionProviders)
                    Console.WriteLine($"provider\t{p.FullName}");
                return 0;
            case "call":
                var parameters = rest.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "", StringComparer.OrdinalIgnoreCase);
                Console.WriteLine(PluginHost.ToJson(await PluginHost.CallAsync(rest.First(), parameters, body)));
                return 0;
            case "provider":
                Console.WriteLine(PluginHost.ToJson(await PluginHost.ProviderAsync(rest.First(), rest.Skip(1).FirstOrDefault() ?? "ExecuteAsync", body)));
                return 0;
            case "form":
                Console.WriteLine(PluginHost.ToJson(await PluginHost.FormAsync(rest.First(), body)));
                return 0;
        }
        Console.Error.WriteLine("usage: host list | call <methodname> [param=value ...] [--body file.json] | form <form> --body file.json | provider <class> [method] --body file.json");
        return 2;
    }
}
