using System;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Describes the ObjectType property.  This property name differes based on the current
    /// language used in AutoCAD to be the type name.  ObjectType corresponds to AcDbObject.
    /// This will be exposed on every DBObject.
    /// </summary>
    class ObjectTypeNamePropertyDescriptor : PropertyDescriptorBase<DBObject, string>
    {
        private static bool m_initialized = false;

        /// <summary>
        /// The description of the ObjectType comp name.
        /// </summary>
        public ObjectTypeNamePropertyDescriptor() : this(new Attribute[] { })
        {
    }

        /// <summary>
        /// The description of the ObjectType comp name with attributes.
        /// </summary>
        public ObjectTypeNamePropertyDescriptor(Attribute[] att) : base(
            "AcDxObjectTypeName", att)
        {
        }

        /// <summary>
        /// Gets the object type for the given component.
        /// </summary>
        public override object GetValue(object component)
        {
            if (component is BlockReference)
            {
                // if this is an anoynmous block, see if we can find the name of the 
                // dynamic block that created it.
                BlockReference br = component as BlockReference;
                // Block references whose names start with "*T" skip this and fall back to the
                // localized type name below.
                if (!br.Name.StartsWith("*T"))
                {
                    string name = Util.GetHumanReadableBlockName(br);
                    //remove the parent path in the case of xrefs
                    if (name.Contains("|"))
                        name = name.Substring(name.LastIndexOf('|') + 1);
                    return name;
                }
            }
            else if (component is PdfReference)
            {
                // PDF underlays get a fixed, non-localized label.
                return "PDF Underlay";
            }

            // All other objects, including "*T" blocks, report their localized type name.
            return DxLocalizedNameHelper.GetLocalizedTypeName(component.GetType());
        }

        /// <summary>
        /// Setting the value is not implemented.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The display name of the property, used in the PropertyGrid among others.
        /// </summary>
        public override string DisplayName
        {
            get { return LocalResources.GetString("ObjectTypeColumnName"); }
        }

        /// <summary>
        /// The category of the property, used in the PropertyGrid among others.
        /// </summary>
        public override string Category
        {
            get { return DxPropertyDescriptor.GetGeneralCategoryDisplayName(); }
        }

        /// <summary>
        /// Initializes the ObjectTypeNamePropertyDescriptor.
        /// </summary>
        public static void Init()
        {
            if (m_initialized)
                return;

            ITypeDescriptor dbTypeDescriptor = TypeManager.Instance[typeof(DBObject)];
            dbTypeDescriptor.AddProperty(new ObjectTypeNamePropertyDescriptor());

            m_initialized = true;
        }

    }
}
