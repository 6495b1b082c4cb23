using Newtonsoft.Json;

namespace Acme.Wattle.Json.Extensions;

/// <summary>
///   Расширения для JSON.
/// </summary>
public static class JsonExtensions
{
	/// <summary>
	///   Объект в виде JSON-текста с отступами.
	/// </summary>
	public static string ToJsonText(this object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
}
