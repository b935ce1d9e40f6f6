// Stand-in for Windows.Storage: how a file is opened (see Windows.Storage.Streams).
namespace Windows.Storage;

public enum FileAccessMode
{
    ReadWrite,
}

public enum StorageOpenOptions
{
    None,
}
