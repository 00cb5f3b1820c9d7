namespace Nuages.Services;

public class EqStateService
{
    public static string[] BandNames => throw new NotImplementedException();
    public static string[] FreqLabels => throw new NotImplementedException();
    public event Action? Changed;
    public float[] Gains => throw new NotImplementedException();
    public float PreGainDb { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public float HpfFreq { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public float LpfFreq { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool LimiterEnabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public float LimiterCeilingDb { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public float LimiterRelease { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public float AutoCompDb { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public void Load() => throw new NotImplementedException();
    public void SaveAll() => throw new NotImplementedException();
    public void SaveDebounced() => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
    public object Snapshot() => throw new NotImplementedException();
}
