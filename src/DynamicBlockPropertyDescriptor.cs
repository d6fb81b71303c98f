using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// A description of a block reference property.
    /// Instances of this class will be exposed as properties.
    /// </summary>
    public class DynamicBlockPropertyDescriptor : PropertyDescriptorBase<BlockReference, string>
    {
        private const string kKey = "BlockReferenceDynamicProperty.";

        private string m_name;
        private DynamicBlockReferencePropertyUnitsType m_type;
        /// <summary>
        /// Remembers where the last match was found so repeated lookups on similar blocks usually
        /// hit on the first try.
        /// </summary>
        private int m_lastIndex;

        /// <summary>
        /// Construct the property descriptor with a name.
        /// </summary>
        public DynamicBlockPropertyDescriptor(string name, DynamicBlockReferencePropertyUnitsType dtype)
            : this(name, dtype, new Attribute[] { })
        {
        }

        /// <summary>
        /// Construct the property descriptor with a name and an array of Attribute.
        /// </summary>
        public DynamicBlockPropertyDescriptor(string name, DynamicBlockReferencePropertyUnitsType dtype, Attribute[] att)
            : base(kKey + name, att)
        {
            m_name = name;
            m_type = dtype;
        }

        /// <summary>
        /// Gets the value of the dynamic property for the specified component.
        /// </summary>
        public override object GetValue(object component)
        {
            if (component is BlockReference == false)
                return null;

            BlockReference br = component as BlockReference;
            if (!br.IsDynamicBlock)
                return null;

            DynamicBlockReferencePropertyCollection col = br.DynamicBlockReferencePropertyCollection;
            if (col == null)
                return null;

            // Scans at most Count entries, starting at the last matched index and wrapping to
            // zero. Example: with 5 entries and m_lastIndex 3, the order is 3, 4, 0, 1, 2.
            int end = col.Count;
            int init = 0;
            while (init++ < end)
            {
                // Resets the index when a previous block had more properties than this one, so it
                // never goes out of range.
                if (m_lastIndex >= end)
                    m_lastIndex = 0;
                DynamicBlockReferenceProperty dbrp = col[m_lastIndex];
                if (dbrp.PropertyName == m_name)
                {
                    // A matching property that is hidden on this instance gives null rather than
                    // its value.
                    if (!dbrp.Show)
                        return null;

                    return dbrp.Value;
                }
                m_lastIndex++;
            }

            return null;
        }

        /// <summary>
        /// Set the value of the property.  Not implemented.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The display name of the property, used in the PropertyGrid.
        /// </summary>
        public override string DisplayName
        {
            get { return m_name; }
        }

        /// <summary>
        /// The category of the property, used in the PropertyGrid.
        /// </summary>
        public override string Category
        {
            get { return LocalResources.GetString("DynamicCategoryName"); }
        }

        /// <summary>
        /// Return the type of the property.  Used to align cell values in the
        /// Object Data Table.
        /// </summary>
        public override Type PropertyType
        {
            get
            {
                // Area, angle and distance values are numeric, so they are reported as double;
                // unitless ones as string.
                switch(m_type)
                {
                    case DynamicBlockReferencePropertyUnitsType.Area:
                    case DynamicBlockReferencePropertyUnitsType.Angular:
                    case DynamicBlockReferencePropertyUnitsType.Distance:
                        return typeof(double);
                    case DynamicBlockReferencePropertyUnitsType.NoUnits:
                        return typeof(string);
                    default :
                        return base.PropertyType;
                }
            }
        }

        /// <summary>
        /// Adds the unit type of the property to the attributes.
        /// </summary>
        protected override void FillAttributes(System.Collections.IList attributeList)
        {
            UnitTypeAttribute att;
            switch(m_type)
            {
                case DynamicBlockReferencePropertyUnitsType.Area:
                    att = new UnitTypeAttribute(UnitType.Area);
                    break;
                case DynamicBlockReferencePropertyUnitsType.Angular:
                    // Angles are tagged as not transformed, so the stored value is not converted
                    // again.
                    att = new UnitTypeAttribute(UnitType.AngleNotTransformed);
                    break;
                case DynamicBlockReferencePropertyUnitsType.Distance:
                    att = new UnitTypeAttribute(UnitType.Distance);
                    break; 
                case DynamicBlockReferencePropertyUnitsType.NoUnits:
                    att = new UnitTypeAttribute(UnitType.Unitless);
                    break;
                default :
                    att = new UnitTypeAttribute(UnitType.Unitless);
                    break;

            }
            // The base attributes are kept and the unit type is added after them.
            base.FillAttributes(attributeList);
            attributeList.Add(att);
        }
    }
}
