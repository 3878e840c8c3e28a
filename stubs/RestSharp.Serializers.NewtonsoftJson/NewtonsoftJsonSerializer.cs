// Stand-in for the package RestSharp.Serializers.NewtonsoftJson: its only served version (108.0.3) predates the
// SerializerConfig of the RestSharp that AllDataOnline uses. This holds only the extension that AllDataOnline calls,
// UseNewtonsoftJson(this SerializerConfig), handing JSON to Newtonsoft.Json.
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;

namespace RestSharp.Serializers.NewtonsoftJson;

public class NewtonsoftJsonSerializer : IRestSerializer, ISerializer, IDeserializer
{
    public ContentType ContentType { get; set; } = ContentType.Json;
    public ISerializer Serializer => this;
    public IDeserializer Deserializer => this;
    public DataFormat DataFormat => DataFormat.Json;
    public string[] AcceptedContentTypes => ContentType.JsonAccept;
    public SupportsContentType SupportsContentType => contentType => contentType.Value.Contains("json", StringComparison.OrdinalIgnoreCase);

    public string Serialize(object obj) => obj == null ? null : JsonConvert.SerializeObject(obj);
    public string Serialize(Parameter parameter) => Serialize(parameter.Value);
    public T Deserialize<T>(RestResponse response) => response.Content == null ? default : JsonConvert.DeserializeObject<T>(response.Content);
}

public static class RestClientExtensions
{
    public static SerializerConfig UseNewtonsoftJson(this SerializerConfig config) => config.UseSerializer(() => new NewtonsoftJsonSerializer());
}
