/*
 * Declares the managed side of the Fusion assembly-cache COM API: flag and result enums, the
 * AssemblyInfo and InstallReference layouts, and the IAssemblyCache, IAssemblyEnum and
 * IAssemblyName interfaces. The interfaces are IUnknown-based, so the runtime binds each method by
 * its position in the declaration. The member order, including the Reserved placeholders, must
 * therefore match the native vtables. PreserveSig on every method hands back the raw HRESULT as an
 * int instead of throwing, so each caller has to check it.
 */
using System;
using System.Runtime.InteropServices;

namespace ClassGenUI {

  /// <summary>
  /// Plain values, not [Flags]: Default is 1 and Force is 2.
  /// </summary>
  public enum AssemblyCommitFlags {
    Default=1,
    Force  =2,
  }
  /// <summary>
  /// Outcome written to UninstallAssembly's out parameter. The members count up from Unknown=0, so
  /// Uninstalled is 1 and ReferenceNotFound is 6; reordering them would change what each returned
  /// number means.
  /// </summary>
  public enum AssemblyCacheUninstallDisposition {
    Unknown=0,
    Uninstalled,
    StillInUse,
    AlreadyUninstalled,
    DeletePending,
    HasInstallReference,
    ReferenceNotFound,
  }

  [Flags]
  internal enum AssemblyCacheFlags {
    /// <summary>
    /// Passed as an int in the flags arguments of the cache and enumeration calls.
    /// </summary>
    GAC=2,
  }

  [Flags]
  internal enum AssemblyNameDisplayFlags {
    VERSION               =0x01,
    CULTURE               =0x02,
    PUBLIC_KEY_TOKEN      =0x04,
    PROCESSORARCHITECTURE =0x20,
    RETARGETABLE          =0x80,
    /// <summary>
    /// Combines every bit above: 0x01|0x02|0x04|0x20|0x80 = 0xA7 (167), which asks for the full
    /// display name.
    /// </summary>
    ALL                   = VERSION | CULTURE | PUBLIC_KEY_TOKEN | PROCESSORARCHITECTURE | RETARGETABLE
  }

  internal enum CreateAssemblyNameObjectFlags {
    CANOF_DEFAULT         = 0,
    /// <summary>
    /// Selects parsing the given string as a display name rather than creating an empty name
    /// object.
    /// </summary>
    CANOF_PARSE_DISPLAY_NAME = 1,
  }

  /// <summary>
  /// Sequential layout keeps the fields in the native order; moving or inserting a field would
  /// shift every later offset.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
  internal struct AssemblyInfo {
    public int  cbAssemblyInfo;    // size of this structure for future expansion
    public int  assemblyFlags;
    public long assemblySizeInKB;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string currentAssemblyPath;

    public int  cchBuf;         // size of path buf.
  }

  [ComImport, Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IAssemblyCache {
    /// <summary>
    /// Returns an HRESULT; the disposition explains why an uninstall did or did not happen.
    /// </summary>
    [PreserveSig]
    int UninstallAssembly (int flags,
                           [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
                           InstallReference refData,
                           out AssemblyCacheUninstallDisposition   disposition);

    [PreserveSig]
    int QueryAssemblyInfo (int flags,
                           [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
                           ref AssemblyInfo assemblyInfo);

    /// <summary>
    /// Holds a vtable slot so that the methods after it land at their native positions; it is not
    /// meant to be called.
    /// </summary>
    [PreserveSig]
    int   Reserved (int flags, IntPtr pvReserved, out object ppAsmItem, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName);

    [PreserveSig]
    int   Reserved (out object ppAsmScavenger);

    /// <summary>
    /// Declared after both placeholders because its slot index follows theirs.
    /// </summary>
    [PreserveSig]
    int   InstallAssembly (int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyFilePath, InstallReference refData);
  }

  // Defines an assembly enumerator.
  [ComImport, Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IAssemblyEnum {
    [PreserveSig()]
    int GetNextAssembly(IntPtr pvReserved, out IAssemblyName ppName, int flags);

    [PreserveSig()]
    int Reset();

    [PreserveSig()]
    int Clone(out IAssemblyEnum ppEnum);
  }

  /// <summary>
  /// An assembly's name in the Fusion API; its slots in order, up to GetDisplayName.
  /// </summary>
  [ComImport, Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IAssemblyName {
    /// <summary>
    /// The property is passed as a raw pointer plus byte count, so the caller owns and sizes the
    /// buffer.
    /// </summary>
    [PreserveSig]
    int SetProperty(int propertyId, IntPtr pvProperty, int cbProperty);

    [PreserveSig]
    int GetProperty(int propertyId, IntPtr pvProperty, ref int pcbProperty);

    [PreserveSig]
    int FinalizeName();

    /// <summary>
    /// With a null buffer, pccDisplayName receives the length needed, terminator included.
    /// </summary>
    [PreserveSig]
    int GetDisplayName([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder szDisplayName,
                       ref int pccDisplayName, int displayFlags);
  }

  /// <summary>
  /// The FUSION_INSTALL_REFERENCE layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  internal class InstallReference {
    /// <summary>
    /// Set to the structure's size before the reference is passed to install or uninstall calls.
    /// </summary>
    public int    cbSize;
    public int    flags;
    public Guid   guidScheme;
    public string identifier;
    public string nonCanonicalData;
  }
}
