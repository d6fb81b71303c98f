/*
 * Builds, for each MLeader, one property descriptor per attribute definition in its block content,
 * so block-content leaders expose their attribute text as properties. Init registers a single
 * provider with the MLeader type descriptor. GetProperties then opens the leader's style and
 * content block in a read-only transaction. It returns an empty collection when the leader has no
 * block content, when its style's content type is not block, or when the block has no attribute
 * definitions. Descriptors carry only the tag, and values are read later per leader.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Provides the per-instance property providers for  MLeaders belonging to MLeaderStyle
    /// whose ContentType is block.
    /// </summary>
    class MLeaderBlockAttributePropertyProvider : IPropertyProvider
    {
        static bool m_initialized = false;

        #region IPropertyProvider Members

        /// <summary>
        /// This method will be called for each MLeader belonging to a block MLeader
        /// style when the PropertyDescriptorCollection is created.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(object instance)
        {
            PropertyDescriptorCollection pdc = null;
            if (instance == null)
                pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
            else
            {
                if (instance is MLeader == false)
                    throw new ArgumentException("Instance is not an MLeader.");
                MLeader leader = instance as MLeader;
                // A null content id means no block is attached, so no transaction is opened.
                if (leader.BlockContentId.IsNull)
                    pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
                else
                {
                    using (var trans = new ReadOnlyTransaction(leader.Database))
                    {
                        using (var style = (MLeaderStyle)trans.GetObject(leader.MLeaderStyle))
                        {
                            // The style sets the content type, and returning here still disposes
                            // the style and the transaction through their using blocks.
                            if (style.ContentType != ContentType.BlockContent)
                                return new PropertyDescriptorCollection(new PropertyDescriptor[0]);
                        }

                        using (var btr = (BlockTableRecord)trans.GetObject(leader.BlockContentId))
                        {
                            if (btr.HasAttributeDefinitions)
                            {
                                List<PropertyDescriptor> props = new List<PropertyDescriptor>();
                                // Every object in the block record is opened, and only attribute
                                // definitions yield a descriptor, in the block's own order.
                                foreach (ObjectId blockAttId in btr)
                                {
                                    using (DBObject obj = trans.GetObject(blockAttId))
                                    {
                                        AttributeDefinition attdef = obj as AttributeDefinition;
                                        if (attdef == null)
                                            continue;
                                        // Tags are used as they are, with no numbered suffix as in
                                        // the block reference provider, so two definitions tagged
                                        // A give two descriptors with the same name.
                                        props.Add(new MLeaderBlockAttributePropertyDescriptor(attdef.Tag));
                                    }
                                }
                                pdc = new PropertyDescriptorCollection(props.ToArray());
                            }
                            else
                                pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
                        }
                    }
                }
            }
            return pdc;
        }

        public static void Init()
        {
            // The static flag makes repeated Init calls register the provider only once.
            if (m_initialized)
                return;

            ITypeDescriptor leaderTypeDescriptor = TypeManager.Instance[typeof(MLeader)];
            leaderTypeDescriptor.AddPerInstancePropertyProvider(new MLeaderBlockAttributePropertyProvider());

            m_initialized = true;
        }

        #endregion
    }
}
