/*
 * Resolves the directory of the running program's assembly and builds timestamp-named temp file
 * paths. GetTempFilePath joins a name built from the local time to the folder from
 * GetAsciiTempPath. That folder is the OS temp path when it passes a character check. Otherwise it
 * falls back to a folder under the common application data directory, which is created and has its
 * permissions opened on first use.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Velretra.Base;

public class PathProvider : IPathProvider
{
    public string GetAssemblyContainingDirectory()
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly is not null) return Path.GetDirectoryName(entryAssembly.Location);

        // ユニットテストでは Assembly.GetEntryAssembly() が null になるので
        // GetExecutingAssembly()を使ってアセンブリの場所を取得する。
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public string GetTempFilePath(string extension)
    {
        // The name has one-second resolution: 14 digits running from year to second. Extension
        // "png" gives "<14 digits>.png", and a null or whitespace extension leaves no dot. Pass
        // the extension without a leading dot, or the name gets two dots.
        var fileName = DateTime.Now.ToString("yyyyMMddHHmmss");
        if (!string.IsNullOrWhiteSpace(extension)) fileName = $"{fileName}.{extension}";
        return Path.Combine(GetAsciiTempPath(), fileName);
    }

    /// <summary>
    /// 非ASCII(英字以外の)文字が含まれないTempディレクトリを取得します。
    /// 取得したパスは存在している事が保証されます。
    /// </summary>
    private static string GetAsciiTempPath()
    {
        var originalTempPath = Path.GetTempPath();
        // Only letters, digits, colons and backslashes pass. C:\Temp\ is kept, but a temp path
        // containing a space, dot, hyphen or underscore also goes to the fallback.
        var asciiPathChecker = new Regex(@"^[a-zA-Z\d\:\\]+$");
        if (asciiPathChecker.IsMatch(originalTempPath))
        {
            if (!Directory.Exists(originalTempPath)) Directory.CreateDirectory(originalTempPath);
            return originalTempPath;
        }

        //OSのTempが非ASCII(英字以外の文字)を含む場合は代わりのtempディレクトリを用意します。
        var newTempPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        newTempPath = Path.Combine(newTempPath, "Velretra");
        newTempPath = Path.Combine(newTempPath, "Temp");

        // フォルダが未作成の場合は作成して、権限を変更します。
        if (!Directory.Exists(newTempPath))
        {
            // Permissions are set only when this call creates the folder; a folder that already
            // exists keeps its current ACL.
            Directory.CreateDirectory(newTempPath);

            // アプリケーションとは別のセキュリティコンテキストで動くアプリケーションが期待通りに動くように権限を付与する必要があります。
            // 具体的は切り抜きアプリケーションの管理者モードで取得した画像をキャプチャしアップロードした時の挙動です。
            // 切り抜きアプリケーション(管理者権限)->一時保存フォルダ に書き込み->雑多モードウィンドウ(非管理者権限)で読み込み できるようにする必要があります。
            var info = new DirectoryInfo(newTempPath);

            // アプリケーションが管理者権限で動いている場合は下記のパスに書き込まれ読み込めません。
            // newTempPath = C:\ProgramData\Velretra\Temp

            // 編集前のアクセス制御リスト (ACL) を取得します。
            var security = info.GetAccessControl();
            // ユーザーアカウント制御 (UAC) の影響を受けないように共通セキュリティ句別子 (SID) から作成したユーザーすべてを表すァアイデンティティを取得します。
            var everyOneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // セキュリティに読み取りと書き込み(ファイルの作成)の権限規則を追加します。
            security.AddAccessRule(new FileSystemAccessRule(everyOneSid, FileSystemRights.ReadAndExecute | FileSystemRights.Write, AccessControlType.Allow));

            // 編集された ACL をシステムに反映します。
            info.SetAccessControl(security);
        }

        return newTempPath;
    }
}
