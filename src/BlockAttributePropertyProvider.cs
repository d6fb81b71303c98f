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
    class BlockAttributePropertyProvider : IPropertyProvider
    {
        static bool m_initialized = false;

        #region IPropertyProvider Members

        /// <summary>
        /// This method will be called for each block reference as the PropertyDescriptorCollection
        /// is being created.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(object instance)
        {
            // Null instance yields an empty collection; any other non-block-reference instance
            // throws.
            PropertyDescriptorCollection pdc = null;
            if (instance == null)
                pdc = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
            else
            {
                if (instance is BlockReference == false)
                    throw new ArgumentException("Instance is not a block reference.");
                BlockReference br = instance as BlockReference;

                // copy the attributes to a list so that we figure out the names of the attribute.
                using (var trans = new ReadOnlyTransaction(br.Database))
                {
                    Autodesk.AutoCAD.DatabaseServices.AttributeCollection attcol = br.AttributeCollection;
                    List<PropertyDescriptor> props = new
                        List<PropertyDescriptor>(attcol.Count);
                    List<string> tags = new List<string>(attcol.Count);
                    // Attribute references come first, then constant definitions, and both share
                    // one tag list so names stay unique across the combined set.
                    foreach (ObjectId attId in attcol)
                    {
                        // Invalid or erased attribute ids are skipped; the descriptor's GetValue
                        // must produce the same tag sequence for values to line up.
                        if (attId.IsValid == false || attId.IsErased ||
                            attId.IsEffectivelyErased == true)
                            continue;

                        AttributeReference attref = trans.GetObject(attId) as
                            AttributeReference;
                        if (attref == null)
                            continue;

                        // determine the tag name.  Since it has to be unique in a
                        // single file, that tag has to be unique for this block 
                        // reference instance.  That is why we do it here
                        string tag = GenerateUniqueTagName(attref.Tag, tags);
                        props.Add(new BlockAttributePropertyDescriptor(tag));
                    }
                    using (var btr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord))
                    {
                        foreach (ObjectId blockAttId in btr)
                        {
                            if (!blockAttId.IsValid || blockAttId.IsErased ||
                                blockAttId.IsEffectivelyErased)
                                continue;

                            using (Entity obj = 
                                (Entity)trans.GetObject(blockAttId))
                            {
                                AttributeDefinition attdef = obj as AttributeDefinition;
                                // Only constant definitions are added here, since constant
                                // attributes have no attribute reference on the block reference.
                                if (attdef == null || attdef.Constant == false)
                                    continue;
                                
                                //add to combined list, they have to be unique
                                string tag = GenerateUniqueTagName(attdef.Tag, tags);

                                // The constant text is captured now and returned unchanged for
                                // every request afterwards.
                                string text =  attdef.IsMTextAttributeDefinition ?                                     
                                    attdef.MTextAttributeDefinition.Contents : attdef.TextString;
                                props.Add(new ConstBlockAttributePropertyDescriptor(
                                    tag, text));
                            }
                        }

                    }
                            pdc = new PropertyDescriptorCollection(props.ToArray());
                }
            }
            return pdc;
        }

        /// <summary>
        /// There is a rule where each name must be unique. 
        /// In this case we generate a unique tag name by appending "(\d)" to the tag
        /// example: Tag, Tag(1), Tag(2) etc.
        /// We also append the new tag name to the tags list.
        /// </summary>
        internal static string GenerateUniqueTagName(string baseTag, List<string> tags)
        {
            // Example: with tags already holding "A" and "A(1)", baseTag "A" gives "A(2)". The
            // returned name is added to the list, so calling order decides the suffixes.
            string tag = baseTag;
            int digit = 1;
            while (tags.Contains(tag))
            {
                tag = string.Format("{0}({1})", baseTag, digit++);
            }
            tags.Add(tag);
            return tag;
        }

        /// <summary>
        /// Guarded by a static flag so the provider is registered once.
        /// </summary>
        public static void Init()
        {
            if (m_initialized)
                return;

            ITypeDescriptor brTypeDescriptor = TypeManager.Instance[typeof(BlockReference)];
            brTypeDescriptor.AddPerInstancePropertyProvider(new BlockAttributePropertyProvider());

            m_initialized = true;
        }

        #endregion
    }
}
