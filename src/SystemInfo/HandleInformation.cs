using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

namespace UcDebuggerPipes.SystemInfo
{
	/// <summary>
	/// Get Information about a handle or all handles for a process
	/// </summary>
	internal partial class HandleInformation
	{

		//These values are based on the NT Kernel tools
		private const uint MEM_COMMIT = 0x00001000;
		private const uint PAGE_READWRITE = 0x04;
		private const uint MEM_RELEASE = 0x00008000;
		private const int FileNameInfoLength = 0x1000;

		// List returned from all the calls to GetHandleList
		private List<HandleInformation.SYSTEM_HANDLE> _handleInfos;
		private string _filter;
		private int _processId;
		/// <summary>
		/// The index in this list is the type number, so entries must stay in order; the first two
		/// slots are placeholders.
		/// </summary>
		private static readonly List<string> StrTypes = new List<string> {
			"", "",
			"Directory",
			"SymbolicLink",
			"Token",
			"Process",
			"Thread",
			"Unknown7",
			"Event",
			"EventPair",
			"Mutant",
			"Unknown11",
			"Semaphore",
			"Timer",
			"Profile",
			"WindowStation",
			"Desktop",
			"Section",
			"Key",
			"Port",
			"WaitablePort",
			"Unknown21",
			"Unknown22",
			"Unknown23",
			"Unknown24",
			"IoCompletion",
			"File"
		};

		/// <summary>
		/// Initialize all global variable across all HandleInformation object
		/// </summary>
		public HandleInformation()
			: this(-1)
		{
		}

		/// <summary>
		/// Initialize all global variable across all HandleInformation object
		/// </summary>
		/// <param name="processId">ProcessId to return</param> 
		public HandleInformation(int processId)
			: this(processId, false)
		{
		}

		/// <summary>
		/// Initialize all global variable across all HandleInformation object
		/// </summary>
		/// <param name="processId">ProcessId to return</param> 
		/// <param name="refresh">refresh handle list on initalization</param>
		public HandleInformation(int processId, bool refresh)
			: this(processId, refresh, null)
		{
		}

		/// <summary>
		/// Initialize all global variable across all HandleInformation object
		/// </summary>
		/// <param name="processId">ProcessId to return</param> 
		/// <param name="refresh">refresh handle list on initalization</param>
		/// <param name="typeFilter">A type to filter, to Get a sub list</param>
		public HandleInformation(int processId, bool refresh, string typeFilter)
		{
			_handleInfos = new List<SYSTEM_HANDLE>();

			_processId = processId;
			this.SetFilter(typeFilter, refresh);
		}

		/// <summary>
		/// Used by Page to Set the Default Value for the Filter
		/// </summary>
		public string Filter
		{
			get { return _filter; }
		}

		/// <summary>
		/// create a filter list based on the string provided
		/// </summary>
		/// <param name="value"></param>
		/// <param name="refresh"></param>
		public void SetFilter(string value, bool refresh)
		{
			// A null filter becomes empty, which Refresh treats as "keep every handle".
			_filter = value ?? string.Empty;

			if (refresh)
			{
				Refresh();
			}
		}

		/// <summary>
		/// Property to return the list of SYSTEM_HANDLEs
		/// </summary>
		public IEnumerable<HandleInformation.SYSTEM_HANDLE> HandleInfo
		{
			get { return _handleInfos; }
		}

		/// <summary>
		/// Refresh the Handle and Filter lists
		/// </summary>
		/// <returns></returns>
		public bool Refresh()
		{
			// Initial 8 KB guess; a larger buffer is allocated below when the first query fails
			// and reports a needed size.
			UIntPtr dwLength = new UIntPtr(0x2000);
			UIntPtr dwReturn = UIntPtr.Zero;
			int handleCount = 0;
			IntPtr ptrHandleInfoBuffer;
			bool success = true;

			// Initialize Lists
			_handleInfos.Clear();


			// try to allocate memory for the handle list
			ptrHandleInfoBuffer = UnsafeNativeMethods.VirtualAlloc(IntPtr.Zero, dwLength, MEM_COMMIT, PAGE_READWRITE);

			try
			{
				//Verify Memory was Allocated
				if (ptrHandleInfoBuffer == IntPtr.Zero)
				{
					return false;
				}

				// Get the handles for the system
				if (UnsafeNativeMethods.NtQuerySystemInformation(UnsafeNativeMethods.SystemInformationClass.SystemHandleInformation,
						ptrHandleInfoBuffer, dwLength, out dwReturn) != 0)
				{
					// A failed query with no size hint gives no way to size a retry, so Refresh
					// gives up.
					if (dwReturn == UIntPtr.Zero)
					{
						return false;
					}

					// Free memory and reallocate based on new size returned
					UnsafeNativeMethods.VirtualFree(ptrHandleInfoBuffer, UIntPtr.Zero, MEM_RELEASE);
					ptrHandleInfoBuffer = IntPtr.Zero;

					// The extra 256 bytes leave room for handles opened between the two queries.
					dwLength = new UIntPtr(dwReturn.ToUInt64() + 256);

					ptrHandleInfoBuffer = UnsafeNativeMethods.VirtualAlloc(IntPtr.Zero, dwLength, MEM_COMMIT, PAGE_READWRITE);
				}

				//Verify Memory was Allocated
				if (ptrHandleInfoBuffer == IntPtr.Zero)
				{
					return false;
				}

				//attempt to Get the Handle Information
				if (UnsafeNativeMethods.NtQuerySystemInformation(UnsafeNativeMethods.SystemInformationClass.SystemHandleInformation,
						ptrHandleInfoBuffer, dwLength, out dwReturn) != 0)
				{
					return false;
				}

				// Get the count of handles
				handleCount = (int)Marshal.PtrToStructure(ptrHandleInfoBuffer, typeof(int));

				for (int handleIndex = 0; handleIndex < handleCount; handleIndex++)
				{
					// The buffer starts with a 4-byte count, then fixed-size records aligned to a
					// pointer; record n starts at IntPtr.Size + n * sizeof(SYSTEM_HANDLE).
					IntPtr currentHandle = new IntPtr((ptrHandleInfoBuffer.ToInt64() + IntPtr.Size) + (handleIndex * Marshal.SizeOf(typeof(HandleInformation.SYSTEM_HANDLE))));
					HandleInformation.SYSTEM_HANDLE systemHandleInfo = (HandleInformation.SYSTEM_HANDLE)Marshal.PtrToStructure(currentHandle, typeof(HandleInformation.SYSTEM_HANDLE));

					//Verify handle Type
					if (IsSupportedHandle(ref systemHandleInfo))
					{
						// A process id of -1 keeps handles from every process.
						if (systemHandleInfo.processId == _processId || _processId == -1)
						{
							//if no filter return the handle
							bool useHandle = false;

							if (_filter == String.Empty)
							{
								useHandle = true;
							}
							else
							{
								//Get the type based on the handle
								var normalisedHandleType = GetTypeToken(systemHandleInfo.Handle, systemHandleInfo.processId);

								//Verify if its of the type we are looking for
								useHandle = (normalisedHandleType == _filter);
							}

							if (useHandle)
							{
								HandleType handleType = systemHandleInfo.handleType;
								// Only the low byte is kept as the type, so 0x011C becomes 0x1C.
								handleType = (HandleType)((short)handleType % 256);
								systemHandleInfo.handleType = handleType;
								_handleInfos.Add(systemHandleInfo);
							}
						}
					}
				}
			}
			finally
			{
				if (ptrHandleInfoBuffer != IntPtr.Zero)
				{
					// Free memory
					UnsafeNativeMethods.VirtualFree(ptrHandleInfoBuffer, UIntPtr.Zero, MEM_RELEASE);
					ptrHandleInfoBuffer = IntPtr.Zero;

				}
			}

			return success;
		}

		public static HandleType GetType(SafeHandle handle)
		{
			return GetType(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}
		public static HandleType GetType(SafeHandle handle, int processId)
		{
			string typeStr = GetTypeToken(handle, processId);
			return GetTypeFromTypeToken(typeStr);
		}

		/// <summary>
		///  Return the normalized handle type based on the handle
		/// </summary>
		/// <param name="handle"></param>
		/// <returns></returns>
		public static string GetTypeToken(SafeHandle handle)
		{
			return GetTypeToken(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}
		/// <summary>
		/// Return the normalized handle type based on the handle
		/// </summary>
		/// <param name="handle"></param>
		/// <returns></returns>
		public static string GetTypeToken(SafeHandle handle, int processId)
		{
			string typeToken = null;
			UIntPtr length = new UIntPtr(0x2000);

			IntPtr typeInfo = IntPtr.Zero;

			//Duplicate the handle so we can query it
			SafeHandle remoteProcessHandle = null;
			// Handles from another process have no meaning here and must first be duplicated into
			// this process.
			bool isRemoteHandle = (processId != UnsafeNativeMethods.GetCurrentProcessId());
			if (isRemoteHandle)
			{
				remoteProcessHandle = OpenProcess(processId);
				if (remoteProcessHandle.IsInvalid)
				{
					return null;
				}
				handle = DuplicateHandle(remoteProcessHandle, handle);
			}

			// This first call passes no buffer, only to learn the required length.
			UnsafeNativeMethods.NtQueryObject(handle, (uint)UnsafeNativeMethods.ObjectInformationClass.ObjectTypeInformation, IntPtr.Zero, UIntPtr.Zero, out length);

			try
			{
				typeInfo = Marshal.AllocHGlobal((int)length.ToUInt32());

				if (UnsafeNativeMethods.NtQueryObject(handle, (uint)UnsafeNativeMethods.ObjectInformationClass.ObjectTypeInformation, typeInfo, length, out length) == 0)
				{
					// The block starts with the type name's UNICODE_STRING: a length in bytes, and
					// the buffer pointer at offset IntPtr.Size.
					typeToken = Marshal.PtrToStringUni(Marshal.ReadIntPtr(typeInfo, IntPtr.Size), (ushort)Marshal.ReadInt16(typeInfo) / 2);
				}
			}
			finally
			{
				if (typeInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(typeInfo);
					typeInfo = IntPtr.Zero;
				}
			}

			if (isRemoteHandle)
			{
				if (remoteProcessHandle != null)
				{
					remoteProcessHandle.Dispose();
					remoteProcessHandle = null;
				}

				if (handle != null)
				{
					handle.Dispose();
					handle = null;
				}
			}

			return typeToken;
		}

		public static HandleType GetTypeFromTypeToken(string typeToken)
		{
			// IndexOf gives -1 for a token not in StrTypes, including null, which maps to Unknown.
			HandleType type = (HandleType)StrTypes.IndexOf(typeToken);

			if (type == (HandleType)(-1))
			{
				type = HandleType.Unknown;
			}

			//Return Type
			return type;
		}

		/// <summary>
		/// Get the known Name for a handle
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="type">HandleType</param>
		public static String GetNameByType(SafeHandle handle, HandleType type)
		{
			return GetNameByType(handle, type, UnsafeNativeMethods.GetCurrentProcessId());
		}

		public static String GetNameByType(SafeHandle handle, HandleType type, int processId)
		{
			string name = null;
			UIntPtr length = new UIntPtr(0x2000);

			IntPtr nameInfo = IntPtr.Zero;

			//Duplicate the handle so we can query it
			SafeHandle remoteProcessHandle = null;
			bool isRemoteHandle = (processId != UnsafeNativeMethods.GetCurrentProcessId());
			try
			{
				if (isRemoteHandle)
				{
					remoteProcessHandle = OpenProcess(processId);
					if (remoteProcessHandle == null)
					{
						return null;
					}
					handle = DuplicateHandle(remoteProcessHandle, handle);
				}

				//Handle queries specially based on type of HANDLE
				int id;
				// Process and thread handles return an id-based name at once and skip the object
				// name query; file handles go on to that query only if a file name was found.
				switch (type)
				{
					// Processes
					case HandleType.Process:
						id = GetProcessId(handle);
						name = String.Format("PID: 0x{0}", id.ToString("X"));

						return name;

					// Threads
					case HandleType.Thread:
						id = GetThreadId(handle);
						name = String.Format("TID: 0x{0}", id.ToString("X"));
						return name;

					// Files
					//   These use a common function because of 
					//  asynchronous IO calls which hang otherwise
					case HandleType.File:
						name = GetFileName(handle);

						if (String.IsNullOrEmpty(name))
						{
							return null;
						}
						break;
				}

				//Query the Object
				UnsafeNativeMethods.NtQueryObject(handle, (uint)UnsafeNativeMethods.ObjectInformationClass.ObjectNameInformation, IntPtr.Zero, UIntPtr.Zero, out length);

				// A length of zero from the sizing call falls back to the 8 KB default.
				if (length == UIntPtr.Zero)
				{
					length = new UIntPtr(0x2000);
				}

				// Allocate the memory for the objects name
				nameInfo = Marshal.AllocHGlobal((int)length.ToUInt32());

				//Query the object again
				if (UnsafeNativeMethods.NtQueryObject(handle, (uint)UnsafeNativeMethods.ObjectInformationClass.ObjectNameInformation, nameInfo, length, out length) == 0)
				{
					//Cast the ptr to a structure to get the length of the string in bytes
					ushort objLength = (ushort)Marshal.PtrToStructure(nameInfo, typeof(ushort));

					//Using the namePtr member, which follows the lengths at IntPtr.Size, make into a ptr to it
					IntPtr namePtr = (IntPtr)Marshal.PtrToStructure(new IntPtr(nameInfo.ToInt64() + IntPtr.Size), typeof(IntPtr));

					if (namePtr == IntPtr.Zero)
					{
						return null;
					}

					//Convert the pointer to the Unicode string
					name = Marshal.PtrToStringUni(namePtr, objLength / 2);

					//Check for the end Unicode marker. If found its part of the managed string 
					//  so it must be removed.
					if (name.Contains('\0'))
					{
						name = name.Substring(0, name.IndexOf('\0'));
					}

					return name;
				}

				return null;
			}
			finally
			{
				// Only the duplicated copies are closed here; a caller's own handle in this
				// process is left open.
				if (isRemoteHandle)
				{
					if (remoteProcessHandle != null)
					{
						remoteProcessHandle.Dispose();
						remoteProcessHandle = null;
					}

					if (handle != null)
					{
						handle.Dispose();
						handle = null;
					}
				}

				//Free allocated memory
				if (nameInfo != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(nameInfo);
					nameInfo = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Get the known Name for a handle
		/// </summary>
		/// <param name="handle"></param>
		public static String GetName(SafeHandle handle)
		{
			return GetName(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}

		/// <summary>
		/// Get the known Name for a handle
		/// </summary>
		/// <param name="handle"></param>
		public static String GetName(SafeHandle handle, int processId)
		{
			HandleType type = GetType(handle, processId);
			return GetNameByType(handle, type, processId);
		}

		/// <summary>
		/// Get the ID for current thread from a Handle. Do not use this method.
		/// </summary>
		/// <param name="handle"></param> 
		public static int GetThreadId(SafeHandle handle)
		{
			return GetThreadId(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}

		/// <summary>
		/// Get the ID for the current process from a Handle. Do not use this method.
		/// </summary>
		/// <param name="handle"></param> 
		public static int GetProcessId(SafeHandle handle)
		{
			return GetProcessId(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}

		/// <summary>
		/// Get the file name for the current process from a handle. Do not use this method.
		/// </summary>
		/// <param name="handle"></param> 
		public static string GetProcessPath(SafeHandle handle)
		{
			return GetProcessPath(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}

		/// <summary>
		/// Get the file name for the specified process from a handle. Do not use this method.
		/// </summary>
		/// <param name="handle"></param> 
		public static string GetProcessPath(SafeHandle handle, int remoteProcessId)
		{
			// Do not use this method.
			return remoteProcessId.ToString();
		}

		/// <summary>
		/// Get the filename for the current process from the handle info
		/// </summary>
		/// <param name="handle"></param>
		public static string GetFileName(SafeHandle handle)
		{
			return GetFileName(handle, UnsafeNativeMethods.GetCurrentProcessId());
		}

		/// <summary>
		/// Get filename for the specified process from the handle info. Do not use this method.
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="processId"></param> 
		public static string GetFileName(SafeHandle handle, int processId)
		{
			string result = null;

			//Duplicate the handle so we can query it
			SafeHandle remoteProcessHandle = null;
			bool isRemoteHandle = (processId != UnsafeNativeMethods.GetCurrentProcessId());
			try
			{
				if (isRemoteHandle)
				{
					remoteProcessHandle = OpenProcess(processId);
					if (remoteProcessHandle == null)
					{
						return null;
					}
					handle = DuplicateHandle(remoteProcessHandle, handle);
				}

				//Using a second thread get the file name because 
				//  if it has blocking call the whole thing hangs
				// This is a known MS "bug"
				var getFileNameThreadStart = new ThreadStart(() =>
				{
					try
					{
						result = GetFileNameThread(handle);
					}
					catch
					{
					}
				});


				Thread gfnThread = new Thread(getFileNameThreadStart);
				gfnThread.Start();
				if (!gfnThread.Join(100))
				{
					// On timeout an empty string is returned, which GetNameByType treats the same
					// as no name.
					gfnThread.Abort();
					result = String.Empty;
				}
			}
			finally
			{
				if (isRemoteHandle)
				{
					if (remoteProcessHandle != null)
					{
						remoteProcessHandle.Dispose();
						remoteProcessHandle = null;
					}

					if (handle != null)
					{
						handle.Dispose();
						handle = null;
					}
				}
			}
			return result;
		}

		public static SafeHandle OpenProcess(int processId)
		{
			return UnsafeNativeMethods.OpenProcess(UnsafeNativeMethods.ProcessAccess.DupHandle, true, processId);
		}

		public static SafeHandle DuplicateHandle(SafeHandle hProcess, SafeHandle hRemote)
		{
			SafeHandle localHandle = null;
			// The copy keeps the source access rights; failure leaves localHandle as returned by
			// the call and the result is not checked.
			UnsafeNativeMethods.DuplicateHandle(hProcess, hRemote, UnsafeNativeMethods.GetCurrentProcess(), out localHandle, 0, false, UnsafeNativeMethods.DuplicateHandleOptions.SameAccess);
			return localHandle;
		}

		/// <summary>
		/// Nested Class used to Get the Handle Name, because if a handle is blocking the 
		///   call about to a file. With thread this should not occur due the the thread
		///   exiting if it hangs. 
		/// </summary>
		/// <param name="fileHandle"></param>
		protected static string GetFileNameThread(SafeHandle fileHandle)
		{
			IntPtr fileInfo = IntPtr.Zero;
			try
			{
				fileInfo = Marshal.AllocHGlobal(FileNameInfoLength);

				UnsafeNativeMethods.IO_STATUS_BLOCK ioStatus = new UnsafeNativeMethods.IO_STATUS_BLOCK();

				if (UnsafeNativeMethods.NtQueryInformationFile(fileHandle, ref ioStatus, fileInfo,
					FileNameInfoLength, UnsafeNativeMethods.FILE_INFORMATION_CLASS.FileNameInformation) == IntPtr.Zero)
				{
					// The leading 4-byte length field counts bytes, two to a character.
					var strLength = ((int)Marshal.PtrToStructure(fileInfo, typeof(int))) / 2;

					// Create IntPtr for string start
					IntPtr stringPtr = new IntPtr(fileInfo.ToInt64() + Marshal.SizeOf(typeof(int)));

					// Convert the name to a managed string 
					var name = Marshal.PtrToStringUni(stringPtr, strLength);

					if (name.Contains('\0'))
					{
						name = name.Substring(0, name.IndexOf('\0'));
					}

					return name;
				}

				return null;
			}
			finally
			{
				Marshal.FreeHGlobal(fileInfo);
				fileInfo = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Evaluate the Object Type of the Handle
		/// </summary>
		/// <returns></returns>
		protected bool IsSupportedHandle(ref HandleInformation.SYSTEM_HANDLE handle)
		{
			//Using Windows XP and above is supported
			if (Environment.OSVersion.Version >= new Version(5, 1))
			{
				return true;
			}

			//If using Windows 2000 return Process and Desktop only
			if (handle.processId == 2 && handle.handleType == HandleType.Desktop)
			{
				return false;
			}

			return true;
		}

		internal struct SYSTEM_HANDLE
		{
			public int processId;
			public HandleType handleType;
			public short handleNumber;
			public IntPtr kernelAddress;
			public uint flags;

			public Microsoft.Win32.SafeHandles.SafeFileHandle Handle
			{
				// The wrapper does not own the handle, so disposing it never closes the underlying
				// value.
				get { return new SafeFileHandle(new IntPtr((ushort)handleNumber), false); }
			}
		}
	}
}
