/*
 * Adds a type property to each DBObject that reports a key rather than the localized type name.
 * Block references whose name does not start with *T give a key built from their readable block
 * name. Init registers one shared instance with the DBObject type descriptor, guarded by a static
 * flag.
 */
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Autodesk.AutoCAD.DataExtraction
{
    class ObjectTypeGlobalNamePropertyDescriptor : 
        PropertyDescriptorBase<DBObject, string>
    {
        private static bool m_initialized = false;

        public ObjectTypeGlobalNamePropertyDescriptor() : this(new Attribute[] { })
        {
        }

        public ObjectTypeGlobalNamePropertyDescriptor(Attribute[] att) : base(
            "AcDxObjectTypeGlobalName", att)
        {
        }

        public override object GetValue(object component)
        {
            if (component is BlockReference)
            {
                BlockReference br = component as BlockReference;
                // A name starting with *T skips the block-name lookup and falls through to the
                // runtime type name below.
                if (!br.Name.StartsWith("*T"))
                {
                    string name = Util.GetHumanReadableBlockName(br);
                    // The readable name is passed whole, including any xref path, unlike the
                    // localized descriptor, which strips the part before the last bar.
                    return BlockReferenceTypeDescriptor.GetKeyName(name);
                }
            }

            // Every other object reports the full name of its runtime type.
            return component.GetType().FullName;
        }

        public override void SetValue(object component, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string DisplayName
        {
            get { return LocalResources.GetString("ObjectTypeColumnName"); }
        }

        public override string Category
        {
            get { return DxPropertyDescriptor.GetGeneralCategoryDisplayName(); }
        }

        public static void Init()
        {
            if (m_initialized)
                return;

            ITypeDescriptor dbTypeDescriptor = TypeManager.Instance[typeof(DBObject)];
            dbTypeDescriptor.AddProperty(new ObjectTypeGlobalNamePropertyDescriptor());

            m_initialized = true;
        }

    }
}
