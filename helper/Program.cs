/*
 * Serves one request over a named pipe and then exits. It reads a length-prefixed request of nine
 * UTF-16 fields, connects to WMI with the credentials in them, runs a query or a save, and writes
 * back one length-prefixed UTF-8 JSON reply. Main checks the arguments, starts a watcher thread
 * tied to the parent process, and turns any exception from ReadRequest or Handle into a reply with
 * stage "request". Handle strips an optional "-local" suffix, builds and connects the scope, then
 * passes it to Query or Save. Failure shapes every error reply as a stage plus either a Win32 code
 * or an HRESULT with its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// LscWmi.Helper.exe --pipe NAME --parent PID: connects to HelperClient's pipe, reads one request,
// runs it and writes one reply. It ends itself when the process that started it is gone.
namespace LscWmi.Helper {
	internal static class Program {
		/// <summary>
		/// Connect waits at most 30 s for the server end of the pipe; if it never appears, Connect
		/// throws and the exception is not caught, so no reply is written.
		/// </summary>
		private const int ConnectTimeoutMs = 30000;
		/// <summary>
		/// ORed into the CIM type code of array properties in query cells: a Real64 array (5) is
		/// sent as 5 | 0x2000 = 0x2005.
		/// </summary>
		private const int CimFlagArray = 0x2000;

		private static int Main(string[] args)
		{
			int parentId;
			// The four arguments are positional; for example "--pipe x --parent 12" gives parentId
			// 12, and any other order, count or non-numeric PID exits with code 2.
			if (args.Length != 4 || args[0] != "--pipe" || args[2] != "--parent" || !int.TryParse(args[3], out parentId)) {
				Console.Error.WriteLine("usage: LscWmi.Helper.exe --pipe NAME --parent PID");
				return 2;
			}
			// GetProcessById throws when no process has that id, so a parent that is already gone
			// stops the helper before it opens the pipe.
			Process parent = Process.GetProcessById(parentId);
			// Polled: Mono's WaitForExit returns at once for a process that is not its child
			new Thread(() => { while (!parent.HasExited) Thread.Sleep(1000); Environment.Exit(1); }) { IsBackground = true }.Start();

			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut)) {
				pipe.Connect(ConnectTimeoutMs);
				JObject reply;
				try {
					// ReadRequest sits inside the try as well, so a short or badly framed payload
					// still gets a "request" failure reply.
					reply = Handle(ReadRequest(pipe));
				} catch (Exception e) {
					// Whatever Handle lets through is a malformed request
					reply = new JObject { { "result", "false" }, { "stage", "request" }, { "description", e.Message } };
				}
				// Reply framing is a 4-byte length of the UTF-8 bytes, then the unindented JSON;
				// BitConverter uses machine byte order, as ReadRequest does for the request size.
				byte[] json = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
				pipe.Write(BitConverter.GetBytes(json.Length), 0, 4);
				pipe.Write(json, 0, json.Length);
				pipe.Flush();
			}
			return 0;
		}

		// The layout HelperClient.WriteRequest writes: a 4-byte size, then each field as a
		// 4-byte character count and its UTF-16 bytes
		private static string[] ReadRequest(Stream pipe)
		{
			// The inner call reads the 4-byte payload size and the outer call reads that many
			// bytes.
			byte[] payload = HelperClient.ReadExactly(pipe, BitConverter.ToInt32(HelperClient.ReadExactly(pipe, 4), 0));
			List<string> fields = new List<string>();
			try {
				// Each field takes 4 bytes plus twice its character count: "query" (5 chars) takes
				// 4 + 10 = 14 bytes, so the next count starts at offset 14. A count that runs past
				// the payload throws, which Main reports as a request failure.
				for (int at = 0; at < payload.Length; at += 4 + 2 * BitConverter.ToInt32(payload, at))
					fields.Add(Encoding.Unicode.GetString(payload, at + 4, 2 * BitConverter.ToInt32(payload, at)));
			} finally {
				// The payload holds the password as UTF-16, so it is zeroed in finally whether
				// parsing succeeded or threw.
				Array.Clear(payload, 0, payload.Length);
			}
			// Anything other than nine fields is refused here, before Handle indexes f[0] to f[8].
			if (fields.Count != 9) throw new InvalidDataException("expected 9 fields, got " + fields.Count);
			return fields.ToArray();
		}

		// Fields: operation, domain, address, user, password, wql, savePath, maxCount, watchDogTimeout
		private static JObject Handle(string[] f)
		{
			// Ordinal suffix test: "save-local" gives local true and operation "save", since
			// "-local" is 6 characters.
			bool local = f[0].EndsWith("-local", StringComparison.Ordinal);
			string operation = local ? f[0].Substring(0, f[0].Length - 6) : f[0];
			if (operation != "query" && operation != "save")
				return new JObject { { "result", "false" }, { "stage", "operation" }, { "description", f[0] } };
			// Both numbers are parsed before connecting, even for a query, which does not use
			// them; a non-numeric value throws out of Handle and Main replies with stage
			// "request".
			int maxCount = int.Parse(f[7], CultureInfo.InvariantCulture);
			int watchDogTimeout = int.Parse(f[8], CultureInfo.InvariantCulture);

			WmiQueryObject wmi = new WmiQueryObject(f[1], f[2], f[3], f[4]);
			ManagementScope scope;
			try {
				// Building the scope and connecting share one try, so a bad scope and a refused
				// login both reply with stage "connect" and count 0.
				scope = local ? wmi.InitLocalScope() : wmi.InitRemoteScope();
				scope.Connect();
				// Covers a Connect that returns without throwing but leaves the scope unconnected;
				// the reply then carries WmiQueryObject.ConnectFailedMessage.
				if (!scope.IsConnected)
					return Failure("connect", new Exception(WmiQueryObject.ConnectFailedMessage), 0);
			} catch (Exception e) {
				return Failure("connect", e, 0);
			}
			// f[5] is the WQL and f[6] the save path; Query uses neither f[6] nor the two numbers.
			return operation == "query" ? Query(scope, f[5]) : Save(scope, f[5], f[6], maxCount, watchDogTimeout);
		}

		private static JObject Query(ManagementScope scope, string wql)
		{
			JArray rows = new JArray();
			try {
				using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
				using (var results = searcher.Get()) {
					// Each row is disposed once its properties have been copied into cells.
					foreach (ManagementObject row in results.OfType<ManagementObject>()) using (row) {
						JArray cells = new JArray();
						foreach (PropertyData data in row.Properties)
							cells.Add(new JArray(data.Name, (int)data.Type | (data.IsArray ? CimFlagArray : 0), ValueText(data)));
						rows.Add(cells);
					}
				}
			} catch (Exception e) {
				// A failure part way through drops any rows already read; the reply holds only the
				// failure.
				return Failure("query", e, 0);
			}
			return new JObject { { "result", "true" }, { "rows", rows } };
		}

		// The text HelperClient.QueryValueText turns back into the in-process GetProperties text
		private static string ValueText(PropertyData data)
		{
			object value = data.Value;
			// Null is sent as JSON null, which HelperClient.QueryValueText turns into ""
			// (RulesTests checks this).
			if (value == null) return null;
			// Only string arrays are joined with commas; any other array is sent as "".
			if (data.IsArray) return value is string[] ? string.Join(",", (string[])value) : "";
			switch (data.Type) {
				// "R" in the invariant culture sends 1.5 as "1.5" whatever the helper's culture
				// is; the client then formats it in its own culture ("1,5" under de-DE in
				// RulesTests).
				case CimType.Real32: return ((float)value).ToString("R", CultureInfo.InvariantCulture);
				case CimType.Real64: return ((double)value).ToString("R", CultureInfo.InvariantCulture);
				// A Char16 is sent as its numeric code, so 'A' becomes "65".
				case CimType.Char16: return ((short)(char)value).ToString(CultureInfo.InvariantCulture);
				default: return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		private static JObject Save(ManagementScope scope, string wql, string savePath, int maxCount, int watchDogTimeout)
		{
			// SaveRecords advances n by ref, so a failure still reports how many records were
			// written.
			long n = 0;
			StreamWriter sw;
			try {
				sw = WmiQueryObject.CreateSaveFile(savePath);
			} catch (Exception e) {
				return Failure("open", e, n);
			}
			try {
				// The using block closes the writer before the catch runs, so RemoveEmptyFile
				// never sees an open file.
				using (sw)
					WmiQueryObject.SaveRecords(sw, scope, new ObjectQuery(wql), maxCount, watchDogTimeout, ref n);
			} catch (Exception e) {
				WmiQueryObject.RemoveEmptyFile(savePath, n);
				// An IOException is reported as a write failure; any other exception from
				// SaveRecords is reported as a WMI query failure.
				return Failure(e is IOException ? "write" : "query", e, n);
			}
			return new JObject { { "result", "true" }, { "error", "" }, { "count", n } };
		}

		// File stages carry the Win32 code; WMI stages the HRESULT and the message
		private static JObject Failure(string stage, Exception e, long count)
		{
			JObject reply = new JObject { { "result", "false" }, { "stage", stage }, { "count", count } };
			ManagementException management = e as ManagementException;
			// A ManagementException carries the WMI status in ErrorCode (InvalidClass is
			// 0x80041010); other exceptions use HResult.
			int hresult = management != null ? (int)management.ErrorCode : e.HResult;
			if (stage == "open" || stage == "write") {
				// The low 16 bits hold the Win32 code: a missing directory gives HResult
				// 0x80070003, which becomes 3 (HelperTests expects 3).
				reply.Add("win32", hresult & 0xFFFF);
			} else {
				reply.Add("hresult", hresult);
				reply.Add("description", e.Message);
			}
			return reply;
		}
	}
}
