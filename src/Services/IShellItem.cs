using System.Runtime.InteropServices;

namespace NiceExplorer.Services;

/// <summary>The shell item COM interface; ShellThumb only casts it to IShellItemImageFactory.</summary>
[ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem { }
