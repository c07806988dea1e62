/*
 * Abstracts JSON text conversion; deserializing may yield null, as the T? shows.
 */
namespace Norrabex.Json;

public interface IJsonSerializer
{
    string Serialize(object value);

    Task<string> SerializeAsync(object value);

    T? Deserialize<T>(string json);

    Task<T?> DeserializeAsync<T>(string json);
}
