/*
 * Managed classes here each hold a pointer to a native object, forward their calls through Module1
 * dispatch functions and free that object on Dispose. Every native call is followed by
 * GC.KeepAlive, so the wrapper stays reachable until the call returns. The tracing-enabled flag
 * lives in a static field that is read from native state when the type initializes and updated by
 * SetEnabled. The internal structs only give native types their byte size.
 */
namespace BelsaTra.BaseServices.DebugUtils {
public class ScopedTraceNET : System.IDisposable {
	/// <summary>
	/// cleanup sets this to null after freeing it, so a second Dispose skips the delete.
	/// </summary>
	private unsafe ScopedTrace* m_scopedTrace;
	private unsafe void cleanup() {
		ScopedTrace* trace = m_scopedTrace;
		if (trace != null) {
			Module1.ScopedTrace_delete_disp(trace);
			// The 24 matches the Size of the ScopedTrace struct below and is passed to the sized
			// delete after the native dispose call.
			Module1.delete(trace, 24);
		}

		m_scopedTrace = null;
		System.GC.KeepAlive(this);
	}

	public static void SetEnabled([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool value) {
		// Updating the cache alongside the native flag lets IsEnabled answer without a native
		// call.
		s_isEnabled = value;
		Module1.ScopedTrace_SetEnabled_disp(value);
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	public static bool IsEnabled() {
		return s_isEnabled;
	}

	/// <summary>
	/// When disposing is false, nothing is freed.
	/// </summary>
	protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
		if (disposing) {
			cleanup();
		}
	}

	public void Dispose() {
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Read once from the native flag during type initialization.
	/// </summary>
	private static bool s_isEnabled = Module1.ScopedTrace_IsEnabled_disp();
}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 24)][System.Runtime.CompilerServices.NativeCppClass]
	internal struct ScopedTrace {
		private long alignment;
	}
}

namespace BelsaTra.BaseServices {
public class ProcessInfoNET : System.IDisposable {
	private unsafe ProcessInfo* m_processInfo;
	private unsafe void cleanup() {
		// Frees the 24-byte native ProcessInfo, then nulls the pointer.
		Module1.delete(m_processInfo, 24);
		m_processInfo = null;
		System.GC.KeepAlive(this);
	}

	public unsafe int GetPrivateMemoryKB() {
		int result = Module1.ProcessInfo__GetPrivateMemoryKB_disp(m_processInfo);
		// Keeps the wrapper from being collected while native code still uses m_processInfo.
		System.GC.KeepAlive(this);
		return result;
	}

	public unsafe int GetVirtualMemoryKB() {
		int result = Module1.ProcessInfo__GetVirtualMemoryKB_disp(m_processInfo);
		System.GC.KeepAlive(this);
		return result;
	}

	public unsafe int GetAvailableMemoryKB() {
		int result = Module1.ProcessInfo__GetAvailableMemoryKB_disp(m_processInfo);
		System.GC.KeepAlive(this);
		return result;
	}

	public unsafe int GetLargestFreeMemoryRegionKB() {
		int result = Module1.ProcessInfo__GetLargestFreeMemoryRegionKB_disp(m_processInfo);
		System.GC.KeepAlive(this);
		return result;
	}

	public unsafe int GetThreadCount() {
		int result = Module1.ProcessInfo__GetThreadCount_disp(m_processInfo);
		System.GC.KeepAlive(this);
		return result;
	}

	public unsafe int GetHandleCount() {
		int result = Module1.ProcessInfo__GetHandleCount_disp(m_processInfo);
		System.GC.KeepAlive(this);
		return result;
	}

	protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
		if (disposing) {
			cleanup();
		}
	}

	public void Dispose() {
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}
}

	/// <summary>
	/// Size 24 matches the sized delete in ProcessInfoNET.cleanup. The int field only gives the
	/// struct its layout.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 24)][System.Runtime.CompilerServices.NativeCppClass]
	internal struct ProcessInfo {
		private int alignment;
	}
}

namespace BelsaTra.BaseServices.log4NetNativeWrapper {
	/// <summary>
	/// Log and its nested Impl are opaque 8-byte native types.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)][System.Runtime.CompilerServices.NativeCppClass]
	internal struct Log {
		private long alignment;

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)][System.Runtime.CompilerServices.NativeCppClass]
		internal struct Impl {
			private long alignment;
		}
	}
}
