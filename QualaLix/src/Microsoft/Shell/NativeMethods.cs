/*
 * Wraps the Windows shell call that splits a command-line string into arguments, copies each
 * argument into a managed string array, and frees the native block afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Security;

namespace Microsoft.Shell {

	[SuppressUnmanagedCodeSecurity]
	internal static class NativeMethods {

		[DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
		static extern IntPtr _CommandLineToArgvW(
			[MarshalAs(UnmanagedType.LPWStr)] 
			string cmdLine, 
			out int numArgs);
		
		[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
		static extern IntPtr _LocalFree(IntPtr hMem);

		public static string[] CommandLineToArgvW(string cmdLine) {
			IntPtr argv = IntPtr.Zero;
			try {

				int numArgs = 0;

				argv = _CommandLineToArgvW(cmdLine, out numArgs);
				if( argv == IntPtr.Zero) {
					throw new Win32Exception();
				}

				var result = new string[numArgs];

				for (int i = 0; i < numArgs; i++) {
					// Each slot of the native array is one pointer wide, so argument i sits at
					// offset i times 4 or 8 bytes; on a 64-bit process, argument 2 is read at
					// offset 16.
					IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
					result[i] = Marshal.PtrToStringUni(currArg);
				}

				return result;
			}
			finally {
				// This runs even when copying fails, releasing the block that the shell call
				// allocated.
				_LocalFree(argv);	
			}
		}

		public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
	}
}
