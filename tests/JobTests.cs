/*
 * Runs WmiQueryObject's query and save jobs in process against the repository file copied to the
 * output directory, checking result flags, counts, row contents and save-file lines. The static
 * constructor points WMI_STUB_REPOSITORY at that file before any test runs. Each test instance
 * turns the helper off and gets its own temporary save file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LscWmi.Tests {
	// The jobs through WmiQueryObject, against the stand-in's sample data
	public partial class JobTests : IDisposable {
		private const string EventQuery = "SELECT * FROM Win32_NTLogEvent";
		/// <summary>
		/// xUnit creates one instance per test, so each test gets its own GUID-named file.
		/// </summary>
		private readonly string saveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

		static JobTests()
		{
			// The repository is read on each Connect, so the variable must be set before any scope
			// connects.
			Environment.SetEnvironmentVariable("WMI_STUB_REPOSITORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-repository.json"));
		}

		public JobTests()
		{
			// HelperEnabled is static, so it is reset for every test;
			// HelperFailureOutsideProtocolIsConnectFailure sets it to true.
			WmiQueryObject.HelperEnabled = false;
		}

		public void Dispose()
		{
			File.Delete(saveFile);
		}

		private static WmiQueryObject Remote(string password)
		{
			// CORP, srv01 and admin name the account in the repository; "secret" logs in, and any
			// other password is refused.
			return new WmiQueryObject("CORP", "srv01", "admin", password);
		}

		[Fact]
		public void LocalQueryGivesRows()
		{
			JObject reply = JObject.Parse(new WmiQueryObject().RunQuery("SELECT * FROM Win32_OperatingSystem"));
			Assert.Equal("true", (string)reply["result"]);
			Assert.Equal(1, (int)reply["count"]);
			JToken row = reply["rows"][0];
			Assert.Equal("LOCALHOST", (string)row["CSName"]);
			Assert.Equal("en-US,ja-JP", (string)row["MUILanguages"]);
			Assert.Equal("", (string)row["Description"]);
		}

		[Fact]
		public void RemoteQueryInProcess()
		{
			JObject reply = JObject.Parse(Remote("secret").RunQuery("SELECT Logfile, RecordNumber FROM Win32_NTLogEvent WHERE Logfile = 'System'"));
			Assert.Equal(2, (int)reply["count"]);
			Assert.Equal(new[] { "Logfile", "RecordNumber" }, ((JObject)reply["rows"][0]).Properties().Select(p => p.Name));
			// Numbers come back as text in the rows: RecordNumber is "9001", not 9001.
			Assert.Equal("9001", (string)reply["rows"][0]["RecordNumber"]);

			JObject denied = JObject.Parse(Remote("wrong").RunQuery(EventQuery));
			Assert.Equal("false", (string)denied["result"]);
			Assert.Equal("Access is denied.", (string)denied["error"]);
		}

		[Fact]
		public void RunSavesEventRecords()
		{
			JObject reply = JObject.Parse(Remote("secret").Run(saveFile, EventQuery, 0, 0));
			Assert.Equal("true", (string)reply["result"]);
			Assert.Equal(4, (int)reply["count"]);
			string[] lines = File.ReadAllLines(saveFile);
			Assert.Equal(4, lines.Length);
			JObject first = JObject.Parse(lines[0]);
			Assert.Equal(16, first.Count);
			// The byte array Data is written as comma-joined numbers.
			Assert.Equal("1,255,16", (string)first["Data"]);
			Assert.Equal("app.exe,1.0.0.0,c0000005", (string)first["InsertionStrings"]);
			Assert.Equal("", (string)JObject.Parse(lines[1])["Data"]);

			// maxCount 0 gave all four records above; 2 stops after two, and the file is rewritten
			// rather than appended to.
			reply = JObject.Parse(Remote("secret").Run(saveFile, EventQuery, 2, 0));
			Assert.Equal(2, (int)reply["count"]);
			Assert.Equal(2, File.ReadAllLines(saveFile).Length);
		}

		[Fact]
		public void FailedRunLeavesNoFile()
		{
			JObject reply = JObject.Parse(new WmiQueryObject().Run(saveFile, "SELECT * FROM Win32_Nothing", 0, 0));
			Assert.Equal("false", (string)reply["result"]);
			Assert.Equal(0, (int)reply["count"]);
			// The failed query leaves no file behind.
			Assert.False(File.Exists(saveFile));
		}
	}
}
