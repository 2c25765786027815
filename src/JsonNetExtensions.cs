/*
 * Inserts a Json.NET media type formatter at index 0 of the host configuration's formatter list,
 * ahead of any already registered, and returns the same builder for chaining.
 */
using System.Security.Cryptography;
using System.Net.Http;
using Microsoft.ApplicationServer.Http.Description;
using Newtonsoft.Json;

/// <summary>
/// Insert Newton Soft JsonNetMediaTypeFormatter at position 0
/// </summary>
internal static class JsonNetExtensions
{
    public static IHttpHostConfigurationBuilder UseJsonNet(this IHttpHostConfigurationBuilder config)
    {
        config.Configuration.OperationHandlerFactory.Formatters
            .Insert(0, new JsonNetMediaTypeFormatter());
        return config;
    }
}
