using System;
using System.ServiceModel;

using System.Security.Principal;
using System.ServiceModel.Description;
using Top.Service.Common.Header;

namespace Top.Service.Common
{
    public class GenericWCFProxy<T> : ClientBase<T>
        where T : class
    {
        #region Constructors
        /// <summary>
        /// WCF services with security
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        public GenericWCFProxy(string username, string password, string domain)
        {
            // Runs for every proxy, before any credentials are set, so large object graphs
            // deserialize even on calls made without credentials.
            ExpandObjectGraphItems(this);

            // securty authentication with Windows Login
            if (String.IsNullOrEmpty(username) == false &&
                String.IsNullOrEmpty(password) == false &&
                String.IsNullOrEmpty(domain) == false)
            {
                //set credentiaals
                ClientCredentials c = ClientCredentials;
                // This whole block, including the cookie header behavior, runs only when username,
                // password and domain are all non-empty.
                if (c != null)
                {
                    //sepcify the login user name and password for windows login
                    c.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                    c.Windows.ClientCredential.UserName = username;
                    c.Windows.ClientCredential.Password = password;
                    c.Windows.ClientCredential.Domain = domain;
                    c.Windows.AllowNtlm = true;
                }

                //Add a message inspector which has the ability to plug in our header
                Endpoint.Behaviors.Add(new CustomBehavior());

            }
        }
        #endregion




        #region Private Methods

        /// <summary>
        /// Set the data expand size.
        /// </summary>
        /// <param name="svc"></param>
        private void ExpandObjectGraphItems(ClientBase<T> svc)
        {
            //Loop through each operation in the service contract

            foreach (OperationDescription operation in svc.Endpoint.Contract.Operations)
            {
                //locate the DCSOB
                DataContractSerializerOperationBehavior dataContractBehavior =
                    operation.Behaviors.Find<DataContractSerializerOperationBehavior>();

                // int.MaxValue lifts the per-operation cap on serialized objects. Operations
                // without this behavior keep the default.
                if (dataContractBehavior != null)
                {
                    //If DCSOB exists, set the property to the new limit.
                    dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
        }
        #endregion
    }
}
