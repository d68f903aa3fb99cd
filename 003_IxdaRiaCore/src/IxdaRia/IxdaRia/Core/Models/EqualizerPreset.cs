namespace IxdaRia.Core.Models;

/// <summary>
/// Represents an equalizer preset with multiple bands.
/// </summary>
public class EqualizerPreset
{
    /// <summary>
    /// Gets the preset name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the preset description.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Gets the EQ bands.
    /// </summary>
    public IReadOnlyList<EqualizerBand> Bands { get; }

    /// <summary>
    /// Gets whether this is a built-in preset.
    /// </summary>
    public bool IsBuiltIn { get; init; }

    /// <summary>
    /// Gets the preset category.
    /// </summary>
    public PresetCategory Category { get; init; } = PresetCategory.Custom;

    /// <summary>
    /// Gets when the preset was created.
    /// </summary>
    public DateTime CreatedDate { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets when the preset was last modified.
    /// </summary>
    public DateTime? ModifiedDate { get; init; }

    public EqualizerPreset(string name, IReadOnlyList<EqualizerBand> bands, string? description = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Bands = bands ?? throw new ArgumentNullException(nameof(bands));
        Description = description;
    }

    /// <summary>
    /// Creates a custom preset based on this one.
    /// </summary>
    public EqualizerPreset Clone(string newName)
    {
        return new EqualizerPreset(newName, Bands, Description ?? "")
        {
            IsBuiltIn = false,
            Category = Category,
            CreatedDate = DateTime.UtcNow,
            ModifiedDate = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Converts to JSON-serializable format.
    /// </summary>
    public Dictionary<string, object?> ToJson()
    {
        return new Dictionary<string, object?>
        {
            { "name", Name },
            { "description", Description },
            { "bands", Bands.Select(b => new
            {
                freq = b.Frequency,
                gain = b.GainDb,
                q = b.Q,
                type = b.Type.ToString()
            }).ToList() },
            { "is_built_in", IsBuiltIn },
            { "category", Category.ToString() }
        };
    }
}

/// <summary>
/// Preset category classification.
/// </summary>
public enum PresetCategory
{
    Flat,
    Music,
    Gaming,
    Movie,
    Voice,
    Streaming,
    Loudness,
    Custom
}
