/*
 * Unit tests that pin the behaviour of the Utils helpers and the conversion extension methods with
 * concrete inputs and expected outputs. Most tests build small dictionaries in place, call one
 * helper and compare the whole resulting map or list, so key names and value types, such as long
 * versus int or double versus string, matter to the assertions. The plugin-context tests write
 * files into a plugin-contexts folder under the working directory and check that loading removes
 * the file it read, even when decoding fails. One test swaps the current culture and puts it back
 * at the end.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Zenrerix.SDK.Tests;

public class UtilsTests
{
    [Fact]
    public void ExtractMetricValueStoresTheNumericValue()
    {
        var metrics = new Dictionary<string, object>();
        // The object and string overloads behave alike here. A value that parses is stored as a
        // double, and otherwise the second argument is used, so v2 falls back to 5.0. When neither
        // parses, as for e, the key is left out entirely.
        Utils.ExtractMetricValue(metrics, (object)"12", (object)"5", "a");
        Utils.ExtractMetricValue(metrics, (object)"n/a", (object)"5", "b");
        Utils.ExtractMetricValue(metrics, "3.5", "7", "c");
        Utils.ExtractMetricValue(metrics, "n/a", "7", "d");
        Utils.ExtractMetricValue(metrics, "n/a", "n/a", "e");
        Utils.ExtractMetricValue(metrics, (object)"v2", (object)"5", "f");

        Assert.Equal(new Dictionary<string, object> { ["a"] = 12.0, ["b"] = 5.0, ["c"] = 3.5, ["d"] = 7.0, ["f"] = 5.0 },
            metrics);
    }

    [Fact]
    public void GetSystemTagsPrefixesVersionKeys()
    {
        var context = new Dictionary<string, object> { ["exchange.version"] = "15.2", ["os"] = "windows" };
        // exchange.version is tagged as version:15.2 and os keeps its own name, while the missing
        // key yields no tag; the order of the keys list is kept.
        Assert.Equal(["version:15.2", "os:windows"], Utils.GetSystemTags(["exchange.version", "os", "missing"], context));
    }

    [Fact]
    public void AddProcessKeepsConfiguredProcessesOnce()
    {
        var context = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            """{"objects":[{"object.name":"java"},{"object.name":"sqlservr|-sMSSQL"}]}""")!.JsonToDictionary();
        var objects = new Dictionary<string, object> { ["objects"] = new List<Dictionary<string, object>>() };

        // Only this call and the last one add an object. The uppercase repeat, the call without a
        // command line and notepad.exe against a context that does not list it all add nothing,
        // while an empty context lets notepad.exe through under its bare name.
        Utils.AddProcess(context, "sqlservr.exe", "sqlservr.exe -sMSSQLSERVER", objects);
        Utils.AddProcess(context, "SQLSERVR.EXE", "sqlservr.exe -sMSSQLSERVER", objects);
        Utils.AddProcess(context, "sqlservr.exe", "", objects);
        Utils.AddProcess(context, "notepad.exe", "", objects);
        Utils.AddProcess([], "notepad.exe", "", objects);

        Assert.Equal(["sqlservr.exe|sqlservr.exe -sMSSQLSERVER", "notepad.exe"],
            ((List<Dictionary<string, object>>)objects["objects"]).Select(o => o["object.name"]));
    }

    [Fact]
    public void SetProcessStatusMetricsReportsMissingObjectsDown()
    {
        var context = new Dictionary<string, object>
        {
            ["objects"] = new List<object>
            {
                new Dictionary<string, object> { ["object.name"] = "svc|run.exe -x" },
                new Dictionary<string, object> { ["object.name"] = "name|command" },
                new Dictionary<string, object> { ["object.name"] = "solo" }
            }
        };
        var found = new Dictionary<string, object>
            { ["system.process.name"] = "run.exe", ["system.process.command"] = "run.exe -x" };
        var down = new List<Dictionary<string, object>>
        {
            new() { ["system.process.name"] = "name", ["status"] = "Down", ["system.process.command"] = "command",
                ["system.process"] = "name|command" },
            new() { ["system.process.name"] = "solo", ["status"] = "Down", ["system.process"] = "solo" }
        };

        var metrics = new Dictionary<string, object>();
        // The running process matches the configured svc|run.exe -x, so its entry is renamed svc
        // and stays first. Every other configured object follows as a Down entry, with name and
        // command split at the pipe and system.process holding the whole configured string.
        Utils.SetProcessStatusMetrics(new Dictionary<string, object> { ["1"] = found }, context, metrics);
        Assert.Equal("svc", found["system.process.name"]);
        Assert.Equal([found, ..down], (List<Dictionary<string, object>>)metrics["system.process"]);

        // With nothing running, the first configured object is reported too, under its full
        // string, before the same Down entries; system.process is replaced, not appended to, so
        // the list holds three entries.
        Utils.SetProcessStatusMetrics([], context, metrics);
        var allDown = (List<Dictionary<string, object>>)metrics["system.process"];
        Assert.Equal("svc|run.exe -x", allDown[0]["system.process"]);
        Assert.Equal(down, allDown.Skip(1));
    }

    [Fact]
    public void RemoveSensitiveFieldsStripsCredentialsFromACopy()
    {
        var profile = new Dictionary<string, object> { ["id"] = 1L, ["username"] = "u", ["password"] = "p" };
        var context = new Dictionary<string, object>
            { ["password"] = "top", ["discovery.credential.profiles"] = new List<object> { profile } };
        // When a profiles list is present, each profile loses username and password in place, but
        // the top-level password is still in the returned map.
        var cleaned = Utils.RemoveSensitiveFields(context);
        Assert.Equal(new Dictionary<string, object> { ["id"] = 1L }, profile);
        Assert.Equal("top", cleaned["password"]);

        var flat = new Dictionary<string, object> { ["username"] = "u", ["password"] = "p", ["port"] = 5985 };
        // Without a profiles list, the top-level credential keys are dropped from the returned map
        // while the input keeps all three entries.
        Assert.Equal(new Dictionary<string, object> { ["port"] = 5985 }, Utils.RemoveSensitiveFields(flat));
        Assert.Equal(3, flat.Count);
    }

    [Fact]
    public void FormatDurationAndFormatTimePluraliseAboveOne()
    {
        // 90061 seconds is 86400 + 3600 + 60 + 1, one of each unit. Units are plural only above
        // one, so zero stays singular. FormatDuration adds a leading space that FormatTime does
        // not.
        Assert.Equal(" 1 day 1 hour 1 minute 1 second", Utils.FormatDuration(90061));
        Assert.Equal(" 2 days 2 hours 2 minutes 2 seconds", Utils.FormatDuration(180122));
        Assert.Equal(" 0 day 0 hour 0 minute 0 second", Utils.FormatDuration(0));
        Assert.Equal("1 day 1 hour 1 minute 1 second", Utils.FormatTime(90061));
        Assert.Equal("0 day 2 hours 0 minute 2 seconds", Utils.FormatTime(7202));
    }

    [Fact]
    public void ValueConversionsFallBackToDefaults()
    {
        var map = new Dictionary<string, object> { ["n"] = 42, ["d"] = "2.5", ["s"] = "x" };
        Assert.True("a".IsNotEmpty());
        Assert.False("".IsNotEmpty());
        Assert.Equal("42", map.GetStringValue("n"));
        Assert.Equal("", map.GetStringValue("missing"));
        Assert.Equal(7L, "7".ToLong());
        Assert.Equal(0L, "x".ToLong());
        Assert.Equal(7, "7".ToInt32());
        Assert.Equal(0, "99999999999".ToInt32());
        Assert.Equal(42L, map.GetLongValue("n"));
        Assert.Equal(0L, map.GetLongValue("missing"));
        Assert.Throws<FormatException>(() => map.GetLongValue("s"));
        Assert.Equal(2.5, "2.5".ToDouble());
        Assert.Equal(0, "x".ToDouble());
        Assert.Equal(2.5, map.GetDoubleValue("d"));
        Assert.Equal(0, map.GetDoubleValue("missing"));
        Assert.Equal(1048576.0, 1.0.MBToBytes());

        var slice = new List<Dictionary<string, object>> { new() { ["k"] = 1 } };
        // GetMapSliceValue hands back the stored list instance itself, and an empty list when the
        // value has another type, like the int under n.
        Assert.Same(slice, new Dictionary<string, object> { ["l"] = slice }.GetMapSliceValue("l"));
        Assert.Empty(map.GetMapSliceValue("n"));
    }

    [Fact]
    public void JsonMapsRoundTrip()
    {
        var json = """{"s":"a b","n":5,"d":1.5,"b":true,"l":[1,"x"],"o":{"k":false}}""";
        var elements = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

        var map = elements.JsonToDictionary();
        // Whole JSON numbers come back as long, arrays as List<object> and nested objects as
        // dictionaries, with booleans kept as bool.
        Assert.Equal(5L, map["n"]);
        Assert.Equal(new List<object> { 1L, "x" }, map["l"]);
        Assert.Equal(false, ((Dictionary<string, object>)map["o"])["k"]);

        // Converting back and serialising reproduces the original JSON text exactly, while a float
        // value makes ObjectToDictionary throw NotSupportedException.
        Assert.Equal(json, JsonSerializer.Serialize(map.ObjectToDictionary()));
        Assert.Throws<NotSupportedException>(() => new Dictionary<string, object> { ["f"] = 1f }.ObjectToDictionary());

        var culture = CultureInfo.CurrentCulture;
        // A culture whose decimal separator is a comma must still yield 1.5 with a point; the
        // saved culture is restored so later tests see the usual one.
        CultureInfo.CurrentCulture = new CultureInfo("en-US") { NumberFormat = { NumberDecimalSeparator = "," } };
        Assert.Equal(json, JsonSerializer.Serialize(map.ObjectToDictionary()));
        CultureInfo.CurrentCulture = culture;
    }

    [Fact]
    public void GetHyperVVMStateNamesTheCode()
    {
        // Code 2 names Running and 32769 names Suspended, while a code with no name gives Unknown.
        Assert.Equal("Running", Utils.GetHyperVVMState(2));
        Assert.Equal("Suspended", Utils.GetHyperVVMState(32769));
        Assert.Equal("Unknown", Utils.GetHyperVVMState(7));
    }

    [Fact]
    public void TextHelpers()
    {
        // # and * become _, slash and backslash become -, and parentheses become square brackets.
        Assert.Equal("a_b-c-d_[e]", Utils.ReplaceSpecialCharacters("a#b/c\\d*(e)"));
        // The expected output shows ~, ^, @, # and $ removed and the ends trimmed, so whitespace
        // alone gives an empty string.
        Assert.Equal("ab c", Utils.NormalizeSeparators(" ~a^@#$b#@# c#@ "));
        Assert.Equal("", Utils.NormalizeSeparators("  "));
        Assert.Equal("x", Utils.Strip(" x\r\n"));
        // SplitN stops after two parts and trims each, so b:c stays whole; Split trims pieces and
        // drops empty or blank ones.
        Assert.Equal(["a", "b:c"], Utils.SplitN("a : b:c", ":", 2));
        Assert.Equal(["a", "b"], Utils.Split("a,, ,b", ","));
    }

    [Fact]
    public void SetExchangeVersionTagsTheFirstVersionToken()
    {
        var metrics = new Dictionary<string, object>();
        // Only the first AdminDisplayVersion line is used, even with a leading newline. Its value
        // becomes exchange.version and the version tag, and the text after Build up to the closing
        // parenthesis becomes the build tag, beside a fixed vendor tag.
        Utils.SetExchangeVersion(metrics,
            ["Name: ex01", "\nAdminDisplayVersion: Version 15.2 (Build 1118.7)", "AdminDisplayVersion: other"]);

        Assert.Equal("Version 15.2 (Build 1118.7)", metrics["exchange.version"]);
        Assert.Equal(new List<string> { "version:Version 15.2 (Build 1118.7)", "vendor:Microsoft Corporation", "build:1118.7" },
            metrics["system.tags"]);
    }

    [Fact]
    public void LoadPluginContextReadsAndDeletesTheFile()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "plugin-contexts")).FullName;
        var file = Path.Combine(folder, "good");
        File.WriteAllText(file, Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"port":5985,"tags":["a"],"x":null}""")));

        // The file holds base64 of UTF-8 JSON. Loading turns numbers into long, arrays into
        // List<object> and null into an empty string.
        var context = Utils.LoadPluginContext("good");

        Assert.Equal(5985L, context["port"]);
        Assert.Equal(new List<object> { "a" }, context["tags"]);
        Assert.Equal("", context["x"]);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void LoadPluginContextThrowsWithTheFailingStage()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "plugin-contexts")).FullName;
        File.WriteAllText(Path.Combine(folder, "bad-base64"), "not base64!");
        File.WriteAllText(Path.Combine(folder, "bad-json"), Convert.ToBase64String("{"u8.ToArray()));

        // Each failure is a plain Exception whose message names the stage: decoding, parsing, or
        // loading a file that does not exist.
        Assert.StartsWith("Unable to decode plugin context",
            Assert.Throws<Exception>(() => Utils.LoadPluginContext("bad-base64")).Message);
        Assert.False(File.Exists(Path.Combine(folder, "bad-base64")));
        Assert.StartsWith("Failed to parse plugin context",
            Assert.Throws<Exception>(() => Utils.LoadPluginContext("bad-json")).Message);
        Assert.StartsWith("Failed to load plugin context",
            Assert.Throws<Exception>(() => Utils.LoadPluginContext("missing")).Message);
    }
}
