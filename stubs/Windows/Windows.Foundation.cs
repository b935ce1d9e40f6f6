// Stand-in for Windows.Foundation: the asynchronous operation types the Windows Runtime calls return.
// The stand-in's operations wrap a .NET task, which AsTask (System.WindowsRuntimeSystemExtensions) hands
// back.
using System.Threading.Tasks;

namespace Windows.Foundation;

public interface IAsyncOperation<TResult> { }

public interface IAsyncOperationWithProgress<TResult, TProgress> { }

internal interface ITaskOperation<TResult>
{
    Task<TResult> Task { get; }
}

internal sealed class TaskOperation<TResult, TProgress> : ITaskOperation<TResult>, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
{
    internal TaskOperation(Task<TResult> task) => Task = task;

    public Task<TResult> Task { get; }
}
