namespace Nuages.Services;

public class AutoUpdateService
{
    public Task<string?> CheckAndStageAsync() => throw new NotImplementedException();
}
