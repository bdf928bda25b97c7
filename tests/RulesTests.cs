/*
 * Tests rules that need neither WMI nor the helper process: the wmi_helper switch in the site
 * file, splitting a user into network user and domain, turning the helper's value text back into
 * in-process text per CIM type, and building error texts. It also covers WmiQueryObject's refusal
 * of empty arguments.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Threading;
using LscWmi.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LscWmi.Tests {
	public class RulesTests {
		[Fact]
		public void SiteFileHelperSwitch()
		{
			// No lines means the helper is on; lines starting with # or ! are skipped, and
			// "wmi_helper = 0" turns it off.
			Assert.True(WmiQueryObject.HelperSetting(new string[0]));
			Assert.False(WmiQueryObject.HelperSetting(new[] { "# wmi_helper=1", "! wmi_helper=1", "wmi_helper = 0" }));
			// A colon also separates key and value.
			Assert.False(WmiQueryObject.HelperSetting(new[] { "wmi_helper:0" }));
			// The later line wins here, and a tab also separates key and value.
			Assert.True(WmiQueryObject.HelperSetting(new[] { "wmi_helper=0", "wmi_helper\t1" }));
			// Only 0 turns the helper off; "off" leaves it on.
			Assert.True(WmiQueryObject.HelperSetting(new[] { "wmi_helper=off" }));
			// The key must match exactly; wmi_helpers is not wmi_helper.
			Assert.True(WmiQueryObject.HelperSetting(new[] { "wmi_helpers=0" }));
		}

		[Fact]
		public void NetworkIdentity()
		{
			string user, domain;
			// A separate domain is kept as it is, a null domain gives ".", CORP\bob is split, and
			// a name containing @ is kept whole with a null domain.
			Assert.True(HelperClient.TryNetworkIdentity("CORP", "bob", out user, out domain));
			Assert.Equal(new[] { "bob", "CORP" }, new[] { user, domain });
			Assert.True(HelperClient.TryNetworkIdentity(null, "bob", out user, out domain));
			Assert.Equal(new[] { "bob", "." }, new[] { user, domain });
			Assert.True(HelperClient.TryNetworkIdentity("", @"CORP\bob", out user, out domain));
			Assert.Equal(new[] { "bob", "CORP" }, new[] { user, domain });
			Assert.True(HelperClient.TryNetworkIdentity(null, "bob@corp.example", out user, out domain));
			Assert.Equal(new[] { "bob@corp.example", null }, new[] { user, domain });

			// Refused: empty names, a "." or empty domain prefix, more than one backslash, nothing
			// before @, and a backslash combined with @.
			foreach (string rejected in new[] { "", @".\bob", @"\bob", @"a\b\c", "@corp", @"a\b@c" })
				Assert.False(HelperClient.TryNetworkIdentity(null, rejected, out user, out domain), rejected);
			// A domain given both as an argument and inside the name is refused, even when the two
			// are the same.
			Assert.False(HelperClient.TryNetworkIdentity("CORP", @"CORP\bob", out user, out domain));
		}

		[Fact]
		public void QueryValueTextPerCimType()
		{
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			// Under de-DE, the helper's invariant "1.5" must come back as "1,5", that is,
			// formatted in the current culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				Assert.Equal("1,5", HelperClient.QueryValueText((int)CimType.Real32, "1.5"));
				Assert.Equal("2,25", HelperClient.QueryValueText((int)CimType.Real64, "2.25"));
			} finally {
				Thread.CurrentThread.CurrentCulture = saved;
			}
			// A Char16 code goes back to its character: 65 gives "A".
			Assert.Equal("A", HelperClient.QueryValueText((int)CimType.Char16, "65"));
			// The Object type gives the type name of ManagementBaseObject whatever the text, here
			// "x".
			Assert.Equal(typeof(ManagementBaseObject).FullName, HelperClient.QueryValueText((int)CimType.Object, "x"));
			// With the 0x2000 array flag the joined text passes through unchanged, with no culture
			// formatting.
			Assert.Equal("1.5,2", HelperClient.QueryValueText((int)CimType.Real64 | 0x2000, "1.5,2"));
			Assert.Equal("", HelperClient.QueryValueText((int)CimType.String, JValue.CreateNull()));
			Assert.Equal("42", HelperClient.QueryValueText((int)CimType.SInt32, "42"));
		}

		[Fact]
		public void ErrorTexts()
		{
			Assert.Equal("The RPC server is unavailable.",
				HelperClient.WmiErrorMessage(unchecked((int)0x800706BA), "The RPC server is unavailable."));
			string path = Path.Combine(Path.GetTempPath(), "missing-dir", "f.txt");
			// The message for Win32 code 3 must name the path.
			Assert.Contains(path, HelperClient.IoErrorMessage(3, path));
		}

		[Fact]
		public void EmptyArgumentsAreRefused()
		{
			var wmi = new WmiQueryObject();
			// Whitespace-only WQL counts as missing.
			Assert.Equal("wql is required.", (string)JObject.Parse(wmi.RunQuery(" "))["error"]);
			Assert.Equal("saveFilePath is required.", (string)JObject.Parse(wmi.Run("", "SELECT * FROM Win32_NTLogEvent", 0, 0))["error"]);
			// A null WQL is refused even when a save path is given.
			JObject noWql = JObject.Parse(wmi.Run("out.txt", null, 0, 0));
			Assert.Equal("false", (string)noWql["result"]);
			Assert.Equal("wql is required.", (string)noWql["error"]);
		}
	}
}
