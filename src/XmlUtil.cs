/*
 * Static helpers that read and write XmlNode attributes and child elements as int, string or Type
 * values. Readers fill a ref target and return false when the attribute or child is missing,
 * leaving the target unchanged. Writers reuse an existing attribute or create one through the
 * node's OwnerDocument.
 */
using System;
using System.Xml;

namespace Autodesk.AutoCAD.DataExtraction
{
	public class XmlUtil
	{
		#region XML Helpers

		/// <summary>
		/// Any exception, such as text that is not a number or is out of range, returns false with
		/// attrValue unchanged; e.g. "12" yields 12 while "x" yields false.
		/// </summary>
		static public bool GetAttributeValue(XmlNode node, string sName, ref int attrValue)
		{
			try 
			{
				XmlAttribute attr = node.Attributes [ sName ] ;
				if (attr == null)
					return false ;
				attrValue = Convert.ToInt32 ( attr.Value ) ;
			}
			catch
			{
				return false ;
			}
			return true ;
		}

		static public bool GetAttributeValue(XmlNode node, string sName, ref string attrValue)
		{
			XmlAttribute attr = node.Attributes [ sName ] ;
			if (attr == null)
				return false ;
			attrValue = attr.Value ;
			return true ;
		}

		/// <summary>
		/// The type name is resolved case-insensitively without throwing; unknown names fall back
		/// to string and still return true.
		/// </summary>
		static public bool GetAttributeValue(XmlNode node, string sName, ref Type attrValue)
		{
			XmlAttribute attr = node.Attributes [ sName ] ;
			if ( attr == null )
				return false ;
			attrValue = Type.GetType ( attr.Value, false, true ) ;
			if ( attrValue == null )
				attrValue = typeof ( string ) ;
			return true ;
		}


		/// <summary>
		/// Reads only the first child's Value, so a first child that is an element yields null
		/// while still returning true.
		/// </summary>
		static public bool GetNodeValue(XmlNode node, ref string elemValue)
		{
			if ( node.FirstChild == null )
				return false ;
			elemValue = node.FirstChild.Value ;
			return true ;
		}

		static public bool GetChildNodeValue(XmlNode parent, string sName, ref string elemValue)
		{
			XmlNode n = parent [ sName ] ;
			if ( n == null )
				return false ;
			return GetNodeValue ( n, ref elemValue ) ;
		}

		static public void AddAttribute ( XmlNode node, string sName, int attrValue )
		{
			XmlAttribute a = node.Attributes [ sName ] ;
			if ( a == null )
				a = node.OwnerDocument.CreateAttribute ( sName ) ;
			a.Value = attrValue.ToString () ;
			node.Attributes.Append ( a ) ;

		}

		static public void AddAttribute ( XmlNode node, string sName, string attrValue )
		{
			XmlAttribute a = node.Attributes [ sName ] ;
			if ( a == null )
				a = node.OwnerDocument.CreateAttribute ( sName ) ;
			a.Value = attrValue ;
			node.Attributes.Append ( a ) ;
		}

		/// <summary>
		/// Stores FullName, which the Type reader turns back into a Type only when Type.GetType can
		/// find it by that name; otherwise reading back yields string.
		/// </summary>
		static public void AddAttribute ( XmlNode node, string sName, Type attrValue )
		{
			XmlAttribute a = node.Attributes [ sName ] ;
			if ( a == null )
				a = node.OwnerDocument.CreateAttribute ( sName ) ;
			a.Value = attrValue.FullName ;
			node.Attributes.Append ( a ) ;
		}

		static public XmlNode AddElement(XmlNode parent, string sName)
		{
			XmlNode elem = parent.OwnerDocument.CreateElement ( sName ) ;
			parent.AppendChild ( elem ) ;
			return elem ;
		}

		/// <summary>
		/// The value becomes a single text child, which GetNodeValue reads back.
		/// </summary>
		static public XmlNode AddElement(XmlNode parent, string sName, string sValue)
		{
			XmlNode elem = AddElement(parent, sName);
			XmlText text = parent.OwnerDocument.CreateTextNode ( sValue ) ;
			elem.AppendChild ( text ) ;
            return elem;
		}

		#endregion
	}

}
