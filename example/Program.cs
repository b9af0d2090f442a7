/*
 * Parses --tenant and --user options plus positional class, method and optional JSON file path,
 * then prints the invoked method's result as indented JSON. Exit codes are 2 for too few
 * positionals, 1 for a UserFriendlyException message, and 0 on success.
 */
using Abp.UI;
using Bpm.DynamicQL.Example;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Usage: [--tenant N] [--user N] <ManagerClass> <Method> [args.json]
int? tenantId = null;
long? userId = null;
var positional = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--tenant": tenantId = int.Parse(args[++i]); break;
        case "--user": userId = long.Parse(args[++i]); break;
        default: positional.Add(args[i]); break;
    }
}

if (positional.Count < 2)
{
    Console.Error.WriteLine("Usage: [--tenant N] [--user N] <ManagerClass> <Method> [args.json]");
    return 2;
}

// A third positional is read as a JSON file; without it the method gets no arguments.
var arguments = positional.Count > 2 ? JToken.Parse(File.ReadAllText(positional[2])) : null;

using var bootstrapper = ManagerInvoker.Boot();
try
{
    var result = await ManagerInvoker.InvokeAsync(bootstrapper.IocManager, positional[0], positional[1], arguments, tenantId, userId);
    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
    return 0;
}
catch (UserFriendlyException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
