namespace Nuages.Services;

public record EqPreset(string Name);

public class EqPresetService
{
    public static IEnumerable<EqPreset> BuiltIn => throw new NotImplementedException();
    public IEnumerable<EqPreset> CustomPresets => throw new NotImplementedException();
    public string? ActivePresetName => throw new NotImplementedException();
    public void Load() => throw new NotImplementedException();
    public void Apply(EqPreset preset) => throw new NotImplementedException();
    public void SaveCustom(string name) => throw new NotImplementedException();
    public void DeleteCustom(string name) => throw new NotImplementedException();
}
