// Stand-in for the studio's engine library (PSSCommon): the text database and the current language.
// The database is a CSV file with a Key column and one column per registered language; %KEY% tokens
// are looked up in the language current at the time of the call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PSSCommon
{
	public static class LocalisationManager
	{
		private static readonly List<string> allowed = new List<string>();
		private static readonly Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>();
		private static string language = "EnglishUK";

		private static readonly Dictionary<string, string> cultures = new Dictionary<string, string>
		{
			{ "EnglishUK", "en-GB" }, { "EnglishUS", "en-US" }, { "French", "fr-FR" }, { "Italian", "it-IT" },
			{ "Spanish", "es-ES" }, { "German", "de-DE" }, { "Japanese", "ja-JP" },
		};

		public static CultureInfo currentCulture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");

		/// <summary>The language Translate uses; an unknown name falls back to EnglishUK.</summary>
		public static string currentLanguage
		{
			get { return language; }
			set
			{
				language = allowed.Contains(value) ? value : "EnglishUK";
				currentCulture = CultureInfo.GetCultureInfo(cultures.TryGetValue(language, out string c) ? c : "en-GB");
			}
		}

		public static void AddAllowedLanguage(string name)
		{
			if (!allowed.Contains(name))
				allowed.Add(name);
		}

		/// <summary>This machine's language as a registered one, or the fallback.</summary>
		public static string GetSystemLanguage(string fallback)
		{
			string name = CultureInfo.CurrentUICulture.Name;
			string lang;
			switch (name.Split('-')[0])
			{
				case "en": lang = name == "en-US" ? "EnglishUS" : "EnglishUK"; break;
				case "fr": lang = "French"; break;
				case "it": lang = "Italian"; break;
				case "es": lang = "Spanish"; break;
				case "de": lang = "German"; break;
				case "ja": lang = "Japanese"; break;
				default: return fallback;
			}
			return allowed.Contains(lang) ? lang : fallback;
		}

		public static void LoadTextDB(string csvPath)
		{
			texts.Clear();
			List<List<string>> rows = ParseCsv(File.ReadAllText(csvPath, Encoding.UTF8));
			if (rows.Count == 0)
				return;
			List<string> header = rows[0];
			for (int r = 1; r < rows.Count; r++)
			{
				List<string> row = rows[r];
				if (row.Count == 0 || row[0].Trim() == "")
					continue;
				var byLanguage = new Dictionary<string, string>();
				for (int c = 1; c < row.Count && c < header.Count; c++)
					if (row[c] != "")
						byLanguage[header[c].Trim()] = row[c];
				texts["%" + row[0].Trim().Trim('%') + "%"] = byLanguage;
			}
		}

		/// <summary>Each %KEY% becomes the current language's text (EnglishUK where it has none); anything else is unchanged.</summary>
		public static string Translate(string text)
		{
			if (text == null)
				return null;
			return Regex.Replace(text, "%[A-Za-z0-9_]+%", m =>
			{
				if (!texts.TryGetValue(m.Value, out Dictionary<string, string> byLanguage))
					return m.Value;
				if (byLanguage.TryGetValue(language, out string s) || byLanguage.TryGetValue("EnglishUK", out s))
					return s;
				return m.Value;
			});
		}

		/// <summary>RFC 4180 fields: quoted fields may hold commas, quotes ("") and line breaks.</summary>
		static List<List<string>> ParseCsv(string text)
		{
			var rows = new List<List<string>>();
			var row = new List<string>();
			var field = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (quoted)
				{
					if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
					else if (ch == '"') quoted = false;
					else if (ch != '\r') field.Append(ch);
				}
				else if (ch == '"') quoted = true;
				else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
				else if (ch == '\n') { row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new List<string>(); }
				else if (ch != '\r' && ch != '\uFEFF') field.Append(ch);
			}
			if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
			return rows;
		}
	}
}
