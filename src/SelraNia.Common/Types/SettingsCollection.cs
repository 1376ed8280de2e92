/*
 * Keeps settings sections by name, matched without regard to case, and turns them to and from XML
 * text. A collection is either complete at once (empty or parsed from XML) or lazy: the loader
 * constructor leaves loaded false, and the first call that goes through EnsureLoaded runs the
 * loader once under the sections lock, where it may fill sections through the indexer. Clear drops
 * all sections and, for a lazy collection, makes the next use load again. ToXml and
 * ToKeyValueFormat read each SettingsSection's pairs through its internal Entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace SelraNia.Common.Types
{
	/// <summary>
	/// Settings in named sections, kept as XML in the properties columns:
	/// &lt;xd:Settings xmlns:xd="http://selrania.com/Settings.xsd"&gt;&lt;xd:Section name=".."&gt;&lt;xd:Setting key=".." value=".."/&gt;...
	/// Reading a section that is not there gives a new empty one, so that callers can Set into it.
	/// </summary>
	[Serializable]
	public class SettingsCollection : IEnumerable<SettingsSection>
	{
		public const string XmlNamespace = "http://selrania.com/Settings.xsd";

		/// <summary>
		/// Section names compare with OrdinalIgnoreCase, so "Mail" and "mail" are one section. This
		/// dictionary is also the lock object for loading and for changes.
		/// </summary>
		private readonly Dictionary<string, SettingsSection> sections = new Dictionary<string, SettingsSection>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Not serialized, so a deserialized copy has no loader. In that copy EnsureLoaded only
		/// sets loaded, and Clear leaves the copy loaded and empty.
		/// </summary>
		[NonSerialized]
		private Action<SettingsCollection> loader;
		/// <summary>
		/// False only for a loader-built collection that has not loaded yet, or one that has been
		/// cleared since.
		/// </summary>
		private bool loaded;

		public SettingsCollection()
		{
			loaded = true;
		}

		/// <summary>Parses the XML form (ToXml); null or empty gives an empty collection.</summary>
		public SettingsCollection(string xml)
		{
			loaded = true;
			// Whitespace-only text is treated like empty, so it gives no sections instead of an
			// XML error.
			if (!string.IsNullOrEmpty(xml) && xml.Trim().Length > 0)
			{
				Parse(xml);
			}
		}

		/// <summary>A collection filled by loader on first use and again after Clear.</summary>
		public SettingsCollection(Action<SettingsCollection> loader)
		{
			// loaded stays false here, so nothing is read until the first access.
			this.loader = loader;
		}

		public SettingsSection this[string sectionName]
		{
			get
			{
				// A missing section is created and stored, so merely reading an unknown name adds
				// an empty section, which ToXml then writes out. A null name is looked up and
				// stored as the empty string.
				EnsureLoaded();
				lock (sections)
				{
					SettingsSection section;
					if (!sections.TryGetValue(sectionName ?? string.Empty, out section))
					{
						section = new SettingsSection(sectionName ?? string.Empty);
						// Stored under the name as first asked; later lookups in another case
						// still find it through the comparer.
						sections[section.Name] = section;
					}
					return section;
				}
			}
		}

		public int Count
		{
			get
			{
				EnsureLoaded();
				return sections.Count;
			}
		}

		public ICollection<string> SectionNames
		{
			get
			{
				EnsureLoaded();
				// This is the dictionary's own key collection, not a copy, so it also shows
				// sections added later.
				return sections.Keys;
			}
		}

		public bool Contains(string sectionName)
		{
			EnsureLoaded();
			// Unlike the indexer, this does not create a section, so use it to test for a name
			// without adding one.
			return sectionName != null && sections.ContainsKey(sectionName);
		}

		public bool Remove(string sectionName)
		{
			EnsureLoaded();
			lock (sections)
			{
				return sectionName != null && sections.Remove(sectionName);
			}
		}

		/// <summary>Empties the collection; one with a loader reads its source again on next use.</summary>
		public void Clear()
		{
			lock (sections)
			{
				sections.Clear();
				// With a loader, loaded goes back to false, so the next call runs the loader
				// again. Without one it stays true and the collection is simply empty.
				loaded = loader == null;
			}
		}

		/// <summary>
		/// Writes the declaration, then one xd:Section per section in the dictionary's enumeration
		/// order, with one xd:Setting per pair; empty sections are written too.
		/// </summary>
		public string ToXml()
		{
			EnsureLoaded();
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = false;
			settings.Encoding = Encoding.UTF8;
			// The Utf8StringWriter makes the declaration say utf-8; a plain StringWriter reports
			// UTF-16, and XmlWriter would write that into the declaration.
			using (StringWriter sw = new Utf8StringWriter(sb))
			using (XmlWriter writer = XmlWriter.Create(sw, settings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("xd", "Settings", XmlNamespace);
				lock (sections)
				{
					foreach (SettingsSection section in sections.Values)
					{
						writer.WriteStartElement("xd", "Section", XmlNamespace);
						writer.WriteAttributeString("name", section.Name);
						foreach (KeyValuePair<string, string> entry in section.Entries)
						{
							writer.WriteStartElement("xd", "Setting", XmlNamespace);
							writer.WriteAttributeString("key", entry.Key);
							writer.WriteAttributeString("value", entry.Value);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			return sb.ToString();
		}

		/// <summary>Every setting as "section.key" = value, in order.</summary>
		public System.Collections.Specialized.OrderedDictionary ToKeyValueFormat()
		{
			EnsureLoaded();
			// The comparer is case-insensitive, and a dot inside a name can make two pairs share a
			// key. For example, section "A.B" with key "C" and section "A" with key "B.C" both
			// give "A.B.C", and the later one wins.
			System.Collections.Specialized.OrderedDictionary result = new System.Collections.Specialized.OrderedDictionary(StringComparer.OrdinalIgnoreCase);
			lock (sections)
			{
				foreach (SettingsSection section in sections.Values)
				{
					foreach (KeyValuePair<string, string> entry in section.Entries)
					{
						result[section.Name + "." + entry.Key] = entry.Value;
					}
				}
			}
			return result;
		}

		/// <summary>The XML form.</summary>
		public string AsString()
		{
			return ToXml();
		}

		public override string ToString()
		{
			return ToXml();
		}

		public IEnumerator<SettingsSection> GetEnumerator()
		{
			EnsureLoaded();
			// Enumerates a copied list, so sections can be added or removed inside the loop
			// without breaking the enumeration.
			return new List<SettingsSection>(sections.Values).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private void EnsureLoaded()
		{
			// Fast path without the lock once loaded. The check is repeated inside the lock so
			// that two threads racing here run the loader only once.
			if (loaded)
			{
				return;
			}
			lock (sections)
			{
				if (!loaded)
				{
					// Set before the loader runs, so the loader's own calls to the indexer pass
					// through EnsureLoaded without starting it again; the lock is re-entrant on
					// the same thread. If the loader throws, loaded stays true and the sections
					// stay as far as it got.
					loaded = true;
					if (loader != null)
					{
						loader(this);
					}
				}
			}
		}

		/// <summary>
		/// Accepts a looser shape than ToXml writes, and element namespaces are not checked. Each
		/// child element of the root is a section, named by its name attribute or else its element
		/// name. Each child of that is a setting, keyed by its key attribute or element name, with
		/// its value attribute or inner text. For example,
		/// &lt;Mail&gt;&lt;Port&gt;25&lt;/Port&gt;&lt;/Mail&gt; gives section Mail, key Port, value
		/// "25".
		/// </summary>
		private void Parse(string xml)
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException ex)
			{
				// XML errors surface as FormatException with the parser's message, keeping the
				// XmlException as the inner exception.
				throw new FormatException("Failed to parse XML settings: " + ex.Message, ex);
			}
			if (doc.DocumentElement == null)
			{
				return;
			}
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				XmlElement sectionElement = node as XmlElement;
				if (sectionElement == null)
				{
					continue;
				}
				string sectionName = sectionElement.HasAttribute("name") ? sectionElement.GetAttribute("name") : sectionElement.LocalName;
				// Goes through the indexer, so a section named twice is merged, and a later key
				// overwrites an earlier one.
				SettingsSection section = this[sectionName];
				foreach (XmlNode child in sectionElement.ChildNodes)
				{
					XmlElement setting = child as XmlElement;
					if (setting == null)
					{
						continue;
					}
					string key = setting.HasAttribute("key") ? setting.GetAttribute("key") : setting.LocalName;
					string value = setting.HasAttribute("value") ? setting.GetAttribute("value") : setting.InnerText;
					section.Set(key, value);
				}
			}
		}

		private sealed class Utf8StringWriter : StringWriter
		{
			public Utf8StringWriter(StringBuilder sb)
				: base(sb)
			{
			}

			public override Encoding Encoding
			{
				get { return Encoding.UTF8; }
			}
		}
	}
}
