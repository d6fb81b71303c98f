// Stand-in of the CAD host's runtime (Runtime): its exception, the module loader and the plug-in start.
using System;
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        KeyNotFound,
        UnknownHandle,
        NullObjectId,
        WasErased
    }

    public class Exception : System.Exception
    {
        private ErrorStatus m_errorStatus;

        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { m_errorStatus = errorStatus; }

        public ErrorStatus ErrorStatus { get { return m_errorStatus; } }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>
    /// Names the class the host creates and initializes when it loads the assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ExtensionApplicationAttribute : Attribute
    {
        private Type m_type;

        public ExtensionApplicationAttribute(Type type) { m_type = type; }

        public Type Type { get { return m_type; } }
    }

    public static class ExtensionLoader
    {
        /// <summary>
        /// Loads a plug-in as the host does: creates the class its ExtensionApplication attribute names
        /// and calls Initialize.
        /// </summary>
        public static IExtensionApplication Load(string fileName)
        {
            Assembly assembly = Assembly.LoadFrom(fileName);
            ExtensionApplicationAttribute attribute = (ExtensionApplicationAttribute)Attribute.GetCustomAttribute(
                assembly, typeof(ExtensionApplicationAttribute));
            IExtensionApplication app = (IExtensionApplication)Activator.CreateInstance(attribute.Type);
            app.Initialize();
            return app;
        }
    }

    public class DynamicLinker
    {
        /// <summary>
        /// Of the native modules only AcDxNotify.arx is here: loading it hands it the host's callbacks.
        /// </summary>
        public bool LoadModule(string fileName, bool printModuleName, bool loadAsCommand)
        {
            if (fileName != "AcDxNotify.arx")
                return false;
            AcDxNotifyHost.Load();
            SystemObjects.ServiceDictionary["AcDxNotify"] = fileName;
            return true;
        }
    }

    public static class SystemObjects
    {
        private static Hashtable s_services = new Hashtable();
        private static DynamicLinker s_linker = new DynamicLinker();

        public static Hashtable ServiceDictionary { get { return s_services; } }
        public static DynamicLinker DynamicLinker { get { return s_linker; } }
    }
}
