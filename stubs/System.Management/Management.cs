// A stand-in for WMI (System.Management) on machines without it. It answers from the JSON file
// named by WMI_STUB_REPOSITORY: hosts by name ("." is this machine), each with optional
// "accounts" (user or DOMAIN\user to password) and "classes" (class name to its instances).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management {
	public enum ImpersonationLevel { Impersonate = 3 }

	public enum AuthenticationLevel { PacketPrivacy = 6 }

	public enum CimType { SInt32 = 3, Real32 = 4, Real64 = 5, String = 8, Boolean = 11, Object = 13, UInt8 = 17, SInt64 = 20, Char16 = 103 }

	public enum ManagementStatus {
		NotFound = unchecked((int)0x80041002),
		InvalidNamespace = unchecked((int)0x8004100E),
		InvalidClass = unchecked((int)0x80041010),
		InvalidQuery = unchecked((int)0x80041017),
	}

	public class ManagementException : Exception {
		public ManagementException(string message) : base(message) { }

		internal ManagementException(ManagementStatus code, string message) : base(message)
		{
			ErrorCode = code;
			HResult = (int)code;
		}

		public ManagementStatus ErrorCode { get; private set; }
	}

	public class ConnectionOptions {
		public ImpersonationLevel Impersonation { get; set; }
		public bool EnablePrivileges { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Authority { get; set; }
		public TimeSpan Timeout { get; set; }
		public AuthenticationLevel Authentication { get; set; }
	}

	public class ManagementScope {
		private readonly string path;
		private readonly ConnectionOptions options;
		internal JObject Host;

		public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

		public ManagementScope(string path, ConnectionOptions options)
		{
			this.path = path;
			this.options = options;
		}

		public bool IsConnected { get { return Host != null; } }

		public void Connect()
		{
			// Only \\host\root\cimv2 paths connect in this stub; System.Management also accepts
			// other namespaces and local paths such as root\cimv2, which throw InvalidNamespace
			// here.
			Match m = Regex.Match(path, @"^\\\\([^\\]+)\\root\\cimv2$", RegexOptions.IgnoreCase);
			if (!m.Success)
				throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
			// The repository file is read again on every Connect, and only Authority, Username and
			// Password from the options are used; the other options, which System.Management
			// honours, are ignored.
			JObject repository = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Environment.GetEnvironmentVariable("WMI_STUB_REPOSITORY")),
				new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
			JProperty host = Find(repository, m.Groups[1].Value);
			if (host == null)
				throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));

			JObject accounts = host.Value["accounts"] as JObject;
			if (accounts != null) {
				string authority = options.Authority ?? "";
				string domain = authority.StartsWith("ntlmdomain:", StringComparison.OrdinalIgnoreCase) ? authority.Substring(11) : "";
				JProperty account = Find(accounts, domain.Length > 0 ? domain + "\\" + options.Username : options.Username);
				if (account == null || (string)account.Value != options.Password)
					throw new UnauthorizedAccessException("Access is denied.");
			}
			Host = (JObject)host.Value;
		}

		internal static JProperty Find(JObject parent, string name)
		{
			return parent == null ? null : parent.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class ObjectQuery {
		internal readonly string Text;

		public ObjectQuery(string query) { Text = query; }
	}

	public class EnumerationOptions {
		public bool Rewindable { get; set; }
		public bool ReturnImmediately { get; set; }
	}

	public class ManagementObjectSearcher : IDisposable {
		private readonly ManagementScope scope;
		private readonly ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		/// <summary>
		/// The enumeration options are ignored here; in System.Management they control, for
		/// example, whether results return immediately and whether the collection can be enumerated
		/// more than once.
		/// </summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : this(scope, query) { }

		public ManagementObjectCollection Get()
		{
			if (!scope.IsConnected) scope.Connect();
			return new ManagementObjectCollection(Wql.Run(scope.Host, query.Text));
		}

		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable {
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

		public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

		public void Dispose() { }
	}

	public class ManagementBaseObject : IDisposable {
		internal ManagementBaseObject(List<PropertyData> properties) { Properties = new PropertyDataCollection(properties); }

		public PropertyDataCollection Properties { get; private set; }

		public object this[string propertyName] {
			get {
				PropertyData data = Properties.Find(propertyName);
				if (data == null) throw new ManagementException(ManagementStatus.NotFound, "Not found");
				return data.Value;
			}
		}

		public void Dispose() { }
	}

	public class ManagementObject : ManagementBaseObject {
		internal ManagementObject(List<PropertyData> properties) : base(properties) { }
	}

	public class PropertyDataCollection : IEnumerable {
		private readonly List<PropertyData> properties;

		internal PropertyDataCollection(List<PropertyData> properties) { this.properties = properties; }

		internal PropertyData Find(string name)
		{
			return properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerator GetEnumerator() { return properties.GetEnumerator(); }
	}

	public class PropertyData {
		public string Name { get; internal set; }
		public object Value { get; internal set; }
		public bool IsArray { get; internal set; }
		public CimType Type { get; internal set; }
	}
}
