using System;
using System.Text;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Describes the hyperlink for a given object.
    /// </summary>
    class EntityHyperlinkPropertyDescriptor : PropertyDescriptorBase<Entity, string>
    {
        private static bool m_initialized = false;

        /// <summary>
        /// The description of the Entity hyperlink.
        /// </summary>
        public EntityHyperlinkPropertyDescriptor() : this(new Attribute[] { })
        {
        }

        /// <summary>
        /// The description of the Entity hyperlink with attributes.
        /// </summary>
        public EntityHyperlinkPropertyDescriptor(Attribute[] att) : base(
            "AcDxEntityHyperlink", att)
        {
        }

        /// <summary>
        /// Gets the Entity hyperlink for the given component.
        /// </summary>
        public override object GetValue(object component)
        {
            Entity entity = component as Entity;
            // A non-entity component fails verification in debug builds and yields an empty string
            // instead of throwing.
            if (!DebugUtil.Verify(entity != null))
                return string.Empty;

            HyperLinkCollection coll = entity.Hyperlinks;
            // Entities with no hyperlinks yield an empty string rather than null.
            if (coll.Count == 0)
                return string.Empty;

            // Only the first hyperlink's display string is exposed; any further links are ignored.
            return coll[0].DisplayString;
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
            get { return LocalResources.GetString("ObjectHyperlinkColumnName"); }
        }

        /// <summary>
        /// The category of the property, used in the PropertyGrid among others.
        /// </summary>
        public override string Category
        {
            get { return DxPropertyDescriptor.GetGeneralCategoryDisplayName(); }
        }

        /// <summary>
        /// Initializes the EntityHyperlinkPropertyDescriptor.
        /// </summary>
        public static void Init()
        {
            // Guarded by a static flag so the property is added to the Entity descriptor once.
            if (m_initialized)
                return;

            ITypeDescriptor dbTypeDescriptor = TypeManager.Instance[typeof(Entity)];
            dbTypeDescriptor.AddProperty(new EntityHyperlinkPropertyDescriptor());

            m_initialized = true;
        }

    }
}
