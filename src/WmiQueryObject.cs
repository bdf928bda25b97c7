/*
 * Runs WQL queries against a machine and returns JSON text with result, error and, where it
 * applies, rows and count. Each call either lists every property of each result row, or writes
 * event-log records to a file as one JSON line per record. After checking its input, each call
 * uses the helper process when the static switch and the site config allow it, an address and user
 * are set, and the user name parses as a network identity. Otherwise it connects a ManagementScope
 * in this process. The site config state is static and shared by all instances, and is re-read at
 * most every ten seconds under a lock. Failures are reported as JSON with result "false".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LscWmi.Helper;

namespace LscWmi {
	public class WmiQueryObject {
		// The helper is on by default
		private static volatile bool helperEnabled = true;
		public static bool HelperEnabled {
			get { return helperEnabled; }
			set { helperEnabled = value; }
		}

		private readonly string domain = null;
		private readonly string serverAddress = null;
		private readonly string username = null;
		private readonly string password = null;
		/// <summary>
		/// Used only as the connection timeout of the remote scope.
		/// </summary>
		private readonly int timeoutSec = 20;

		internal const string ConnectFailedMessage = "Failed to connect to server.";

		public WmiQueryObject() { }

		public WmiQueryObject(string domain, string serverAddress, string username, string password)
		{
			this.domain = domain;
			this.serverAddress = serverAddress;
			this.username = username;
			this.password = password;
		}

		public WmiQueryObject(string domain, string serverAddress, string username, string password, int timeout)
			: this(domain, serverAddress, username, password)
		{
			// Timeouts are clamped to at least ten seconds, so 5 becomes 10 and 30 stays 30.
			this.timeoutSec = Math.Max(10, timeout);
		}

		public string RunQuery(string wql)
		{
			if (string.IsNullOrWhiteSpace(wql))
				return ErrorResponse("wql is required.");

			if (UseHelper()) {
				try {
					// Any exception from the helper path becomes the connect-failure message; the
					// call does not then retry in process.
					return HelperClient.RunQuery(domain, serverAddress, username, password, wql);
				} catch (Exception e) {
					return ErrorResponse(HelperFailureMessage(e));
				}
			}

			return ExecuteWithScope((scope) => {
				var query = new ObjectQuery(wql);
				return this.Query(scope, query);
			});
		}

		public string Run(string saveFilePath, string wql, int maxCount, int watchDogTimeout)
		{
			if (string.IsNullOrWhiteSpace(saveFilePath))
				return ErrorResponse("saveFilePath is required.");
			if (string.IsNullOrWhiteSpace(wql))
				return ErrorResponse("wql is required.");

			if (UseHelper()) {
				try {
					return HelperClient.Run(domain, serverAddress, username, password, saveFilePath, wql, maxCount, watchDogTimeout);
				} catch (Exception e) {
					return ErrorResponse(HelperFailureMessage(e));
				}
			}

			return ExecuteWithScope((scope) => {
				var query = new ObjectQuery(wql);
				return this.QueryAndSave(saveFilePath, scope, query, maxCount, watchDogTimeout);
			});
		}

		// Remote queries go to the helper; local ones stay in-process
		private bool UseHelper()
		{
			// Without an address or user, InitScope would pick the local scope, so these cases
			// stay in process.
			if (!helperEnabled || string.IsNullOrEmpty(serverAddress) || string.IsNullOrEmpty(username))
				return false;
			if (!SiteConfigEnabled())
				return false;

			// An identity the helper cannot log on with falls back to the
			// in-process client
			string logonUser, logonDomain;
			// The out values are discarded; only whether the name parses matters, and Exchange
			// checks it again.
			return HelperClient.TryNetworkIdentity(domain, username, out logonUser, out logonDomain);
		}

		// Site settings (SA_KALLISTA_HOME/etc/lsc-site.conf)
		private static readonly DateTime SiteConfigNotFound = DateTime.FromFileTimeUtc(0);
		private static readonly object siteConfigLock = new object();
		private static volatile bool siteConfigChecked;
		private static int siteConfigCheckedTick;	// Environment.TickCount at the last freshness check
		/// <summary>
		/// Last write time of the file that was last parsed; MinValue forces a re-parse when the
		/// file reappears.
		/// </summary>
		private static DateTime siteConfigWrittenAt = DateTime.MinValue;
		private static volatile bool siteConfigEnabled = true;

		// The file is re-checked at most this often, so a site change without
		// a service restart is seen within seconds rather than at process exit
		private const int SiteConfigRefreshMilliseconds = 10000;

		private static bool SiteConfigEnabled()
		{
			// Query threads never wait on the file; while a refresh is in
			// progress everyone reads the current value
			bool entered = false;
			// Only the very first call blocks, so the first answer comes from the file; later
			// calls just try the lock.
			if (siteConfigChecked)
				Monitor.TryEnter(siteConfigLock, ref entered);
			else
				Monitor.Enter(siteConfigLock, ref entered);
			if (!entered)
				return siteConfigEnabled;

			try
			{
				int now = Environment.TickCount;
				// The unsigned difference survives TickCount wrapping: a check at
				// int.MaxValue-1000 and now at int.MinValue+9000 differ by 10001, so the file is
				// read again.
				if (siteConfigChecked && unchecked((uint)(now - siteConfigCheckedTick)) < SiteConfigRefreshMilliseconds)
					return siteConfigEnabled;
				// The tick is set before the read, so a failing read is also retried only after
				// the interval.
				siteConfigCheckedTick = now;

				string cfg = Path.Combine(SiteHomeDirectory(), "etc", "lsc-site.conf");
				DateTime written = File.GetLastWriteTimeUtc(cfg);
				// GetLastWriteTimeUtc returns file time zero for a path that does not exist.
				if (written == SiteConfigNotFound)
				{
					// Site file absent or unreadable: defaults are on
					siteConfigWrittenAt = DateTime.MinValue;
					siteConfigEnabled = true;
					return true;
				}
				else if (written != siteConfigWrittenAt)
				{
					// The file is parsed only when its timestamp changed since the last parse.
					siteConfigEnabled = HelperSetting(File.ReadAllLines(cfg, Encoding.UTF8));
					siteConfigWrittenAt = written;
				}
			}
			catch (Exception)
			{
				// Keep the previous value until a read succeeds
			}
			finally
			{
				// Set in finally so that even a failed first check stops later callers from
				// blocking.
				siteConfigChecked = true;
				Monitor.Exit(siteConfigLock);
			}
			return siteConfigEnabled;
		}

		private static string SiteHomeDirectory()
		{
			string home = Environment.GetEnvironmentVariable("SA_KALLISTA_HOME");
			// The environment variable wins when set and is trimmed.
			if (!string.IsNullOrWhiteSpace(home))
				return home.Trim();

			// Otherwise the parent of the application directory
			DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			return dir.Parent.FullName;
		}

		// Last "wmi_helper" setting of the config: later lines win, and a
		// missing or non-integer value leaves the helper on
		internal static bool HelperSetting(IEnumerable<string> lines)
		{
			string value = null;
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				// Blank lines and lines starting with '#' or '!' are skipped.
				if (line.Length == 0 || line[0] == '#' || line[0] == '!')
					continue;

				// The key ends at the first '=', ':' or whitespace, so "wmi_helper = 0" and
				// "wmi_helper:0" both give key "wmi_helper" and value "0".
				int sep = line.IndexOfAny(new[] { '=', ':', ' ', '\t', '\f' });
				if (sep < 0) sep = line.Length;
				string key = line.Substring(0, sep);
				if (key != "wmi_helper")
					continue;

				string rest = line.Substring(sep).TrimStart();
				if (rest.Length > 0 && (rest[0] == '=' || rest[0] == ':'))
					rest = rest.Substring(1);
				value = rest.Trim();
			}

			int parsed;
			// A null value fails TryParse, so the helper stays on; "0" turns it off, while "2" or
			// "off" leave it on.
			return !int.TryParse(value, out parsed) || parsed != 0;
		}

		// Helper failures outside the protocol use the connect-failure
		// message, with the helper's own reason kept for diagnostics
		private static string HelperFailureMessage(Exception e)
		{
			// For example, "Failed to connect to server. (helper: helper did not connect)".
			return ConnectFailedMessage + " (helper: " + e.Message + ")";
		}

		private static string ErrorResponse(string message)
		{
			return new JObject()
			{
				{ "result", "false" },
				{ "error", message }
			}.ToString();
		}

		private string ExecuteWithScope(Func<ManagementScope, string> action)
		{
			ManagementScope scope = null;
			try {
				scope = this.InitScope();

				// Connect failures throw and are caught below; IsConnected false gets the
				// connect-failure message.
				scope.Connect();
				if (!scope.IsConnected)
					return ErrorResponse(ConnectFailedMessage);

				return action(scope);
			} catch (System.Runtime.CompilerServices.RuntimeWrappedException e) {
				return ErrorResponse(e.Message);
			} catch (System.Runtime.InteropServices.SEHException e) {
				return ErrorResponse(e.Message);
			} catch (Exception e) {
				return ErrorResponse(e.Message);
			} finally {
				scope = null;
			}
		}

		private ManagementScope InitScope()
		{
			// A local scope is used when either the address or the user is empty, so the
			// credentials are ignored.
			return string.IsNullOrEmpty(serverAddress) || string.IsNullOrEmpty(username)
				? this.InitLocalScope() : this.InitRemoteScope();
		}

		internal ManagementScope InitLocalScope()
		{
			return new ManagementScope(@"\\.\ROOT\cimv2");
		}

		internal ManagementScope InitRemoteScope()
		{
			ConnectionOptions options = new ConnectionOptions();
			options.Impersonation = ImpersonationLevel.Impersonate;
			options.EnablePrivileges = true;
			options.Username = username;
			options.Password = password;
			// An empty domain gives the authority "ntlmdomain:".
			options.Authority = string.Format("ntlmdomain:{0}", domain);
			options.Timeout = TimeSpan.FromSeconds(this.timeoutSec);
			// PacketPrivacy requests encryption of the WMI traffic.
			options.Authentication = AuthenticationLevel.PacketPrivacy;

			return new ManagementScope(string.Format(@"\\{0}\ROOT\CIMV2", serverAddress), options);
		}

		private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount)
		{
			return QueryAndSave(saveFilePath, scope, query, maxCount, -1);
		}

		private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount, int watchDogTimeout)
		{
			var result = new JObject();
			long n = 0;

			try {
				// The writer is disposed before the result is built; on failure n still holds the
				// number of records written.
				using (StreamWriter sw = CreateSaveFile(saveFilePath))
					SaveRecords(sw, scope, query, maxCount, watchDogTimeout, ref n);

				result.Add("result", "true");
				result.Add("error", "");
				result.Add("count", n);

			} catch (Exception e) {
				result.Add("result", "false");
				result.Add("error", e.Message);
				result.Add("count", n);
				// A file that already holds records is kept after a failure.
				RemoveEmptyFile(saveFilePath, n);
			}

			return result.ToString();
		}

		internal static StreamWriter CreateSaveFile(string saveFilePath)
		{
			// Overwrites any existing file and writes UTF-8 without a byte order mark.
			return new StreamWriter(saveFilePath, false, new UTF8Encoding(false));
		}

		// Writes the records, one line each, counting them in n as they are written
		internal static void SaveRecords(StreamWriter sw, ManagementScope scope, ObjectQuery query, int maxCount, int watchDogTimeout, ref long n)
		{
			DateTime start = DateTime.Now;
			EnumerationOptions options =  new EnumerationOptions();
			// A forward-only enumeration that returns at once lets records be written as they
			// arrive.
			options.Rewindable = false;
			options.ReturnImmediately = true;

			using (var searcher = new ManagementObjectSearcher(scope, query, options))
			using (var logs = searcher.Get()) {
				// Each record is disposed after use, including when the loop breaks.
				foreach (ManagementObject log in logs.OfType<ManagementObject>()) using (log) {
					n ++;

					object logData = log["Data"];
					// A byte array Data becomes decimal text, so {1, 255} gives "1,255"; other
					// values use concatenation, so null gives "".
					string strData = logData is byte[]
						? string.Join(",", ((byte[])logData).Select(p => p.ToString()).ToArray())
						: logData + "";

					object logInsertionStrings = log["InsertionStrings"];
					string strInsertionStrings = logInsertionStrings is string[]
						? string.Join(",", ((string[])logInsertionStrings).Select(p => p.ToString()).ToArray())
						: logInsertionStrings + "";

					// Every line has the same sixteen keys, each value as text.
					Dictionary<string, string> row = new Dictionary<string, string>() {
						{ "Category", log["Category"] + "" },
						{ "CategoryString", log["CategoryString"] + "" },
						{ "ComputerName", log["ComputerName"] + "" },
						{ "Data", strData },
						{ "EventCode", log["EventCode"] + "" },
						{ "EventIdentifier", log["EventIdentifier"] + "" },
						{ "EventType", log["EventType"] + "" },
						{ "InsertionStrings", strInsertionStrings },
						{ "Logfile", log["Logfile"] + "" },
						{ "Message", log["Message"] + "" },
						{ "RecordNumber", log["RecordNumber"] + "" },
						{ "SourceName", log["SourceName"] + "" },
						{ "TimeGenerated", log["TimeGenerated"] + "" },
						{ "TimeWritten", log["TimeWritten"] + "" },
						{ "Type", log["Type"] + "" },
						{ "User", log["User"] + "" }
					};

					sw.WriteLine(JsonConvert.SerializeObject(row, Formatting.None));

					// Checked after writing, so a maxCount of 3 writes exactly 3 records; zero or
					// less means no limit.
					if (maxCount > 0 && n >= maxCount) {
						// Reached max count. finish collecting.
						break;
					}

					// Measured from before the search and checked only between records, so a slow
					// record is not cut short; zero or less disables the check.
					if (watchDogTimeout > 0
							&& (DateTime.Now - start).TotalMilliseconds >= watchDogTimeout) {
						// Exceeded the watch-dog timeout. finish collecting.
						break;
					}
				}
			}
		}

		// Don't leave an empty file behind a failed query when nothing
		// was written. Only an I/O failure of the delete is swallowed.
		internal static void RemoveEmptyFile(string saveFilePath, long n)
		{
			// Only a file with no written records is removed.
			if (n == 0 && File.Exists(saveFilePath)) {
				try {
					File.Delete(saveFilePath);
				} catch (IOException) {
				}
			}
		}

		private string Query(ManagementScope scope, ObjectQuery query)
		{
			var result = new JObject();

			try {
				using (var searcher = new ManagementObjectSearcher(scope, query))
				using (var rows = searcher.Get()) {
					var output = new JArray();
					// Each row is disposed after its properties are copied.
					foreach (ManagementObject row in rows.OfType<ManagementObject>()) using (row) {
						output.Add(GetProperties(row));
					}
					result.Add("result", "true");
					result.Add("error", "");
					result.Add("rows", output);
					result.Add("count", output.Count);
				}
			} catch (Exception e) {
				result.Add("result", "false");
				result.Add("error", e.Message);
			}
			return result.ToString();
		}

		private static JObject GetProperties(ManagementObject row)
		{
			var returnValue = new JObject();
			foreach (PropertyData data in row.Properties) {
				// Only string arrays are joined with commas; an array of any other element type,
				// or a null value, gives "".
				if (data.IsArray) {
					string[] arr = data.Value as string[];
					returnValue.Add(data.Name, arr != null ? string.Join(",", arr) : "");
				} else {
					// Scalar values use ToString in the current culture.
					returnValue.Add(data.Name, data.Value != null ? data.Value.ToString() : string.Empty);
				}
			}
			return returnValue;
		}
	}
}
