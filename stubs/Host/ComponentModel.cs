// Stand-in of the CAD host's property system (ComponentModel): one descriptor per type, holding the
// properties and the per-instance property providers added to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Autodesk.AutoCAD.ComponentModel
{
    public enum UnitType { Unitless, Distance, Area, AngleNotTransformed }

    public class UnitTypeAttribute : Attribute
    {
        private UnitType m_unitType;

        public UnitTypeAttribute(UnitType unitType) { m_unitType = unitType; }

        public UnitType UnitType { get { return m_unitType; } }
    }

    public interface IPropertyProvider
    {
        PropertyDescriptorCollection GetProperties(object instance);
    }

    public interface ITypeDescriptor
    {
        void AddProperty(PropertyDescriptor property);
        void AddPerInstancePropertyProvider(IPropertyProvider provider);
        PropertyDescriptorCollection GetProperties(object instance);
    }

    public abstract class PropertyDescriptorBase<TComponent, TValue> : PropertyDescriptor
    {
        protected PropertyDescriptorBase(string name, Attribute[] attributes) : base(name, attributes) { }

        public override Type ComponentType { get { return typeof(TComponent); } }
        public override Type PropertyType { get { return typeof(TValue); } }
        public override bool IsReadOnly { get { return true; } }
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return false; }
    }

    public class TypeManager : ITypeDescriptor
    {
        private static Hashtable s_descriptors = new Hashtable();
        private static TypeManager s_instance = new TypeManager(null);

        private Type m_type;
        private List<PropertyDescriptor> m_properties = new List<PropertyDescriptor>();
        private List<IPropertyProvider> m_providers = new List<IPropertyProvider>();

        private TypeManager(Type type) { m_type = type; }

        public static TypeManager Instance { get { return s_instance; } }

        public ITypeDescriptor this[Type type]
        {
            get
            {
                if (!s_descriptors.Contains(type))
                    s_descriptors[type] = new TypeManager(type);
                return (ITypeDescriptor)s_descriptors[type];
            }
        }

        public void AddProperty(PropertyDescriptor property) { m_properties.Add(property); }
        public void AddPerInstancePropertyProvider(IPropertyProvider provider) { m_providers.Add(provider); }

        /// <summary>
        /// The properties added to the instance's type and its base types, and those their providers give.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(object instance)
        {
            List<PropertyDescriptor> list = new List<PropertyDescriptor>();
            for (Type t = instance == null ? m_type : instance.GetType(); t != null; t = t.BaseType)
            {
                TypeManager descriptor = (TypeManager)s_descriptors[t];
                if (descriptor == null)
                    continue;
                list.AddRange(descriptor.m_properties);
                foreach (IPropertyProvider provider in descriptor.m_providers)
                    foreach (PropertyDescriptor pd in provider.GetProperties(instance))
                        list.Add(pd);
            }
            return new PropertyDescriptorCollection(list.ToArray());
        }
    }

    public static class BlockReferenceTypeDescriptor
    {
        /// <summary>
        /// The key under which the host groups the references of one named block.
        /// </summary>
        public static string GetKeyName(string blockName)
        {
            return "BlockReference:" + blockName;
        }
    }
}
