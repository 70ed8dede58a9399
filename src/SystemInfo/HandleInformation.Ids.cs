using System;
using System.Runtime.InteropServices;

namespace UcDebuggerPipes.SystemInfo
{
	internal partial class HandleInformation
	{
		/// <summary>
		/// Get the ID of the thread that a handle of the specified process refers to
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="processId"></param>
		public static int GetThreadId(SafeHandle handle, int processId)
		{
			return GetIdFromHandle(handle, processId, UnsafeNativeMethods.GetThreadId);
		}

		/// <summary>
		/// Get the ID of the process that a handle of the specified process refers to
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="processId"></param>
		public static int GetProcessId(SafeHandle handle, int processId)
		{
			return GetIdFromHandle(handle, processId, UnsafeNativeMethods.GetProcessId);
		}

		/// <summary>
		/// A handle of another process is duplicated into this one for the query and closed
		/// after; 0 when that process cannot be opened.
		/// </summary>
		private static int GetIdFromHandle(SafeHandle handle, int processId, Func<SafeHandle, uint> queryId)
		{
			bool isRemoteHandle = (processId != UnsafeNativeMethods.GetCurrentProcessId());
			if (isRemoteHandle)
			{
				using (SafeHandle remoteProcessHandle = OpenProcess(processId))
				{
					if (remoteProcessHandle.IsInvalid)
					{
						return 0;
					}
					handle = DuplicateHandle(remoteProcessHandle, handle);
				}
			}

			try
			{
				return (int)queryId(handle);
			}
			finally
			{
				// Only the duplicated copy is closed; a caller's own handle is left open.
				if (isRemoteHandle && handle != null)
				{
					handle.Dispose();
				}
			}
		}
	}
}
