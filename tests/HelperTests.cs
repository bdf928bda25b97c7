/*
 * Runs the helper executable under mono and acts as its client, calling HelperClient's non-public
 * WaitForConnection, WriteRequest and ReadResponse through reflection. Each Exchange creates a
 * fresh pipe, passes this process's id as --parent, sends one request, parses the reply and
 * requires the helper to exit. The tests compare those replies with what WmiQueryObject gives in
 * process against the same repository: query rows, saved file bytes, failure stages and codes, and
 * the error text when the helper is enabled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using LscWmi.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LscWmi.Tests {
	// LscWmi.Helper.exe under mono, with the test as its client through HelperClient's own
	// WaitForConnection, WriteRequest and ReadResponse
	public partial class JobTests {
		private static JObject Exchange(string operation, string domain, string address, string user, string password, string wql, string savePath)
		{
			// A new GUID per exchange keeps tests from colliding on one pipe name.
			string name = "LscWmi-Test-" + Guid.NewGuid().ToString("N");
			string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LscWmi.Helper.exe");
			using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
			using (Process process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --pipe {1} --parent {2}",
					helper, name, Process.GetCurrentProcess().Id)) { UseShellExecute = false })) {
				Call("WaitForConnection", pipe);
				// Fields go in the order Handle expects; the trailing 0 and -1 fill the maxCount
				// and watchDogTimeout fields.
				Call("WriteRequest", pipe, operation, domain, address, user, password, wql, savePath, 0, -1);
				JObject reply = HelperClient.ParseJson((string)Call("ReadResponse", pipe));
				// The helper must exit within 30 s of replying, or the test fails.
				Assert.True(process.WaitForExit(30000));
				return reply;
			}
		}

		private static object Call(string method, params object[] args)
		{
			try {
				return typeof(HelperClient).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
			} catch (TargetInvocationException e) {
				// Reflection wraps exceptions, so the inner one is rethrown to let tests see
				// HelperClient's own exception type.
				throw e.InnerException;
			}
		}

		[Fact]
		public void HelperQueryGivesInProcessRows()
		{
			const string wql = "SELECT * FROM Win32_OperatingSystem";
			JObject reply = Exchange("query-local", ".", ".", Environment.UserName, "", wql, "");
			JArray rows = new JArray();
			foreach (JArray row in reply["rows"]) {
				JObject d = new JObject();
				// Each [name, type, text] cell is turned back into text and keyed by name, giving
				// the same object shape as RunQuery's rows so DeepEquals can compare them.
				foreach (JArray cell in row) d.Add((string)cell[0], HelperClient.QueryValueText((int)cell[1], cell[2]));
				rows.Add(d);
			}
			Assert.True(JToken.DeepEquals(JObject.Parse(new WmiQueryObject().RunQuery(wql))["rows"], rows));
		}

		[Fact]
		public void HelperSaveWritesInProcessFile()
		{
			// The in-process save runs first and writes the reference file that the helper's
			// output must match.
			Assert.Equal("true", (string)JObject.Parse(Remote("secret").Run(saveFile, EventQuery, 0, 0))["result"]);
			string helperFile = saveFile + ".helper";
			try {
				// The same query goes through the helper with the remote credentials; it must
				// report count 4 and write a byte-identical file.
				JObject reply = Exchange("save", "CORP", "srv01", "admin", "secret", EventQuery, helperFile);
				Assert.Equal(new JObject { { "result", "true" }, { "error", "" }, { "count", 4 } }, reply);
				Assert.Equal(File.ReadAllBytes(saveFile), File.ReadAllBytes(helperFile));
			} finally {
				File.Delete(helperFile);
			}
		}

		[Fact]
		public void HelperFailures()
		{
			JObject connect = Exchange("query", "CORP", "srv01", "admin", "wrong", EventQuery, "");
			Assert.Equal("connect", (string)connect["stage"]);
			// The connect error that the client builds from the helper's hresult and description
			// must equal the in-process error for the same wrong password.
			Assert.Equal((string)JObject.Parse(Remote("wrong").RunQuery(EventQuery))["error"],
				HelperClient.WmiErrorMessage((int)connect["hresult"], (string)connect["description"]));

			// An unknown class fails at stage "query" with InvalidClass and count 0, and no save
			// file is left behind.
			JObject query = Exchange("save-local", ".", ".", Environment.UserName, "", "SELECT * FROM Win32_Nothing", saveFile);
			Assert.Equal("query", (string)query["stage"]);
			Assert.Equal(unchecked((int)0x80041010), (int)query["hresult"]);
			Assert.Equal(0, (int)query["count"]);
			Assert.False(File.Exists(saveFile));
			// A WBEM code gets WMI's status text, not the helper's description; other codes keep it.
			Assert.NotEqual("helper text", HelperClient.WmiErrorMessage((int)query["hresult"], "helper text"));
			Assert.Equal("helper text", HelperClient.WmiErrorMessage(unchecked((int)0x80040154), "helper text"));

			// The GUID-named directory does not exist, so opening the save file fails.
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "events.txt");
			JObject open = Exchange("save-local", ".", ".", Environment.UserName, "", EventQuery, missing);
			Assert.Equal("open", (string)open["stage"]);
			// ERROR_PATH_NOT_FOUND (Mono's own message for it differs from the framework's in its quotes)
			Assert.Equal(3, (int)open["win32"]);
		}

		[Fact]
		public void HelperFailureOutsideProtocolIsConnectFailure()
		{
			// The constructor turns the helper off for every test, so this one turns it back on;
			// the in-process call must then report the helper problem as a connect failure.
			WmiQueryObject.HelperEnabled = true;
			string error = (string)JObject.Parse(Remote("secret").RunQuery(EventQuery))["error"];
			Assert.StartsWith("Failed to connect to server. (helper: ", error);
		}
	}
}
