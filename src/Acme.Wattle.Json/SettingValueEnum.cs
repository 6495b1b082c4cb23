namespace Acme.Wattle.Json;

/// <summary>
///   Значение настройки-перечисления с описанием.
/// </summary>
public class SettingValueEnum<T> : SettingValue<T>
	where T : struct, Enum
{
	//
	// ▶ Конструкторы
	//
	public SettingValueEnum(T value, string description)
		: base(value, description)
	{
	}

	//
	// ▶ Методы
	//
	public override SettingValueEnum<T> Clone() => new(Value, Description);
}
