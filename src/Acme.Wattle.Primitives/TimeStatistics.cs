namespace Acme.Wattle.Primitives;

/// <summary>
///   Статистика длительностей за интервал: количество, минимум, максимум и среднее.
/// </summary>
public sealed record TimeStatistics(long Count, TimeSpan Min, TimeSpan Max, TimeSpan Average);
