using System;

namespace Top.Service.Common
{
    /// <summary>
    /// Returns list of assemly path and its class name
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    public class ServiceKnownTypesProviderAssistantAttribute : Attribute
    {
        private string m_assemblyName;
        private string m_namespace;

        #region Constructors
        /// <summary>
        /// 1. Retrive all types in the given class name
        /// 2. Now find all dependent types in the given class
        /// </summary>
        /// <param name="assemblyName">Assembly name without the ".dll" extension</param>
        public ServiceKnownTypesProviderAssistantAttribute(string assemblyName)
        {
            // Compared with the manifest module file name minus its last four characters, so this
            // must be the file name, e.g. "Entities" for Entities.dll, not a full display name.
            m_assemblyName = assemblyName;
            // An empty namespace makes NamespaceExists accept every type from the assembly.
            m_namespace = "";
        }

        /// <summary>
        /// 1. Find all types with-in a given assembly.
        /// 2. find all dependent types from each types in that assembly.
        /// </summary>
        /// <param name="assemblyName">Assembly name without the ".dll" extension</param>
        /// <param name="nameSpace">Text the type namespaces must contain, used to tell apart
        /// assemblies that share similar namespaces.
        /// </param>
        public ServiceKnownTypesProviderAssistantAttribute(string assemblyName, string nameSpace)
        {
            m_assemblyName = assemblyName;
            // Matched as a substring of the type's namespace, not as a prefix. Empty behaves like
            // the one-argument constructor.
            m_namespace = nameSpace;
        } 
        #endregion

        #region Properties
        /// <summary>
        /// Assembly from where all types can be considered as known types.
        /// </summary>
        public string AssemblyName
        {
            get { return m_assemblyName; }
        }

        /// <summary>
        /// work as key for isolaing assemblys with same namesapces
        /// </summary>
        public string Namespace
        {
            get { return m_namespace; }
        } 
        #endregion
    }
}
