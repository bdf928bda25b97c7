// A stand-in for WMI (System.Management) on machines without it: the WQL it understands,
// SELECT * | a, b FROM Class [WHERE prop op literal [AND ...]], run over a host's instances.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management {
	internal static class Wql {
		/// <summary>
		/// Only SELECT with AND-joined comparisons against quoted or numeric literals parses here;
		/// real WQL also has OR, NOT, LIKE, IS NULL and other query forms, which this stub rejects
		/// with InvalidQuery.
		/// </summary>
		private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\S.*?))?\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Condition = new Regex(@"\G(\w+)\s*(<>|!=|<=|>=|=|<|>)\s*(?:'([^']*)'|""([^""]*)""|(-?\d+(?:\.\d+)?))(?:\s+AND\s+(?=\S)|$)",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		internal static List<ManagementObject> Run(JObject host, string text)
		{
			Match select = Select.Match(text ?? "");
			if (!select.Success) throw Invalid();
			JProperty cls = ManagementScope.Find(host["classes"] as JObject, select.Groups[2].Value);
			if (cls == null) throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");

			// A class has the union of its instances' properties; the first non-null value gives the type
			List<JObject> instances = cls.Value.Children<JObject>().ToList();
			List<string> names = instances.SelectMany(i => i.Properties().Select(p => p.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			// Types come from the first non-null JSON value, whereas real WMI takes them from the
			// class definition; a property that is null in every instance is typed String here.
			Dictionary<string, object> samples = names.ToDictionary(n => n, n => instances.Select(i => Value(i, n)).FirstOrDefault(v => v != null));

			string[] wanted = select.Groups[1].Value == "*" ? names.ToArray()
				: select.Groups[1].Value.Split(',').Select(w => names.FirstOrDefault(n => n.Equals(w.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
			List<Match> conditions = new List<Match>();
			string where = select.Groups[3].Value;
			for (int at = 0; at < where.Length; at += conditions[conditions.Count - 1].Length) {
				Match condition = Condition.Match(where, at);
				if (!condition.Success || !names.Contains(condition.Groups[1].Value, StringComparer.OrdinalIgnoreCase)) throw Invalid();
				conditions.Add(condition);
			}
			if (wanted.Contains(null)) throw Invalid();

			return instances.Where(i => conditions.All(c => Matches(Value(i, c.Groups[1].Value), c)))
				.Select(i => new ManagementObject(wanted.Select(n => new PropertyData {
					Name = n, Value = Value(i, n), Type = TypeOf(samples[n]), IsArray = samples[n] is Array
				}).ToList())).ToList();
		}

		private static ManagementException Invalid()
		{
			return new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
		}

		private static bool Matches(object value, Match c)
		{
			if (value == null) return false;
			string literal = c.Groups[3].Value + c.Groups[4].Value + c.Groups[5].Value;
			int order = c.Groups[5].Success && !(value is string)
				? Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(double.Parse(literal, CultureInfo.InvariantCulture))
				: string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
			switch (c.Groups[2].Value) {
				case "=": return order == 0;
				case "<": return order < 0;
				case ">": return order > 0;
				case "<=": return order <= 0;
				case ">=": return order >= 0;
				default: return order != 0;
			}
		}

		private static object Value(JObject instance, string name)
		{
			JToken t = instance.GetValue(name, StringComparison.OrdinalIgnoreCase);
			switch (t == null ? JTokenType.Null : t.Type) {
				case JTokenType.Integer:
					long whole = (long)t;
					return whole >= int.MinValue && whole <= int.MaxValue ? (object)(int)whole : whole;
				case JTokenType.Float: return (double)t;
				case JTokenType.Boolean: return (bool)t;
				case JTokenType.String: return (string)t;
				case JTokenType.Array:
					return t.Any() && t.All(e => e.Type == JTokenType.Integer) ? (object)t.Select(e => (byte)e).ToArray() : t.Select(e => (string)e).ToArray();
				default: return null;
			}
		}

		private static CimType TypeOf(object sample)
		{
			if (sample is int) return CimType.SInt32;
			if (sample is long) return CimType.SInt64;
			if (sample is double) return CimType.Real64;
			if (sample is bool) return CimType.Boolean;
			if (sample is byte[]) return CimType.UInt8;
			return CimType.String;
		}
	}
}
