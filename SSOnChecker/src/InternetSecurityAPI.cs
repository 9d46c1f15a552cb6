/*
 * Declares the COM interop surface for the Windows Internet security zone manager. The interface
 * lets callers read and change zone attributes and policies, prompt for or log actions, and
 * enumerate zones. The two enums supply the registry scope and action codes that the methods take
 * as plain uint arguments. ZoneAttributes is the fixed-layout buffer that the zone-attribute
 * methods fill or read. Every method uses PreserveSig, so it returns the HRESULT as an int instead
 * of throwing, and callers must check that value themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Passed, cast to uint, as the urlZoneReg argument to choose which registry hive a policy call
/// reads or writes.
/// </summary>
public enum UrlZoneReg : int
{
    Default = 0,
    LocalMachineKey = 1,
    CurrentUserKey = 2
}

/// <summary>
/// Action identifiers passed as dwAction to GetZoneActionPolicy and SetZoneActionPolicy.
/// </summary>
public enum UrlAction : int
{
    ActiveXScriptletRun = 0x1205, // 4617
    DownloadUnsignedActiveX = 0x1004, // 4100
    UserLogon = 0x00001A00, // 6656
}

[ComImport]
[Guid("79eac9ef-baf9-11ce-8c82-00aa004ba90b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInternetZoneManager
{
    [PreserveSig]
    int GetZoneAttributes(uint dwZone, ref ZoneAttributes pZoneAttributes);

    [PreserveSig]
    int SetZoneAttributes(uint dwZone, ref ZoneAttributes pZoneAttributes);

    [PreserveSig]
    int GetZoneCustomPolicy(uint dwZone, ref Guid guidKey,
        out IntPtr ppPolicy, ref uint pcbPolicy, uint urlZoneReg);

    [PreserveSig]
    int SetZoneCustomPolicy(uint dwZone, ref Guid guidKey,
        IntPtr pPolicy, uint cbPolicy, uint urlZoneReg);

    [PreserveSig]
    int GetZoneActionPolicy(uint dwZone, uint dwAction, IntPtr pPolicy,
        uint cbPolicy, uint urlZoneReg);

    [PreserveSig]
    int SetZoneActionPolicy(uint dwZone, uint dwAction, IntPtr pPolicy,
      uint cbPolicy, uint urlZoneReg);

    [PreserveSig]
    int PromptAction(uint dwAction, HandleRef hwndParent, StringBuilder pwszUrl,
        StringBuilder pwszText, uint dwPromptFlags);

    [PreserveSig]
    int LogAction(uint dwAction, StringBuilder pwszUrl,
        StringBuilder pwszText, uint dwLogFlags);

    /// <summary>
    /// Zone enumeration takes three calls in order: CreateZoneEnumerator returns a handle and a
    /// count, GetZoneAt reads indexes below that count, and DestroyZoneEnumerator releases the
    /// handle.
    /// </summary>
    [PreserveSig]
    int CreateZoneEnumerator(ref uint pdwEnum, ref uint pdwCount, uint dwFlags);

    [PreserveSig]
    int GetZoneAt(uint dwEnum, uint dwIndex, ref uint pdwZone);

    [PreserveSig]
    int DestroyZoneEnumerator(uint dwEnum);

    [PreserveSig]
    int CopyTemplatePoliciesToZone(uint dwTemplate, uint dwZone, uint dwReserved);
}

/// <summary>
/// The fixed-size strings are inlined as Unicode character arrays, which gives the struct the flat
/// layout that native code expects.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ZoneAttributes
{
    public uint Size;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string DisplayName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
    public string Description;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string IconPath;
    public uint TemplateMinLevel;
    public uint TemplateRecommended;
    public uint TemplateCurrentLevel;
    public uint Flags;
}
