namespace ForeverScout;

// SKELETON: to be written.
public sealed class SyncCoordinator(Func<IReadOnlyList<string>> files, Func<CancellationToken, Task> sync) : IDisposable
{
    public void Notify() => throw new NotImplementedException();
    public void Watch(string? accountDir) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
