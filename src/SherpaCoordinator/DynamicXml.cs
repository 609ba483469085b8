/*
 * Wraps an XML tree so that its elements and attributes can be read as dynamic members. Parse and
 * Load strip namespaces recursively before wrapping, so lookups use local names only. TryGetMember
 * checks for an attribute first, then repeated child elements, then a single child.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace SherpaCoordinator
{
	public class DynamicXml : DynamicObject
	{
		private XElement _root;

		private DynamicXml(XElement root)
		{
			_root = root;
		}

		public static DynamicXml Parse(string xmlString)
		{
			return new DynamicXml(RemoveNamespaces(XDocument.Parse(xmlString).Root));
		}

		public static DynamicXml Load(string filename)
		{
			return new DynamicXml(RemoveNamespaces(XDocument.Load(filename).Root));
		}

		/// <summary>
		/// Leaf elements keep their text; elements with children are rebuilt from their child
		/// elements and attributes only, so text between children is dropped.
		/// </summary>
		private static XElement RemoveNamespaces(XElement xElem)
		{
			var attrs = xElem.Attributes().Where(a => a.IsNamespaceDeclaration == false)
				.Select(a => new XAttribute(a.Name.LocalName, a.Value)).ToList();
			if (!xElem.HasElements)
			{
				return new XElement(xElem.Name.LocalName, attrs)
				{
					Value = xElem.Value
				};
			}
			XElement element = new XElement(xElem.Name.LocalName, xElem.Elements().Select(e => RemoveNamespaces(e)));
			element.Add(attrs);
			return element;
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			result = null;
			XAttribute attribute = _root.Attribute(binder.Name);
			if (attribute != null)
			{
				result = attribute.Value;
				return true;
			}
			IEnumerable<XElement> elements = _root.Elements(binder.Name);
			// Repeated names give a list of strings for leaves and wrappers for the rest; here a
			// leaf that has attributes still becomes a string.
			if (elements.Count() > 1)
			{
				result = elements.Select(n =>
				{
					if (!n.HasElements)
						return n.Value as object;
					return new DynamicXml(n);
				}).ToList();
				return true;
			}
			XElement element = _root.Element(binder.Name);
			if (element != null)
			{
				result = (element.HasElements || element.HasAttributes) ?
					new DynamicXml(element) : element.Value;
				return true;
			}
			// Unknown names still succeed with null, so reading a missing member gives null
			// instead of throwing.
			return true;
		}		
	}
}
