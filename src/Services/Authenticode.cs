using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace NiceExplorer.Services;

/// <summary>
/// Offline Authenticode signature check via WinVerifyTrust (no revocation checks, so
/// no network calls). When the file carries no embedded signature, the Windows
/// catalogs (CryptCAT*) are tried as well, since many system files are signed there.
/// Blocking: call it on a background thread.
/// </summary>
public static class Authenticode
{
	// WINTRUST constants.
	private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
	private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
	private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
	private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);

	[DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
	private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext2", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptCATAdminAcquireContext2(out nint hCatAdmin, nint pgSubsystem,
		string pwszHashAlgorithm, nint pStrongHashPolicy, uint flags);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATAdminCalcHashFromFileHandle2", SetLastError = true)]
	private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, nint hFile,
		ref uint pcbHash, byte[]? pbHash, uint flags);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATAdminEnumCatalogFromHash", SetLastError = true)]
	private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] pbHash,
		uint cbHash, uint flags, ref nint phPrevCatInfo);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATCatalogInfoFromContext", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CATALOG_INFO psCatInfo, uint flags);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext", SetLastError = true)]
	private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint flags);

	[DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext", SetLastError = true)]
	private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint flags);

	// Unicode: the catalog file path is a wide-character buffer.
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct CATALOG_INFO
	{
		public uint cbStruct;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string wszCatalogFile;
	}

	private struct WINTRUST_CATALOG_INFO
	{
		public uint cbStruct;
		public uint dwCatalogVersion;
		public nint pcwszCatalogFilePath;
		public nint pcwszMemberTag;
		public nint pcwszMemberFilePath;
		public nint hMemberFile;
		public nint pbCalculatedFileHash;
		public uint cbCalculatedFileHash;
		public nint pcCatalogContext;
		public nint hCatAdmin;
	}

	private struct WINTRUST_DATA
	{
		public uint cbStruct;
		public nint pPolicyCallbackData;
		public nint pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public nint pUnion;
		public uint dwStateAction;
		public nint hWVTStateData;
		public nint pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public nint pSignatureSettings;
	}

	private struct WINTRUST_FILE_INFO
	{
		public uint cbStruct;
		public nint pcwszFilePath;
		public nint hFile;
		public nint pgKnownSubject;
	}

	// WINTRUST_ACTION_GENERIC_VERIFY_V2.
	private static Guid GenericVerify = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	private static WINTRUST_DATA NewData(uint unionChoice, nint union) => new WINTRUST_DATA
	{
		cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
		dwUIChoice = 2,                 // WTD_UI_NONE
		fdwRevocationChecks = 0,        // WTD_REVOKE_NONE: avoids slow network calls
		dwUnionChoice = unionChoice,    // WTD_CHOICE_FILE / WTD_CHOICE_CATALOG
		pUnion = union,
		dwStateAction = 0,              // ignore
		dwProvFlags = 0x00001010,       // WTD_REVOCATION_CHECK_NONE (0x10) | WTD_CACHE_ONLY_URL_RETRIEVAL (0x1000)
	};

	/// <summary>
	/// Valid ("the signature is valid", with the signer's name) / NotSigned / HashMismatch /
	/// NotTrusted ("signature present but not verifiable", with the holder's name) / Error.
	/// </summary>
	public static (string Status, string SignerName) Check(string path)
	{
		try
		{
			var hr = VerifyEmbedded(path);
			// A zero HRESULT is the only value WinVerifyTrust treats as a trusted signature; any
			// other code falls through to the checks below.
			if (hr == 0) return ("Valid", SignerName(path));
			// These three codes mean no usable embedded signature was found, so only these send
			// the file on to the catalog lookup; every other failure reports the embedded
			// signature as it stands.
			if (hr is TRUST_E_NOSIGNATURE or TRUST_E_PROVIDER_UNKNOWN or TRUST_E_SUBJECT_FORM_UNKNOWN)
				// No embedded signature: the file may still be signed through a Windows catalog.
				return VerifyCatalog(path)
					? ("Valid", "catalogo di Windows (Microsoft)")
					: ("NotSigned", "");
			// A bad digest means the file was changed after signing, so it gets its own status;
			// every other failure counts as present but not trusted, and the signer name is still
			// read for display.
			return (hr == TRUST_E_BAD_DIGEST ? "HashMismatch" : "NotTrusted", SignerName(path));
		}
		catch
		{
			// Any exception, from P/Invoke, file access or marshalling, becomes "Error" so a
			// caller on a background thread never has to catch.
			return ("Error", "");
		}
	}

	private static int VerifyEmbedded(string path)
	{
		// The path and the WINTRUST_FILE_INFO block live in unmanaged memory; the finally block
		// frees both whatever WinVerifyTrust returns.
		var pPath = Marshal.StringToHGlobalUni(path);
		// WINTRUST_FILE_INFO in unmanaged memory, referenced by the union pointer.
		var fi = new WINTRUST_FILE_INFO
		{
			cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
			pcwszFilePath = pPath,
		};
		var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
		try
		{
			// false for fDeleteOld: the block was just allocated and holds no earlier structure to
			// release.
			Marshal.StructureToPtr(fi, pInfo, false);
			var data = NewData(1 /*WTD_CHOICE_FILE*/, pInfo);
			return WinVerifyTrust(IntPtr.Zero, ref GenericVerify, ref data);
		}
		finally
		{
			Marshal.FreeHGlobal(pInfo);
			Marshal.FreeHGlobal(pPath);
		}
	}

	// Catalog check: SHA-256 catalogs are tried first, then SHA-1 for older files.
	private static bool VerifyCatalog(string path)
	{
		// Sharing read, write and delete lets the hash be computed while other processes hold the
		// file open; the same handle is passed to WinVerifyTrust below, so the stream must outlive
		// both calls.
		using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
		foreach (var algo in new[] { "SHA256", "SHA1" })
		{
			// If a hash algorithm cannot be acquired, that algorithm is skipped and the next one
			// is tried; if none works the result is false.
			if (!CryptCATAdminAcquireContext2(out var catAdmin, IntPtr.Zero, algo, IntPtr.Zero, 0)) continue;
			try
			{
				uint size = 0;
				var handle = fs.SafeFileHandle.DangerousGetHandle();
				// First call without a buffer: returns the required hash size.
				CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref size, null, 0);
				// A zero size means the first call could not hash the file at all, so this
				// algorithm is abandoned.
				if (size == 0) continue;
				var hash = new byte[size];
				if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref size, hash, 0)) continue;

				// catInfoPrev stays zero, so only the first catalog holding this hash is checked.
				nint catInfoPrev = IntPtr.Zero, catInfo = IntPtr.Zero;
				catInfo = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, size, 0, ref catInfoPrev);
				if (catInfo == IntPtr.Zero) continue;
				try
				{
					// cbStruct + wszCatalogFile: 4 + 520 bytes.
					var si = new CATALOG_INFO
					{
						cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>(),
						wszCatalogFile = "",
					};
					// continue inside the inner try still runs both finally blocks, so the catalog
					// context and the admin context are released on every path.
					if (!CryptCATCatalogInfoFromContext(catInfo, ref si, 0)) continue;

					var pHash = Marshal.AllocHGlobal((int)size);
					Marshal.Copy(hash, 0, pHash, (int)size);
					var pCat = Marshal.StringToHGlobalUni(si.wszCatalogFile);
					// The member tag is the uppercase hex of the same hash the catalog was looked
					// up with; a 32-byte SHA-256 hash gives a 64-character tag.
					var pTag = Marshal.StringToHGlobalUni(Convert.ToHexString(hash));   // member tag: the hash in hex
					var pFile = Marshal.StringToHGlobalUni(path);
					var catData = new WINTRUST_CATALOG_INFO
					{
						cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
						pcwszCatalogFilePath = pCat,
						pcwszMemberTag = pTag,
						pcwszMemberFilePath = pFile,
						hMemberFile = handle,
						pbCalculatedFileHash = pHash,
						cbCalculatedFileHash = size,
						hCatAdmin = catAdmin,
					};
					var pCatData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
					try
					{
						Marshal.StructureToPtr(catData, pCatData, false);
						var data = NewData(2 /*WTD_CHOICE_CATALOG*/, pCatData);
						// Returning from here still frees the five unmanaged buffers and releases
						// both contexts, because the finally blocks run in nesting order.
						if (WinVerifyTrust(IntPtr.Zero, ref GenericVerify, ref data) == 0) return true;
					}
					finally
					{
						Marshal.FreeHGlobal(pCatData);
						Marshal.FreeHGlobal(pFile);
						Marshal.FreeHGlobal(pTag);
						Marshal.FreeHGlobal(pCat);
						Marshal.FreeHGlobal(pHash);
					}
				}
				finally
				{
					CryptCATAdminReleaseCatalogContext(catAdmin, catInfo, 0);
				}
			}
			finally
			{
				CryptCATAdminReleaseContext(catAdmin, 0);
			}
		}
		return false;
	}

	/// <summary>Name of the signer's certificate (best effort, empty on failure).</summary>
	private static string SignerName(string path)
	{
		try
		{
			// CreateFromSignedFile reads only the embedded signature, so files signed only through
			// a catalog give an empty name here.
			using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
			// SimpleName without the issuer flag gives the subject name, usually its CN.
			return cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
		}
		catch
		{
			return "";
		}
	}
}
