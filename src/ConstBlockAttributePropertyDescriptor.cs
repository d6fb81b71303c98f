using System;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// A description of a block reference property that stores constant values.
    /// Instances of this class will be exposed as properties.
    /// </summary>
    class ConstBlockAttributePropertyDescriptor : BlockAttributePropertyDescriptor
    {
        /// <summary>
        /// The constant value of the property
        /// </summary>
        protected string m_value;

        /// <summary>
        /// Construct the property descriptor with a name.
        /// </summary>
        public ConstBlockAttributePropertyDescriptor(string tagname, string value)
            : this(tagname, value, new Attribute[] { })
        {
        }

        /// <summary>
        /// Construct the property descriptor with a name and an array of Attribute .
        /// </summary>
        public ConstBlockAttributePropertyDescriptor(string tagname, string value, Attribute[] att)
            : base(tagname, att)
        {    
            // The value is fixed at construction from the constant definition; the block is not
            // read again.
            m_value = value;
        }

        /// <summary>
        /// Gets the value of this property when the block reference is supplied.
        /// If the passed component is not a block reference null is returned.
        /// </summary>
        public override object GetValue(object component)
        {
            // Any block reference gets the stored text back, regardless of which block it is an
            // instance of.
            if (component is BlockReference == false)
                return null;
            return m_value;
        }
    }
}
