using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteRadioHost;

// ---------------------------------------------------------------------------
// Messages
// ---------------------------------------------------------------------------

[JsonDerivedType(typeof(PttCommand),           "ptt")]
[JsonDerivedType(typeof(FreqCommand),          "freq")]
[JsonDerivedType(typeof(ScanCommand),          "scan")]
[JsonDerivedType(typeof(ModeCommand),          "mode")]
[JsonDerivedType(typeof(PowerCommand),         "power")]
[JsonDerivedType(typeof(TxPowerCommand),       "txpower")]
[JsonDerivedType(typeof(SquelchCommand),       "squelch")]
[JsonDerivedType(typeof(NbCommand),            "nb")]
[JsonDerivedType(typeof(NrCommand),            "nr")]
[JsonDerivedType(typeof(AgcCommand),           "agc")]
[JsonDerivedType(typeof(VfoSwapCommand),       "vfo_swap")]
[JsonDerivedType(typeof(MemoryRecallCommand),  "memory_recall")]
[JsonDerivedType(typeof(VfoModeCommand),       "vfo_mode")]
[JsonDerivedType(typeof(AtuCommand),           "atu")]
[JsonDerivedType(typeof(TuneCommand),          "tune")]
[JsonDerivedType(typeof(ShiftCommand),         "shift")]
[JsonDerivedType(typeof(CtcssCommand),         "ctcss")]
[JsonDerivedType(typeof(CwKeyCommand),         "cwkey")]
[JsonDerivedType(typeof(CwPaddleCommand),      "cwpaddle")]
[JsonDerivedType(typeof(CwPitchCommand),       "cwpitch")]
[JsonDerivedType(typeof(CwSpeedCommand),       "cwspeed")]
[JsonDerivedType(typeof(CwTextCommand),        "cwtext")]
[JsonDerivedType(typeof(GetSettingsCommand),   "get_settings")]
[JsonDerivedType(typeof(SetSettingCommand),    "set_setting")]
[JsonDerivedType(typeof(RestartCommand),       "restart")]
[JsonDerivedType(typeof(StatusEvent),          "status")]
[JsonDerivedType(typeof(MemoriesEvent),        "memories")]
[JsonDerivedType(typeof(SettingsSnapshotEvent),"settings_snapshot")]
[JsonDerivedType(typeof(ErrorEvent),           "error")]
public abstract class ControlMessage
{
    // Every subclass emits its tag through this property, so each override string must match its
    // JsonDerivedType discriminator and its Deserialize arm exactly, or a round trip lands on the
    // wrong class or is logged as unknown.
    [JsonPropertyName("type")]
    public abstract string Type { get; }
}

/// <summary>
/// PTT on/off.
/// {"type":"ptt","on":true}
/// </summary>
public class PttCommand : ControlMessage
{
    /// <summary>
    /// Get-only, so on input the "type" value is read and discarded; the class chosen by
    /// Deserialize decides the tag.
    /// </summary>
    [JsonPropertyName("type")]
    public override string Type => "ptt";

    [JsonPropertyName("on")]
    public bool On { get; set; }
}

/// <summary>
/// Set VFO frequency in Hz.
/// {"type":"freq","vfo":"A","hz":14195000}
/// {"type":"freq","vfo":"B","hz":7075000}
/// </summary>
public class FreqCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "freq";

    /// <summary>"A" or "B"</summary>
    [JsonPropertyName("vfo")]
    public string Vfo { get; set; } = "A";

    /// <summary>
    /// long, not int, so frequencies above 2147483647 Hz still fit; 14195000 uses about 0.7% of int
    /// range but the limit is never hit here.
    /// </summary>
    [JsonPropertyName("hz")]
    public long Hz { get; set; }
}

/// <summary>
/// Memory scan control.
/// {"type":"scan","on":true}
/// {"type":"scan","on":false}
/// </summary>
public class ScanCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "scan";

    [JsonPropertyName("on")]
    public bool On { get; set; }
}

/// <summary>
/// Select operating mode (e.g. "USB", "LSB", "CW", "FM", "AM").
/// {"type":"mode","mode":"LSB"}
/// </summary>
public class ModeCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "mode";

    /// <summary>"USB" | "LSB" | "CW" | "FM" | "AM" | "DIG"</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "USB";
}

/// <summary>
/// Radio status event pushed from host to web client.
/// {"type":"status","freq_a":14195000,"freq_b":7075000,"tx":false,"mode":"USB","scanning":false}
/// </summary>
public class StatusEvent : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "status";

    [JsonPropertyName("freq_a")]
    public long FreqA { get; set; }

    [JsonPropertyName("freq_b")]
    public long FreqB { get; set; }

    [JsonPropertyName("tx")]
    public bool Tx { get; set; }

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("scanning")]
    public bool Scanning { get; set; }

    [JsonPropertyName("squelch")]
    public int Squelch { get; set; }          // 0–5

    [JsonPropertyName("txpower")]
    public int TxPower { get; set; }          // 0–4

    [JsonPropertyName("radio_on")]
    public bool RadioOn { get; set; }

    [JsonPropertyName("smeter")]
    public int SMeter { get; set; }           // 0–5

    [JsonPropertyName("memory_mode")]
    public bool MemoryMode { get; set; }      // true = working in memory channel mode

    [JsonPropertyName("nb")]
    public bool NoiseBlanker { get; set; }

    [JsonPropertyName("nr")]
    public bool NoiseReduction { get; set; }

    [JsonPropertyName("agc")]
    public int Agc { get; set; }              // 0=OFF, 1=SLOW, 2=MID, 3=FAST

    [JsonPropertyName("shift_dir")]
    public int ShiftDirection { get; set; }   // 0=none, 1=plus, 2=minus

    /// <summary>
    /// Kept as long to match FreqCommand.Hz and ShiftCommand.Offset, so offsets can be added to a
    /// frequency without a cast.
    /// </summary>
    [JsonPropertyName("shift_offset")]
    public long ShiftOffset { get; set; }     // shift offset in Hz (e.g. 600000 for 600 kHz)

    [JsonPropertyName("busy")]
    public bool Busy { get; set; }            // true when S-meter is receiving a signal

    /// <summary>
    /// Sub-audible CTCSS/DCS mode: 0=OFF, 1=TX CTCSS, 2=RX CTCSS, 3=TX&RX CTCSS, 4=TX DCS, 5=RX DCS, 6=TX&RX DCS
    /// </summary>
    [JsonPropertyName("ctcss_mode")]
    public int CtcssMode { get; set; }

    /// <summary>CTCSS tone index (0–49), or 0xFF if not applicable</summary>
    [JsonPropertyName("ctcss_tone")]
    public int CtcssTone { get; set; }

    /// <summary>DCS code index (0–103), or 0xFF if not applicable</summary>
    [JsonPropertyName("dcs_code")]
    public int DcsCode { get; set; }

    /// <summary>ATU (Antenna Tuner) mode: true=ON, false=OFF</summary>
    [JsonPropertyName("atu")]
    public bool Atu { get; set; }
}

/// <summary>
/// {"type":"power","action":"on"}  — radio power: "on" | "off" | "status"
/// </summary>
public class PowerCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "power";

    [JsonPropertyName("action")]
    public string Action { get; set; } = "status";
}

/// <summary>
/// {"type":"txpower","watts":50}  — set TX output power in watts
/// </summary>
public class TxPowerCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "txpower";

    /// <summary>Requested power in watts (5, 10, 25, 50, 100).</summary>
    [JsonPropertyName("watts")]
    public int Watts { get; set; }
}

/// <summary>
/// {"type":"squelch","level":3}  — set squelch level
/// </summary>
public class SquelchCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "squelch";

    /// <summary>Squelch level 0–5 (0=OFF, 5=most restrictive)</summary>
    [JsonPropertyName("level")]
    public int Level { get; set; }
}

/// <summary>
/// {"type":"nb","on":true}  — toggle noise blanker
/// </summary>
public class NbCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "nb";

    [JsonPropertyName("on")]
    public bool On { get; set; }
}

/// <summary>
/// {"type":"nr","on":true}  — toggle noise reduction
/// </summary>
public class NrCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "nr";

    [JsonPropertyName("on")]
    public bool On { get; set; }
}

/// <summary>
/// {"type":"agc","mode":2}  — set AGC mode: 0=OFF, 1=SLOW, 2=MID, 3=FAST
/// </summary>
public class AgcCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "agc";

    /// <summary>
    /// Same 0..3 scale as StatusEvent.Agc.
    /// </summary>
    [JsonPropertyName("mode")]
    public int Mode { get; set; }
}

/// <summary>FT-891 VFO A/B [V/M] button — swap VFO A and B frequencies</summary>
public class VfoSwapCommand : ControlMessage
{
    /// <summary>
    /// Carries no data; only the tag matters.
    /// </summary>
    [JsonPropertyName("type")]
    public override string Type => "vfo_swap";
}

/// <summary>FT-891 MEMO button [▲ MEMO] — load memory channel into VFO A</summary>
public class MemoryRecallCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "memory_recall";

    /// <summary>
    /// Missing "channel" deserializes as 0.
    /// </summary>
    [JsonPropertyName("channel")]
    public int Channel { get; set; }
}

/// <summary>FT-891 V/M\MR button — toggle between VFO mode and specified channel recording mode</summary>
public class VfoModeCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "vfo_mode";
}

/// <summary>FT-891 ATU button [ATU▲] — toggle Automatic Antenna Tuning Unit</summary>
public class AtuCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "atu";

    [JsonPropertyName("on")]
    public bool On { get; set; }
}

/// <summary>
/// {"type":"tune"}  — start antenna tuner button-controlled tuning (operates ATU unit for maximum SWR reduction)
/// </summary>
public class TuneCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "tune";
}

/// <summary>
/// {"type":"shift","direction":1,"offset":600000}  — repeater shift
/// direction: 0=none, 1=plus, 2=minus
/// offset: offset in Hz (e.g. 600000 for 600 kHz)
/// </summary>
public class ShiftCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "shift";

    /// <summary>
    /// Uses the same 0..2 encoding as StatusEvent.ShiftDirection, so a value read from status can
    /// be sent back unchanged.
    /// </summary>
    [JsonPropertyName("direction")]
    public int Direction { get; set; }

    [JsonPropertyName("offset")]
    public long Offset { get; set; }
}

/// <summary>
/// {"type":"ctcss","mode":1,"tone":9}  — sub-audible signaling
/// mode: 0=OFF, 1=TX CTCSS, 2=RX CTCSS, 3=TX&RX CTCSS, 4=TX DCS, 5=RX DCS, 6=TX&RX DCS
/// tone: CTCSS tone index (0–49) or DCS code index (0–103)
/// </summary>
public class CtcssCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "ctcss";

    [JsonPropertyName("mode")]
    public int Mode { get; set; }

    /// <summary>
    /// Whether this is a CTCSS or DCS index depends on Mode: modes 1–3 take 0–49, modes 4–6 take
    /// 0–103; nothing here checks the range.
    /// </summary>
    [JsonPropertyName("tone")]
    public int Tone { get; set; }
}

/// <summary>
/// {"type":"cwkey","down":true}  — key down/up state for straight key
/// </summary>
public class CwKeyCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "cwkey";

    /// <summary>
    /// Each key change is its own message, so a lost "down":false leaves the key held until the
    /// next message.
    /// </summary>
    [JsonPropertyName("down")]
    public bool Down { get; set; }
}

/// <summary>
/// {"type":"cwpaddle","dit":true,"dah":false}  — paddle state for iambic key
/// </summary>
public class CwPaddleCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "cwpaddle";

    /// <summary>
    /// Both flags may be true together, which is how an iambic keyer sees a squeeze.
    /// </summary>
    [JsonPropertyName("dit")]
    public bool Dit { get; set; }

    [JsonPropertyName("dah")]
    public bool Dah { get; set; }
}

/// <summary>
/// {"type":"cwpitch","hz":600}
/// CW key pitch in Hz.
/// </summary>
public class CwPitchCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "cwpitch";

    [JsonPropertyName("hz")]
    public int Hz { get; set; }
}

/// <summary>
/// {"type":"cwspeed","wpm":20}
/// CW keyer speed in WPM.
/// </summary>
public class CwSpeedCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "cwspeed";

    [JsonPropertyName("wpm")]
    public int Wpm { get; set; }
}

/// <summary>
/// {"type":"cwtext","text":"CQ CQ DE N0CALL K"}  — send CW text
/// </summary>
public class CwTextCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "cwtext";

    /// <summary>
    /// Defaults to empty when "text" is absent, so the handler never sees null from a missing
    /// field; an explicit JSON null can still set it to null.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}

/// <summary>
/// {"type":"get_settings"}  — request radio menu settings snapshot
/// </summary>
public class GetSettingsCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "get_settings";
}

/// <summary>
/// {"type":"set_setting","id":"004","value":"1"}  — write one radio menu setting
/// </summary>
public class SetSettingCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "set_setting";

    /// <summary>Menu number, e.g. "004"</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}

/// <summary>
/// {"type":"restart"}  — restart the host process
/// </summary>
public class RestartCommand : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "restart";
}

/// <summary>
/// {"type":"settings_snapshot","settings":[...]}
/// </summary>
public class SettingsSnapshotEvent : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "settings_snapshot";

    /// <summary>
    /// Starts as an empty list so a snapshot with no settings serializes as [] rather than being
    /// dropped by WhenWritingNull.
    /// </summary>
    [JsonPropertyName("settings")]
    public List<RadioSettingDescriptor> Settings { get; set; } = new();
}

/// <summary>
/// One menu of a settings snapshot, with the value the radio answered.
/// </summary>
public class RadioSettingDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("group")]
    public string Group { get; set; } = "";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";

    /// <summary>"raw" | "enum"</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("options")]
    public List<string>? Options { get; set; }

    [JsonPropertyName("hint")]
    public string? Hint { get; set; }

    [JsonPropertyName("min")]
    public int? Min { get; set; }

    [JsonPropertyName("max")]
    public int? Max { get; set; }

    [JsonPropertyName("step")]
    public int? Step { get; set; }

    [JsonPropertyName("read_only")]
    public bool ReadOnly { get; set; }

    /// <summary>True when the radio did not answer this menu.</summary>
    [JsonPropertyName("error")]
    public bool Error { get; set; }
}

/// <summary>
/// {"type":"memories","presets":[...]}  — preset frequency list
/// </summary>
public class MemoriesEvent : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "memories";

    /// <summary>
    /// Same as Settings: empty by default, so "presets" is always written.
    /// </summary>
    [JsonPropertyName("presets")]
    public List<MemoryPreset> Presets { get; set; } = new();
}

/// <summary>
/// {"channel":1,"tag":"CALLING","hz":145500000,"mode":"FM"}  — one memory channel
/// </summary>
public class MemoryPreset
{
    [JsonPropertyName("channel")]
    public int Channel { get; set; }

    [JsonPropertyName("tag")]
    public string Tag { get; set; } = "";

    [JsonPropertyName("hz")]
    public long Hz { get; set; }

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";
}

/// <summary>
/// {"type":"error","message":"..."}  — error shown to the user
/// </summary>
public class ErrorEvent : ControlMessage
{
    [JsonPropertyName("type")]
    public override string Type => "error";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Serialization helper
// ---------------------------------------------------------------------------

public static class ControlProtocol
{
    /// <summary>
    /// CamelCase only affects members without JsonPropertyName; every member shown has one, so the
    /// wire names are the snake_case strings in the attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Passing the runtime type rather than ControlMessage makes the serializer write the
    /// subclass's own members; with the base type only "type" would be written.
    /// </summary>
    public static string Serialize(ControlMessage msg)
        => JsonSerializer.Serialize(msg, msg.GetType(), JsonOpts);

    /// <summary>
    /// Returns null so the switch arm has a value; the caller must treat null as "ignore this
    /// message", not as a parse failure.
    /// </summary>
    private static ControlMessage? LogUnknown(string type, string json)
    {
        // The whole raw message is echoed to the console, so the log size grows with whatever a
        // client sends.
        Console.WriteLine($"[Net] Unknown command type: \"{type}\" — {json}");
        return null;
    }

    public static ControlMessage? Deserialize(string json)
    {
        // JsonDocument.Parse throws JsonException on malformed text, and GetProperty throws
        // KeyNotFoundException when "type" is absent, so callers must catch both; only an
        // unrecognised type string returns null.
        using var doc  = JsonDocument.Parse(json);
        // GetString returns null for a JSON null "type" and throws InvalidOperationException for a
        // number or object, so a null type reaches the default arm and is logged as an empty
        // string.
        var typeStr    = doc.RootElement.GetProperty("type").GetString();

        // Dispatch goes by this switch, not by the JsonDerivedType attributes, so a new command
        // needs an arm here as well; "memories", "settings_snapshot" and "error" have no arm and
        // are logged as unknown if a client sends them.
        return typeStr switch
        {
            "ptt"          => JsonSerializer.Deserialize<PttCommand>(json, JsonOpts),
            "freq"         => JsonSerializer.Deserialize<FreqCommand>(json, JsonOpts),
            "scan"         => JsonSerializer.Deserialize<ScanCommand>(json, JsonOpts),
            "mode"         => JsonSerializer.Deserialize<ModeCommand>(json, JsonOpts),
            "power"        => JsonSerializer.Deserialize<PowerCommand>(json, JsonOpts),
            "txpower"      => JsonSerializer.Deserialize<TxPowerCommand>(json, JsonOpts),
            "squelch"      => JsonSerializer.Deserialize<SquelchCommand>(json, JsonOpts),
            "nb"           => JsonSerializer.Deserialize<NbCommand>(json, JsonOpts),
            "nr"           => JsonSerializer.Deserialize<NrCommand>(json, JsonOpts),
            "agc"          => JsonSerializer.Deserialize<AgcCommand>(json, JsonOpts),
            "vfo_swap"     => JsonSerializer.Deserialize<VfoSwapCommand>(json, JsonOpts),
            "memory_recall"=> JsonSerializer.Deserialize<MemoryRecallCommand>(json, JsonOpts),
            "vfo_mode"     => JsonSerializer.Deserialize<VfoModeCommand>(json, JsonOpts),
            "atu"          => JsonSerializer.Deserialize<AtuCommand>(json, JsonOpts),
            "tune"         => JsonSerializer.Deserialize<TuneCommand>(json, JsonOpts),
            "shift"        => JsonSerializer.Deserialize<ShiftCommand>(json, JsonOpts),
            "ctcss"        => JsonSerializer.Deserialize<CtcssCommand>(json, JsonOpts),
            "cwkey"        => JsonSerializer.Deserialize<CwKeyCommand>(json, JsonOpts),
            "cwpaddle"     => JsonSerializer.Deserialize<CwPaddleCommand>(json, JsonOpts),
            "cwpitch"      => JsonSerializer.Deserialize<CwPitchCommand>(json, JsonOpts),
            "cwspeed"      => JsonSerializer.Deserialize<CwSpeedCommand>(json, JsonOpts),
            "cwtext"       => JsonSerializer.Deserialize<CwTextCommand>(json, JsonOpts),
            "get_settings" => JsonSerializer.Deserialize<GetSettingsCommand>(json, JsonOpts),
            "set_setting"  => JsonSerializer.Deserialize<SetSettingCommand>(json, JsonOpts),
            "restart"      => JsonSerializer.Deserialize<RestartCommand>(json, JsonOpts),
            "status"       => JsonSerializer.Deserialize<StatusEvent>(json, JsonOpts),
            _              => LogUnknown(typeStr ?? "", json),
        };
    }
}
