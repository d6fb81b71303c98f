/*
 * Builds, for each block reference, one property descriptor per shown dynamic block property, so
 * each dynamic parameter can appear as a property. Init registers a single provider with the
 * BlockReference type descriptor. After that, GetProperties is called per instance and reads names
 * and unit types from the reference's dynamic property collection, while reading values is left to
 * the descriptors.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.ComponentModel;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Provides the per-instance property providers for block references.
    /// </summary>
    class DynamicBlockPropertyProvider : IPropertyProvider
    {
        static bool m_initialized = false;

        #region IPropertyProvider Members

        /// <summary>
        /// This method will be called for each block reference as the PropertyDescriptorCollection
        /// is being created.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(object instance)
        {
            // One empty collection serves every early return: a null instance, a block that is not
            // dynamic, or a missing property collection.
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);

            if (instance == null)
                return pdc;

            if (instance is BlockReference == false)
                throw new ArgumentException("Instance is not a block reference.");
            BlockReference br = instance as BlockReference;

            if (!br.IsDynamicBlock)
                return pdc;

            DynamicBlockReferencePropertyCollection col = br.DynamicBlockReferencePropertyCollection;
            if (col == null)
                return pdc;

            List<PropertyDescriptor> list = new List<PropertyDescriptor>(col.Count);
            foreach (DynamicBlockReferenceProperty dbrp in col)
            {
                // Hidden properties get no descriptor, and the descriptor's GetValue also returns
                // null for them, so the two agree.
                if (!dbrp.Show)
                    continue;

                // The unit type sets the descriptor's PropertyType and UnitTypeAttribute; for
                // example, Distance gives double, and NoUnits gives string.
                list.Add(new DynamicBlockPropertyDescriptor(dbrp.PropertyName, dbrp.UnitsType));
            }

            return new PropertyDescriptorCollection(list.ToArray());
        }

        public static void Init()
        {
            // The static flag makes repeated Init calls register the provider only once.
            if (m_initialized)
                return;

            ITypeDescriptor brTypeDescriptor = TypeManager.Instance[typeof(BlockReference)];
            brTypeDescriptor.AddPerInstancePropertyProvider(new DynamicBlockPropertyProvider());

            m_initialized = true;
        }

        #endregion
    }
}
