using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>A preset carries the ten band gains and the pre-gain; filters and limiter stay as set.</summary>
public record EqPreset(string Name, float[] Gains, float PreGainDb = 0);

public class EqPresetService
{
    private const string Key = "eq_custom_presets", ActiveKey = "eq_active_preset";
    private List<EqPreset> _custom = [];
    private bool _loaded;
    private readonly EqStateService _state;

    public EqPresetService(EqStateService state)
    {
        _state = state;
    }

    public static IEnumerable<EqPreset> BuiltIn { get; } =
    [
        new("Flat", new float[10]),
        new("Bass Boost", [6, 5, 4, 2, 0, 0, 0, 0, 0, 0], -3),
        new("Treble Boost", [0, 0, 0, 0, 0, 1, 2, 4, 5, 6], -3),
        new("Vocal", [-2, -2, -1, 0, 2, 4, 4, 2, 0, -1], -2),
        new("Rock", [4, 3, 2, 0, -1, -1, 1, 3, 4, 4], -2),
        new("Electronic", [5, 4, 1, 0, -2, 1, 0, 2, 4, 5], -3),
        new("Acoustic", [3, 2, 2, 1, 1, 1, 2, 3, 2, 1], -2),
        new("Loudness", [5, 4, 1, 0, -1, 0, 0, 1, 4, 5], -3),
    ];

    public IEnumerable<EqPreset> CustomPresets => _custom;
    private string? _active;

    /// <summary>The last applied or saved preset, while the bands still match it.</summary>
    public string? ActivePresetName => BuiltIn.Concat(_custom).FirstOrDefault(p => p.Name == _active) is { } p
        && p.Gains.SequenceEqual(_state.Gains) && p.PreGainDb == _state.PreGainDb ? _active : null;

    /// <summary>Reads once, like EqStateService.Load: several views call it.</summary>
    public void Load()
    {
        if (_loaded) return;
        _loaded = true;
        _custom = Preferences.Default.Get<List<EqPreset>?>(Key, null) ?? [];
        _active = Preferences.Default.Get<string?>(ActiveKey, null);
    }

    public void Apply(EqPreset preset)
    {
        Array.Copy(preset.Gains, _state.Gains, Math.Min(10, preset.Gains.Length));
        _state.PreGainDb = preset.PreGainDb;
        _state.SaveAll();
        SetActive(preset.Name);
        _state.RaiseChanged();
    }

    /// <summary>Stores the current bands under a trimmed name; the same name replaces its preset.</summary>
    public void SaveCustom(string name)
    {
        name = name.Trim();
        if (name.Length == 0 || BuiltIn.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))) return;
        _custom.RemoveAll(p => p.Name == name);
        _custom.Add(new(name, (float[])_state.Gains.Clone(), _state.PreGainDb));
        Preferences.Default.Set(Key, _custom);
        SetActive(name);
    }

    public void DeleteCustom(string name)
    {
        if (_custom.RemoveAll(p => p.Name == name) == 0) return;
        Preferences.Default.Set(Key, _custom);
        if (_active == name) SetActive(null);
    }

    private void SetActive(string? name)
    {
        _active = name;
        Preferences.Default.Set(ActiveKey, name);
    }
}
