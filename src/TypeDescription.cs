using System;
using System.Text;
using System.Runtime.Serialization;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Type description. Designed to support our product. Consumer usually won't consider this.
    /// Serializable.
    /// </summary>
    [Serializable]
    public class TypeDescription : ISerializable, IEquatable<TypeDescription>
    {
        private string m_assemblyName;
        private string m_typeName;
        private IDxDrawingDataExtractor m_dxExtractor;

        public IDxDrawingDataExtractor Extractor
        {
            get { return m_dxExtractor; }
            set { m_dxExtractor = value; }
        }
        public string AssemblyName
        {
            get { return m_assemblyName; }
            set { m_assemblyName = value; }
        }

        public string TypeName
        {
            get { return m_typeName; }
            set { m_typeName = value; }
        }
        /// <summary>
        /// Equality uses only the assembly and type names. The extractor is ignored, and a null
        /// name on this side throws.
        /// </summary>
        public bool Equals(TypeDescription td)
        {
            return (m_assemblyName.Equals(td.m_assemblyName) && m_typeName.Equals(td.m_typeName));
        }
#region Serialization methods
        public TypeDescription()
        { }

        /// <summary>
        /// The extractor is not serialized, so it is null after deserialization and the cache
        /// engine creates the one that the names give.
        /// </summary>
        protected TypeDescription(SerializationInfo info, StreamingContext context)
        {
            m_assemblyName = SerializationUtil.GetString("assemblyName", info);
            m_typeName = SerializationUtil.GetString("typeName", info);
        }
        /// <summary>
        /// Serializing
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("assemblyName", m_assemblyName);
            info.AddValue("typeName", m_typeName);
        }
#endregion
    }
}
