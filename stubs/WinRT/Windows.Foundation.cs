// Stand-in for WinRT's Windows.Foundation: the rectangle, event handler and asynchronous
// operation types that the renderer uses, over .NET tasks.
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

/// <summary>A rectangle in device-independent pixels.</summary>
public record struct Rect(double X, double Y, double Width, double Height);

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>Work already started; awaited directly or through AsTask, whose token cancels it.</summary>
public interface IAsyncAction
{
    Task AsTask(CancellationToken cancellationToken = default);

    TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();
}

/// <summary>Work already started that ends with a result.</summary>
public interface IAsyncOperation<TResult>
{
    Task<TResult> AsTask(CancellationToken cancellationToken = default);

    TaskAwaiter<TResult> GetAwaiter() => AsTask().GetAwaiter();
}

/// <summary>Runs the work on the thread pool with its own cancellation, which every AsTask token
/// triggers.</summary>
internal sealed class AsyncWork<TResult> : IAsyncOperation<TResult>, IAsyncAction
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly Task<TResult> _task;

    public AsyncWork(Func<CancellationToken, Task<TResult>> work) => _task = Task.Run(() => work(_cancel.Token));

    public AsyncWork(Func<TResult> work) => _task = Task.Run(work);

    public Task<TResult> AsTask(CancellationToken cancellationToken = default)
    {
        cancellationToken.Register(_cancel.Cancel);
        return _task;
    }

    Task IAsyncAction.AsTask(CancellationToken cancellationToken) => AsTask(cancellationToken);
}
