using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;

namespace Zenrerix.SDK.Clients;

/// <summary>
/// Wraps one remote PowerShell runspace per target. Failures are recorded in Errors instead of
/// being thrown, so callers must check Init's result and Errors.
/// </summary>
public sealed class WinRMClient : IDisposable
{
    private bool _disposed;
    private Logger? _logger;

    private string? _password;
    private int _port;
    private Runspace? _runSpace;
    private string? _target;
    private int _timeout;
    private string? _userName;


    /**
     * Dispose to suppress the finalize call by garbage collector
     * @tested by developer
     * @tested by QA
     */
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Every entry carries the keys "error", "error.code" and "message". Entries are only appended
    /// here and never cleared.
    /// </summary>
    public List<Dictionary<string, string>> Errors { get; } =
        new List<Dictionary<string, string>>();


    /**
     * GetConnection is a method to initialise connections attribute of an instance of WinRMClient connection.
     * It takes the attributes using the Context and sets them on to the class attributes accordingly.
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    public WinRMClient GetConnection(Dictionary<string, object> context, bool host, Logger? logger)
    {
        // Each setter returns this. Port, username and password keep their earlier values when the
        // key is absent, which is 0 or null on a new instance. Timeout resets to 60 and target
        // falls back to 127.0.0.1.
        return SetTarget(context, host)
            .SetPort(context)
            .SetUsername(context)
            .SetPassword(context)
            .SetTimeout(context)
            .SetLogger(logger);
    }


    /**
     * SetTarget is a method to set target IP|Hostname on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the object.host|object.ip attributes on target
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetTarget(Dictionary<string, object> context, bool host)
    {
        // host true reads "object.host"; host false reads "object.ip".
        var key = host ? "object.host" : "object.ip";
        if (context.TryGetValue(key, out var obj))
            _target = Convert.ToString(obj) ?? "127.0.0.1";
        else _target = "127.0.0.1";

        return this;
    }

    /**
     * SetPort is a method to set the port on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the port on connection instance
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetPort(Dictionary<string, object> context)
    {
        // Convert.ToInt32 throws on a non-numeric value. That exception reaches the caller of
        // GetConnection.
        if (context.TryGetValue("port", out var obj)) _port = Convert.ToInt32(obj);
        return this;
    }


    /**
     * SetUsername is a method to set Username on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the Username on connection instance
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetUsername(Dictionary<string, object> context)
    {
        if (context.TryGetValue("username", out var obj)) _userName = Convert.ToString(obj) ?? "";
        return this;
    }


    /**
     * SetPassword is a method to set Password on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the Password on connection instance
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetPassword(Dictionary<string, object> context)
    {
        if (context.TryGetValue("password", out var obj)) _password = Convert.ToString(obj) ?? "";
        return this;
    }

    /**
     * SetTimeout is a method to set Timeout on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the Timeout on connection instance
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetTimeout(Dictionary<string, object> context)
    {
        var defaultTimeout = 60;
        _timeout = context.TryGetValue("timeout", out var obj) ? Convert.ToInt32(obj) : defaultTimeout;

        return this;
    }

    /**
     * SetLogger is a method to set logger on current instance of WinRMClient connection.
     * It takes the inputs from context and sets the logger reference on connection instance
     * Returns current instance
     * @tested by developer
     * @tested by QA
     */
    private WinRMClient SetLogger(Logger? logger)
    {
        _logger = logger;
        return this;
    }


    /**
     * Destroy is a method to disconnect and dispose up this current connection.
     * It ensures that the object is properly disposed and all allocated resources are freed
     * @tested by developer
     * @tested by QA
     */
    public void Destroy()
    {
        // Exceptions are logged and not rethrown, so Dispose always reaches its _disposed flag.
        try
        {
            // The null checks skip both calls when Init never created a runspace.
            _runSpace?.Close();
            _runSpace?.Dispose();
            _logger?.Debug($"disconnecting from {_target} : {_port}");
        }
        catch (Exception exception)
        {
            _logger?.Error(exception, $@"Error {exception.Message} while Destroying winRM client {_target}:{_port}");
        }
    }


    /**
     * Initialise is an initialisation method that creates, add credential, create and open a new WSMAN session.
     * It is a prerequisite to open other winRM connections and execute command using pwsh instance.
     * @tested by developer
     * @tested by QA
     */
    public bool Init()
    {
        // Returns false on any failure and adds one Errors entry. ExecuteCommand needs a runspace
        // opened here.
        var status = false;

        try
        {
            var credentials = new PSCredential(_userName, CreateSecureString(_password));

            var connInfo =
                new WSManConnectionInfo
                {
                    ComputerName = _target,
                    Credential = credentials,
                    Port = _port,
                    OperationTimeout = _timeout * 1000,
                    AuthenticationMechanism = AuthenticationMechanism.Negotiate
                };

            _runSpace = RunspaceFactory.CreateRunspace(connInfo);

            _runSpace.Open();

            _logger?.Debug($"Connected to {_target}:{_port}");

            status = true;
        }
        catch (Exception exception)
        {
            _logger?.Debug($"Connection Error: Failed to Establish WinRM Connection on {_target}:{_port}");

            // Maps the exception text to an MD code and a user-facing message.
            var (errorCode, errorMessage) = GetErrorInfo(exception);

            _logger?.Warn($"Error {errorMessage} occurred while initializing connection {_target}:{_port}");

            var error = new Dictionary<string, string>
            {
                { "error", exception.ToString() },
                { "error.code", errorCode },
                { "message", errorMessage }
            };

            Errors.Add(error);
        }

        return status;
    }

    /**
     * ExecuteCommand trigger an input command on the connection runSpace instance and returns output
     * @tested by developer
     * @tested by QA
     */
    public string ExecuteCommand(string command)
    {
        var output = string.Empty;
        try
        {
            using var instance = PowerShell.Create();
            instance.Runspace = _runSpace;
            instance.AddScript(command);
            // Joins the output objects' strings with no separator, so "a" and "b" give "ab". No
            // output gives an empty string.
            output = instance.Invoke().Aggregate(output, (current, item) => current + item);

            // Non-terminating script errors do not throw. Only HadErrors reveals them, and they
            // are recorded as MD059.
            if (instance.HadErrors) AppendError(instance, command);

            _logger?.Debug($"Executed command {command} with result {output} on target {_target}:{_port}");
        }
        catch (Exception exception)
        {
            // Thrown exceptions are logged and recorded as MD059. The method then returns whatever
            // output was assigned, usually empty.
            _logger?.Fatal("Error " + exception.Message + " occured while executing " + command);

            Errors.Add(new Dictionary<string, string>
            {
                { "error", exception.ToString() },
                { "error.code", "MD059" },
                { "message", "failed to execute command [" + command + "] on target " + _target }
            });
        }

        return output;
    }


    /**
     * Discover method is used to identify actual credential-profile against the provided context
     * It iterates over available list of credential profiles on context and return the first
     * credential profile which returns a positive result
     * @tested by developer
     * @tested by QA
     */
    public static WinRMClient Discover(Dictionary<string, object> context, Dictionary<string, object> result,
        Logger logger)
    {
        var connection = new WinRMClient();

        // Requires "discovery.credential.profiles", "object.ip" and "port" in context. Each
        // profile also needs "id" and "credential.profile.name" keys.
        foreach (var credentialProfile in ((List<object>)context["discovery.credential.profiles"]).Select(
                     credentialProfile =>
                         credentialProfile as Dictionary<string, object>
                 ))
        {
            // The context values for ip, port and timeout override any same-named keys in the
            // profile copy.
            var profileContext = new Dictionary<string, object>(credentialProfile)
            {
                ["object.ip"] = context["object.ip"],
                ["port"] = context["port"],
                ["timeout"] = connection.SetTimeout(context)._timeout
            };

            // A new instance per profile keeps a failed attempt's runspace and Errors out of the
            // next attempt; the previous one is released first.
            connection.Dispose();
            connection = new WinRMClient();

            connection = connection.GetConnection(profileContext, false, logger);

            if (connection.Init() is false) continue;
            // The first profile that connects wins. If none does, result gets no profile keys and
            // the last failed client is returned.
            result["object.credential.profile"] = profileContext["id"];
            result["credential.profile.name"] = profileContext["credential.profile.name"];
            break;
        }

        return connection;
    }


    /**
     * BuildWinRMDiscoveryResult method is used to frame certain result attributes post discovery.
     * It appends object.host|object.name from the command output
     * @tested by developer
     * @tested by QA
     */
    public static void BuildWinRMDiscoveryResult(Dictionary<string, object> context,
        Dictionary<string, object> probe, string output)
    {
        var hostname = string.Empty;
        var domain = string.Empty;
        // An existing host name in context leaves probe untouched.
        if (context.ContainsKey("object.host")) return;

        // Expects the domain on the line before the one containing "hostname" and the host on the
        // line after. Lines "corp.local", "hostname", "web01" give "web01.corp.local" and "web01".
        // If several lines match, the last one wins.
        var fields = output.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        for (var index = 0; index < fields.Length; index++)
        {
            if (fields[index].Contains(@"hostname"))
            {
                domain = fields[index - 1].Trim();
                hostname = fields[index + 1].Trim();
            }
        }

        // With no matching line, this stores "." and the name stays empty.
        probe["object.host"] = hostname + "." + domain;
        probe["object.name"] = hostname;
    }


    /**
     * CreateSecureString is a method to create SecureString from a string from context.
     * Returns SecureString reference
     * @tested by developer
     * @tested by QA
     */
    private static SecureString CreateSecureString(string? value)
    {
        var secureString = new SecureString();

        // SecureString has no string constructor, so it is filled one character at a time.
        foreach (var character in value) secureString.AppendChar(character);

        return secureString;
    }


    /**
     * GetErrorInfo is a helper method to check and extract error attributes from error codes and error string.
     * It identify connection status and return an error if failure is detected.
     * @tested by developer
     * @tested by QA
     */
    private (string, string) GetErrorInfo(Exception exception)
    {
        // The full ToString includes inner exceptions, so nested causes also match. All checks
        // ignore case.
        var error = exception.ToString();

        // Port checks run first, so text containing both "timeout" and "Access is denied" maps to
        // MD002.
        if (error.Contains("connection refused", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("invalid port", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            return ("MD002",
                $"Invalid port {_port}, Please verify that port {_port} is up and Zenrerix is able to connect");

        if (error.Contains("http response error: 401", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            return ("MD003", $"Invalid Credentials {_target}:{_port}");

        // Any unrecognised failure is reported as a port problem.
        return ("MD002",
            $"Invalid port {_port}, Please verify that port {_port} is up and Zenrerix is able to connect");
    }


    /**
     * AppendError is a helper method to update error into PowerShell error streaming
     * @tested by developer
     * @tested by QA
     */
    private void AppendError(PowerShell instance, string command)
    {
        var errorStringBuilder = new StringBuilder();
        // Each record is followed by " |||", so two records give "e1 |||e2 |||".
        foreach (var record in instance.Streams.Error) errorStringBuilder.Append($"{record} |||");

        var errors = errorStringBuilder.ToString();

        var error = new Dictionary<string, string>
        {
            { "error", errors },
            { "error.code", "MD059" },
            { "message", "failed to execute command [" + command + "] on target " + _target }
        };

        Errors.Add(error);

        _logger?.Warn(
            $"Command Execution Error: Failed to execute command {command} on target {_target} with error {errors}");
    }


    /**
     * Dispose is a dispose method to dispose and garbage collected instance of current connection to ensure minimal
     * @tested by developer
     * @tested by QA
     */
    private void Dispose(bool disposing)
    {
        // Repeated Dispose calls, or a finalizer after Dispose, do nothing.
        if (_disposed) return;

        // The finalizer passes false, so it never touches the runspace, which may already be
        // finalized.
        if (disposing) Destroy();

        _disposed = true;
    }

    ~WinRMClient()
    {
        Dispose(false);
    }
}
