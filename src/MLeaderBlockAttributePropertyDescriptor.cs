using System;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// A description of a MLeader bock attribute property.
    /// Instances of this class will be exposed as properties.
    /// </summary>
    class MLeaderBlockAttributePropertyDescriptor : PropertyDescriptorBase<MLeader, string>
    {
        /// <summary>
        /// The key prefix keeps these property names apart from block reference attribute names
        /// with the same tag.
        /// </summary>
        private const string kKey = "MLeaderAttribute.";
        private string m_tag;

        /// <summary>
        /// Construct the property descriptor with a name.
        /// </summary>
        public MLeaderBlockAttributePropertyDescriptor(string tagname)
            : this(tagname, new Attribute[] { })
        {
        }

        /// <summary>
        /// Construct the property descriptor with a name and an array of Attribute.
        /// </summary>
        public MLeaderBlockAttributePropertyDescriptor(string tagname, Attribute[] att)
            : base(kKey + tagname, att)
        {
            m_tag = tagname;
        }

        /// <summary>
        /// Get the value of the property when the MLeader is supplied.
        /// </summary>
        public override object GetValue(object component)
        {
            if (component is MLeader == false)
                return null;
            try
            {
                MLeader leader = component as MLeader;

                // The same style and block checks as the provider are repeated here, because the
                // value may be requested for a leader that no longer matches.
                using (var trans = new ReadOnlyTransaction(leader.Database))
                {
                    using (var style = (MLeaderStyle)trans.GetObject(leader.MLeaderStyle))
                    {
                        if (style.ContentType != ContentType.BlockContent)
                            return null;
                    }
                    using (var btr = (BlockTableRecord)trans.GetObject(leader.BlockContentId))
                    {
                        if (btr.HasAttributeDefinitions == false)
                            return null;

                        foreach (ObjectId blockAttId in btr)
                        {
                            using (DBObject obj = trans.GetObject(blockAttId))
                            {
                                AttributeDefinition attdef = obj as AttributeDefinition;
                                if (attdef == null)
                                    continue;

                                // The first definition whose tag matches wins, so with duplicate
                                // tags only the first one's value is ever returned.
                                if (attdef.Tag == m_tag)
                                {
                                    //get the attribute reference here
                                    using (AttributeReference attref = leader.GetBlockAttribute(blockAttId))
                                    {
                                        // Multiline attributes return the MText contents; single-line
                                        // ones return the plain text string.
                                        return attref.IsMTextAttribute ?
                                            attref.MTextAttribute.Contents : attref.TextString;
                                    }

                                }
                            }
                        }

                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading the database asserts in debug builds and yields null,
                // so one bad leader does not stop extraction.
                DebugUtil.Assert(false, e.Message);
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
