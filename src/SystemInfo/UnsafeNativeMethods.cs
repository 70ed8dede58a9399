/*
 * Declares the kernel32 and ntdll entry points, information classes, access flags and status
 * structure that the handle scan calls: it enumerates system handles, queries object names and
 * types, queries file names, duplicates handles into this process, and reads thread and process
 * ids. Each extern takes its parameters in the native order, and only DuplicateHandle has a
 * managed wrapper.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32.SafeHandles;

namespace UcDebuggerPipes.SystemInfo
{
	/// <summary>
	/// Windows-only P/Invoke declarations (kernel32.dll, ntdll.dll) behind the handle scan. The NT
	/// calls return an NTSTATUS, 0 on success.
	/// </summary>
	internal static class UnsafeNativeMethods
	{
		internal enum SystemInformationClass
		{
			/// <summary>
			/// The information class that makes NtQuerySystemInformation fill the buffer with the
			/// table of every open handle in the system.
			/// </summary>
			SystemHandleInformation = 16
		}

		internal enum ObjectInformationClass
		{
			ObjectNameInformation = 1,
			ObjectTypeInformation = 2
		}

		internal enum FILE_INFORMATION_CLASS
		{
			FileNameInformation = 9
		}

		[Flags]
		internal enum ProcessAccess : uint
		{
			DupHandle = 0x40
		}

		[Flags]
		internal enum DuplicateHandleOptions : uint
		{
			SameAccess = 2
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct IO_STATUS_BLOCK
		{
			/// <summary>
			/// Pointer-sized, because the native field shares its storage with a pointer, so a
			/// 32-bit field would misplace Information on 64-bit processes.
			/// </summary>
			public IntPtr Status;
			public UIntPtr Information;
		}

		/// <summary>
		/// Allocates buffers outside the managed heap, so the garbage collector never moves them
		/// while native code fills them; each one is released with VirtualFree.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

		/// <summary>
		/// When the buffer is too small, the call fails and returnLength reports the size it needs,
		/// so the caller can allocate again and retry.
		/// </summary>
		[DllImport("ntdll.dll")]
		internal static extern int NtQuerySystemInformation(SystemInformationClass systemInformationClass, IntPtr systemInformation, UIntPtr systemInformationLength, out UIntPtr returnLength);

		[DllImport("ntdll.dll")]
		internal static extern int NtQueryObject(SafeHandle handle, uint objectInformationClass, IntPtr objectInformation, UIntPtr objectInformationLength, out UIntPtr returnLength);

		[DllImport("ntdll.dll")]
		internal static extern IntPtr NtQueryInformationFile(SafeHandle fileHandle, ref IO_STATUS_BLOCK ioStatusBlock, IntPtr fileInformation, uint length, FILE_INFORMATION_CLASS fileInformationClass);

		[DllImport("kernel32.dll")]
		internal static extern int GetCurrentProcessId();

		/// <summary>
		/// A pseudo handle for this process; it needs no closing.
		/// </summary>
		[DllImport("kernel32.dll")]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern SafeProcessHandle OpenProcess(ProcessAccess dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);

		/// <summary>
		/// The out parameter is declared as the concrete SafeFileHandle because the marshaller has
		/// to create the returned handle object, and it cannot create the abstract SafeHandle.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DuplicateHandle(SafeHandle hSourceProcessHandle, SafeHandle hSourceHandle, IntPtr hTargetProcessHandle, out SafeFileHandle lpTargetHandle, uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, DuplicateHandleOptions dwOptions);

		/// <summary>
		/// Exposes the duplicate as a plain SafeHandle, so callers can hold handles of any object
		/// type in one variable.
		/// </summary>
		internal static bool DuplicateHandle(SafeHandle hSourceProcessHandle, SafeHandle hSourceHandle, IntPtr hTargetProcessHandle, out SafeHandle lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, DuplicateHandleOptions dwOptions)
		{
			SafeFileHandle targetHandle;
			bool success = DuplicateHandle(hSourceProcessHandle, hSourceHandle, hTargetProcessHandle, out targetHandle, dwDesiredAccess, bInheritHandle, dwOptions);
			lpTargetHandle = targetHandle;
			return success;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

		/// <summary>
		/// Returns 0 when the handle is not a usable thread handle, and GetIdFromHandle passes that
		/// 0 straight to its caller.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern uint GetThreadId(SafeHandle thread);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern uint GetProcessId(SafeHandle process);
	}
}
