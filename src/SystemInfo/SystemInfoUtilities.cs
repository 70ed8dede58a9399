using System;
using System.Globalization;
using System.Text;

namespace UcDebuggerPipes.SystemInfo
{
	class SystemInfoUtilities
	{
		public static int NtMajorVersion
		{
			get { return System.Environment.OSVersion.Version.Major; }
		}


		public static string GetFsFileName(string deviceFileName)
		{
			string fsFileName = null;

			// Each drive letter's device target is compared in turn; the first prefix match wins,
			// and null means no drive matched.
			for (char letter = 'A'; letter <= 'Z'; letter++)
			{
				var drive = letter + ":";

				var deviceName = new StringBuilder(1000);

				if (UnsafeNativeMethods.QueryDosDevice(drive, deviceName, deviceName.Capacity) != 0)  //QueryDosDevice returns 0 if we pass it something unexpected
				{
					var devName = deviceName.ToString();

					if (devName.StartsWith(@"\Device\LanmanRedirector\"))
					{
						// A redirector target is split into at most five parts; only the shared
						// folder after the drive letter and number is kept, so the device path
						// matches a plain redirector path.
						var parts = devName.Split(new char[] { '\\', ';', ':' }, 5, StringSplitOptions.RemoveEmptyEntries);
						char driveLetter;
						

						ulong logonId;

						if (parts.Length != 5 || !char.TryParse(parts[2], out driveLetter) || !ulong.TryParse(parts[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out logonId))
						{
							continue;
						}

						var sharedFolder = parts[4];
						devName = @"\Device\LanmanRedirector\" + sharedFolder;
					}

					// The device name must be followed by a path separator or the end, so volume 1
					// does not match a file on volume 10.
					if (deviceFileName.StartsWith(devName, StringComparison.OrdinalIgnoreCase) &&
						(deviceFileName.Length == devName.Length || deviceFileName[devName.Length] == '\\'))
					{
						fsFileName = drive;
						fsFileName += deviceFileName.Substring(devName.Length);

						break;
					}
				}
			}

			return fsFileName;
		}
	}
}
