// Stand-in for the framework's System.WindowsRuntimeSystemExtensions (System.Runtime.WindowsRuntime),
// whose methods are typed against the real Windows Runtime interfaces: turns the stand-in's
// asynchronous operations into tasks.
using System.Threading.Tasks;
using Windows.Foundation;

namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
        ((ITaskOperation<TResult>)source).Task;

    public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) =>
        ((ITaskOperation<TResult>)source).Task;
}
