/*
 * Declares the kernel32 functions that write and read named values in INI-style profile files,
 * using Unicode strings and recording the last Win32 error.
 */
using System.Runtime.InteropServices;

namespace GarvoNia.Common.Util
{
	internal class NativeMethods
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool WritePrivateProfileString(string lpAppName,
			string lpKeyName, string lpString, string lpFileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName,
			string lpDefault, string lpReturnedString,
			uint nSize, string lpFileName);

	}
}
