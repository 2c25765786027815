/*
 * Checks that UseJsonNet puts the Json.NET formatter at the head of the formatter collection and
 * that a User survives writing and reading through it.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.ApplicationServer.Http.Description;
using Top.Service.Common.Entities;
using Xunit;

namespace Top.Service.Common.Tests
{
    public class JsonNetTests
    {
        [Fact]
        public async Task UseJsonNetPutsItsFormatterFirstAndRoundTripsAUser()
        {
            IHttpHostConfigurationBuilder builder = new HttpHostConfigurationBuilder().UseJsonNet();
            var formatter = Assert.IsType<JsonNetMediaTypeFormatter>(builder.Configuration.OperationHandlerFactory.Formatters[0]);

            var content = new ObjectContent<User>(new User("ann", "secret", "DOM"), formatter, "application/json");
            // Properties are written in the order Username, Password, Domain, with no whitespace.
            Assert.Equal("{\"Username\":\"ann\",\"Password\":\"secret\",\"Domain\":\"DOM\"}", await content.ReadAsStringAsync());
            Assert.Equal("application/json", content.Headers.ContentType.MediaType);

            // Reading picks a formatter from the whole collection by the application/json content
            // type; Login gives the domain and user name joined by a backslash.
            User back = await content.ReadAsAsync<User>(builder.Configuration.OperationHandlerFactory.Formatters);
            Assert.Equal("DOM\\ann", back.Login);
        }
    }
}
