// Stand-in for the framework's System.Management (WMI), which Mono does not implement: the text
// forms the emulated host reads, WQL queries and embedded instances. See the README.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
	/// <summary>
	/// SELECT props FROM Class [WHERE a op 'v' {AND|OR} ...], op one of = != &lt;&gt; LIKE, values
	/// quoted strings with backslash escapes, numbers or NULL; string compares ignore case.
	/// </summary>
	internal sealed class WqlQuery
	{
		public string ClassName;
		readonly List<List<string[]>> anyOf = new List<List<string[]>>();	// OR of AND-ed (prop, op, value)

		public WqlQuery(string text)
		{
			List<string> t = Tokens(text);
			if (t.Count < 4 || !Is(t[0], "select"))
				throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
			int i = t.FindIndex(s => Is(s, "from"));
			ClassName = t[i + 1];
			List<string[]> all = new List<string[]>();
			anyOf.Add(all);
			// Conditions are read in fixed steps of property, operator, value and connector, so
			// NOT and parentheses, which WQL accepts, are not understood.
			for (i += 3; i + 2 < t.Count; i += 4)
			{
				string value = t[i + 2];
				all.Add(new[] { t[i], t[i + 1].ToLowerInvariant(), value });
				if (i + 3 < t.Count && Is(t[i + 3], "or"))
					anyOf.Add(all = new List<string[]>());
			}
		}

		public bool Matches(Dictionary<string, object> values)
		{
			return anyOf.Any(all => all.All(c => Test(values, c)));
		}

		/// <summary>
		/// The value a plain "prop = 'v'" condition asks for, if there is one.
		/// </summary>
		public string Wanted(string prop)
		{
			foreach (string[] c in anyOf.SelectMany(a => a))
				if (Is(c[0], prop) && c[1] == "=" && c[2] != null)
					return Unquote(c[2]);
			return null;
		}

		static bool Test(Dictionary<string, object> values, string[] c)
		{
			object v;
			values.TryGetValue(c[0], out v);
			bool isNull = Is(c[2], "null");
			if (isNull)
				return c[1] == "=" ? v == null : v != null;
			string want = Unquote(c[2]);
			string have = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
			switch (c[1])
			{
				case "=": return have != null && string.Equals(have, want, StringComparison.OrdinalIgnoreCase);
				case "like": return have != null && Like(have, want);
				// Any other operator, including < and >, is tested as inequality, unlike WQL,
				// which compares order for them.
				default: return have != null && !string.Equals(have, want, StringComparison.OrdinalIgnoreCase);
			}
		}

		static bool Like(string have, string pattern)
		{
			// Square-bracket sets, which WQL LIKE accepts, are escaped here and match only
			// literally.
			string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
			return System.Text.RegularExpressions.Regex.IsMatch(have, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
		}

		static string Unquote(string token)
		{
			if (!token.StartsWith("'") && !token.StartsWith("\""))
				return token;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 1; i < token.Length - 1; i++)
				sb.Append(token[i] == '\\' ? token[++i] : token[i]);
			return sb.ToString();
		}

		static bool Is(string token, string word)
		{
			return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
		}

		static List<string> Tokens(string text)
		{
			List<string> tokens = new List<string>();
			for (int i = 0; i < text.Length;)
			{
				char ch = text[i];
				int start = i;
				if (char.IsWhiteSpace(ch) || ch == ',')
				{
					i++;
					continue;
				}
				if (ch == '\'' || ch == '"')
				{
					for (i++; i < text.Length && text[i] != ch; i++)
						if (text[i] == '\\')
							i++;
					i++;
				}
				else if (ch == '=' || ch == '!' || ch == '<' || ch == '>')
					while (i < text.Length && "=!<>".IndexOf(text[i]) >= 0)
						i++;
				else
					while (i < text.Length && !char.IsWhiteSpace(text[i]) && "=!<>,'\"".IndexOf(text[i]) < 0)
						i++;
				string token = text.Substring(start, Math.Min(i, text.Length) - start);
				tokens.Add(token == "<>" ? "!=" : token);
			}
			// "SELECT a, b FROM": only the FROM part onwards matters.
			int from = tokens.FindIndex(s => Is(s, "from"));
			if (from > 1)
				tokens.RemoveRange(1, from - 1);
			if (from > 0)
				tokens.Insert(1, "*");
			return tokens;
		}
	}

	/// <summary>
	/// An object as embedded-instance text: INSTANCE CLASSNAME with PROPERTY / PROPERTY.ARRAY
	/// elements carrying CIM types, as GetText(CimDtd20) writes it.
	/// </summary>
	internal static class InstanceText
	{
		static readonly string[] cimTypes = { "string", "boolean", "uint8", "sint8", "uint16", "sint16", "uint32", "sint32", "uint64", "sint64", "real32", "real64" };
		static readonly Type[] types = { typeof(string), typeof(bool), typeof(byte), typeof(sbyte), typeof(ushort), typeof(short), typeof(uint), typeof(int), typeof(ulong), typeof(long), typeof(float), typeof(double) };

		public static string Write(string className, Dictionary<string, object> values)
		{
			XElement instance = new XElement("INSTANCE", new XAttribute("CLASSNAME", className ?? string.Empty));
			foreach (KeyValuePair<string, object> p in values)
			{
				Array array = p.Value as Array;
				Type type = array != null ? array.GetType().GetElementType() : p.Value == null ? typeof(string) : p.Value.GetType();
				if (type.IsEnum)
					type = Enum.GetUnderlyingType(type);
				int t = Array.IndexOf(types, type);
				// Types outside the table, such as DateTime, are written as string, where CIM also
				// has datetime, char16 and reference types.
				string cimType = t < 0 ? "string" : cimTypes[t];
				if (array != null)
					instance.Add(new XElement("PROPERTY.ARRAY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", cimType),
						new XElement("VALUE.ARRAY", array.Cast<object>().Select(v => new XElement("VALUE", Text(v))))));
				else
					instance.Add(new XElement("PROPERTY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", cimType),
						p.Value == null ? null : new XElement("VALUE", Text(p.Value))));
			}
			return instance.ToString(SaveOptions.DisableFormatting);
		}

		public static Dictionary<string, object> Read(string text, out string className)
		{
			if (string.IsNullOrEmpty(text))
				throw new ManagementException(ManagementStatus.Failed, "Invalid embedded instance");
			XElement instance = XElement.Parse(text);
			className = (string)instance.Attribute("CLASSNAME");
			Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (XElement p in instance.Elements())
			{
				Type type = types[Math.Max(0, Array.IndexOf(cimTypes, (string)p.Attribute("TYPE")))];
				if (p.Name == "PROPERTY.ARRAY")
				{
					List<XElement> items = p.Descendants("VALUE").ToList();
					Array array = Array.CreateInstance(type, items.Count);
					for (int i = 0; i < items.Count; i++)
						array.SetValue(Convert.ChangeType(items[i].Value, type, CultureInfo.InvariantCulture), i);
					values[(string)p.Attribute("NAME")] = array;
				}
				else
				{
					XElement v = p.Element("VALUE");
					values[(string)p.Attribute("NAME")] = v == null ? null : Convert.ChangeType(v.Value, type, CultureInfo.InvariantCulture);
				}
			}
			return values;
		}

		static string Text(object value)
		{
			if (value is Enum)
				value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
			return value is bool ? ((bool)value ? "TRUE" : "FALSE") : Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
