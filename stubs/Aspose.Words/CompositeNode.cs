// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;

namespace Aspose.Words
{
	public abstract class CompositeNode : Node, IEnumerable
	{
		internal CompositeNode(DocumentBase document, OpenXmlElement element)
			: base(document, element)
		{
		}

		// The child nodes, in order.
		internal virtual IEnumerable<Node> Children
		{
			get { return Element.ChildElements.Select(e => Document.Wrap(e)).Where(n => n != null).ToList(); }
		}

		public NodeCollection ChildNodes
		{
			get { return new NodeCollection(Children); }
		}

		public Node FirstChild
		{
			get { return Children.FirstOrDefault(); }
		}

		public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
		{
			IEnumerable<Node> nodes = isDeep ? Descendants() : Children;
			return new NodeCollection(nodes.Where(n => nodeType == NodeType.Any || n.NodeType == nodeType));
		}

		internal virtual IEnumerable<Node> Descendants()
		{
			foreach (Node child in Children)
			{
				yield return child;
				CompositeNode composite = child as CompositeNode;
				if (composite != null)
				{
					foreach (Node node in composite.Descendants())
					{
						yield return node;
					}
				}
			}
		}

		public virtual Node AppendChild(Node newChild)
		{
			Adopt(newChild);
			Element.AppendChild(newChild.Element);
			return newChild;
		}

		internal Node PrependChild(Node newChild)
		{
			Node first = FirstChild;
			return first == null ? AppendChild(newChild) : InsertBefore(newChild, first);
		}

		public Node InsertAfter(Node newChild, Node refChild)
		{
			if (refChild == null)
			{
				return PrependChild(newChild);
			}
			Adopt(newChild);
			refChild.Element.InsertAfterSelf(newChild.Element);
			return newChild;
		}

		public Node InsertBefore(Node newChild, Node refChild)
		{
			if (refChild == null)
			{
				return AppendChild(newChild);
			}
			Adopt(newChild);
			refChild.Element.InsertBeforeSelf(newChild.Element);
			return newChild;
		}

		public virtual void RemoveAllChildren()
		{
			foreach (Node child in Children.ToList())
			{
				child.Remove();
			}
		}

		public override string GetText()
		{
			return string.Concat(Children.Select(c => c.GetText()));
		}

		public IEnumerator GetEnumerator()
		{
			return Children.ToList().GetEnumerator();
		}

		internal void Adopt(Node node)
		{
			if (node.Element.Parent != null)
			{
				node.Element.Remove();
			}
			node.Document = Document;
			Document.Remember(node);
		}
	}
}
