using System;
using System.IO;
using Velretra.Base.Exceptions;

namespace Velretra.Base.Setting.Store;

/// <summary>
/// Keeps the VelretraId in a text file, by default under %APPDATA%\Velretra. Any I/O failure is
/// reported as a VelretraIdStoreException.
/// </summary>
internal class FileStore
{
    private readonly string _relativePath;
    private readonly string _saveDirectory;

    public FileStore(string relativePath, string baseDir)
    {
        _relativePath = relativePath;
        _saveDirectory = baseDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velretra");
    }

    private string FilePath => Path.Combine(_saveDirectory, _relativePath);

    /// <summary>
    /// Returns defaultValue when the file is missing or holds only whitespace.
    /// </summary>
    public string LoadVelretraId(string defaultValue)
    {
        try
        {
            if (!File.Exists(FilePath)) return defaultValue;
            var id = File.ReadAllText(FilePath).Trim();
            return id.Length == 0 ? defaultValue : id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new VelretraIdStoreException("load", _relativePath, _saveDirectory, e);
        }
    }

    public void StoreVelretraId(string velretraId)
    {
        try
        {
            Directory.CreateDirectory(_saveDirectory);
            File.WriteAllText(FilePath, velretraId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new VelretraIdStoreException("save", _relativePath, _saveDirectory, e);
        }
    }

    public void DeleteVelretraId()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new VelretraIdStoreException("delete", _relativePath, _saveDirectory, e);
        }
    }
}
