/*
 * A named equalizer preset holding its bands, enhancement settings, master gain and metadata.
 * Clone makes an independent user copy, and IsActive is runtime-only state that is never
 * serialized.
 */
using System.Text.Json.Serialization;

namespace IxdaRia.Core.Models;

public class EqualizerPreset
{
    /// <summary>
    /// Ids are GUIDs formatted as 32 hex digits without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom";
    public PresetCategory Category { get; set; } = PresetCategory.Custom;
    public string Description { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }

    public List<EqualizerBand> Bands { get; set; } = [];
    public AudioEnhancementSettings Enhancements { get; set; } = new();

    public float MasterGain { get; set; }
    /// <summary>
    /// Excluded from JSON, so a loaded preset always starts with IsActive false.
    /// </summary>
    [JsonIgnore]
    public bool IsActive { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public string Author { get; set; } = "User";
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// The copy gets a new Id, " (Copy)" appended to its name, IsBuiltIn false and fresh
    /// timestamps. Bands and Enhancements are cloned so that editing the copy leaves the source
    /// untouched, and IsActive is not carried over.
    /// </summary>
    public EqualizerPreset Clone() => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = Name + " (Copy)",
        Category = Category,
        Description = Description,
        IsBuiltIn = false,
        Bands = Bands.Select(b => b.Clone()).ToList(),
        Enhancements = Enhancements.Clone(),
        MasterGain = MasterGain,
        CreatedAt = DateTime.UtcNow,
        ModifiedAt = DateTime.UtcNow,
        Author = Author,
        FormatVersion = FormatVersion
    };
}
