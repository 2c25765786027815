using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel.Configuration;
using System.Collections.Generic;
using System.Security.Principal;


namespace Top.Service.Common
{
    /// <summary>
    /// WCf "ServiceKnownType" helper, example:
    /// [ServiceContract(SessionMode = SessionMode.Allowed)]
    /// [ServiceKnownType("GetKnownTypes", typeof(ServiceKnownTypesProvider))]
    /// public interface IMyService {....
    /// </summary>
    public static class ServiceKnownTypesProvider
    {
        #region Public Implementation
        /// <summary>
        /// Find all types which can implements each interface of all the parameters
        /// and return-parameters declared in methods in the contractType.
        /// </summary>
        /// <param name="knownTypeAttributeTarget"></param>
        /// <returns></returns>
        public static Type[] GetKnownTypes(ICustomAttributeProvider knownTypeAttributeTarget)
        {
            // WCF passes the type that carries the ServiceKnownType attribute, so for that use the
            // cast holds.
            Type contractType = (Type)knownTypeAttributeTarget;

            // Only assemblies named by ServiceKnownTypesProviderAssistant attributes on the
            // contract are searched. With none, every type fails NamespaceExists and the result is
            // empty.
            var entityAssemblies = new List<ServiceKnownTypesProviderAssistantAttribute>(
                GetEntitiesAssemblies(contractType)); //we have to strictly specify which assemblies we are interesed in

            List<Type> contractInterfaces = ExtractContractInterfaces(contractType); //here we go through set of interrfaces 

            // Concrete classes in those assemblies that implement a parameter or return type of
            // the contract, together with their child types.
            var dalTypes = GetAssemblyInterfaceTypes(contractInterfaces, entityAssemblies);

            //Get all objects which needs to be resolved or used for serialization
            List<Type> result = GetContractObjects(contractType, entityAssemblies);

            // ExtractObjectChildObjects skips types already in result, so classes met again here
            // are not added twice.
            foreach (Type iType in contractInterfaces)
            {
                if (iType.IsClass == true)
                {
                    ExtractObjectChildObjects(iType, result, entityAssemblies);
                }
            }

            // dalTypes were gathered into their own list, so each one is walked again here into
            // result.
            foreach (Type t in dalTypes)
            {
                ExtractObjectChildObjects(t, result, entityAssemblies);
            }

            return result.ToArray();
        }
        #endregion

        #region Private Implementations
        /// <summary>
        /// Get name of the dll for a specific type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string GetTypeAssemblyName(Type type)
        {
            // ManifestModule.Name is the file name, e.g. "Entities.dll". Dropping the last four
            // characters gives "Entities", the form AssemblyName is written in. The extension must
            // be four characters, as ".dll" and ".exe" are.
            string assName = type.Assembly.ManifestModule.Name;

            return assName.Substring(0, assName.Length - 4); //trim ".dll"
        }

        private static bool NamespaceExists(List<ServiceKnownTypesProviderAssistantAttribute> assemblies, Type type)
        {
            // A type without a namespace is never a known type.
            if (string.IsNullOrEmpty(type.Namespace) == true)
            {
                return false;
            }

            foreach (ServiceKnownTypesProviderAssistantAttribute ea in assemblies)
            {
                if (ea.AssemblyName == GetTypeAssemblyName(type))
                {
                    // An empty Namespace, set by the one-argument constructor, accepts every type
                    // of that assembly.
                    if (ea.Namespace.Length == 0)
                    {
                        return true;
                    }
                    try
                    {
                        // This is a substring match, not a prefix match: "Core" matches both
                        // "A.Core" and "Core.Models".
                        if (type.Namespace.Contains(ea.Namespace))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }

            return false;
        }

        /// <summary>
        /// Get list of contracts in a given contractType.
        /// </summary>
        /// <param name="contractType"></param>
        /// <param name="assemblies"></param>
        /// <returns></returns>
        private static List<Type> GetContractObjects(Type contractType, List<ServiceKnownTypesProviderAssistantAttribute> assemblies)
        {
            List<Type> result = new List<Type>();

            MethodInfo[] methods = contractType.GetMethods();

            foreach (MethodInfo methodInfo in methods)
            {
                ExtractObjectChildObjects(methodInfo.ReturnParameter.ParameterType, result, assemblies);
                ParameterInfo[] paramInfos = methodInfo.GetParameters();
                foreach (ParameterInfo paramInfo in paramInfos)
                {
                    ExtractObjectChildObjects(paramInfo.ParameterType, result, assemblies);
                }
            }
            return result;
        }

        /// <summary>
        /// Extract in-deep members of a given object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="types"></param>
        /// <param name="assemblies"></param>
        private static void ExtractObjectChildObjects(Type obj, List<Type> types, List<ServiceKnownTypesProviderAssistantAttribute> assemblies)
        {
            // Only public classes from listed assemblies are taken. A property such as List<X>
            // lives in an unlisted assembly, so X is not reached through it. The Contains test
            // stops recursion on cycles, e.g. a class with a property of its own type.
            if (obj.IsClass == true &&
                obj.IsPublic == true &&
                NamespaceExists(assemblies, obj) == true &&
                types.Contains(obj) == false)
            {
                // Added before recursing, so a back-reference to this type stops at the Contains
                // check.
                types.Add(obj);

                PropertyInfo[] properties = obj.GetProperties();

                foreach (PropertyInfo propertyInfo in properties)
                {
                    ExtractObjectChildObjects(propertyInfo.PropertyType, types, assemblies);
                }

                // Subclasses are walked too, so every concrete type that may stand in for a
                // declared base becomes known.
                ExtractDerrivedObjects(obj, types, assemblies);
            }
        }

        /// <summary>
        /// Get derrived objects given a base class
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="types"></param>
        /// <param name="assemblies"></param>
        private static void ExtractDerrivedObjects(Type obj, List<Type> types, List<ServiceKnownTypesProviderAssistantAttribute> assemblies)
        {
            foreach (ServiceKnownTypesProviderAssistantAttribute ea in assemblies)
            {
                // Loaded by simple name, so the assembly must be resolvable from the application's
                // probing paths.
                Assembly ass = Assembly.Load(ea.AssemblyName);

                List<Type> derivedTypes = new List<Type>();

                derivedTypes.AddRange(ass.GetTypes());

                // Finds direct subclasses only; deeper ones are found when their own base is
                // walked. Types derived from GenericPrincipal are left out.
                Predicate<Type> pred = t => t.BaseType == null ? false : (IsPrincipal(t) ? false : t.BaseType.Equals(obj));

                List<Type> a = derivedTypes.FindAll(pred);

                if (a != null)
                {
                    foreach (Type t in a)
                    {
                        ExtractObjectChildObjects(t, types, assemblies);
                    }
                }
            }
        }

        /// <summary>
        /// Filter out derrived principal objects
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private static bool IsPrincipal(Type t)
        {
            // Walks the base chain up to Object, so derivation from GenericPrincipal counts at any
            // depth.
            if (t.BaseType != null)
            {
                if (!t.BaseType.Equals(typeof(Object)))
                {
                    if (t.BaseType.Equals(typeof(GenericPrincipal)))
                    {
                        return true;
                    }
                    else
                    {
                        return IsPrincipal(t.BaseType);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Extract set of contract interfaces
        /// </summary>
        /// <param name="contractType"></param>
        /// <returns></returns>
        private static List<Type> ExtractContractInterfaces(Type contractType)
        {
            List<Type> interfacesTypes = new List<Type>();

            MethodInfo[] methods = contractType.GetMethods();

            foreach (MethodInfo methodInfo in methods)
            {
                Type type = methodInfo.ReturnParameter.ParameterType;

                // Classes are collected as well as interfaces; value-type signatures are skipped.
                if (type.IsInterface || type.IsClass)
                {
                    if (interfacesTypes.Contains(type) == false) interfacesTypes.Add(type);
                }


                ParameterInfo[] paramInfos = methodInfo.GetParameters();

                foreach (ParameterInfo paramInfo in paramInfos)
                {
                    if (paramInfo.ParameterType.IsInterface || paramInfo.ParameterType.IsClass)
                    {
                        //msg of here: we will extract child interfaces from 
                        //retur types if it is interface or for all 
                        //interface types defined in parameters section
                        if (interfacesTypes.Contains(paramInfo.ParameterType) == false)
                            interfacesTypes.Add(paramInfo.ParameterType);
                    }
                }
            }

            return interfacesTypes;
        }

        /// <summary>
        /// A set of objects which wants to accepted as knowns
        /// </summary>
        /// <param name="contractType"></param>
        /// <returns></returns>
        private static List<ServiceKnownTypesProviderAssistantAttribute> GetEntitiesAssemblies(Type contractType)
        {
            // Inherited attributes count as well as those declared on the contract itself.
            object[] customAttributes = contractType.GetCustomAttributes(typeof(Attribute), true);

            List<ServiceKnownTypesProviderAssistantAttribute> result = new List<ServiceKnownTypesProviderAssistantAttribute>();

            foreach (Attribute customAttribute in customAttributes)
            {
                if (customAttribute is ServiceKnownTypesProviderAssistantAttribute)
                {
                    ServiceKnownTypesProviderAssistantAttribute typeAttribute = (ServiceKnownTypesProviderAssistantAttribute)customAttribute;
                    result.Add(typeAttribute);
                }
            }
            return result;
        }

        /// <summary>
        /// Get serviceknown attribute based on a given assembly
        /// </summary>
        /// <param name="interfacesTypes"></param>
        /// <param name="assemblies"></param>
        /// <returns></returns>
        private static List<Type> GetAssemblyInterfaceTypes(List<Type> interfacesTypes, List<ServiceKnownTypesProviderAssistantAttribute> assemblies)
        {
            List<Type> result = new List<Type>(interfacesTypes.Count);

            foreach (ServiceKnownTypesProviderAssistantAttribute ea in assemblies)
            {
                try
                {
                    // An assembly that fails to load, or whose GetTypes fails, is skipped by the
                    // catch below.
                    Assembly ass = Assembly.Load(ea.AssemblyName);
                    foreach (Type t in ass.GetTypes())
                    {
                        // Checked against every listed assembly, not only ea, so a type passes if
                        // any attribute matches its assembly and namespace.
                        if (NamespaceExists(assemblies, t) && result.Contains(t) == false && t.IsClass == true)
                        {
                            foreach (Type asmInterface in t.GetInterfaces())
                            {
                                // A class that implements several matching interfaces is walked
                                // only once; later calls stop at the Contains check.
                                if (interfacesTypes.Contains(asmInterface))
                                {
                                    ExtractObjectChildObjects(t, result, assemblies);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore if assembly does not exists
                }
            }

            return result;
        }
        #endregion
    }
}
