/*
 * Copies the context into a result map that Discover fills in, then prints that map without
 * credential fields, along with the connection's errors, as indented JSON.
 */
using System.Text.Json;
using Zenrerix.SDK;
using Zenrerix.SDK.Clients;

// Discovers a Windows target from the context file named by args[0] (plugin-contexts/<file>).
var logger = new Logger("example.log");
var context = Utils.LoadPluginContext(args[0]);
var result = new Dictionary<string, object>(context);

using var connection = WinRMClient.Discover(context, result, logger);
if (result.ContainsKey("object.credential.profile"))
{
    // The script prints three CRLF-separated lines: the domain, the literal word hostname and the
    // computer name, which BuildWinRMDiscoveryResult then reads.
    var output = connection.ExecuteCommand(
        "\"$((Get-CimInstance Win32_ComputerSystem).Domain)`r`nhostname`r`n$env:COMPUTERNAME\"");
    WinRMClient.BuildWinRMDiscoveryResult(context, result, output);
}

Console.WriteLine(JsonSerializer.Serialize(new { result = Utils.RemoveSensitiveFields(result), errors = connection.Errors },
    new JsonSerializerOptions { WriteIndented = true }));
