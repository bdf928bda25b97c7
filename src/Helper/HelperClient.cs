/*
 * Runs WMI save and query requests in a separate helper process that runs under the job's
 * credentials, and maps the helper's JSON reply back to the client's JSON shape. Run and the local
 * test entry points go through RunCore for saving, and the two query entry points go through
 * RunQueryCore. Both call Exchange, which checks the identity, creates a named pipe that only the
 * current user can open, and starts the helper with the pipe name and this process's id. It then
 * waits for the helper to connect, writes one length-prefixed request and reads one
 * length-prefixed UTF-8 reply. WMI and Win32 codes in the reply are turned back into the
 * framework's own error messages.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Pipes;
using System.Reflection;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// The helper client. It starts LscWmi.Helper.exe with the job's credentials,
// hands over the request through a named pipe and reads the helper's reply.
// A failure the helper reports comes back as {result:false, error, count};
// a failure outside that protocol throws a HelperException.
namespace LscWmi.Helper {
	internal static partial class HelperClient {
		/// <summary>
		/// Exchange looks for this file in the same directory as this assembly.
		/// </summary>
		private const string HelperFileName = "LscWmi.Helper.exe";
		private const string PipePrefix = "LscWmi-Helper-";
		/// <summary>
		/// Both waits are in milliseconds; a connect timeout throws, while an exit timeout is
		/// ignored by Exchange.
		/// </summary>
		private const int ConnectTimeoutMs = 30000;
		private const int ExitTimeoutMs = 30000;

		// Responses are small; this guards against a misbehaving helper
		private const int MaxResponseBytes = 512 * 1024 * 1024;

		/// <summary>
		/// The CIM array flag bit; QueryValueText returns array values as received when this bit is
		/// set in the type.
		/// </summary>
		private const int CimFlagArray = 0x2000;

		internal static string Run(string domain, string address, string user, string password, string saveFilePath, string wql, int maxCount, int watchDogTimeout)
		{
			return RunCore("save", domain, address, user, password, saveFilePath, wql, maxCount, watchDogTimeout);
		}

		internal static string RunQuery(string domain, string address, string user, string password, string wql)
		{
			return RunQueryCore("query", domain, address, user, password, wql);
		}

		internal static string RunLocalForTest(string saveFilePath, string wql, int maxCount, int watchDogTimeout)
		{
			// The "-local" suffix makes Exchange skip identity validation, so "." and the current
			// user name with an empty password reach the helper as they are.
			return RunCore("save-local", ".", ".", Environment.UserName, "", saveFilePath, wql, maxCount, watchDogTimeout);
		}

		internal static string RunQueryLocalForTest(string wql)
		{
			return RunQueryCore("query-local", ".", ".", Environment.UserName, "", wql);
		}

		private static string RunCore(string operation, string domain, string address, string user, string password, string saveFilePath, string wql, int maxCount, int watchDogTimeout)
		{
			// The path is made absolute here because the helper is a separate process; the same
			// string is reused in the "open" error message.
			string fullPath = Path.GetFullPath(saveFilePath);
			JObject reply = Exchange(operation, domain, address, user, password, wql, fullPath, maxCount, watchDogTimeout);
			return ToResponse(reply, fullPath);
		}

		private static string RunQueryCore(string operation, string domain, string address, string user, string password, string wql)
		{
			// Queries send no save path, a zero max count and a watchdog of -1.
			JObject reply = Exchange(operation, domain, address, user, password, wql, string.Empty, 0, -1);
			if ((string)reply["result"] != "true") {
				string stage = (string)reply["stage"];
				// Only connect and query failures map to a message; any other stage, including a
				// missing one, falls outside the protocol and throws.
				if (stage != "connect" && stage != "query")
					throw new HelperException("helper failed (" + stage + "): " + reply.ToString(Formatting.None));

				return new JObject() {
					{ "result", "false" },
					{ "error", WmiErrorMessage((int)reply["hresult"], (string)reply["description"]) }
				}.ToString();
			}

			JArray rows = new JArray();
			// Each row is an array of [name, cimType, value] cells; the CIM type decides how the
			// value text is decoded.
			foreach (JArray row in reply["rows"]) {
				JObject d = new JObject();
				foreach (JArray cell in row) {
					string value = QueryValueText((int)cell[1], cell[2]);
					// JObject.Add throws if one row repeats a property name.
					d.Add((string)cell[0], value);
				}
				rows.Add(d);
			}

			return new JObject() {
				{ "result", "true" },
				{ "error", "" },
				{ "rows", rows },
				{ "count", rows.Count }
			}.ToString();
		}

		// A helper-reported value decoded back to the client's value text
		internal static string QueryValueText(int cimType, JToken value)
		{
			// A null value becomes an empty string.
			if (value.Type == JTokenType.Null) return string.Empty;
			string text = (string)value;
			if ((cimType & CimFlagArray) != 0) return text;

			switch ((CimType)cimType) {
				case CimType.Real32:
					// Real32 text is parsed as a double, narrowed to float and printed in the
					// current culture, so "0.10000000149011612" becomes "0.1".
					return ((float)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)).ToString();
				case CimType.Real64:
					return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture).ToString();
				case CimType.Char16:
					// Char16 arrives as its numeric code, so "65" becomes "A".
					return ((char)short.Parse(text, CultureInfo.InvariantCulture)).ToString();
				case CimType.Object:
					// An embedded object is reported only as the ManagementBaseObject type name.
					return typeof(ManagementBaseObject).FullName;
				default:
					return text;
			}
		}

		internal static JObject ParseJson(string json)
		{
			using (JsonTextReader reader = new JsonTextReader(new StringReader(json))) {
				// Without this, date-like strings such as WMI timestamps could be loaded as
				// DateTime tokens instead of the text the helper sent.
				reader.DateParseHandling = DateParseHandling.None;
				return JObject.Load(reader);
			}
		}

		// A plain user name takes the given domain (or the local machine);
		// without a domain, "domain\user" and "user@realm" are accepted too
		internal static bool TryNetworkIdentity(string domain, string user, out string logonUser, out string logonDomain)
		{
			logonUser = null;
			logonDomain = null;
			if (string.IsNullOrEmpty(user))
				return false;

			bool hasDomain = !string.IsNullOrEmpty(domain);
			string[] backslashParts = user.Split('\\');
			string[] atParts = user.Split('@');

			// A name with no separator takes the domain, or "." when none is given, so (null,
			// "alice") gives user "alice" and domain ".".
			if (backslashParts.Length == 1 && atParts.Length == 1) {
				logonUser = user;
				logonDomain = hasDomain ? domain : ".";
				return true;
			}
			// A qualified name together with an explicit domain is rejected rather than guessed.
			if (hasDomain)
				return false;

			// "CORP\alice" gives domain "CORP" and user "alice"; empty parts, a "." domain and
			// more than one backslash are rejected.
			if (backslashParts.Length == 2 && atParts.Length == 1
				&& backslashParts[0].Length > 0 && backslashParts[1].Length > 0 && backslashParts[0] != ".") {
				logonDomain = backslashParts[0];
				logonUser = backslashParts[1];
				return true;
			}
			// The "user@realm" form keeps the whole string as the user and leaves logonDomain
			// null.
			if (atParts.Length == 2 && backslashParts.Length == 1
				&& atParts[0].Length > 0 && atParts[1].Length > 0) {
				logonUser = user;
				return true;
			}
			return false;
		}

		private static JObject Exchange(string operation, string domain, string address, string user, string password, string wql, string savePath, int maxCount, int watchDogTimeout)
		{
			// Local operations keep these raw values; remote ones overwrite them with the out
			// values from TryNetworkIdentity.
			string passUser = user;
			string passDomain = domain;

			// A remote identity must validate up front; local runs keep
			// whatever identity they are given
			if (!operation.EndsWith("-local", StringComparison.Ordinal)
				&& !HelperClient.TryNetworkIdentity(domain, user, out passUser, out passDomain))
				throw new HelperException("network identity cannot be determined");

			string helperPath = Path.Combine(Path.GetDirectoryName(typeof(HelperClient).Assembly.Location), HelperFileName);
			if (!File.Exists(helperPath))
				throw new HelperException("helper not found: " + helperPath);

			// A fresh GUID per call keeps concurrent calls from sharing a pipe.
			string pipeName = PipePrefix + Guid.NewGuid().ToString("N");
			int parentPid;
			using (Process currentProcess = Process.GetCurrentProcess())
				parentPid = currentProcess.Id;
			// Only the pipe name and parent id go on the command line; the credentials and query
			// are sent through the pipe.
			string argument = "--pipe " + pipeName + " --parent " + parentPid;

			// The pipe is created before the helper starts, so it already exists when the helper
			// tries to connect; the process is disposed before the pipe.
			using (NamedPipeServerStream pipe = CreatePipe(pipeName)) {
				using (HelperProcess process = HelperProcess.Start(helperPath, argument, passDomain, passUser, password)) {
					WaitForConnection(pipe);
					process.CheckClient(pipe);
					WriteRequest(pipe, operation, domain, address, user, password, wql, savePath, maxCount, watchDogTimeout);
					JObject reply = ParseJson(ReadResponse(pipe));
					// Waiting for the exit is best-effort: the helper has already
					// replied, so a failure here must not turn the result into an error
					try {
						process.WaitForExit(ExitTimeoutMs);
					} catch (HelperException) {
					}
					return reply;
				}
			}
		}

		private static string ToResponse(JObject reply, string fullPath)
		{
			// A successful reply is returned unchanged, with whatever fields the helper put in it.
			if ((string)reply["result"] == "true") return reply.ToString();

			string stage = (string)reply["stage"];
			string message;
			switch (stage) {
				case "connect":
				case "query":
					message = WmiErrorMessage((int)reply["hresult"], (string)reply["description"]);
					break;
				case "open":
					// An open failure names the full path; a write failure names no path.
					message = IoErrorMessage((int)reply["win32"], fullPath);
					break;
				case "write":
					message = IoErrorMessage((int)reply["win32"], string.Empty);
					break;
				default:
					throw new HelperException("helper failed (" + stage + "): " + reply.ToString(Formatting.None));
			}

			JObject output = new JObject();
			output.Add("result", "false");
			output.Add("error", message);
			// Connect failures carry no count; every other known stage copies the helper's count.
			if (stage != "connect") output.Add("count", (long)reply["count"]);
			return output.ToString();
		}

		// The message the framework's own file I/O gives for a Win32 error,
		// through its internal __Error.WinIOError
		internal static string IoErrorMessage(int win32Error, string maybeFullPath)
		{
			MethodInfo winIOError = typeof(FileStream).Assembly.GetType("System.IO.__Error")
				.GetMethod("WinIOError", BindingFlags.NonPublic | BindingFlags.Static, null,
					new[] { typeof(int), typeof(string) }, null);
			try {
				// WinIOError throws for the given code, and the message of the exception it throws
				// is the text wanted.
				winIOError.Invoke(null, new object[] { win32Error, maybeFullPath });
			} catch (TargetInvocationException e) {
				return e.InnerException.Message;
			}
			// If nothing was thrown, the generic IOException message is used.
			return new IOException().Message;
		}

		// WBEM codes get the WMI status text; other codes the helper's
		// description or the system message for the HRESULT
		internal static string WmiErrorMessage(int hr, string description)
		{
			const int facilityMask = unchecked((int)0xFFFFF000);
			const int wbemFacility = unchecked((int)0x80041000);

			// The mask keeps the top 20 bits, so any 0x80041xxx code, such as 0x80041010, matches
			// the WBEM facility.
			if ((hr & facilityMask) == wbemFacility)
				return WbemStatusText(hr) ?? new ManagementException(null).Message;

			// A -1 error-info pointer makes GetExceptionForHR ignore the thread's error info, so
			// the message comes from the HRESULT alone.
			return description ?? Marshal.GetExceptionForHR(hr, new IntPtr(-1)).Message;
		}

		private static string WbemStatusText(int hr)
		{
			string text = null;
			try {
				IWbemStatusCodeText reader = (IWbemStatusCodeText)new WbemStatusCodeText();
				// A non-zero return from the first call retries with flags 0; any COM failure
				// leaves the text null, and the caller falls back to a generic message.
				if (reader.GetErrorCodeText(hr, 0, 1, out text) != 0) reader.GetErrorCodeText(hr, 0, 0, out text);
			} catch (Exception) {
			}
			return text;
		}

		// ACE for the user only; protected so nothing is inherited
		private static NamedPipeServerStream CreatePipe(string name)
		{
			PipeSecurity security = new PipeSecurity();
			// Inherited rules are dropped, so the single rule added below is the whole access
			// list.
			security.SetAccessRuleProtection(true, false);
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
				security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
			}
			// One instance means only a single client can connect; the Asynchronous option is
			// required for the timed BeginWaitForConnection.
			return new NamedPipeServerStream(name, PipeDirection.InOut, 1,
				PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
		}

		private static void WaitForConnection(NamedPipeServerStream pipe)
		{
			IAsyncResult ready = pipe.BeginWaitForConnection(null, null);
			if (!ready.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
				throw new HelperException("helper did not connect");
			pipe.EndWaitForConnection(ready);
		}

		private static void WriteRequest(Stream pipe, string operation, string domain, string address,
		                                 string user, string password, string wql, string savePath,
		                                 int maxCount, int watchDogTimeout)
		{
			string[] fields = new string[] {
				operation, domain, address, user, password, wql, savePath,
				maxCount.ToString(CultureInfo.InvariantCulture),
				watchDogTimeout.ToString(CultureInfo.InvariantCulture),
			};
			int payloadSize = 0;
			// Each field costs 4 bytes for its length plus 2 bytes per UTF-16 char, so "save"
			// takes 4 + 8 = 12 bytes.
			foreach (string field in fields) payloadSize += 4 + Encoding.Unicode.GetByteCount(field ?? string.Empty);

			// The password travels here; it never reaches command line or disk
			byte[] payload = new byte[4 + payloadSize];
			try {
				// The frame is the total size, not counting these 4 bytes, followed by each field
				// as a 4-byte char count and UTF-16LE bytes, all in native byte order.
				Buffer.BlockCopy(BitConverter.GetBytes(payloadSize), 0, payload, 0, 4);
				int offset = 4;
				foreach (string field in fields) {
					// A null field is sent as an empty string with length 0.
					string text = field ?? string.Empty;
					Buffer.BlockCopy(BitConverter.GetBytes(text.Length), 0, payload, offset, 4);
					offset += 4;
					offset += Encoding.Unicode.GetBytes(text, 0, text.Length, payload, offset);
				}
				pipe.Write(payload, 0, payload.Length);
				pipe.Flush();
			} finally {
				// Zeroing in finally clears the password bytes even when the write throws.
				Array.Clear(payload, 0, payload.Length);
			}
		}

		private static string ReadResponse(Stream pipe)
		{
			byte[] prefix = ReadExactly(pipe, 4);
			int length = BitConverter.ToInt32(prefix, 0);
			// The length is checked before allocating, so a negative or oversized prefix cannot
			// trigger a huge allocation.
			if (length < 0 || length > MaxResponseBytes)
				throw new HelperException("invalid helper response");

			// The reply is UTF-8, although the request was sent as UTF-16.
			return Encoding.UTF8.GetString(ReadExactly(pipe, length));
		}

		internal static byte[] ReadExactly(Stream stream, int size)
		{
			byte[] buffer = new byte[size];
			int read = 0;
			while (read < size) {
				// Read may return fewer bytes than asked, so the loop continues until the buffer
				// is full; 0 means the other end closed.
				int n = stream.Read(buffer, read, size - read);
				if (n == 0) throw new HelperException("helper closed the pipe");
				read += n;
			}
			return buffer;
		}

		// WMI's status text object (COM)
		[ComImport]
		[Guid("EB87E1BD-3233-11D2-AEC9-00C04FB68820")]
		private class WbemStatusCodeText
		{
		}

		/// <summary>
		/// The interface methods must stay in vtable order, so GetFacilityCodeText stays declared
		/// even though only GetErrorCodeText is called.
		/// </summary>
		[ComImport]
		[Guid("EB87E1BC-3233-11D2-AEC9-00C04FB68820")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IWbemStatusCodeText
		{
			/// <summary>
			/// PreserveSig returns the HRESULT as an int, so WbemStatusText can test it without a
			/// COM exception.
			/// </summary>
			[PreserveSig]
			int GetErrorCodeText(
				int hRes,
				uint localeId,
				int flags,
				[MarshalAs(UnmanagedType.BStr)] out string messageText);

			[PreserveSig]
			int GetFacilityCodeText(
				int hRes,
				uint localeId,
				int flags,
				[MarshalAs(UnmanagedType.BStr)] out string messageText);
		}
	}
}
