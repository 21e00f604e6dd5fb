using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// The regular expression rules the alert headings are shortened through,
	/// applied in order.
	/// </summary>
	public sealed class HeaderAbbreviation
	{
		readonly List<KeyValuePair<Regex, string>> _rules = new List<KeyValuePair<Regex, string>>();

		/// <summary>
		/// Rules as pattern and replacement pairs. A rule missing either, a pattern
		/// already given, and a pattern that does not parse are left out rather than
		/// taking the window down.
		/// </summary>
		public HeaderAbbreviation(IEnumerable<KeyValuePair<string, string>> rules) {
			var seen = new HashSet<string>();
			foreach (var rule in rules ?? new KeyValuePair<string, string>[0]) {
				// Duplicates are judged by the exact pattern text, so the first of two equal
				// patterns wins, and patterns differing only in case both stay.
				if (rule.Key == null || rule.Value == null || !seen.Add(rule.Key))
					continue;
				try {
					_rules.Add(new KeyValuePair<Regex, string>(new Regex(rule.Key,
						RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), rule.Value));
				} catch (ArgumentException) { }
			}
		}

		/// <summary>No rules: headers unchanged.</summary>
		public static HeaderAbbreviation None { get { return new HeaderAbbreviation(null); } }

		public int Count { get { return _rules.Count; } }

		/// <summary>
		/// Reads the rules from the HEADER_ABBREVIATION_RULES node of a loaded layout
		/// entry, each with a PATTERN and a REPLACEMENT.
		/// </summary>
		public static HeaderAbbreviation FromConfig(List<XmlNode> config) {
			var rules = new List<KeyValuePair<string, string>>();
			if (config != null) {
				foreach (XmlElement rule in XmlHelper.Enum(XmlHelper.Node(config, "HEADER_ABBREVIATION_RULES"))) {
					rules.Add(new KeyValuePair<string, string>(
						XmlHelper.Property(rule, "PATTERN", null),
						XmlHelper.Property(rule, "REPLACEMENT", null)));
				}
			}
			return new HeaderAbbreviation(rules);
		}

		/// <summary>
		/// The heading with every rule applied in order. Runs of white space that are
		/// left collapse to one and the result is trimmed at both ends.
		/// </summary>
		public string Shorten(string heading) {
			if (string.IsNullOrEmpty(heading))
				return heading ?? "";
			string result = heading;
			foreach (var rule in _rules)
				result = rule.Key.Replace(result, rule.Value);
			return Regex.Replace(result, @"\s+", " ").Trim();
		}
	}
}
