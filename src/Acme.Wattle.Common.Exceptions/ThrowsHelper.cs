/*
 * Thin helpers that throw ArgumentOutOfRangeException, with the parameter name alone or with the
 * actual value and a message; each call throws and never returns.
 */
namespace Acme.Wattle.Common.Exceptions;

/// <summary>
///   Выброс стандартных исключений.
/// </summary>
public static class ThrowsHelper
{
	public static void ThrowArgumentOutOfRangeException(string paramName)
		=> throw new ArgumentOutOfRangeException(paramName);

	public static void ThrowArgumentOutOfRangeException(string paramName, object? actualValue, string message)
		=> throw new ArgumentOutOfRangeException(paramName, actualValue, message);
}
