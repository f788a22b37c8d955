/*
 * Connects native C++ callers to managed logging, usage statistics and module load and unload
 * bookkeeping. Native code passes pointers to 8-byte slots that hold a GCHandle value. The Alloc,
 * Set, Get and Free helpers fill, retarget, read and release those slots, so a slot must be
 * allocated before it is set or read, and must not be read after it is freed. The logging and
 * usage methods copy ATL string buffers into managed strings and pass them to the log4net wrapper
 * or the usage statistics class. Load failures keep their latest message in such a slot and are
 * thrown as ModuleLoadException, while a shared domain count, an exit flag and a reference-counted
 * at-exit lock decide when exit callbacks and cleanup run. Defining TRACE keeps the
 * Trace.WriteLine warnings compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1 {
	/// <summary>
	/// OnDomainUnload swaps this to 1 with Interlocked.Exchange, so only the first unload event
	/// after a reset runs the exit callback. ResetExitFlag puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitFlag;
	/// <summary>
	/// ResetLoadProgress sets this back to b.Progress.NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress LoadProgress;
	/// <summary>
	/// ResetUnloadProgress sets this back to b.Progress.NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress UnloadProgress;
	/// <summary>
	/// OnDomainUnload does nothing while this is 0, and ResetUnloadRegistration sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int HandlerRegistered;
	/// <summary>
	/// ResetUnloadingFlag clears this to false.
	/// </summary>
	[FixedAddressValueType]
	internal static bool IsUnloading;
	/// <summary>
	/// ResetStartupProgress sets this back to b.Progress.NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress StartupProgress;
	/// <summary>
	/// ResetShutdownProgress sets this back to b.Progress.NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress ShutdownProgress;
	/// <summary>
	/// Set equal to the begin pointer by _initatexit_app_domain, so a freshly set-up list holds no
	/// entries.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;
	/// <summary>
	/// Raw GCHandle value for the at-exit lock state object. Null means no handle, and
	/// GetStateObject then returns null. SetStateObject clears it before storing a new object.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* StateHandle;
	/// <summary>
	/// Reference count for the at-exit lock. AddAtExitLockRef raises it, and RemoveAtExitLockRef
	/// destroys the lock when it drops to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int LockDepth;
	/// <summary>
	/// Capacity of the app-domain exit list in entries, set to 32 when its 256-byte buffer is
	/// allocated.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;
	/// <summary>
	/// Start of the app-domain exit list, stored in the encoded form returned by EncodePointer.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;
	/// <summary>
	/// Kernel32 import that reverses EncodePointer, which turns the encoded exit-list pointers back
	/// into usable addresses.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* DecodePointer(void* _Ptr);
	/// <summary>
	/// Kernel32 import applied to each freshly allocated exit-list buffer before its address is
	/// stored.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* EncodePointer(void* _Ptr);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.AtlBlockE8* AtlStringFromChars(
		ATL.AtlBlockE8* target,
		char* text
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.IAtlStringMgr* AfxGetStringManager();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.AtlBlockF8* AtlStringWithManager(
		ATL.AtlBlockF8* target,
		ATL.IAtlStringMgr* manager
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void SetNativeFlag(
		[MarshalAs(UnmanagedType.U1)] bool value
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ScopedTraceDestroy(
		BelsaTra.BaseServices.DebugUtils.ScopedTrace* trace
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe BelsaTra.BaseServices.DebugUtils.ScopedTrace* ScopedTraceCreate(
		BelsaTra.BaseServices.DebugUtils.ScopedTrace* trace,
		ATL.AtlBlockE8* name
	);

	/// <summary>
	/// ReleaseLogHandle calls this with size 8 to release an 8-byte Log.Impl block.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(
		void* pointer,
		ulong size
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(
		ulong size
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool QueryNativeFlag();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void AtlStringDestroy(
		ATL.AtlBlockE8* target
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void AtlStringBaseDestroy(
		ATL.AtlBlockF8* target
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.AtlBlockE8* AtlStringInit(
		ATL.AtlBlockE8* target,
		char* text
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.AtlBlockE8* AtlStringInit(
		ATL.AtlBlockE8* target
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void SizedFree(
		void* pointer,
		ulong size
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_destroy(
		__std_exception_data* data
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_copy(
		__std_exception_data* source,
		__std_exception_data* destination
	);

	/// <summary>
	/// Returns the character buffer of an ATL string. The logging, config and usage methods copy it
	/// with new string(char*), which stops at the first null character.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe char* GetAtlStringBuffer(
		ATL.AtlBlockF8* source
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InitializeCriticalSectionEx(
		_RTL_CRITICAL_SECTION* section,
		uint spinCount,
		uint flags
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CAtlComModule* AtlComModuleCreate(
		ATL.CAtlComModule* module
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void AtlComModuleDestroy(
		ATL.CAtlComModule* module
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void free(
		void* pointer
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint GetLastError();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* GetCurrentProcess();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ulong VirtualQueryEx(
		void* process,
		void* address,
		_MEMORY_BASIC_INFORMATION* buffer,
		ulong length
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int AfxIsModuleDll();

	/// <summary>
	/// Receives the same instance, reason and reserved arguments as RawDllMain.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InternalDllMain(
		HINSTANCE__* instance,
		uint reason,
		void* reserved
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

	/// <summary>
	/// AttachProcess calls this with reason 1 and DetachProcess with reason 0, which are the Win32
	/// process attach and detach codes, each with a null instance and reserved pointer.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int RawDllMain(
		HINSTANCE__* instance,
		uint reason,
		void* reserved
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(
		uint milliseconds
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(
		_EXCEPTION_POINTERS* pointers
	);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void** __current_exception_context();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void** __current_exception();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_wait(
		uint timeout
	);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_notify();

	/// <summary>
	/// The Log object's first 8 bytes are treated as a pointer to its Impl block, and
	/// ReleaseLogHandle frees that block.
	/// </summary>
	internal unsafe static void DisposeLogHandle(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		ReleaseLogHandle((std.StdBlock8*)log);
	}

	/// <summary>
	/// Reads the first 8 bytes of the Log object as a GCHandle value and asks the Log4NetWrapper it
	/// targets. The other Is*LogEnabled methods follow the same path for their own levels.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsFatalLogEnabled(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		return GetWrapperFromHandle((WrapperHandle*)log).IsFatalEnabled();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsErrorLogEnabled(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		return GetWrapperFromHandle((WrapperHandle*)log).IsErrorEnabled();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsWarnLogEnabled(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		return GetWrapperFromHandle((WrapperHandle*)log).IsWarnEnabled();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsInfoLogEnabled(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		return GetWrapperFromHandle((WrapperHandle*)log).IsInfoEnabled();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsDebugLogEnabled(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log)
	{
		return GetWrapperFromHandle((WrapperHandle*)log).IsDebugEnabled();
	}

	/// <summary>
	/// Copies the ATL message into a managed string, up to its first null character, before calling
	/// the wrapper. The Error, Warn, Info and Debug methods below do the same with their own
	/// levels.
	/// </summary>
	internal unsafe static void LogFatal(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string message = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		wrapper.Fatal(message);
	}

	internal unsafe static void LogError(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string message = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		wrapper.Error(message);
	}

	internal unsafe static void LogWarn(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string message = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		wrapper.Warn(message);
	}

	internal unsafe static void LogInfo(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string message = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		wrapper.Info(message);
	}

	internal unsafe static void LogDebug(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string message = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		wrapper.Debug(message);
	}

	/// <summary>
	/// log4net has no Detail level here, so the text goes out at Debug with a marker. For example,
	/// "abc" is logged as "|Detail| abc".
	/// </summary>
	internal unsafe static void LogDetail(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string text = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		string message = System.String.Concat("|Detail| ", text);
		wrapper.Debug(message);
	}

	/// <summary>
	/// Also logged at Debug, with a different marker. For example, "abc" is logged as "|Verbose|
	/// abc".
	/// </summary>
	internal unsafe static void LogVerbose(
		BelsaTra.BaseServices.log4NetNativeWrapper.Log* log,
		ATL.AtlBlockE8* msg)
	{
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper = GetWrapperFromHandle((WrapperHandle*)log);
		string text = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)msg));
		string message = System.String.Concat("|Verbose| ", text);
		wrapper.Debug(message);
	}

	/// <summary>
	/// The slot holds the 64-bit value from GCHandle.ToIntPtr. GCHandle.FromIntPtr throws
	/// InvalidOperationException for zero, so a slot cleared by FreeWrapperHandle cannot be read. A
	/// handle still holding its initial null target returns null here.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static BelsaTra.BaseServicesNet.Log4NetWrapper GetWrapperFromHandle(
		WrapperHandle* handle)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		return (BelsaTra.BaseServicesNet.Log4NetWrapper)gcHandle.Target;
	}

	/// <summary>
	/// Retargets the existing handle rather than allocating a new one, so the value in the slot
	/// does not change. AllocWrapperHandle must have run on this slot first.
	/// </summary>
	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal unsafe static WrapperHandle* SetWrapperHandle(
		WrapperHandle* handle,
		BelsaTra.BaseServicesNet.Log4NetWrapper wrapper)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		gcHandle.Target = wrapper;
		return handle;
	}

	/// <summary>
	/// Frees the GCHandle and then writes zero into the slot. A second call on the same slot fails,
	/// because FromIntPtr rejects zero.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeWrapperHandle(
		WrapperHandle* handle)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		gcHandle.Free();
		*(long*)handle = 0L;
	}

	/// <summary>
	/// Allocates a normal handle with a null target and stores it in the slot. The expected order
	/// is Alloc, then SetWrapperHandle, any number of GetWrapperFromHandle calls, and finally
	/// FreeWrapperHandle.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static WrapperHandle* AllocWrapperHandle(
		WrapperHandle* handle)
	{
		IntPtr pointer = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		*(long*)handle = (long)pointer;
		return handle;
	}

	/// <summary>
	/// The slot holds a pointer to an 8-byte Impl block, and that block itself holds the GCHandle
	/// value. A zero slot means there is nothing to release.
	/// </summary>
	internal unsafe static void ReleaseLogHandle(
		std.StdBlock8* pointer)
	{
		if (*(long*)pointer != 0L)
		{
			BelsaTra.BaseServices.log4NetNativeWrapper.Log.Impl* impl = *(BelsaTra.BaseServices.log4NetNativeWrapper.Log.Impl**)pointer;
			if (impl != null)
			{
				FreeWrapperHandle((WrapperHandle*)impl);
				// The handle is freed before the block is deleted, because FreeWrapperHandle reads
				// and then zeroes the block's memory.
				delete(impl, 8ul);
			}
		}
	}

	/// <summary>
	/// Nothing is copied: target is returned as is and source is never read.
	/// ForwardConfiguratorPointer below does the same.
	/// </summary>
	internal unsafe static BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* CopyConfiguratorPointer(
		BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* target,
		BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* source)
	{
		return target;
	}

	internal unsafe static BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* ForwardConfiguratorPointer(
		BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* target,
		BelsaTra.BaseServices.log4NetNativeWrapper.LogXmlConfigurator* source)
	{
		return target;
	}

	/// <summary>
	/// Returns null only when the file does not exist. An existing file is returned whether or not
	/// it is read-only.
	/// </summary>
	internal unsafe static System.IO.FileInfo LoadConfigFile(
		ATL.AtlBlockE8* filename)
	{
		// FileInfo resolves a relative name against the current directory, so FullName in the
		// trace messages shows the absolute path.
		System.IO.FileInfo fileInfo = new System.IO.FileInfo(new string(GetAtlStringBuffer((ATL.AtlBlockF8*)filename)));
		System.IO.FileInfo result;
		if (!fileInfo.Exists)
		{
			Trace.WriteLine(
				System.String.Concat("WARNING: log4net config file not found at ", fileInfo.FullName)
			);
			result = null;
		}
		else
		if (fileInfo.IsReadOnly)
		{
			// A read-only file is only noted: configuring just reads it.
			Trace.WriteLine(
				System.String.Concat("WARNING: log4net config file is read-only: ", fileInfo.FullName)
			);
			result = fileInfo;
		}
		else
			result = fileInfo;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ConfigureLog4Net(
		ATL.AtlBlockE8* filename)
	{
		// LoadConfigFile writes a trace warning and returns null for a missing file, so in that
		// case configuration is skipped rather than attempted.
		System.IO.FileInfo fileInfo = LoadConfigFile(filename);
		bool result;
		if (fileInfo != null)
		{
			// Exceptions from Configure are not caught here, so they reach the native caller, and
			// true is returned only after Configure has returned.
			BelsaTra.BaseServicesNet.Log4NetWrapper.Configure(fileInfo);
			Trace.WriteLine(
				System.String.Concat("INFO: log4net config loaded from ", fileInfo.FullName)
			);
			result = true;
		}
		else
			result = false;
		return result;
	}

	/// <summary>
	/// Same flow as ConfigureLog4Net, but it calls ConfigureAndWatch instead of Configure. Both
	/// write the same trace message.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ConfigureLog4NetWatched(
		ATL.AtlBlockE8* filename)
	{
		System.IO.FileInfo fileInfo = LoadConfigFile(filename);
		bool result;
		if (fileInfo != null)
		{
			BelsaTra.BaseServicesNet.Log4NetWrapper.ConfigureAndWatch(fileInfo);
			Trace.WriteLine(
				System.String.Concat("INFO: log4net config loaded from ", fileInfo.FullName)
			);
			result = true;
		}
		else
			result = false;
		return result;
	}

	/// <summary>
	/// Registers the method gk on the at-exit list through _atexit_m.
	/// </summary>
	internal unsafe static void RegisterExitCallback()
	{
		_atexit_m((delegate*<void>)(&gk));
	}

	/// <summary>
	/// Returns target unchanged and never reads source. ForwardUsageStatsPointer behaves the same
	/// way.
	/// </summary>
	internal unsafe static BelsaTra.BaseServices.UsageStatistics* CopyUsageStatsPointer(
		BelsaTra.BaseServices.UsageStatistics* target,
		BelsaTra.BaseServices.UsageStatistics* source)
	{
		return target;
	}

	internal unsafe static BelsaTra.BaseServices.UsageStatistics* ForwardUsageStatsPointer(
		BelsaTra.BaseServices.UsageStatistics* target,
		BelsaTra.BaseServices.UsageStatistics* source)
	{
		return target;
	}

	/// <summary>
	/// Only the key is converted from an ATL string; the integer is passed through unchanged.
	/// </summary>
	internal unsafe static void ReportUsage(
		ATL.AtlBlockE8* strKey,
		int value)
	{
		BelsaTra.BaseServicesNet.UsageStatistics.Report(
			new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strKey)),
			value
		);
	}

	internal unsafe static void ReportUsage(
		ATL.AtlBlockE8* strKey,
		ATL.AtlBlockE8* strValue)
	{
		// The value string is copied before the key string. Both are copied up to their first null
		// character.
		string text = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strValue));
		BelsaTra.BaseServicesNet.UsageStatistics.Report(
			new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strKey)),
			text
		);
	}

	/// <summary>
	/// Passes the key and amount to UsageStatistics.IncrementReport.
	/// </summary>
	internal unsafe static void IncrementUsage(
		ATL.AtlBlockE8* strKey,
		int value)
	{
		BelsaTra.BaseServicesNet.UsageStatistics.IncrementReport(
			new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strKey)),
			value
		);
	}

	/// <summary>
	/// Same conversion as the string ReportUsage overload, sent to AppendReport.
	/// </summary>
	internal unsafe static void AppendUsage(
		ATL.AtlBlockE8* strKey,
		ATL.AtlBlockE8* strValue)
	{
		string text = new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strValue));
		BelsaTra.BaseServicesNet.UsageStatistics.AppendReport(
			new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strKey)),
			text
		);
	}

	/// <summary>
	/// Passes the key and value to UsageStatistics.ReportAggregateValue.
	/// </summary>
	internal unsafe static void ReportAggregateUsage(
		ATL.AtlBlockE8* strKey,
		int value)
	{
		BelsaTra.BaseServicesNet.UsageStatistics.ReportAggregateValue(
			new string(GetAtlStringBuffer((ATL.AtlBlockF8*)strKey)),
			value
		);
	}

	/// <summary>
	/// Returns the first 4 bytes of the ProcessInfo structure as an int, so it depends on that
	/// field coming first in its layout.
	/// </summary>
	internal unsafe static int ReadProcessId(
		BelsaTra.BaseServices.ProcessInfo* info)
	{
		return *(int*)info;
	}

	/// <summary>
	/// Ignores the result of RawDllMain and returns target unchanged.
	/// </summary>
	internal unsafe static PostRawDllMain* AttachProcess(
		PostRawDllMain* target)
	{
		RawDllMain(null, 1u, null);
		return target;
	}

	/// <summary>
	/// Reason 0 is the process-detach code, matching the 1 used by AttachProcess.
	/// </summary>
	internal unsafe static void DetachProcess()
	{
		RawDllMain(null, 0u, null);
	}

	/// <summary>
	/// Always throws. It carries both the original load exception and the one raised during
	/// cleanup. nestedException is null when the cleanup threw something that is not an Exception.
	/// </summary>
	internal static void ThrowNestedLoadFailure(Exception innerException, Exception nestedException)
	{
		throw new b.ModuleLoadExceptionHandlerException(
			"A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n",
			innerException,
			nestedException
		);
	}

	/// <summary>
	/// Always throws and never returns to the caller.
	/// </summary>
	internal static void ThrowLoadFailure(string errorMessage)
	{
		throw new b.ModuleLoadException(errorMessage);
	}

	/// <summary>
	/// Always throws, keeping innerException as the cause.
	/// </summary>
	internal static void ThrowLoadFailure(string errorMessage, Exception innerException)
	{
		throw new b.ModuleLoadException(
			errorMessage,
			innerException
		);
	}

	/// <summary>
	/// FailUnloadRegistration uses this to attach OnDomainUnload.
	/// </summary>
	internal static void AddUninitializeHandler(EventHandler handler)
	{
		b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Returns false while the recorded reason is 0 or 1, the same detach and attach codes used by
	/// DetachProcess and AttachProcess. Any other value returns true; for example, 1 gives false
	/// and 2 gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		uint reason = __scrt_native_dllmain_reason;
		switch (reason)
		{
			case 0:
			case 1:
				return false;
		}

		return true;
	}

	/// <summary>
	/// The cookie is never read, and the method always returns 0 after GC.KeepAlive on a boxed
	/// int.MaxValue.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int KeepAliveSentinel(
		void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunNativeStartup()
	{
		// Because && binds tighter than ||, this is true when ho() holds and dy is false, or when
		// hp() holds, ee is false and the native startup state is uninitialized. hp() is not
		// called when the first part is already true.
		return ho() && !dy || hp() && !ee && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupDone()
	{
		return dw;
	}

	/// <summary>
	/// With this at 0, OnDomainUnload ignores unload events until it is set again.
	/// </summary>
	internal static void ResetUnloadRegistration()
	{
		HandlerRegistered = 0;
	}

	/// <summary>
	/// Lets the next qualifying OnDomainUnload pass its Interlocked.Exchange check again.
	/// </summary>
	internal static void ResetExitFlag()
	{
		ExitFlag = 0;
	}

	internal static void ResetUnloadingFlag()
	{
		IsUnloading = false;
	}

	internal static void ResetStartupProgress()
	{
		StartupProgress = b.Progress.NotStarted;
	}

	internal static void ResetLoadProgress()
	{
		LoadProgress = b.Progress.NotStarted;
	}

	internal static void ResetShutdownProgress()
	{
		ShutdownProgress = b.Progress.NotStarted;
	}

	internal static void ResetUnloadProgress()
	{
		UnloadProgress = b.Progress.NotStarted;
	}

	/// <summary>
	/// The message is stored before hs() runs, so it is the text GetLoadError returns if hs()
	/// throws.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static void FailAppDomainInit(
		b.LanguageSupport* support)
	{
		SetLoadError((ErrorHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		hs();
	}

	/// <summary>
	/// Records the message first, then hooks OnDomainUnload to the module uninitializer.
	/// </summary>
	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void FailUnloadRegistration(
		b.LanguageSupport* support)
	{
		SetLoadError((ErrorHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
		AddUninitializeHandler(new EventHandler(OnDomainUnload));
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// The cookie is never read, and the result is always 0. _exit_callback runs before any flag
	/// changes. _cexit runs, and the startup state goes back to uninitialized, only when eb is set.
	/// dy and ee are cleared either way.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int ShutdownNativeModule(
		void* cookie)
	{
		_exit_callback();
		dy = false;
		if (eb)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			eb = false;
		}
		ee = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void OnDomainUnload(
		object sender,
		EventArgs e)
	{
		// The exchange sets ExitFlag to 1 and returns its old value, so concurrent or repeated
		// events get 1 back and skip the body.
		if ((HandlerRegistered != 0)
			&& (Interlocked.Exchange(ref ExitFlag, 1) == 0))
		{
			// The decrement happens before the callback, so the decision reflects this domain
			// leaving. For example, a count of 2 becomes 1 and ik() is skipped, while 1 becomes 0
			// and ik() runs after the callback.
			bool released = Interlocked.Decrement(ref LoadedDomainCount) == 0;
			RunAppExitCallback();
			if (released)
			ik();
		}
	}

	/// <summary>
	/// Undoes the count taken in LoadNativeModule, using the same steps as OnDomainUnload but
	/// without the flag checks. Any failure is rethrown as a nested exception that carries both the
	/// load error and the cleanup error.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void CleanupFailedLoad(
		b.LanguageSupport* support,
		Exception innerException)
	{
		try
		{
			bool released = Interlocked.Decrement(ref LoadedDomainCount) == 0;
			RunAppExitCallback();
			if (released)
			ik();
		}
		catch (Exception e)
		{
			ThrowNestedLoadFailure(innerException, e);
		}
		catch
		{
			ThrowNestedLoadFailure(innerException, null);
		}
	}

	/// <summary>
	/// Uses the first 8 bytes of the support object as the error-message slot.
	/// </summary>
	[SecurityCritical]
	internal unsafe static b.LanguageSupport* CreateLanguageSupportHandle(
		b.LanguageSupport* support)
	{
		AllocErrorHandle((ErrorHandle*)support);
		return support;
	}

	/// <summary>
	/// Frees the error-message slot that CreateLanguageSupportHandle allocated.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void FreeLanguageSupportHandle(
		b.LanguageSupport* support)
	{
		FreeErrorHandle((ErrorHandle*)support);
	}

	/// <summary>
	/// Stores a default message, counts this domain, then runs ih(support). On failure it undoes
	/// the count only if it was taken, then throws ModuleLoadException with whatever message is in
	/// the slot. If cleanup itself fails, that nested exception escapes instead.
	/// </summary>
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void LoadNativeModule(
		b.LanguageSupport* support)
	{
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// Stored first, so a failure at any later step still has text to report.
			SetLoadError((ErrorHandle*)support, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The empty try with the work in its finally makes the increment and the flag update
			// run together as one step under a constrained execution region.
			try { } finally { Interlocked.Increment(ref LoadedDomainCount); counted = true; }
			ih(support);
		}
		catch (Exception e)
		{
			if (counted)
			CleanupFailedLoad(support, e);
			// Reads the message most recently stored in the slot, which may have been replaced
			// after the default was set.
			ThrowLoadFailure(GetLoadError((ErrorHandle*)support), e);
		}
		catch
		{
			if (counted)
			CleanupFailedLoad(support, null);
			ThrowLoadFailure(GetLoadError((ErrorHandle*)support), null);
		}
	}

	/// <summary>
	/// Returns null if the handle still holds the null target from AllocErrorHandle.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static string GetLoadError(
		ErrorHandle* handle)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		return (string)gcHandle.Target;
	}

	/// <summary>
	/// Replaces the target of the existing handle, so the slot's value stays the same.
	/// </summary>
	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal unsafe static ErrorHandle* SetLoadError(
		ErrorHandle* handle,
		string message)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		gcHandle.Target = message;
		return handle;
	}

	/// <summary>
	/// Zeroes the slot after freeing, so a later read or free throws from FromIntPtr.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeErrorHandle(
		ErrorHandle* handle)
	{
		IntPtr pointer = new IntPtr(*(long*)handle);
		GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
		gcHandle.Free();
		*(long*)handle = 0L;
	}

	/// <summary>
	/// Allocates a handle with a null target, so SetLoadError and GetLoadError have a valid slot to
	/// work with.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static ErrorHandle* AllocErrorHandle(
		ErrorHandle* handle)
	{
		IntPtr pointer = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		*(long*)handle = (long)pointer;
		return handle;
	}

	/// <summary>
	/// Returns the GCHandle structure itself, boxed as ValueType, not the object it targets, or
	/// null when StateHandle is null.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetStateObject()
	{
		if (StateHandle != null)
		{
			IntPtr pointer = new IntPtr(StateHandle);
			return GCHandle.FromIntPtr(pointer);
		}
		return null;
	}

	/// <summary>
	/// Clears StateHandle before passing the object to iz.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetStateObject(
		object value)
	{
		StateHandle = null;
		iz(value);
	}

	/// <summary>
	/// True exactly when GetAtExitLock returns a non-null object.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasAtExitLock()
	{
		return GetAtExitLock() != null;
	}

	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal static void AddAtExitLockRef()
	{
		if (!HasAtExitLock())
		{
			// The first entry creates the lock object and resets the depth. Entries
			// after that only add to the depth.
			SetStateObject(new object());
			LockDepth = 0;
		}
		// For example, two calls starting with no lock create it once and leave the depth at 2, so
		// two RemoveAtExitLockRef calls are needed before it is destroyed.
		LockDepth = LockDepth + 1;
	}

	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal static void RemoveAtExitLockRef()
	{
		// The lock is destroyed only when the depth reaches exactly zero.
		LockDepth = LockDepth - 1;
		if (LockDepth == 0)
		{
			DestroyAtExitLock();
		}
	}

	/// <summary>
	/// Monitor.Enter throws ArgumentNullException for null, so callers that are unsure whether the
	/// lock exists use TryEnterAtExitLock instead.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal static void EnterAtExitLock()
	{
		Monitor.Enter(GetAtExitLock());
	}

	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal static void ExitAtExitLock()
	{
		Monitor.Exit(GetAtExitLock());
	}

	/// <summary>
	/// Returns true only if the lock existed and was entered, and the result should decide whether
	/// TryExitAtExitLock is called afterward.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterAtExitLock()
	{
		bool locked = false;
		if (HasAtExitLock())
		{
			EnterAtExitLock();
			locked = true;
		}
		return locked;
	}

	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitAtExitLock()
	{
		bool unlocked = false;
		if (HasAtExitLock())
		{
			ExitAtExitLock();
			unlocked = true;
		}
		return unlocked;
	}

	/// <summary>
	/// Adds a reference, creating the lock if needed, and then reports whether the lock exists.
	/// Each call must be matched by one EndAtExitLockCheck.
	/// </summary>
	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool BeginAtExitLockCheck()
	{
		AddAtExitLockRef();
		return HasAtExitLock();
	}

	[SecurityCritical]
	[global::System.Diagnostics.DebuggerStepThrough]
	internal static void EndAtExitLockCheck()
	{
		RemoveAtExitLockRef();
	}

	/// <summary>
	/// Sets up an empty module exit list and returns 1. Returns 0, allocating nothing, when no lock
	/// is available after the reference is added.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (BeginAtExitLockCheck())
		{
			// 256 bytes hold 32 function pointers of 8 bytes each.
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			// End equals begin, so the list starts with no entries.
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32UL;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Unlike _initatexit_m, this returns 1 whether or not the list was set up.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		if (BeginAtExitLockCheck())
		{
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32UL;
		}
		return 1;
	}

	/// <summary>
	/// Takes the handle of the module that defines b.ThisModule.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The incoming pointer value is cast to int and treated as a method metadata token in this
	/// module. The resolved method's entry address is returned as a function pointer, so only the
	/// lower 32 bits of the value matter.
	/// </summary>
	[global::System.Diagnostics.DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethodPointer(
		delegate*<void*> methodToken)
	{
		IntPtr address;
		RuntimeMethodHandle methodHandle;
		ModuleHandle moduleHandle = GetThisModuleHandle();
		methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		address = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)address.ToPointer();
	}
}
