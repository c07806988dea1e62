/*
 * Implements the JSON contract with Newtonsoft.Json and one shared settings object; the async
 * methods wrap the synchronous results in already completed tasks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Norrabex.Json;

public class NewtonsoftJsonSerializer : IJsonSerializer
{
    /// <summary>
    /// Camel-cases property names, leaves dictionary keys as written, and omits null properties
    /// when serializing.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
        },
        NullValueHandling = NullValueHandling.Ignore
    };

    public string Serialize(object value)
    {
        return JsonConvert.SerializeObject(value, Settings);
    }

    public Task<string> SerializeAsync(object value)
    {
        return Task.FromResult(Serialize(value));
    }

    public T? Deserialize<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json, Settings);
    }

    public Task<T?> DeserializeAsync<T>(string json)
    {
        return Task.FromResult(Deserialize<T>(json));
    }
}
