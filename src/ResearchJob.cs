namespace BoneMenuOrganizer;

/// <summary>
/// One AI research request at a time, running on a worker thread. It keeps running across mode
/// changes until it finishes or is stopped; the main thread collects it with TakeCompleted.
/// </summary>
internal sealed class ResearchJob : IDisposable
{
    private MenuItemInfo[] _items;
    private Task<string> _task;
    private CancellationTokenSource _cancellation;

    /// <summary>True from Start until TakeCompleted has handed the finished request over.</summary>
    internal bool IsRunning => _task is not null;

    internal void Start(MenuItemInfo[] items, Func<MenuItemInfo[], CancellationToken, Task<string>> research)
    {
        if (IsRunning) return;
        _items = items;
        _cancellation = new CancellationTokenSource();
        CancellationToken token = _cancellation.Token;
        _task = Task.Run(() => research(items, token), token);
    }

    internal void Stop() => _cancellation?.Cancel();

    /// <summary>The finished request once, then null until the next Start.</summary>
    internal ResearchCompletion TakeCompleted()
    {
        if (_task is not { IsCompleted: true } task) return null;
        var completion = new ResearchCompletion(_items, task, _cancellation.IsCancellationRequested);
        _task = null;
        _items = null;
        _cancellation.Dispose();
        _cancellation = null;
        return completion;
    }

    public void Dispose()
    {
        _cancellation?.Cancel();
        _task = null;
    }
}
