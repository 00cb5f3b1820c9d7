using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// 10-band EQ plus filters and limiter, persisted in Preferences. Snapshot() is what the web
/// player's applyEq takes.
/// </summary>
public class EqStateService
{
    public static string[] BandNames { get; } =
        ["Sub", "Bass", "Punch", "Warmth", "Body", "Mid", "Presence", "Clarity", "Brilliance", "Air"];
    public static string[] FreqLabels { get; } =
        ["32", "64", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];

    private const string Key = "eq_state";
    private bool _loaded;
    private Timer? _saveTimer;

    public event Action? Changed;
    public float[] Gains { get; private set; } = new float[10];
    public float PreGainDb { get; set; }
    public float HpfFreq { get; set; } = 20;
    public float LpfFreq { get; set; } = 20000;
    public bool LimiterEnabled { get; set; }
    public float LimiterCeilingDb { get; set; } = -1;
    public float LimiterRelease { get; set; } = 0.25f;
    public float AutoCompDb { get; set; }

    private record Saved(float[] Gains, float PreGainDb, float HpfFreq, float LpfFreq, bool LimiterEnabled,
        float LimiterCeilingDb, float LimiterRelease, float AutoCompDb);

    /// <summary>
    /// Reads once: the player bar and the /eq page both call it, and a second read would drop a
    /// change still waiting in SaveDebounced.
    /// </summary>
    public void Load()
    {
        if (_loaded) return;
        _loaded = true;
        if (Preferences.Default.Get<Saved?>(Key, null) is not { } s) return;
        if (s.Gains?.Length == 10) Gains = s.Gains;
        (PreGainDb, HpfFreq, LpfFreq, LimiterEnabled, LimiterCeilingDb, LimiterRelease, AutoCompDb) =
            (s.PreGainDb, s.HpfFreq, s.LpfFreq, s.LimiterEnabled, s.LimiterCeilingDb, s.LimiterRelease, s.AutoCompDb);
    }

    public void SaveAll()
    {
        _saveTimer?.Dispose();
        _saveTimer = null;
        Preferences.Default.Set(Key, new Saved((float[])Gains.Clone(), PreGainDb, HpfFreq, LpfFreq, LimiterEnabled,
            LimiterCeilingDb, LimiterRelease, AutoCompDb));
    }

    /// <summary>Sliders fire on every step of a drag; one write half a second after the last.</summary>
    public void SaveDebounced()
    {
        _saveTimer?.Dispose();
        _saveTimer = new Timer(_ => SaveAll(), null, 500, Timeout.Infinite);
    }

    public void Reset()
    {
        var d = new EqStateService();
        Gains = d.Gains;
        (PreGainDb, HpfFreq, LpfFreq, LimiterEnabled, LimiterCeilingDb, LimiterRelease, AutoCompDb) =
            (d.PreGainDb, d.HpfFreq, d.LpfFreq, d.LimiterEnabled, d.LimiterCeilingDb, d.LimiterRelease, d.AutoCompDb);
        SaveAll();
        Changed?.Invoke();
    }

    public object Snapshot() => new
    {
        gains = (float[])Gains.Clone(), preGainDb = PreGainDb, hpfFreq = HpfFreq, lpfFreq = LpfFreq,
        limiterEnabled = LimiterEnabled, limiterCeilingDb = LimiterCeilingDb, limiterRelease = LimiterRelease,
        autoCompDb = AutoCompDb,
    };

    /// <summary>Lets EqPresetService announce a preset it wrote into this state.</summary>
    internal void RaiseChanged() => Changed?.Invoke();
}
