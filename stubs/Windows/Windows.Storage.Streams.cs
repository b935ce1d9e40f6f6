// Stand-in for Windows.Storage.Streams: a random-access stream over a file, opened and flushed for
// real through a .NET FileStream.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams;

public enum FileOpenDisposition
{
    CreateNew,
}

public interface IRandomAccessStream : IDisposable
{
    IAsyncOperation<bool> FlushAsync();
}

public sealed class FileRandomAccessStream : IRandomAccessStream
{
    private readonly FileStream _file;

    private FileRandomAccessStream(FileStream file) => _file = file;

    /// <summary>
    /// This stub ignores the mode, sharing and disposition arguments and always creates a new,
    /// unshared read-write file.
    /// </summary>
    public static IAsyncOperation<IRandomAccessStream> OpenAsync(string filePath, FileAccessMode accessMode, StorageOpenOptions sharingOptions, FileOpenDisposition openDisposition) =>
        new TaskOperation<IRandomAccessStream, object>(Task.Run<IRandomAccessStream>(() => new FileRandomAccessStream(new FileStream(filePath,
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))));

    public IAsyncOperation<bool> FlushAsync() =>
        new TaskOperation<bool, object>(_file.FlushAsync().ContinueWith(flush => { flush.GetAwaiter().GetResult(); return true; }));

    public void Dispose() => _file.Dispose();
}
