/*
 * Supplies licenses to the .NET LicenseManager and keeps licensing state in static fields shared
 * by all instances. The static constructor first checks a salted hash of the public key token of a
 * resolved type's assembly, and it initializes the fields only when that check passes. GetLicense
 * is the entry point. It blocks reentry with isLicensing, then either validates inline or passes
 * the same arguments to a BackgroundWorker, and it reports completion to
 * AppDomainHooks.LicenseCoordinator. EnsureInitialized runs one validation outside any
 * LicenseManager call, and the message helpers fill templates with a directory, the assembly name
 * and a type name.
 */
using System;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Management;
using App.Metadata;
namespace Licensing
{
[DesignTimeVisible(false)]
internal partial class LicenseKeyProvider : LicenseProvider
{
	/// <summary>
	/// GetKeyCode returns this constant, and GetLicense compares the two to choose between the
	/// inline path and the background path.
	/// </summary>
	private const int KeyCode = 1718264361;
	/// <summary>
	/// These equal 1/2^31 and 1/2^32.
	/// </summary>
	private const double RandomScale = 4.656612873077393E-10;
	private const double RandomScaleAlt = 2.3283064365386963E-10;
	private const uint InitialStateB = 842502087U;
	private const uint InitialStateC = 3579807591U;
	private const uint InitialStateD = 273326509U;
	/// <summary>
	/// These are 2^30 and 2^31, each a single bit.
	/// </summary>
	private const uint BitFlag30 = 1073741824U;
	private const uint BitFlag31 = 2147483648U;
	/// <summary>
	/// These have the same values as the Win32 FILE_SHARE_READ and FILE_SHARE_WRITE flags and the
	/// CREATE_NEW through OPEN_ALWAYS creation dispositions used with CreateFile.
	/// </summary>
	private const uint FileShareRead = 1U;
	private const uint FileShareWrite = 2U;
	private const uint CreateNew = 1U;
	private const uint CreateAlways = 2U;
	private const uint OpenExisting = 3U;
	private const uint OpenAlways = 4U;
	/// <summary>
	/// SyncRoot serializes the background and EnsureInitialized validations and the coordinator
	/// notifications that follow them.
	/// </summary>
	internal static object SyncRoot;
	internal static object ContextLock;
	private static SortedList CachedLicenses;
	private static SortedList LicenseKeys;
	/// <summary>
	/// isLicensing stays true while a GetLicense call is under way, so a nested call gets a
	/// PendingLicense instead of validating again.
	/// </summary>
	private static bool isLicensing;
	private static bool isInitialized;
	internal static byte[] PublicKeyBlob;
	private uint rngStateA;
	private uint rngStateB;
	private uint rngStateC;
	private uint rngStateD;
	private uint rngStateE;
	private uint bitMask = 1;
	internal static byte[] LicenseKeyBlob;
	internal static byte[] SecondaryKeyBlob;
	internal static string KeyPrefix;
	internal static string LicenseComment;
	private static System.Timers.Timer refreshTimer;
	private static DateTime lastCheckTime;
	private static byte[] cachedSignature;
	private static bool hasSignature;
	private static string licenseText;
	private static string licenseUrl;
	private static string cachedKey;
	private static string cachedFallbackKey;
	private static string hardwareId;
	private static string defaultOwner;
	private static bool useCache;
	private static bool isValidated;
	private static object valueLock;
	private static bool isCacheEnabled;
	internal static bool IsEnabled;
	internal static int SelectedIndex;
	internal static LicenseKeyProvider.LicenseSource Source;
	private static string licenseKey;
	internal static string Description;
	internal static string ComputedKey;
	private static string extraInfo;
	private static bool isRegistered;
	private static string registeredUser;
	private static bool isTrial;
	private static string productKey;
	private static bool isLocked;
	private static string machineId;
	private static bool isOnline;
	private static Hashtable licenseTable;
	private static string cacheKey;
	private static bool isDirty;
	private static string licenseFile;
	private static bool hasFile;
	private static string fileHash;
	private static bool isHashed;
	private static Hashtable featureTable;
	private static string featureName;
	private static bool isFeatureEnabled;
	private static string featureValue;
	private static bool isNotified;
	[DllImport("user32.dll", EntryPoint = "EnableWindow")]
	internal static extern bool EnableWindow(IntPtr hWnd, bool enable);
	[DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
	public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);
	[DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern bool TerminateProcess(IntPtr h, int c);
	[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
	internal static extern IntPtr GetCurrentProcess();
	/// <summary>
	/// These imports pass file handles as uint, while the second CreateFile overload returns
	/// IntPtr. The two overloads differ only in parameter types, so the argument types at the call
	/// site decide which one binds.
	/// </summary>
	[DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
	private static extern uint GetFileSize(uint hFile, IntPtr lpFileSizeHigh);
	[DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
	private static extern uint ReadFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);
	[DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
	private static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
	[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
	private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
	[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
	private static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
	[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
	private static extern bool CloseHandle(uint hObject);
	[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
	internal static extern int GetAdaptersInfo(IntPtr buffer, ref long lsize);
	[MethodImpl(MethodImplOptions.NoInlining)]
	static LicenseKeyProvider()
	{
		// Hashes the base64 form of the public key token with a fixed salt and compares the result
		// to a stored digest. On a mismatch the loop keeps calling FailIntegrity and never leaves,
		// so none of the assignments below run.
		if (ProtectionRuntime.CryptoHelpers.HashWithSalt(Convert.ToBase64String(Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554443)).Assembly.GetName().GetPublicKeyToken()), "cLoYctOG2") != "9LdsFxJ1oK2n8vjMnC/SLHAm5/ZZGEp8TIxQA//oefc=")
		{
			while (true)
			{
				ProtectionRuntime.CryptoHelpers.FailIntegrity();
			}
		}
		// The runtime finishes the type initializer before any static member is used, so these
		// locks and collections exist before GetLicense or EnsureInitialized can take them.
		SyncRoot = new object();
		ContextLock = new object();
		CachedLicenses = new SortedList();
		LicenseKeys = new SortedList();
		isLicensing = false;
		isInitialized = false;
		PublicKeyBlob = new byte[0];
		// LicenseKeyBlob and SecondaryKeyBlob start with fixed sizes of 32 and 16 bytes, while
		// PublicKeyBlob and cachedSignature start empty.
		LicenseKeyBlob = new byte[32];
		SecondaryKeyBlob = new byte[16];
		KeyPrefix = "";
		LicenseComment = "";
		cachedSignature = new byte[0];
		hasSignature = false;
		licenseText = string.Empty;
		licenseUrl = string.Empty;
		cachedKey = string.Empty;
		cachedFallbackKey = string.Empty;
		useCache = false;
		isValidated = false;
		valueLock = new object();
		isCacheEnabled = false;
		IsEnabled = false;
		// SelectedIndex starts at -1, and Source and licenseKey start as null rather than as empty
		// values.
		SelectedIndex = -1;
		Source = null;
		licenseKey = null;
		Description = "";
		ComputedKey = "";
		extraInfo = "";
		isRegistered = false;
		registeredUser = "";
		isTrial = false;
		productKey = "";
		isLocked = false;
		machineId = "";
		isOnline = false;
		licenseTable = new Hashtable();
		cacheKey = "";
		isDirty = false;
		licenseFile = "";
		hasFile = false;
		fileHash = "";
		isHashed = false;
		featureTable = new Hashtable();
		featureName = "";
		isFeatureEnabled = false;
		featureValue = "";
		isNotified = false;
	}
	private static int GetKeyCode()
	{
		return KeyCode;
	}
	private void GetLicenseInBackground(object c, DoWorkEventArgs d)
	{
		// Unpacks the array in the order GetLicense builds it: context, type, instance,
		// allowExceptions. The unboxing cast on element 3 throws if that element is not a bool.
		object[] array = (object[])d.Argument;
		LicenseContext licenseContext = array[0] as LicenseContext;
		Type t = array[1] as Type;
		object instance = array[2];
		bool flag = (bool)array[3];
		// Holding SyncRoot keeps this run from overlapping EnsureInitialized. The result goes to
		// the completion handler through d.Result.
		lock (LicenseKeyProvider.SyncRoot)
		{
			d.Result = this.ValidateLicense(licenseContext, t, instance, flag, false, false, false, "", "", null, false, false, false);
		}
	}
	private void OnLicenseWorkCompleted(object c, RunWorkerCompletedEventArgs d)
	{
		// Notifying under the same lock keeps this call ordered with the validations that hold
		// SyncRoot.
		lock (LicenseKeyProvider.SyncRoot)
		{
			AppDomainHooks.LicenseCoordinator.OnLicenseChecked();
		}
	}
	public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
	{
		// This is set before the reentry check, so even a nested call records that a license was
		// requested.
		AppDomainHooks.LicenseCoordinator.LicenseRequested = true;
		// A call that arrives while another is still running returns a PendingLicense right away
		// and does no validation.
		if (LicenseKeyProvider.isLicensing)
		{
			return new LicenseKeyProvider.PendingLicense(this, "");
		}
		LicenseKeyProvider.isLicensing = true;
		bool flag = true;
		// Design-time use forces the inline path, so a designer gets the License that
		// ValidateLicense produces rather than a pending one.
		if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
		{
			flag = false;
		}
		License result;
		// The background path returns a PendingLicense at once. Validation then runs on the
		// worker's thread, and the coordinator is notified from OnLicenseWorkCompleted.
		if (GetKeyCode() != KeyCode && flag)
		{
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += new DoWorkEventHandler(this.GetLicenseInBackground);
			backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.OnLicenseWorkCompleted);
			BackgroundWorker worker = backgroundWorker;
			object[] array = new object[4];
			array[0] = context;
			array[1] = type;
			array[2] = instance;
			array[3] = allowExceptions;
			worker.RunWorkerAsync(array);
			return new LicenseKeyProvider.PendingLicense(this, "");
		}
		// The inline path validates on the calling thread, clears the reentry flag and then
		// notifies the coordinator. Clearing the flag before notifying lets later GetLicense calls
		// validate again.
		result = this.ValidateLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
		LicenseKeyProvider.isLicensing = false;
		AppDomainHooks.LicenseCoordinator.OnLicenseChecked();
		return result;
	}
	internal static void EnsureInitialized()
	{
		// The flag is set before validating, so a call that comes back here from inside
		// ValidateLicense does not start a second validation.
		if (!LicenseKeyProvider.isInitialized)
		{
			LicenseKeyProvider.isInitialized = true;
			lock (LicenseKeyProvider.SyncRoot)
			{
				// Validates against the same resolved type whose assembly the static constructor
				// checks. It passes no context, a boxed true as the instance and true for
				// allowExceptions.
				new LicenseKeyProvider().ValidateLicense(null, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554443)), true, true, false, false, false, "", "", null, false, false, false);
				AppDomainHooks.LicenseCoordinator.OnLicenseChecked();
			}
		}
	}
	internal static string GetLicenseErrorMessage(string typeName)
	{
		// The directory comes from GetLicenseDirectory for the current LicenseManager context, so
		// the message follows whichever context is active.
		string directory = LicenseKeyProvider.GetLicenseDirectory(LicenseManager.CurrentContext);
		// Format arguments: {0} is the license directory, {1} is the assembly name, a fixed
		// separator and the type name.
		return string.Format(ProtectionRuntime.CryptoHelpers.DecryptString(0), directory, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554436)).Assembly.GetName().Name + ProtectionRuntime.CryptoHelpers.DecryptString(26) + typeName);
	}
	internal static string GetLicenseWarningMessage(string typeName)
	{
		string directory = LicenseKeyProvider.GetLicenseDirectory(LicenseManager.CurrentContext);
		// Takes the same arguments as GetLicenseErrorMessage but uses a different template string.
		return string.Format(ProtectionRuntime.CryptoHelpers.DecryptString(32), directory, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554436)).Assembly.GetName().Name + ProtectionRuntime.CryptoHelpers.DecryptString(26) + typeName);
	}
	internal static string GetTempLicenseMessage(string typeName)
	{
		// Uses the same template as GetLicenseErrorMessage, with the user's temp folder in place
		// of the license directory.
		return string.Format(ProtectionRuntime.CryptoHelpers.DecryptString(0), System.IO.Path.GetTempPath(), Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554436)).Assembly.GetName().Name + ProtectionRuntime.CryptoHelpers.DecryptString(26) + typeName);
	}
}
}
