/*
 * Tests for WinRMClient covering connection setup, command execution, discovery across credential
 * profiles, parsing of the discovery output and disposal. Failures are checked through the Errors
 * list, whose entries carry error.code, message and error keys, and through lines written to a
 * temporary log file.
 */
using Zenrerix.SDK.Clients;

namespace Zenrerix.SDK.Tests;

public class WinRMClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh temp file and
    /// can count log lines without seeing another test's output.
    /// </summary>
    private readonly string _logFile = Path.GetTempFileName();

    [Fact]
    public void InitFailsWithMD002AndThePortInItsMessage()
    {
        var context = new Dictionary<string, object>
            { ["object.ip"] = "127.0.0.1", ["port"] = 5986, ["username"] = "admin", ["password"] = "secret" };
        using var client = new WinRMClient().GetConnection(context, false, new Logger(_logFile));

        // Init returns false and records exactly one error: code MD002, a message naming the port
        // and error text mentioning WSMan.
        Assert.False(client.Init());

        var error = Assert.Single(client.Errors);
        Assert.Equal("MD002", error["error.code"]);
        Assert.Contains("Invalid port 5986", error["message"]);
        Assert.Contains("WSMan", error["error"]);
    }

    [Fact]
    public void ExecuteCommandJoinsOutputAndRecordsScriptErrorsAsMD059()
    {
        var context = new Dictionary<string, object> { ["object.host"] = "web01" };
        using var client = new WinRMClient().GetConnection(context, true, null);

        // Output objects are concatenated without separators, so 'a' and 'b' come back as ab.
        Assert.Equal("ab", client.ExecuteCommand("'a'; 'b'"));
        Assert.Empty(client.Errors);

        // Output produced after the script error is still returned. The error is recorded as
        // MD059, with the error text followed by |||, and its message quotes the command and
        // object.host.
        Assert.Equal("c", client.ExecuteCommand("Write-Error 'bad'; 'c'"));
        var error = Assert.Single(client.Errors);
        Assert.Equal("MD059", error["error.code"]);
        Assert.Equal("bad |||", error["error"]);
        Assert.Equal("failed to execute command [Write-Error 'bad'; 'c'] on target web01", error["message"]);
    }

    [Fact]
    public void DiscoverLeavesResultWithoutProfileWhenNoProfileConnects()
    {
        var context = new Dictionary<string, object>
        {
            ["object.ip"] = "127.0.0.1", ["port"] = 5985L,
            ["discovery.credential.profiles"] = new List<object>
            {
                new Dictionary<string, object>
                    { ["id"] = 1L, ["credential.profile.name"] = "first", ["username"] = "a", ["password"] = "x" },
                new Dictionary<string, object>
                    { ["id"] = 2L, ["credential.profile.name"] = "second", ["username"] = "b", ["password"] = "y" }
            }
        };
        var result = new Dictionary<string, object>();

        // Discover tries each profile in turn and logs a WARN line naming ip:port for each
        // failure. When none connects, result stays empty and only one MD002 error remains.
        using var client = WinRMClient.Discover(context, result, new Logger(_logFile));

        Assert.Empty(result);
        Assert.Equal("MD002", Assert.Single(client.Errors)["error.code"]);
        Assert.Equal(2, File.ReadAllLines(_logFile).Count(line => line.Contains(" WARN ") && line.Contains("127.0.0.1:5985")));
    }

    [Fact]
    public void BuildWinRMDiscoveryResultReadsHostAndDomain()
    {
        var probe = new Dictionary<string, object>();
        // object.host is the third line joined to the first with a dot, object.name is the third
        // line, and a trailing CRLF is allowed.
        WinRMClient.BuildWinRMDiscoveryResult(new Dictionary<string, object>(), probe, "corp.local\r\nhostname\r\nweb01\r\n");
        Assert.Equal("web01.corp.local", probe["object.host"]);
        Assert.Equal("web01", probe["object.name"]);

        var untouched = new Dictionary<string, object>();
        // When the context already has object.host, nothing is written to result.
        WinRMClient.BuildWinRMDiscoveryResult(new Dictionary<string, object> { ["object.host"] = "h" }, untouched,
            "corp.local\r\nhostname\r\nweb01");
        Assert.Empty(untouched);
    }

    [Fact]
    public void DisposeReleasesTheConnectionOnce()
    {
        var client = new WinRMClient().GetConnection(new Dictionary<string, object> { ["port"] = 5985 }, false,
            new Logger(_logFile));
        client.Init();

        client.Dispose();
        client.Dispose();

        Assert.Single(File.ReadAllLines(_logFile), line => line.Contains("DEBUG disconnecting from 127.0.0.1 : 5985"));
    }
}
