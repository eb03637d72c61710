/*
 * Checks how ControlProtocol.Deserialize maps the "type" field of a JSON line to a message class:
 * each listed type yields its own class and keeps the type string, an unlisted type yields null,
 * and a line without a type throws.
 */
using RemoteRadioHost;

namespace HamPalHost.Tests;

public class ControlProtocolTests
{
    [Fact]
    public void Every_command_type_reads_as_its_own_class()
    {
        // Wire type strings paired with the class each must produce; "status" maps to an event
        // class, not a command.
        var types = new Dictionary<string, Type>
        {
            ["ptt"] = typeof(PttCommand), ["freq"] = typeof(FreqCommand), ["scan"] = typeof(ScanCommand),
            ["mode"] = typeof(ModeCommand), ["power"] = typeof(PowerCommand), ["txpower"] = typeof(TxPowerCommand),
            ["squelch"] = typeof(SquelchCommand), ["nb"] = typeof(NbCommand), ["nr"] = typeof(NrCommand),
            ["agc"] = typeof(AgcCommand), ["vfo_swap"] = typeof(VfoSwapCommand), ["memory_recall"] = typeof(MemoryRecallCommand),
            ["vfo_mode"] = typeof(VfoModeCommand), ["atu"] = typeof(AtuCommand), ["tune"] = typeof(TuneCommand),
            ["shift"] = typeof(ShiftCommand), ["ctcss"] = typeof(CtcssCommand), ["cwkey"] = typeof(CwKeyCommand),
            ["cwpaddle"] = typeof(CwPaddleCommand), ["cwpitch"] = typeof(CwPitchCommand), ["cwspeed"] = typeof(CwSpeedCommand),
            ["cwtext"] = typeof(CwTextCommand), ["get_settings"] = typeof(GetSettingsCommand),
            ["set_setting"] = typeof(SetSettingCommand), ["restart"] = typeof(RestartCommand), ["status"] = typeof(StatusEvent),
        };
        foreach (var (type, expected) in types)
        {
            // The $$ raw string makes {{type}} the interpolation and leaves single braces as
            // literal JSON, so each class must read from a line with no field but its type.
            var message = ControlProtocol.Deserialize($$"""{"type":"{{type}}"}""");
            Assert.IsType(expected, message);
            Assert.Equal(type, message!.Type);
        }
    }

    [Fact]
    public void Unknown_type_reads_as_nothing_and_a_line_without_a_type_throws()
    {
        // A "memories" line is absent from the map above, so it reads as null even though it
        // carries other fields.
        Assert.Null(ControlProtocol.Deserialize("""{"type":"memories","presets":[]}"""));
        Assert.Throws<KeyNotFoundException>(() => ControlProtocol.Deserialize("""{"on":true}"""));
    }
}
