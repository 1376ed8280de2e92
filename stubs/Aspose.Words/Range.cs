// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Words.Replacing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// The content of a node: its text, its bookmarks, and find and replace over its paragraphs.
	public class Range
	{
		private readonly Node node;

		internal Range(Node node)
		{
			this.node = node;
		}

		public string Text
		{
			get { return node.GetText(); }
		}

		public BookmarkCollection Bookmarks
		{
			get
			{
				IEnumerable<W.BookmarkStart> starts = node is Document
					? ((Document)node).WordBody.Descendants<W.BookmarkStart>().Concat(((Document)node).HeaderFooterRoots().SelectMany(r => r.Descendants<W.BookmarkStart>()))
					: node.Element.Descendants<W.BookmarkStart>();
				return new BookmarkCollection(node.Document, starts.Where(b => b.Name != null).ToList());
			}
		}

		// Calls the callback for each match, from the last to the first, with the run where the match starts.
		public int Replace(Regex pattern, IReplacingCallback handler, bool isForward)
		{
			// isForward is ignored here; Aspose goes from front to back when it is true. Every
			// match handed to the callback is counted, Skip and Stop included, whereas Aspose
			// counts only the replacements made.
			int count = 0;
			foreach (Paragraph paragraph in Paragraphs())
			{
				List<Run> runs;
				string text = RunText(paragraph, out runs);
				List<Match> matches = pattern.Matches(text).Cast<Match>().Where(m => m.Length > 0).ToList();
				for (int i = matches.Count - 1; i >= 0; i--)
				{
					Match match = matches[i];
					int offset;
					Run start = RunAt(runs, match.Index, out offset);
					if (start == null)
					{
						continue;
					}
					ReplacingArgs args = new ReplacingArgs(match, start, offset);
					ReplaceAction action = handler.Replacing(args);
					if (action == ReplaceAction.Replace)
					{
						ReplaceText(runs, match.Index, match.Length, args.Replacement);
					}
					count++;
					if (action == ReplaceAction.Stop)
					{
						return count;
					}
				}
			}
			return count;
		}

		public int Replace(string oldValue, string newValue, bool isMatchCase, bool isMatchWholeWord)
		{
			string expression = Regex.Escape(oldValue ?? "");
			if (isMatchWholeWord)
			{
				expression = @"\b" + expression + @"\b";
			}
			return Replace(new Regex(expression, isMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase), newValue);
		}

		public int Replace(Regex pattern, string newValue)
		{
			int count = 0;
			foreach (Paragraph paragraph in Paragraphs())
			{
				List<Run> runs;
				string text = RunText(paragraph, out runs);
				List<Match> matches = pattern.Matches(text).Cast<Match>().Where(m => m.Length > 0).ToList();
				for (int i = matches.Count - 1; i >= 0; i--)
				{
					ReplaceText(runs, matches[i].Index, matches[i].Length, newValue ?? "");
					count++;
				}
			}
			return count;
		}

		private List<Paragraph> Paragraphs()
		{
			if (node is Paragraph)
			{
				return new List<Paragraph> { (Paragraph)node };
			}
			IEnumerable<W.Paragraph> elements = node is Document
				? ((Document)node).WordBody.Descendants<W.Paragraph>().Concat(((Document)node).HeaderFooterRoots().SelectMany(r => r.Descendants<W.Paragraph>()))
				: node.Element.Descendants<W.Paragraph>();
			if (node is Body)
			{
				elements = ((Body)node).ChildNodes.Cast<Node>().SelectMany(n => n is Paragraph ? new[] { (W.Paragraph)n.Element } : n.Element.Descendants<W.Paragraph>());
			}
			return elements.ToList().Select(p => (Paragraph)node.Document.Wrap(p)).ToList();
		}

		// The text of the paragraph's own runs (not those of paragraphs nested in it), and the runs.
		private static string RunText(Paragraph paragraph, out List<Run> runs)
		{
			runs = paragraph.Element.Descendants<W.Run>()
				.Where(r => r.Ancestors<W.Paragraph>().First() == paragraph.Element && !r.Ancestors<W.DeletedRun>().Any())
				.Select(r => (Run)paragraph.Document.Wrap(r)).ToList();
			StringBuilder text = new StringBuilder();
			foreach (Run run in runs)
			{
				text.Append(run.Text);
			}
			return text.ToString();
		}

		private static Run RunAt(List<Run> runs, int index, out int offset)
		{
			int position = 0;
			foreach (Run run in runs)
			{
				int length = run.Text.Length;
				if (index < position + length)
				{
					offset = index - position;
					return run;
				}
				position += length;
			}
			offset = 0;
			return null;
		}

		// The replacement goes into the run where the match starts; the rest of the match is cut from the runs after it.
		private static void ReplaceText(List<Run> runs, int index, int length, string replacement)
		{
			int position = 0;
			bool placed = false;
			foreach (Run run in runs)
			{
				string text = run.Text;
				int start = position;
				position += text.Length;
				int from = System.Math.Max(index, start);
				int to = System.Math.Min(index + length, position);
				if (from >= to)
				{
					continue;
				}
				run.Text = text.Substring(0, from - start) + (placed ? "" : replacement) + text.Substring(to - start);
				placed = true;
			}
		}
	}
}
