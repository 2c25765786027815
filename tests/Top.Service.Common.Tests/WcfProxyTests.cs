/*
 * Tests the proxy over a real WCF channel against an EchoService host that is opened once for the
 * test class from configuration. Also checks that the error behaviour installs its handler whether
 * it comes from configuration or is added in code.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Xunit;

namespace Top.Service.Common.Tests
{
    public class EchoHostFixture : IDisposable
    {
        /// <summary>
        /// A ServiceHost given only the type reads its endpoints and behaviours from the
        /// application configuration.
        /// </summary>
        public ServiceHost Host = new ServiceHost(typeof(EchoService));

        public EchoHostFixture()
        {
            Host.Open();
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    public class WcfProxyTests : IClassFixture<EchoHostFixture>
    {
        private readonly EchoHostFixture m_fixture;

        public WcfProxyTests(EchoHostFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void ProxyWithoutCredentialsCallsTheConfiguredEndpoint()
        {
            // An empty path and class name with null credentials make the proxy call the endpoint
            // in configuration instead of loading a class.
            var proxy = new GenericProxyBase<IEchoService>("", "", null, null, null);
            Assert.Equal("echo:hi", proxy.Service.Echo("hi"));
            // The channel is open after the first call, and Dispose must bring it to Closed.
            Assert.Equal(CommunicationState.Opened, proxy.State);
            proxy.Dispose();
            Assert.Equal(CommunicationState.Closed, proxy.State);
        }

        [Fact]
        public void DisposeReleasesAFaultedChannel()
        {
            var proxy = new GenericProxyBase<IEchoService>("", "", null, null, null);
            Assert.Equal("echo:hi", proxy.Service.Echo("hi"));
            // Mono's HTTP channel does not fault on a failed call, so the channel behind the service's proxy is faulted directly
            object realProxy = RemotingServices.GetRealProxy(proxy.Service);
            // The single non-public field holding a CommunicationObject is the channel behind the
            // transparent proxy; its non-public Fault method forces it into the Faulted state.
            object channel = realProxy.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Select(field => field.GetValue(realProxy)).OfType<CommunicationObject>().Single();
            typeof(CommunicationObject).GetMethod("Fault", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, null);
            Assert.Equal(CommunicationState.Faulted, proxy.State);
            proxy.Dispose();
            // Close on a faulted communication object throws, so reaching Closed shows that
            // Dispose handles the faulted channel.
            Assert.Equal(CommunicationState.Closed, proxy.State);
        }

        [Fact]
        public void ErrorBehaviourFromConfigurationKeepsTheServiceServing()
        {
            AssertEveryDispatcherHasTheErrorHandler(m_fixture.Host);
            using (var proxy = new GenericProxyBase<IEchoService>("", "", null, null, null))
            {
                // The exception thrown in Fail comes back as a FaultException, and the Echo call
                // that follows on the same proxy shows that the channel and the service still
                // work.
                Assert.ThrowsAny<FaultException>(() => proxy.Service.Fail("broken"));
                Assert.Equal("echo:again", proxy.Service.Echo("again"));
            }
        }

        [Fact]
        public void ErrorBehaviourAddedInCodeInstallsTheErrorHandler()
        {
            // A separate subclass keeps any service entry configured for EchoService, which is
            // matched by type name, from applying to this host, so the behaviour comes only from
            // code.
            var host = new ServiceHost(typeof(CodeHostedEchoService));
            host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), "http://127.0.0.1:8732/echo");
            host.Description.Behaviors.Add(new WcfErrorServiceBehaviour());
            host.Open();
            try
            {
                AssertEveryDispatcherHasTheErrorHandler(host);
            }
            finally
            {
                // Closing in finally frees the address for later tests even when the assertion
                // fails.
                host.Close();
            }
        }

        public class CodeHostedEchoService : EchoService
        {
        }

        private static void AssertEveryDispatcherHasTheErrorHandler(ServiceHostBase host)
        {
            // Without at least one dispatcher the next assertion would pass vacuously.
            Assert.NotEmpty(host.ChannelDispatchers);
            Assert.All(host.ChannelDispatchers, d => Assert.Contains(((ChannelDispatcher)d).ErrorHandlers, h => h is WcfErrorHandler));
        }
    }
}
