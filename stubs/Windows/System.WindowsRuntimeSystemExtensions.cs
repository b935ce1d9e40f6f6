// Stand-in for the framework's System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime),
// whose methods are typed against the real Windows Runtime interfaces: turns the stand-in's
// asynchronous operations and actions into tasks, and lets operations be awaited.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
        ((ITaskOperation<TResult>)source).Task;

    public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) =>
        ((ITaskOperation<TResult>)source).Task;

    public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source) =>
        ((TaskAction<TProgress>)source).Task;

    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) =>
        source.AsTask().GetAwaiter();
}
