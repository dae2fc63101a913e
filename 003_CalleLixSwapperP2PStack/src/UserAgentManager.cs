using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// Names the software behind a User-Agent or Server header from the patterns of an embedded text
	/// resource. Each pattern line is KIND TAB NAME TAB REGEX: KIND is "agent" for a piece of
	/// software, or "hotspot" for the server of an Internet hot spot login page that answers in place
	/// of the host asked. REGEX is matched ignoring case against the whole header; the first line that
	/// matches gives the name. A header no line matches is named by its first word (up to '/', a
	/// space or '('). Blank lines and lines starting with '#' are skipped.
	/// </summary>
	public class UserAgentManager
	{
		public class UserAgent
		{
			/// <summary>
			/// The software's name, e.g. "LimeWire" for "LimeWire/4.12.6"; empty for an empty header.
			/// </summary>
			public readonly string Agent;
			public readonly string AgentLower;
			internal readonly bool HotSpot;

			internal UserAgent(string agent, bool hotSpot)
			{
				this.Agent = agent;
				this.AgentLower = agent.ToLowerInvariant();
				this.HotSpot = hotSpot;
			}
		}

		private sealed class Pattern
		{
			public readonly string Name;
			public readonly bool HotSpot;
			public readonly Regex Regex;

			public Pattern(string name, bool hotSpot, Regex regex)
			{
				this.Name = name;
				this.HotSpot = hotSpot;
				this.Regex = regex;
			}
		}

		private static readonly Regex rFirstWord = new Regex(@"^\s*([^/\s(]+)", RegexOptions.Compiled);
		private readonly Pattern[] patterns;

		/// <summary>
		/// resourceName is the full manifest name of the pattern list in this assembly. Without the
		/// resource every header is named by its first word.
		/// </summary>
		public UserAgentManager(string resourceName)
		{
			ArrayList l = new ArrayList();
			using (Stream s = typeof(UserAgentManager).Assembly.GetManifestResourceStream(resourceName))
			{
				if (s != null)
				{
					using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							if (line.Trim().Length == 0 || line.TrimStart()[0] == '#') continue;
							string[] parts = line.Split(new char[] { '\t' }, 3);
							if (parts.Length < 3) continue;
							string kind = parts[0].Trim().ToLowerInvariant();
							if (kind != "agent" && kind != "hotspot") continue;
							l.Add(new Pattern(parts[1].Trim(), kind == "hotspot", new Regex(parts[2].Trim(), RegexOptions.IgnoreCase | RegexOptions.Compiled)));
						}
					}
				}
			}
			patterns = (Pattern[])l.ToArray(typeof(Pattern));
		}

		public UserAgent Parse(string userAgent)
		{
			if (userAgent == null) userAgent = "";
			foreach (Pattern p in patterns)
			{
				if (p.Regex.IsMatch(userAgent))
				{
					return new UserAgent(p.Name, p.HotSpot);
				}
			}
			Match m = rFirstWord.Match(userAgent);
			return new UserAgent(m.Success ? m.Groups[1].Value : "", false);
		}

		/// <summary>
		/// True when the header was matched by a "hotspot" line.
		/// </summary>
		public bool IsHotSpot(UserAgent ua)
		{
			return ua != null && ua.HotSpot;
		}
	}
}
