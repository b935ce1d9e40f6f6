/*
 * Abstracts lookup of the assembly directory and of temp file paths by extension.
 */
namespace Velretra.Base
{
    /// <summary>
    /// ファイルパス操作を抽象化するインターフェース
    /// </summary>
    public interface IPathProvider
    {
        string GetAssemblyContainingDirectory();
        string GetTempFilePath(string extension);
    }
}
