// Stand-in for the WCF Web API host configuration (Microsoft.ApplicationServer.Http), which no
// registry serves: only the members that Top.Service.Common calls. Formatters is the real
// MediaTypeFormatterCollection of System.Net.Http.Formatting.
using System.Net.Http.Formatting;

namespace Microsoft.ApplicationServer.Http.Description
{
    public interface IHttpHostConfigurationBuilder
    {
        HttpHostConfiguration Configuration { get; }
    }

    public class HttpHostConfigurationBuilder : IHttpHostConfigurationBuilder
    {
        private readonly HttpHostConfiguration m_configuration = new HttpHostConfiguration();

        public HttpHostConfiguration Configuration
        {
            get { return m_configuration; }
        }
    }

    public class HttpHostConfiguration
    {
        private readonly OperationHandlerFactory m_operationHandlerFactory = new OperationHandlerFactory();

        public OperationHandlerFactory OperationHandlerFactory
        {
            get { return m_operationHandlerFactory; }
        }
    }

    public class OperationHandlerFactory
    {
        private readonly MediaTypeFormatterCollection m_formatters = new MediaTypeFormatterCollection();

        public MediaTypeFormatterCollection Formatters
        {
            get { return m_formatters; }
        }
    }
}
