// Stand-in for Windows.Storage: how a file is opened (see Windows.Storage.Streams).
namespace Windows.Storage;

public enum FileAccessMode
{
    Read,
    ReadWrite,
}

public enum StorageOpenOptions
{
    None,
    AllowOnlyReaders,
    AllowReadersAndWriters,
}
