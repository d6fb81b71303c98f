/*
 * Keeps drawing object enumerators in a Hashtable keyed by each item's hash code, so a later item
 * with an equal hash code replaces the earlier one. Supports enumeration and custom serialization
 * of that table under one named entry.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Serializable container of drawing object enumerators.
	/// </summary>
	[Serializable()]
	class DxDwgObjectEnumerators: IDxDwgObjectEnumerators, IEnumerable, ISerializable
	{
		public DxDwgObjectEnumerators()
		{
		}

		/// <summary>
		/// When GetValue returns null, the empty table from the field initializer stays in place.
		/// </summary>
		protected DxDwgObjectEnumerators(SerializationInfo info, StreamingContext context)
		{
			object fieldvalue;
			fieldvalue = SerializationUtil.GetValue("m_items", typeof(Hashtable), info);
			if (fieldvalue != null)
			{
				m_items = fieldvalue as Hashtable;
			}
		}
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_items", m_items);

		}

		#region IDxDwgObjectEnumerators Members

		public void Add(IDxDwgObjectEnumerator item)
		{
			Autodesk.AutoCAD.Internal.DebugUtil.Assert(item != null);
			if( item != null )
			{
				// Distinct items with equal hash codes collide and overwrite each other.
				m_items[item.GetHashCode()] = item;			
			}
		}

		public IEnumerator GetEnumerator()
		{
			// Yields items in hashtable order, not insertion order.
			return (m_items.Values.GetEnumerator());
		}

		public void Remove(IDxDwgObjectEnumerator item)
		{
			Autodesk.AutoCAD.Internal.DebugUtil.Assert(item != null);
			if( item != null )
			{
				// Removes whatever entry shares this item's hash code, even if it is a different
				// item.
				m_items.Remove(item.GetHashCode());			
			}
		}

		public int Count
		{
			get
			{
				return m_items.Count;
			}
		}

		/// <summary>
		/// Remove all Items from the container
		/// </summary>
		public void Clear()
		{
			m_items.Clear();
		}

		#endregion

		private Hashtable m_items = new Hashtable(5);

	}
}
