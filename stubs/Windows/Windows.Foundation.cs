// Stand-in for Windows.Foundation: the asynchronous operation types the Windows Runtime calls return,
// the event handler and rectangle types. The stand-in's operations and actions wrap a .NET task, which
// AsTask and GetAwaiter (System.WindowsRuntimeSystemExtensions) hand back.
using System.Threading.Tasks;

namespace Windows.Foundation;

public interface IAsyncOperation<TResult> { }

public interface IAsyncOperationWithProgress<TResult, TProgress> { }

public interface IAsyncActionWithProgress<TProgress> { }

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

public readonly struct Rect(double x, double y, double width, double height)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Width { get; } = width;
    public double Height { get; } = height;
}

internal interface ITaskOperation<TResult>
{
    Task<TResult> Task { get; }
}

internal sealed class TaskOperation<TResult, TProgress> : ITaskOperation<TResult>, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
{
    internal TaskOperation(Task<TResult> task) => Task = task;

    public Task<TResult> Task { get; }
}

internal sealed class TaskAction<TProgress>(Task task) : IAsyncActionWithProgress<TProgress>
{
    public Task Task { get; } = task;
}
