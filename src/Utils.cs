/*
 * Static helpers that read and fill loosely typed `Dictionary<string, object>` maps of context and
 * metrics. They build process entries and tags, convert numbers, strings and JSON, format second
 * counts and load base64 JSON context files. The process helpers share one format: an
 * `object.name` holding `name|command`, with the command part optional. `AddProcess` and
 * `SetProcessStatusMetrics` both read the configured entries under `context["objects"]`. Most
 * methods change the dictionaries passed to them in place rather than returning copies.
 * `LoadPluginContext` deletes its source file after the read, whether or not the read succeeded.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenrerix.SDK;

public static partial class Utils
{
    public static void ExtractMetricValue(Dictionary<string, object> metrics, object value1, object value2, string key)
    {
        if (CreateNumericRegex().IsMatch(value1.ToString()?.Trim() ?? string.Empty))
        {
            metrics[key] = ToDouble(value1.ToString());
            return;
        }

        metrics[key] = ToDouble(value2.ToString());
    }


    /// <summary>
    /// Emits "key:value" for each listed tag present in `context` and skips absent ones. A key
    /// containing "version" in any case is emitted under the bare name "version", e.g.
    /// `exchange.version` = "7" gives "version:7". Duplicate tags give duplicate entries.
    /// </summary>
    public static List<string> GetSystemTags(List<string> tags, Dictionary<string, object> context)
    {
        var listTags = new List<string>();
        foreach (var tag in tags)
        {
            if (context.ContainsKey(tag) && tag.Contains("version", StringComparison.OrdinalIgnoreCase))
            {
                listTags.Add("version:" + GetStringValue(context, tag));
            }
            else if (context.ContainsKey(tag))
            {
                listTags.Add(tag + ":" + GetStringValue(context, tag));
            }
        }

        return listTags;
    }

    /// <summary>
    /// Adds a `system.process` object to `objects["objects"]`, but only when a configured entry
    /// matches. A configured entry matches when every part of its `object.name`, split at the first
    /// "|", is contained case-insensitively in `processName` or `processCommand`. For example,
    /// "java|-jar app.jar" matches name "java" with command "/usr/bin/java -jar app.jar". With no
    /// `objects` key the process is always added. With an empty list it never is.
    /// </summary>
    public static void AddProcess(Dictionary<string, object> context, string processName, string processCommand,
        Dictionary<string, object> objects)
    {
        var valid = true;
        if (context.TryGetValue("objects", out var value))
        {
            valid = false;
            // `TakeWhile` re-reads `valid` before each element, so the scan stops after the first
            // entry whose parts all matched. The value must be a `List<object>` of
            // `Dictionary<string, object>`, or the casts throw.
            foreach (var details in ((List<object>)value).Cast<Dictionary<string, object>>().TakeWhile(_ => !valid))
            {
                var processSplit = details["object.name"].ToString()!.Split("|", 2);
                foreach (var process in processSplit)
                {
                    valid = true;
                    if (processName.Contains(process.ToLower().Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                        processCommand.Contains(process.ToLower().Trim(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }

                    valid = false;
                    break;
                }
            }
        }

        if (!valid)
        {
            return;
        }

        // Uses the same "name|command" layout that the matching loop above splits.
        var processObject = new Dictionary<string, object> { { "object.type", "system.process" } };
        if (!string.IsNullOrEmpty(processCommand))
        {
            processObject["object.name"] = processName + "|" + processCommand;
        }
        else
        {
            processObject["object.name"] = processName;
        }

        // De-duplicates case-insensitively on `object.name`. `objects["objects"]` must be a
        // `List<Dictionary<string, object>>`.
        if (!ContainValues(processObject, (List<Dictionary<string, object>>)objects["objects"]))
        {
            ((List<Dictionary<string, object>>)objects["objects"]).Add(processObject);
        }
    }

    private static bool ContainValues(Dictionary<string, object> process, IEnumerable<Dictionary<string, object>> objects)
    {
        return objects.Any(obj =>
            string.Equals(process["object.name"].ToString(), obj["object.name"].ToString(),
                StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Merges discovered processes (the values of `objects`) with the configured entries in
    /// `context["objects"]`, then writes the list to `metrics["system.process"]`. A discovered
    /// process is renamed to a configured name when its `system.process.command` equals the
    /// configured command part exactly (ordinal, case-sensitive). Configured entries that match
    /// nothing become synthetic Down entries.
    /// </summary>
    public static void SetProcessStatusMetrics(Dictionary<string, object> objects, Dictionary<string, object> context,
        Dictionary<string, object> metrics)
    {
        var processes = new List<Dictionary<string, object>>();
        if (objects.Count > 0)
        {
            // These are the caller's own dictionaries, so the renaming below also changes the
            // values held in `objects`.
            processes.AddRange(objects.Values.Cast<Dictionary<string, object>>());
            foreach (var item in (List<object>)context["objects"])
            {
                // `Split` has no count here, so with "a|b|c" only "b" is compared as the command.
                var parts = GetStringValue((Dictionary<string, object>)item, "object.name").Split("|");
                var added = false;
                // The list also holds Down entries added for earlier configured items. A later
                // item with the same command matches such an entry and renames it instead of
                // adding a second one.
                foreach (var process in processes)
                {
                    try
                    {
                        // A configured entry with no command part never matches here. A process
                        // lacking `system.process.command` throws `KeyNotFoundException`, which
                        // the catch swallows, and is skipped.
                        if (parts.Length <= 1 || process["system.process.command"].ToString() != parts[1])
                        {
                            continue;
                        }

                        process["system.process.name"] = parts[0];
                        added = true;
                    }
                    catch
                    {
                        //ignored
                    }
                }
                
                if (added)
                {
                    continue;
                }

                // No discovered process carried this command, so the configured object is reported
                // as a synthetic Down entry named by its first part, with its command if it has one.
                var details = new Dictionary<string, object> { { "system.process.name", parts[0] }, { "status", "Down" } };
                if (parts.Length > 1)
                {
                    details["system.process.command"] = parts[1];
                    details["system.process"] = details["system.process.name"] + "|" +
                                                details["system.process.command"];
                }
                else
                {
                    details["system.process"] = details["system.process.name"];
                }

                processes.Add(details);
            }
        }
        else
        {
            // With no discovered processes, every configured entry is reported as Down.
            foreach (var item in (List<object>)context["objects"])
            {
                var parts = GetStringValue(item as Dictionary<string, object>, "object.name").Split("|");
                var details = new Dictionary<string, object> { { "system.process.name", parts[0] }, { "status", "Down" } };
                if (parts.Length > 1)
                {
                    details["system.process.command"] = parts[1];
                    details["system.process"] = details["system.process.name"] + "|" +
                                                details["system.process.command"];
                }
                else
                {
                    details["system.process"] = details["system.process.name"];
                }

                processes.Add(details);
            }
        }

        // Replaces any earlier `system.process` and `correlation.metrics` values.
        metrics["system.process"] = processes;
        metrics["correlation.metrics"] = new List<string> { "system.process.network.connection" };
    }

    /// <summary>
    /// Returns a shallow copy, so top-level removals leave the caller's dictionary intact. The
    /// credential profile dictionaries inside the list are shared, though, so stripping fields from
    /// them also changes the caller's profiles. When that key exists, top-level sensitive fields
    /// are kept.
    /// </summary>
    public static Dictionary<string, object> RemoveSensitiveFields(Dictionary<string, object> context)
    {
        context = new Dictionary<string, object>(context);
        if (context.TryGetValue("discovery.credential.profiles", out var value))
        {
            foreach (var item in (List<object>)value)
            {
                var dictionary = item as Dictionary<string, object>;
                foreach (var field in Constants.SensitiveFields)
                {
                    dictionary?.Remove(field);
                }
            }
        }
        else
        {
            foreach (var field in Constants.SensitiveFields)
            {
                context?.Remove(field);
            }
        }

        return context;
    }

    /// <summary>
    /// Splits seconds into days, hours, minutes and seconds by integer division. For example, 90061
    /// gives " 1 day 1 hour 1 minute 1 second" and 0 gives " 0 day 0 hour 0 minute 0 second".
    /// </summary>
    public static string FormatDuration(long seconds)
    {
        var days = seconds / (24 * 60 * 60);
        var hours = (seconds - (days * 24 * 60 * 60)) / (60 * 60);
        var minutes = (seconds - (days * 24 * 60 * 60) - (hours * 60 * 60)) / 60;
        seconds = seconds - (days * 24 * 60 * 60) - (hours * 60 * 60) - (minutes * 60);
        // AppendMulti pluralises only above 1, as in FormatTime; the result starts with a space.
        return new StringBuilder().Append($" {days} day{AppendMulti(days)}")
            .Append($" {hours} hour{AppendMulti(hours)}")
            .Append($" {minutes} minute{AppendMulti(minutes)}")
            .Append($" {seconds} second{AppendMulti(seconds)}").ToString();
    }

    public static bool IsNotEmpty(this string value)
    {
        return !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// A missing key gives "" rather than null, so callers can `Split` the result directly.
    /// </summary>
    public static string GetStringValue(this Dictionary<string, object> context, string key)
    {
        if (!context.TryGetValue(key, out var value))
        {
            return string.Empty;
        }

        return value.ToString()!;
    }

    public static long ToLong(this string value)
    {
        try
        {
            return long.Parse(value);
        }
        catch
        {
            return 0;
        }
    }

    public static int ToInt32(this string value)
    {
        try
        {
            return int.Parse(value);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Unlike `ToLong`, bad text throws, e.g. a stored 3.5 becomes "3.5" and `Convert.ToInt64`
    /// raises `FormatException`. Only a missing key yields 0.
    /// </summary>
    public static long GetLongValue(this Dictionary<string, object> context, string key)
    {
        if (!context.TryGetValue(key, out var value))
        {
            return 0;
        }

        return Convert.ToInt64(value.ToString());
    }

    public static double ToDouble(this string value)
    {
        try
        {
            return double.Parse(value);
        }
        catch
        {
            return 0;
        }
    }

    public static double GetDoubleValue(this Dictionary<string, object> context, string key)
    {
        if (context.TryGetValue(key, out var value))
        {
            return Convert.ToDouble(value.ToString());
        }

        return 0;
    }

    /// <summary>
    /// Multiplies by 1024², e.g. 1.5 becomes 1572864.
    /// </summary>
    public static double MBToBytes(this double value)
    {
        try
        {
            return value * 1024 * 1024;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Recursively turns JSON elements into plain .NET values: objects become dictionaries, arrays
    /// lists, integers `long`, other numbers `double`, and JSON null becomes a null entry.
    /// </summary>
    public static Dictionary<string, object> JsonToDictionary(this Dictionary<string, JsonElement> context)
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        foreach (var keyValue in context)
        {
            dictionary[keyValue.Key] = JsonToObject(keyValue.Value);
        }

        return dictionary;
    }

    /// <summary>
    /// Numbers that fit `Int64` come back as `long`, and a fraction such as 2.5 as `double`. Unlike
    /// `ExtractJsonValue`, null maps to null rather than "".
    /// </summary>
    private static object? JsonToObject(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Duplicate property names in one object make `ToDictionary` throw
                // `ArgumentException`.
                return JsonToDictionary(element.EnumerateObject().ToDictionary(x => x.Name, x => x.Value));
            case JsonValueKind.Array:
                // The runtime type is `List<object>`, which `ObjectToJsonElement` accepts, so
                // arrays survive a round trip.
                return element.EnumerateArray().Select(JsonToObject).ToList();
            case JsonValueKind.Number:
                if (element.TryGetInt64(out var result))
                {
                    return result;
                }

                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
            default:
                return null;
        }
    }

    /// <summary>
    /// Reverses `JsonToDictionary`. Each value must have one of the exact runtime types listed in
    /// `ObjectToJsonElement`, or the call throws. A `List&lt;string&gt;` such as `GetSystemTags`
    /// returns is therefore rejected.
    /// </summary>
    public static Dictionary<string, JsonElement> ObjectToDictionary(this Dictionary<string, object> context)
    {
        Dictionary<string, JsonElement> dictionary = new Dictionary<string, JsonElement>();
        foreach (var keyValue in context)
        {
            dictionary[keyValue.Key] = ObjectToJsonElement(keyValue.Value);
        }

        return dictionary;
    }

    /// <summary>
    /// A missing key or a value of another type, for example a `List&lt;object&gt;` from JSON
    /// conversion, yields a new empty list that is not stored. Otherwise the stored list itself is
    /// returned, so adding to it changes `metric`.
    /// </summary>
    public static List<Dictionary<string, object>> GetMapSliceValue(this Dictionary<string, object> metric, string key)
    {
        var values = new List<Dictionary<string, object>>();
        try
        {
            values = (List<Dictionary<string, object>>)metric[key];
        }
        catch
        {
            //ignored
        }

        return values;
    }

    /// <summary>
    /// Each branch writes JSON text and parses it back. `Clone` gives an element that does not
    /// depend on the parsed document. Type checks are exact, so `float`, `decimal` or derived
    /// collection types reach the throw.
    /// </summary>
    private static JsonElement ObjectToJsonElement(object value)
    {
        var type = value.GetType();
        if (type == typeof(bool))
        {
            // `bool.ToString()` gives "True"/"False", which are lowered to the JSON literals.
            return JsonDocument.Parse(value.ToString()?.ToLowerInvariant()!).RootElement.Clone();
        }

        if (type == typeof(int) || type == typeof(long) || type == typeof(double))
        {
            // Formatted invariantly; a double can still give "NaN", which JSON does not accept, and
            // then Parse throws.
            return JsonDocument.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!).RootElement.Clone();
        }

        if (type == typeof(string))
        {
            // Serializing the string yields a quoted, escaped JSON string literal, which a raw
            // `Parse` of the text would not.
            return JsonDocument.Parse(JsonSerializer.Serialize((string)value)).RootElement.Clone();
        }

        if (type == typeof(List<object>) || type == typeof(Dictionary<string, object>))
        {
            return JsonDocument.Parse(JsonSerializer.Serialize(value)).RootElement.Clone();
        }

        throw new NotSupportedException($"Unsupported type: {type}");
    }

    /// <summary>
    /// Codes not listed map to "Unknown".
    /// </summary>
    public static string GetHyperVVMState(int value)
    {
        return value switch
        {
            2 => "Running",
            3 => "Not Running",
            32768 => "Paused",
            32769 => "Suspended",
            _ => "Unknown"
        };
    }


    /// <summary>
    /// Example: "C:\Data (1)#" becomes "C:-Data [1]_".
    /// </summary>
    public static string ReplaceSpecialCharacters(string value)
    {
        return value.Replace("#", "_").Replace("/", "-").Replace("\\", "-").Replace("*", "_").Replace("(", "[")
            .Replace(")", "]");
    }

    /// <summary>
    /// Takes the first token of the form "AdminDisplayVersion : text" and stores the text as
    /// `exchange.version`. It then replaces `system.tags` with a version tag, a fixed vendor tag
    /// and, when the text has "(", a build tag. For example, "V (Build B)" gives "build:B". If no
    /// token matches, `metrics` is left untouched.
    /// </summary>
    public static void SetExchangeVersion(Dictionary<string, object> metrics, List<string> tokens)
    {
        // `SplitN` trims both pieces, and a token with nothing after ":" yields one piece and is
        // skipped.
        foreach (var item in from values in tokens.Select(token => SplitN(token, ":", 2))
                 where values.Length == 2 && values[0].Trim().Trim("\n".ToCharArray()).Equals("AdminDisplayVersion") select values[1])
        {
            metrics["exchange.version"] = item;
            var tags = GetSystemTags([
                    "exchange.version"
                ],
                metrics);
            tags.Add("vendor:Microsoft Corporation");
            var parts = SplitN(item, "(", 2);
            if (parts.Length > 1)
            {
                tags.Add("build:" + parts[1].Replace(")", "").Replace("Build", "").Trim());
            }

            metrics["system.tags"] = tags;
            return;
        }
    }

    /// <summary>
    /// Same breakdown as `FormatDuration`, but the text is trimmed. For example, 3661 gives "0 day
    /// 1 hour 1 minute 1 second".
    /// </summary>
    public static string FormatTime(long seconds)
    {
        var days = seconds / (24 * 60 * 60);
        var hours = (seconds - (days * 24 * 60 * 60)) / (60 * 60);
        var minutes = (seconds - (days * 24 * 60 * 60) - (hours * 60 * 60)) / 60;
        var diff = seconds - (days * 24 * 60 * 60) - (hours * 60 * 60) - (minutes * 60);
        var str = new StringBuilder();
        if (days > 0)
        {
            str.Append($" {days} day{AppendMulti(days)}");
        }
        else
        {
            str.Append($" {days} day");
        }

        if (hours > 0)
        {
            str.Append($" {hours} hour{AppendMulti(hours)}");
        }
        else
        {
            str.Append($" {hours} hour");
        }

        if (minutes > 0)
        {
            str.Append($" {minutes} minute{AppendMulti(minutes)}");
        }
        else
        {
            str.Append($" {minutes} minute");
        }

        if (diff > 0)
        {
            str.Append($" {diff} second{AppendMulti(diff)}");
        }
        else
        {
            str.Append($" {diff} second");
        }

        return str.ToString().Trim();
    }

    /// <summary>
    /// Values 0 and 1 (and negatives) stay singular.
    /// </summary>
    private static string AppendMulti(long value)
    {
        return value <= 1 ? "" : "s";
    }

    /// <summary>
    /// Chosen over the object overload when both values are strings. Unlike that overload, text
    /// that fails `TryParse` leaves `metrics[key]` unchanged instead of storing 0. When `value1`
    /// passes the pattern, `value2` is never tried.
    /// </summary>
    public static void ExtractMetricValue(Dictionary<string, object> metrics, string value1, string value2, string key)
    {
        if (CreateNumericRegex().IsMatch(value1.Trim()))
        {
            if (double.TryParse(value1, out var number))
            {
                metrics[key] = number;
            }
        }
        else if (double.TryParse(value2, out var fallback))
        {
            metrics[key] = fallback;
        }
    }

    /// <summary>
    /// Null or empty input gives "".
    /// </summary>
    public static string Strip(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Trim().Trim('\n', '\r');
    }

    /// <summary>
    /// Returns at most `count` pieces, and the last keeps any remaining delimiters, e.g. ("a: b:c",
    /// ":", 2) gives ["a", "b:c"]. Empty pieces are dropped before trimming, so a whitespace-only
    /// piece survives as "".
    /// </summary>
    public static string[] SplitN(string value, string delimiter, int count)
    {
        return value.Split([delimiter], count, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
            .ToArray();
    }

    /// <summary>
    /// Unlike `SplitN`, pieces that are empty after trimming are also dropped.
    /// </summary>
    public static string[] Split(string value, string delimiter)
    {
        return value.Split([delimiter], StringSplitOptions.RemoveEmptyEntries).Select(token => token.Trim())
            .Where(token => !string.IsNullOrEmpty(token) && token != "\r\n").ToArray();
    }

    /// <summary>
    /// Reads `CurrentDir/plugin-contexts/fileName`, base64-decodes it and parses JSON; a root that
    /// is not an object gives an empty dictionary. Each stage rethrows with its own message, which
    /// is printed and rethrown. The file is deleted in every case, so a context file can be loaded
    /// only once.
    /// </summary>
    public static Dictionary<string, object> LoadPluginContext(string fileName)
    {
        var filename = string.Empty;
        try
        {
            filename = Path.Combine(Constants.CurrentDir, "plugin-contexts",
                fileName);
            string base64FileContents;
            try
            {
                base64FileContents = File.ReadAllText(filename);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to load plugin context, reason: " + e.Message);
            }

            byte[] contextBytes;
            try
            {
                contextBytes = Convert.FromBase64String(base64FileContents);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to decode plugin context, reason: " + e.Message);
            }

            try
            {
                // Conversion runs inside this `try`, so an unsupported token is also reported as a
                // parse failure.
                var rootElement = JsonDocument.Parse(contextBytes).RootElement;
                return rootElement.ValueKind == JsonValueKind.Object
                    ? ParseJsonElementToDictionary(rootElement)
                    : new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to parse plugin context, reason: " + e.Message);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
        finally
        {
            try
            {
                // Errors here are ignored so they cannot replace the result or the exception
                // already in flight. If building the path failed, `filename` is still "".
                File.Delete(filename);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private static Dictionary<string, object> ParseJsonElementToDictionary(JsonElement element)
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        foreach (var jsonProperty in element.EnumerateObject())
        {
            dictionary[jsonProperty.Name] = ExtractJsonValue(jsonProperty.Value);
        }

        return dictionary;
    }

    /// <summary>
    /// JSON null becomes "", so the resulting maps hold no nulls. Numbers are tried as `long`, then
    /// `double`, then `decimal`.
    /// </summary>
    private static object ExtractJsonValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                return ParseJsonElementToDictionary(element);
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ExtractJsonValue).ToList();
            case JsonValueKind.String:
                return element.GetString() ?? string.Empty;
            case JsonValueKind.Number:
                if (element.TryGetInt64(out var lv))
                {
                    return lv;
                }

                if (element.TryGetDouble(out var dv))
                {
                    return dv;
                }

                return element.GetDecimal();
            case JsonValueKind.True:
            case JsonValueKind.False:
                return element.GetBoolean();
            case JsonValueKind.Null:
                return "";
            case JsonValueKind.Undefined:
            default:
                throw new NotSupportedException($"Unsupported JSON token: {element.ValueKind}");
        }
    }


    /// <summary>
    /// Example: "  ~a@#$b^ " becomes "ab". A lone "$" is kept, since it is removed only as part of
    /// "@#$".
    /// </summary>
    public static string NormalizeSeparators(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return string.Empty;
        }

        return command.Trim().Replace("~", "").Replace("^", "").Replace("@#$", "").Replace("#@#", "").Replace("#", "").Replace("@", "");
    }


    /// <summary>
    /// Unsigned digits with an optional fraction only, so "-1", ".5", "1e3" and "1,000" fail.
    /// Callers trim the input first, since surrounding whitespace also fails.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)?$")]
    private static partial Regex CreateNumericRegex();
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
