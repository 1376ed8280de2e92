// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// The document variables (w:docVars of the settings part).
	public class VariableCollection : IEnumerable
	{
		private readonly MainDocumentPart main;

		internal VariableCollection(MainDocumentPart main)
		{
			this.main = main;
		}

		public int Count
		{
			get { return Variables(false) == null ? 0 : Variables(false).Elements<W.DocumentVariable>().Count(); }
		}

		// null for a variable the document does not have.
		public string this[string name]
		{
			get
			{
				W.DocumentVariable variable = Find(name);
				return variable == null || variable.Val == null ? null : variable.Val.Value;
			}
			set
			{
				W.DocumentVariable variable = Find(name);
				if (variable == null)
				{
					Add(name, value);
				}
				else
				{
					variable.Val = value ?? "";
				}
			}
		}

		public void Add(string name, string value)
		{
			W.DocumentVariable variable = Find(name);
			if (variable != null)
			{
				variable.Val = value ?? "";
				return;
			}
			Variables(true).AppendChild(new W.DocumentVariable { Name = name, Val = value ?? "" });
		}

		public void Remove(string name)
		{
			W.DocumentVariable variable = Find(name);
			if (variable != null)
			{
				variable.Remove();
			}
		}

		// Each variable as a DictionaryEntry (name, value).
		public IEnumerator GetEnumerator()
		{
			W.DocumentVariables variables = Variables(false);
			if (variables == null)
			{
				return new DictionaryEntry[0].GetEnumerator();
			}
			return variables.Elements<W.DocumentVariable>()
				.Select(v => new DictionaryEntry(v.Name == null ? "" : v.Name.Value, v.Val == null ? "" : v.Val.Value))
				.ToList().GetEnumerator();
		}

		/// <summary>
		/// Names match case-sensitively here, while Aspose.Words treats variable names as
		/// case-insensitive.
		/// </summary>
		private W.DocumentVariable Find(string name)
		{
			W.DocumentVariables variables = Variables(false);
			return variables == null ? null : variables.Elements<W.DocumentVariable>().FirstOrDefault(v => v.Name != null && v.Name.Value == name);
		}

		private W.DocumentVariables Variables(bool create)
		{
			DocumentSettingsPart part = main.DocumentSettingsPart;
			if (part == null)
			{
				if (!create)
				{
					return null;
				}
				part = main.AddNewPart<DocumentSettingsPart>();
				part.Settings = new W.Settings();
			}
			if (part.Settings == null)
			{
				part.Settings = new W.Settings();
			}
			W.DocumentVariables variables = part.Settings.GetFirstChild<W.DocumentVariables>();
			if (variables == null && create)
			{
				variables = new W.DocumentVariables();
				// docVars comes late in the settings schema: before the elements that follow it there, else at the end.
				DocumentFormat.OpenXml.OpenXmlElement after = part.Settings.ChildElements.FirstOrDefault(c =>
					c is W.Rsids || c is DocumentFormat.OpenXml.Math.MathProperties || c is W.AttachedSchema || c is W.ThemeFontLanguages
					|| c is W.ColorSchemeMapping || c is W.DoNotIncludeSubdocsInStats || c is W.DoNotAutoCompressPictures || c is W.ForceUpgrade
					|| c is W.Captions || c is W.ReadModeInkLockDown || c is W.ShapeDefaults
					|| c is W.DecimalSymbol || c is W.ListSeparator);
				if (after != null)
				{
					after.InsertBeforeSelf(variables);
				}
				else
				{
					part.Settings.AppendChild(variables);
				}
			}
			return variables;
		}
	}
}
