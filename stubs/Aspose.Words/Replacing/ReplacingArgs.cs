// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Text.RegularExpressions;

namespace Aspose.Words.Replacing
{
	public class ReplacingArgs
	{
		internal ReplacingArgs(Match match, Node matchNode, int matchOffset)
		{
			Match = match;
			MatchNode = matchNode;
			MatchOffset = matchOffset;
			Replacement = "";
		}

		public Match Match { get; private set; }

		// The run where the match starts, and the offset of the match in it.
		public Node MatchNode { get; private set; }

		public int MatchOffset { get; private set; }

		public string Replacement { get; set; }
	}
}
