using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// A description of a block reference property.
    /// Instances of this class will be exposed as properties.
    /// </summary>
    public class BlockAttributePropertyDescriptor : PropertyDescriptorBase<BlockReference, string>
    {
        private const string kKey = "BlockReferenceAttribute.";
        private string m_tag;

        /// <summary>
        /// Construct the property descriptor with a name.
        /// </summary>
        public BlockAttributePropertyDescriptor(string tagname)
            : this(tagname, new Attribute[] { })
        {
        }

        /// <summary>
        /// Construct the property descriptor with a name and an array of Attribute.
        /// </summary>
        public BlockAttributePropertyDescriptor(string tagname, Attribute[] att)
            : base(kKey + tagname, att)
        {
            m_tag = tagname;
        }

        /// <summary>
        /// Get the value of the property when the block reference is supplied.
        /// </summary>
        public override object GetValue(object component)
        {
            if (component is BlockReference == false)
                return null;

            BlockReference br = component as BlockReference;

            // copy the attributes to a list so that we figure out the names of the attribute.
            using (var trans = new ReadOnlyTransaction(br.Database))
            {
                // The tags are rebuilt in the same order the provider used, so a suffixed name
                // such as "Tag(1)" maps back to the same attribute reference.
                AttributeCollection attcol = br.AttributeCollection;
                List<string> tags = new List<string>(attcol.Count);
                foreach (ObjectId attId in attcol)
                {
                    // Erased or invalid ids, and ids of other objects, are skipped as the provider
                    // skips them, so the suffix numbering matches the provider's.
                    if (attId.IsValid == false || attId.IsErased ||
                        attId.IsEffectivelyErased == true)
                        continue;

                    AttributeReference attref = trans.GetObject(attId) as
                        AttributeReference;
                    if (attref == null)
                        continue;

                    string tag = BlockAttributePropertyProvider.GenerateUniqueTagName(
                        attref.Tag, tags);
                    // The first attribute whose generated name matches is returned; with no match
                    // the result is null.
                    if (tag == m_tag)
                    {
                        return attref.IsMTextAttribute ? attref.MTextAttribute.Contents :
                            attref.TextString;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Set the value of the property.  Not implemented.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The display name of the property, used in the PropertyGrid.
        /// </summary>
        public override string DisplayName
        {
            get { return m_tag; }
        }

        /// <summary>
        /// The category of the property, used in the PropertyGrid.
        /// </summary>
        public override string Category
        {
            get { return LocalResources.GetString("AttributeCategoryName"); }
        }
    }
}
