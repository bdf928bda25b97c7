/*
 * Starts the helper executable through CreateProcessWithLogonW, so its local identity stays the
 * caller's and the given account is used only for network access. Start keeps the process handle
 * and id and closes the thread handle at once. CheckClient compares the process at the other end
 * of a pipe with the stored id. WaitForExit and Dispose both wait on the kept handle, and Dispose
 * ends the process if it is still running and releases the handle.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LscWmi.Helper {
	// The helper process, started with the job's credentials used for the network only
	internal sealed class HelperProcess : IDisposable {
		/// <summary>
		/// LOGON_NETCREDENTIALS_ONLY: the new process runs as the caller locally; the domain, user
		/// and password are used only when it reaches out over the network.
		/// </summary>
		private const int LogonNetCredentialsOnly = 2;
		/// <summary>
		/// CREATE_NO_WINDOW: the console program starts without a console window.
		/// </summary>
		private const int CreateNoWindow = 0x08000000;
		/// <summary>
		/// WAIT_OBJECT_0: the wait ended because the process handle was signalled, that is, the
		/// process has exited.
		/// </summary>
		private const int WaitObject0 = 0;

		private IntPtr process;
		private readonly int processId;

		private HelperProcess(IntPtr process, int processId)
		{
			this.process = process;
			this.processId = processId;
		}

		internal static HelperProcess Start(string helperPath, string argument, string domain, string user, string password)
		{
			StartupInfo startup = new StartupInfo();
			// cb must hold the size of the marshalled structure or the call rejects it.
			startup.cb = Marshal.SizeOf(typeof(StartupInfo));
			ProcessInformation info;
			// The path is quoted so spaces in it survive, and a StringBuilder is passed because
			// the API takes the command line as a writable buffer.
			StringBuilder commandLine = new StringBuilder("\"" + helperPath + "\" " + argument);
			if (!CreateProcessWithLogonW(user, domain, password, LogonNetCredentialsOnly, helperPath, commandLine,
					CreateNoWindow, IntPtr.Zero, null, ref startup, out info))
				throw new HelperException("helper did not start: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
			CloseHandle(info.thread);
			return new HelperProcess(info.process, info.processId);
		}

		// The pipe's client must be the process started here
		internal void CheckClient(NamedPipeServerStream pipe)
		{
			int clientId;
			// Both a failed lookup and a different client id throw.
			if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out clientId) || clientId != processId)
				throw new HelperException("pipe client is not the helper");
		}

		internal void WaitForExit(int milliseconds)
		{
			// A timeout or a failed wait both throw; the process keeps running until Dispose.
			if (WaitForSingleObject(process, milliseconds) != WaitObject0)
				throw new HelperException("helper did not exit");
		}

		public void Dispose()
		{
			// The handle is zeroed below, so a second Dispose returns here.
			if (process == IntPtr.Zero) return;
			// A 0 ms wait only tests whether the process has exited; a process that is still
			// running is ended with exit code 1.
			if (WaitForSingleObject(process, 0) != WaitObject0) TerminateProcess(process, 1);
			CloseHandle(process);
			process = IntPtr.Zero;
		}

		/// <summary>
		/// Field order and types follow STARTUPINFOW; CharSet.Unicode marshals the strings as
		/// wide-character pointers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct StartupInfo {
			public int cb;
			public string reserved, desktop, title;
			public int x, y, xSize, ySize, xCountChars, yCountChars, fillAttribute, flags;
			public short showWindow, reserved2;
			public IntPtr reserved3, stdInput, stdOutput, stdError;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ProcessInformation {
			public IntPtr process, thread;
			public int processId, threadId;
		}

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CreateProcessWithLogonW(string user, string domain, string password, int logonFlags,
			string applicationName, StringBuilder commandLine, int creationFlags, IntPtr environment,
			string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int clientProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool TerminateProcess(IntPtr process, int exitCode);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);
	}
}
