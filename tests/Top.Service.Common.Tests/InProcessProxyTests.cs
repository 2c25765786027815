/*
 * Checks the proxy's in-process mode, where the service class is instantiated directly instead of
 * being reached over a channel and is loaded from the test assembly or from a DLL file. Also
 * checks that proxies install the server certificate check only once.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Description;
using Microsoft.CSharp;
using Top.Service.Common.Header;
using Xunit;

namespace Top.Service.Common.Tests
{
    public class InProcessProxyTests
    {
        [Fact]
        public void ServiceFromThisAssemblyAnswersInProcess()
        {
            using (var proxy = new EchoProxy(typeof(EchoService).FullName))
            {
                // The service is the EchoService object itself, not a channel proxy.
                Assert.IsType<EchoService>(proxy.Service);
                Assert.Equal("echo:hi", proxy.Service.Echo("hi"));
            }
        }

        [Fact]
        public void ProxiesShareOneServerCertificateCheck()
        {
            // Two proxies of the same closed generic type are created; the assertion expects one
            // callback, not two, from a type whose full name contains the type argument.
            new GenericProxyBase<IEndpointBehavior>("", typeof(CustomBehavior).FullName, false);
            new GenericProxyBase<IEndpointBehavior>("", typeof(CustomBehavior).FullName, false);
            Assert.Single(ServicePointManager.ServerCertificateValidationCallback.GetInvocationList(),
                check => check.Method.DeclaringType.FullName.Contains(typeof(IEndpointBehavior).FullName));
        }

        [Fact]
        public void ServiceLoadedFromADllFileAnswersAndAMissingClassFails()
        {
            // A GUID in "N" format makes the file name unique per run, so a plugin compiled
            // earlier is never picked up.
            string dll = Path.Combine(Path.GetTempPath(), "EchoPlugin" + Guid.NewGuid().ToString("N") + ".dll");
            // The plugin references the test assembly for IEchoService and System.ServiceModel;
            // its Fail returns the text instead of throwing.
            var parameters = new CompilerParameters(new[] { typeof(IEchoService).Assembly.Location, "System.ServiceModel.dll" }, dll);
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "namespace Plugin { public class EchoPlugin : Top.Service.Common.Tests.IEchoService {" +
                " public string Echo(string text) { return \"plugin:\" + text; }" +
                " public string Fail(string text) { return text; } } }");
            Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Output.Cast<string>()));

            var proxy = new GenericProxyBase<IEchoService>(dll, "Plugin.EchoPlugin");
            Assert.Equal("plugin:hi", proxy.Service.Echo("hi"));
            // A class name absent from the DLL makes the constructor throw.
            Assert.ThrowsAny<Exception>(() => new GenericProxyBase<IEchoService>(dll, "Plugin.Missing"));
        }
    }
}
