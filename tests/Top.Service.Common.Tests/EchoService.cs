/*
 * Provides a minimal WCF contract and service for the proxy tests, where Echo answers with a fixed
 * prefix and Fail throws, plus a proxy subclass that names the service class to load.
 */
using System;
using System.ServiceModel;

namespace Top.Service.Common.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);

        [OperationContract]
        string Fail(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            return "echo:" + text;
        }

        public string Fail(string text)
        {
            // The server-side exception lets the tests check how a failing operation reaches the
            // client.
            throw new InvalidOperationException(text);
        }
    }

    public class EchoProxy : GenericProxyBase<IEchoService>
    {
        public EchoProxy(string serviceClassName) : base("", serviceClassName, false)
        {
        }
    }
}
