namespace IxdaRia.DSP.Utils;

/// <summary>Display texts of the DSP effects.</summary>
public static class Loc
{
    /// <summary>
    /// Keys are matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Effect_SmartVolume"] = "Smart Volume",
        ["Effect_StereoWidener"] = "Stereo Widener",
        ["Effect_VirtualSurround"] = "Virtual Surround",
        ["Effect_VoiceEnhancer"] = "Voice Enhancer"
    };

    /// <summary>Returns the text for <paramref name="key"/>, or the key itself when it has none.</summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
