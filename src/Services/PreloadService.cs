namespace Nuages.Services;

public class PreloadService
{
    public bool Enabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
