using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net;
using System.Net.Security;

using System.ServiceModel;

namespace Top.Service.Common
{
    /// <summary>
    /// Hands out a T either as a WCF channel or as an instance created by reflection from a loaded
    /// assembly. The constructor used fixes which one.
    /// </summary>
    public class GenericProxyBase<T> : IDisposable where T : class
    {
        #region Private Members
        protected GenericWCFProxy<T> m_WCFClient;
        protected T m_serviceInstance;
        protected string m_serviceDllPath;
        protected string m_serviceClassName;
        protected string m_wcfUsername;
        protected string m_wcfPassword;
        protected string m_wcfDomain;
        protected bool m_isExternalAssembly = true;
        protected bool m_useWCF = true;

        //static instances holders
        private static Dictionary<string, Assembly> m_serviceAssembliesDic = new Dictionary<string, Assembly>();
        /// <summary>
        /// The type cache is keyed by full class name alone and is shared by all proxies of the
        /// same T. The assembly cache above is keyed by dll path and class name.
        /// </summary>
        private static ConcurrentDictionary<string, Type> m_serviceTypesDic = new ConcurrentDictionary<string, Type>();
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for WCF proxy class to instantiate it.
        /// </summary>
        /// <param name="serviceDllPath"></param>
        /// <param name="serviceClassName"></param>
        /// <param name="wcfUsername"></param>
        /// <param name="wcfPassword"></param>
        /// <param name="wcfDomain"></param>
        /// <param name="isExternalAssembly"></param>
        public GenericProxyBase(string serviceDllPath, string serviceClassName, string wcfUsername, string wcfPassword, string wcfDomain, bool isExternalAssembly = true)
        {
            m_serviceDllPath = serviceDllPath;
            m_serviceClassName = serviceClassName;
            m_isExternalAssembly = isExternalAssembly;
            m_wcfUsername = wcfUsername;
            m_wcfPassword = wcfPassword;
            m_wcfDomain = wcfDomain;

            Initialize();
        }

        /// <summary>
        /// Non-WCF to instantiate the service proxy object.
        /// </summary>
        /// <param name="serviceDllPath"></param>
        /// <param name="serviceClassName"></param>
        /// <param name="isExternalAssembly"></param>
        public GenericProxyBase(string serviceDllPath, string serviceClassName, bool isExternalAssembly = true)
        {
            m_serviceDllPath = serviceDllPath;
            m_serviceClassName = serviceClassName;
            m_isExternalAssembly = isExternalAssembly;
            m_useWCF = false;

            Initialize();
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Runs on the finalizer thread, so every exception is swallowed and finalization never
        /// throws.
        /// </summary>
        ~GenericProxyBase()
        {
            if (m_useWCF && m_WCFClient != null)
            {
                try
                {
                    // Abort instead of closing when the channel is faulted.
                    if (m_WCFClient.State != CommunicationState.Faulted)
                    {
                        //close it gracefully
                        m_WCFClient.Close();
                    }
                    else
                    {
                        m_WCFClient.Abort();
                    }
                    return;
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initialize WCF client or binary object.
        /// </summary>
        protected virtual void Initialize()
        {
            // accept only valid server certificates, with one callback however many proxies are made
            ServicePointManager.ServerCertificateValidationCallback -= AcceptValidCertificate;
            // Removing first keeps the handler registered exactly once, because removing a handler
            // that is not there does nothing.
            ServicePointManager.ServerCertificateValidationCallback += AcceptValidCertificate;

            if (m_useWCF)
            {
                //instantiate the WCF proxy
                m_WCFClient = new GenericWCFProxy<T>(m_wcfUsername, m_wcfPassword, m_wcfDomain);

                // The channel object implements the contract T, so calls on Service go through
                // WCF.
                m_serviceInstance = m_WCFClient.InnerChannel as T;
            }
            else
            {
                // m_WCFClient stays null on this path, so State, which reads it, applies only to
                // WCF proxies.
                m_serviceInstance = CreateInstance(m_isExternalAssembly);
            }
        }

        /// <summary>
        /// Accepts a server certificate only when the platform's chain and name checks report no
        /// errors.
        /// </summary>
        private static bool AcceptValidCertificate(object se, X509Certificate cert, X509Chain chain, SslPolicyErrors sslerror)
        {
            return sslerror == SslPolicyErrors.None;
        }

        /// <summary>
        /// State of the connection
        /// </summary>
        public CommunicationState State
        {
            get
            {
                return m_WCFClient.State;
            }
        }

        /// <summary>
        /// Create a instance from object or WCF framework
        /// </summary>
        /// <param name="isExternalAssembly"></param>
        /// <returns></returns>
        protected virtual T CreateInstance(bool isExternalAssembly)
        {
            // The first test skips the lock once the type is cached. The second test, under the
            // lock, keeps two threads from loading the same assembly at once. A null entry, left
            // when the class is not found, is retried on each call.
            if (!m_serviceTypesDic.ContainsKey(m_serviceClassName) || m_serviceTypesDic[m_serviceClassName] == null)
            {
                lock (m_serviceTypesDic)
                {
                    if (!m_serviceTypesDic.ContainsKey(m_serviceClassName) || m_serviceTypesDic[m_serviceClassName] == null)
                    {
                        Assembly a = GetAssemblyInstance(isExternalAssembly);
                        m_serviceTypesDic[m_serviceClassName] = GetServiceType(a);
                    }
                }
            }

            // Needs a public parameterless constructor. If the class was not found the type is
            // null, and this throws.
            return (T)Activator.CreateInstance(m_serviceTypesDic[m_serviceClassName], new object[] { });
        }

        /// <summary>
        /// Get service type from .dll file
        /// </summary>
        /// <param name="ass"></param>
        /// <returns></returns>
        protected virtual Type GetServiceType(Assembly ass)
        {
            // find the requested class
            Type[] ts = ass.GetTypes();

            foreach (Type t in ts)
            {
                // Matches the namespace-qualified name, so m_serviceClassName must be the full
                // name.
                if (t.FullName == m_serviceClassName)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// get the assembly .dll
        /// </summary>
        /// <param name="isExternalAssembly"></param>
        /// <returns></returns>
        protected virtual Assembly GetAssemblyInstance(bool isExternalAssembly)
        {
            // The key joins dll path and class name: "Svc.dll" and "N.C" give "Svc.dll_N.C". The
            // same dll serving two classes is therefore loaded once per class.
            string assName = m_serviceDllPath + "_" + m_serviceClassName;
            // read the asm from cache
            Assembly a = null;
            // CreateInstance calls this only under its lock, which keeps this plain Dictionary to
            // one writer at a time.
            if (m_serviceAssembliesDic.ContainsKey(assName))
            {
                a = m_serviceAssembliesDic[assName];
                if (a != null)
                {
                    return a;
                }
            }

            // external .dll
            if (isExternalAssembly)
            {
                // Each load from bytes yields a separate assembly instance, so the result is
                // cached below.
                a = Assembly.Load(File.ReadAllBytes(m_serviceDllPath));
            }
            // internal assembly within the same solution
            else
            {
                // Takes the assembly of the runtime type, which for a subclass is the subclass's
                // assembly.
                a = this.GetType().Assembly;
            }

            if (m_serviceAssembliesDic.ContainsKey(assName) == false)
            {
                m_serviceAssembliesDic.Add(assName, null);
            }

            // save the object for future lookups.
            m_serviceAssembliesDic[assName] = a;

            return a;
        }

        public T Service
        {
            get
            {
                return m_serviceInstance;
            }
        }

        /// <summary>
        /// Closes the WCF channel, or aborts it when faulted. Errors are swallowed, so Dispose
        /// never throws. A reflection-created instance is left as is.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // try to close the sereivce object nicely
                if (m_useWCF)
                {
                    if (m_WCFClient.State != CommunicationState.Faulted)
                    {
                        m_WCFClient.Close();
                    }
                    else
                    {
                        m_WCFClient.Abort();
                    }
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
