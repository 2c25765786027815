/*
 * Serializes and deserializes HTTP message bodies as JSON with one shared Json.NET serializer,
 * registered for application/json and accepting every type. Both directions run synchronously and
 * return tasks that are already completed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// Reads and writes application/json of any type with Newtonsoft Json.NET
/// </summary>
internal class JsonNetMediaTypeFormatter : MediaTypeFormatter
{
    /// <summary>
    /// One serializer with default settings is reused for every read and write done by this
    /// formatter instance.
    /// </summary>
    private readonly JsonSerializer m_serializer = new JsonSerializer();

    public JsonNetMediaTypeFormatter()
    {
        SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
    }

    public override bool CanReadType(Type type)
    {
        return true;
    }

    public override bool CanWriteType(Type type)
    {
        return true;
    }

    public override Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
    {
        // The reader honours a byte order mark and otherwise assumes UTF-8; leaveOpen true keeps
        // the stream open for the HttpContent that owns it.
        using (StreamReader reader = new StreamReader(readStream, Encoding.UTF8, true, 1024, true))
        {
            return Task.FromResult(m_serializer.Deserialize(reader, type));
        }
    }

    public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
    {
        // UTF-8 without a byte order mark; disposing the writer flushes the JSON into the stream
        // before the completed task is returned, and leaveOpen leaves the stream itself open.
        using (StreamWriter writer = new StreamWriter(writeStream, new UTF8Encoding(false), 1024, true))
        {
            m_serializer.Serialize(writer, value, type);
        }
        return Task.FromResult(0);
    }
}
