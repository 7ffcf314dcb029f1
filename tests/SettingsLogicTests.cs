using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace FmFc.Tests;

public class SettingsLogicTests
{
    [Fact]
    public void Flags_are_on_unless_a_literal_false_is_stored()
    {
        // A leading BOM is skipped; only a JSON false turns a flag off, while the string "false"
        // and 0 leave it on.
        var o = SettingsLogic.ParseOptions("\uFEFF{\"ask_rules\":false,\"preflight\":\"false\",\"feedback_offer\":0}");
        Assert.False(SettingsLogic.FlagOn(o, "ask_rules"));
        Assert.True(SettingsLogic.FlagOn(o, "preflight"));
        Assert.True(SettingsLogic.FlagOn(o, "feedback_offer"));
        // A key that is absent counts as on.
        Assert.True(SettingsLogic.FlagOn(o, "confirm_result"));
        // Anything but an object, including a blank text, parses to null.
        Assert.Null(SettingsLogic.ParseOptions("[1,2]"));
        Assert.Null(SettingsLogic.ParseOptions("\uFEFF  "));
    }

    [Fact]
    public void Saving_one_flag_keeps_the_others_and_a_broken_file_is_kept_as_bad()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fmfc-options-" + System.Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "config", "options.json");
        // The directory does not exist yet, and saving still succeeds.
        Assert.Null(SettingsLogic.SaveFlag(path, "ask_rules", false));
        Assert.Null(SettingsLogic.SaveValue(path, SettingsLogic.ControllerKey, JsonValue.Create("PAD")));
        var o = SettingsLogic.ParseOptions(File.ReadAllText(path));
        Assert.False(SettingsLogic.FlagOn(o, "ask_rules"));
        // The controller value is stored in lower case.
        Assert.Equal("pad", SettingsLogic.ControllerOf(o));
        Assert.False(File.Exists(path + ".tmp"));

        File.WriteAllText(path, "{not json");
        Assert.Null(SettingsLogic.SaveFlag(path, "preflight", false));
        // A file that does not parse is kept as .bad, and a new file holding only the saved flag
        // replaces it; the controller then falls back to auto.
        Assert.Equal("{not json", File.ReadAllText(path + ".bad"));
        o = SettingsLogic.ParseOptions(File.ReadAllText(path));
        Assert.False(SettingsLogic.FlagOn(o, "preflight"));
        Assert.Equal("auto", SettingsLogic.ControllerOf(o));
        Directory.Delete(dir, true);
    }
}
