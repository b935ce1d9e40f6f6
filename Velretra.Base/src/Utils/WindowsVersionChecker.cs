/*
 * Answers Windows version questions in two ways. Service pack, major/minor and build checks read
 * an OperatingSystem value given to the constructor. Product type comes from the running system
 * through GetVersionEx followed by GetProductInfo. IsNEdition() chains that native lookup into
 * IsNEdition(int), a pure match against the N-edition product-type constants. Most members are
 * virtual and can be overridden by a subclass.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace Velretra.Base.Utils;

public class WindowsVersionChecker
{
    // Product Types - https://msdn.microsoft.com/en-us/library/windows/desktop/ms724833%28v=vs.85%29.aspx
    private const int ProductBusinessN = 0x00000010;
    private const int ProductCoreN = 0x00000062;
    private const int ProductEducationN = 0x0000007A;
    private const int ProductEnterpriseN = 0x0000001B;
    private const int ProductEnterpriseNEvaluation = 0x00000054;
    private const int ProductEnterpriseSN = 0x0000007E;
    private const int ProductEnterpriseSNEvaluation = 0x00000082;
    private const int ProductHomeBasicN = 0x00000005;
    private const int ProductHomePremiumN = 0x0000001A;
    private const int ProductProfessionalN = 0x00000031;
    private const int ProductStarterN = 0x0000002F;
    private const int ProductUltimateN = 0x0000001C;

    /// <summary>
    /// Read by every check except the product-type lookups, which ignore it.
    /// </summary>
    private readonly OperatingSystem _osVersion;

    /// <summary>
    /// 実行環境の OS バージョンから動作を判定するクラス
    /// </summary>
    public WindowsVersionChecker()
        : this(Environment.OSVersion)
    {
    }

    /// <param name="osVersion">テストを用意するためにバージョンを直接取得する</param>
    public WindowsVersionChecker(OperatingSystem osVersion)
    {
        _osVersion = osVersion;
    }

    /// <summary>
    /// 現在適用されている Windows Update Service Pack のバージョンを取得
    /// </summary>
    public virtual int? GetServicePackVersion()
    {
        //例) "Service Pack 1" or "SP1"

        var servicePack = _osVersion.ServicePack
            .Replace("Service Pack ", string.Empty)
            .Replace("SP", string.Empty)
            .Trim();

        // "Service Pack 1" becomes "1" and returns 1, and "SP2" returns 2. Text that does not
        // reduce to a whole number returns null instead of throwing.
        return int.TryParse(servicePack, out var result) ? result : (int?)null;
    }

    public virtual bool IsWin10OrLater()
    {
        var osVersion = _osVersion.Version;
        return osVersion.Major >= 10;
    }

    /// <summary>
    /// These three need major 6 with an exact minor. 6.3 matches only IsWin81, 6.2 only IsWin8 and
    /// 6.1 only IsWin7, and any version 10 or above matches none.
    /// </summary>
    public virtual bool IsWin81()
    {
        var osVersion = _osVersion.Version;
        return osVersion.Major == 6 && osVersion.Minor == 3;
    }

    public virtual bool IsWin8()
    {
        var osVersion = _osVersion.Version;
        return osVersion.Major == 6 && osVersion.Minor == 2;
    }

    public virtual bool IsWin7()
    {
        var osVersion = _osVersion.Version;
        return osVersion.Major == 6 && osVersion.Minor == 1;
    }

    public virtual int GetBuildNumber()
    {
        return _osVersion.Version.Build;
    }

    /// <summary>
    /// Not virtual, and it passes native version numbers, not the injected ones. Either native call
    /// failing surfaces as Win32Exception with the last Win32 error code.
    /// </summary>
    public int GetProductType()
    {
        var osVersionInfo = GetVersionEx();

        return GetProductInfo((int)osVersionInfo.dwMajorVersion,
            (int)osVersionInfo.dwMinorVersion,
            osVersionInfo.wServicePackMajor,
            osVersionInfo.wServicePackMinor);
    }

    /// <summary>
    /// N版かどうかを判定する
    /// N版とは
    /// 欧州独禁法に対応するため、ユーザーによって Windows Media Player、Skype for Consumer、Xbox Live Gaming のいずれにもアクセスしたくないと思われるPCに搭載する Windows 10 専用OS。
    /// Media Playerや動画コーデックなどキャプチャに必要なプログラムが入っていないため、動画キャプチャが動かない。
    /// </summary>
    public virtual bool IsNEdition()
    {
        // Both native calls run on every call; nothing is cached.
        return IsNEdition(GetProductType());
    }

    /// <summary>
    /// N版かどうかを判定する
    /// </summary>
    public bool IsNEdition(int productType)
    {
        // True only for the twelve N-edition constants above; every other value returns false.
        switch (productType)
        {
            case ProductBusinessN:
            case ProductCoreN:
            case ProductEducationN:
            case ProductEnterpriseN:
            case ProductEnterpriseNEvaluation:
            case ProductEnterpriseSN:
            case ProductEnterpriseSNEvaluation:
            case ProductHomeBasicN:
            case ProductHomePremiumN:
            case ProductProfessionalN:
            case ProductStarterN:
            case ProductUltimateN:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Sequential layout matching the extended native version-info structure: five 32-bit fields, a
    /// 128-character buffer, three 16-bit fields and two bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [SuppressMessage("StyleCopPlus.StyleCopPlusRules", "SP2116:NoPublicPropertiesOrFieldsInStructs")]
    internal struct Osversioninfo
    {
        /// <summary>
        /// Must hold the structure's own size before the call, because GetVersionEx reads it to
        /// tell which layout it was given.
        /// </summary>
        public uint dwOsVersionInfoSize;

        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCsdVersion;

        public short wServicePackMajor;
        public short wServicePackMinor;
        public short wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a false return happened.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool GetVersionEx(ref Osversioninfo osvi);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetProductInfo(
            int dwOsMajorVersion, int dwOsMinorVersion,
            int dwSpMajorVersion, int dwSpMinorVersion,
            out int pdwReturnedProductType);
    }

    private Osversioninfo GetVersionEx()
    {
        // Only the size field is set here; the native call fills the rest.
        var osVersionInfo = new Osversioninfo
        {
            dwOsVersionInfoSize = (uint)Marshal.SizeOf(typeof(Osversioninfo))
        };

        if (!NativeMethods.GetVersionEx(ref osVersionInfo))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return osVersionInfo;
    }

    private int GetProductInfo(int dwOsMajorVersion, int dwOsMinorVersion,
        int dwSpMajorVersion, int dwSpMinorVersion)
    {
        // The product type arrives through the out parameter and is returned only when the call
        // reports success.
        if (!NativeMethods.GetProductInfo(dwOsMajorVersion, dwOsMinorVersion,
            dwSpMajorVersion, dwSpMinorVersion, out var productType))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return productType;
    }
}
