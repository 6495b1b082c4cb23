namespace Acme.Wattle.Json;

/// <summary>
///   Значение настройки с описанием.
/// </summary>
public class SettingValue<T>
{
	//
	// ▶ Конструкторы
	//
	public SettingValue(T value, string description)
	{
		Value       = value;
		Description = description;
	}

	//
	// ▶ Свойства
	//
	public T      Value       { get; set; }
	public string Description { get; }

	//
	// ▶ Методы
	//
	/// <summary>
	///   Новая, независимая копия.
	/// </summary>
	public virtual SettingValue<T> Clone() => new(Value, Description);
}
