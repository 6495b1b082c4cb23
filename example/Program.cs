// The caller's part: the services that a user of the library hands in, then each kind of cache at work.
using System.Collections.Concurrent;
using System.Text;
using Acme.Wattle.Caching;
using Acme.Wattle.Common.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;
using Acme.Wattle.Infrastructures.Monitors;

var context  = new EntryPointContext();
// One settings object serves all four caches below, so the change on the next line reaches each of
// them.
var settings = new MemoryCacheSettings();
// Caching is off by default, and a disabled cache counts every Add as not added and fails every
// lookup.
settings.Enabled.Value = true;

using (var slim = new DefaultMemoryCacheSlim<string, int>(context, settings, "slim"))
{
	foreach (var (id, name) in new[] { (1, "one"), (2, "two"), (3, "three") })
		slim.Add(id, name);
	Console.WriteLine($"DefaultMemoryCacheSlim: TryGet(2) = {slim.TryGet(2, out var two)} '{two}'");
	slim.Remove(1);
	Console.WriteLine($"DefaultMemoryCacheSlim: after Remove(1) Exists(1) = {slim.Exists(1)}, Count = {slim.Count}");
}

using (var cache = new DefaultMemoryCache<string, int>(context, settings, "default"))
{
	// Each wrapper carries its own identity, so Add takes no separate key: "ten" goes under 10 and
	// "twenty" under 20.
	foreach (var (id, name) in new[] { (10, "ten"), (20, "twenty") })
		cache.Add(new MemoryCacheObject<string, int>(name, id));
	// The out value is the wrapper, not the string; its Instance holds the name, and ?. covers a
	// miss.
	Console.WriteLine($"DefaultMemoryCache: TryGet(20) = {cache.TryGet(20, out var twenty)} '{twenty?.Instance}'");
	cache.Remove(10);
	Console.WriteLine($"DefaultMemoryCache: after Remove(10) Exists(10) = {cache.Exists(10)}, Count = {cache.Count}");
}

// A hot-objects cache keyed by the same string identities as TextCache, handed in so that repeated
// reads can reuse a decoded object.
var hot = new DefaultMemoryCacheSlim<MemoryEntry<string>, string>(context, settings, "hot");
using (var texts = new TextCache(context, settings, new LocksPool<string>(), hot))
{
	// DoGetIdentity takes the text before the first ':', so the identity is "greeting" and the
	// stored value is the whole text.
	texts.Add("greeting:hello");
	// Same identity again: DoSelectObject finds that the stored "greeting:hello" differs from the
	// new text and answers New, so the update replaces it.
	texts.Add("greeting:hello, world");
	Console.WriteLine($"WithUpdatePolicy: after update TryGet(greeting) = {texts.TryGet("greeting", out var text)} '{text}'");
	// Removal leaves the identity suspect, so the next lookup fails and counts in
	// CountNotFoundAsSuspect.
	texts.Remove("greeting");
	Console.WriteLine($"WithUpdatePolicy: after Remove TryGet(greeting) = {texts.TryGet("greeting", out _)}, " +
	                  $"CountNotFoundAsSuspect = {texts.InfrastructureMonitor.GetSnapShot().CountNotFoundAsSuspect}");
}

using (var binary = new TextBinaryCache(context, settings))
{
	binary.Add("word", "кэш");
	Console.WriteLine($"SlimBinary: TryGet(word) = {binary.TryGet("word", out var word)} '{word}'");

	var snapshot = binary.InfrastructureMonitor.GetSnapShot();
	Console.WriteLine($"SlimBinary monitor: Count = {snapshot.Count}, CountAdd = {snapshot.CountAdd}, CountFind = {snapshot.CountFind}, " +
	                  $"CountFound = {snapshot.CountFound}, Uptime = {snapshot.Uptime}");
	Console.WriteLine(snapshot.Settings);
}

sealed class TimeService : ITimeService
{
	public DateTimeOffset Now => DateTimeOffset.UtcNow;
}

sealed class ConsoleExceptionPolicy : IExceptionPolicy
{
	public void Notfy(Exception exception) => Console.Error.WriteLine(exception);
}

sealed class EntryPointContext : IEntryPointContext
{
	/// <summary>
	/// Both services are created once per context and shared by every cache built from it.
	/// </summary>
	public ITimeService     TimeService     { get; } = new TimeService();
	public IExceptionPolicy ExceptionPolicy { get; } = new ConsoleExceptionPolicy();
}

/// <summary>
///   One lock per identity: TryEnter takes it if no one holds it, Dispose releases it if taken.
/// </summary>
sealed class LocksPool<TIdentity> : ILocksPool<TIdentity>
	where TIdentity : notnull
{
	/// <summary>
	/// Identities currently held; only the presence of a key matters, and the byte value is unused.
	/// </summary>
	private readonly ConcurrentDictionary<TIdentity, byte>  m_held = new();

	public IInfrastructureMonitor InfrastructureMonitor { get; } = new Monitor();

	public ILockHandle GetLock(TIdentity identity) => new Handle(m_held, identity);

	public void Dispose() {}

	private sealed class Handle(ConcurrentDictionary<TIdentity, byte> held, TIdentity identity) : ILockHandle
	{
		/// <summary>
		/// Set only when this handle's own TryEnter added the identity, so Dispose never releases a
		/// hold that another handle took.
		/// </summary>
		private bool  m_taken;

		/// <summary>
		/// TryAdd succeeds only while no one holds the identity, so two handles for one identity
		/// cannot both enter.
		/// </summary>
		public bool TryEnter() => m_taken = held.TryAdd(identity, 0);

		public void Dispose()
		{
			if (m_taken)
				held.TryRemove(identity, out _);
		}
	}

	private sealed class Monitor() : BaseInfrastructureMonitor(Guid.NewGuid(), "locks", "")
	{
		protected override ISnapShotInfrastructureMonitor DoGetSnapShot() => new SnapShot(this);
	}

	/// <summary>
	/// The snapshot is stamped with the system UTC clock, not the context's time service, and it
	/// adds no values, so Values stays empty.
	/// </summary>
	private sealed class SnapShot(IInfrastructureMonitor monitor) : BaseSnapShotInfrastructureMonitor(monitor, DateTimeOffset.UtcNow);
}

/// <summary>
///   Texts "identity:value" kept as UTF-8 bytes; an update is written unless it repeats the stored text.
/// </summary>
sealed class TextCache(IEntryPointContext context, MemoryCacheSettings settings, ILocksPool<string> locksPool,
                       DefaultMemoryCacheSlim<MemoryEntry<string>, string> hotObjectsCache)
	: BaseMemoryCacheWithUpdatePolicy<string, string>(context.TimeService, settings, Guid.NewGuid(), "texts", "", locksPool,
	                                                  context.ExceptionPolicy, hotObjectsCache: hotObjectsCache)
{
	/// <summary>
	/// For example "a:b:c" gives "a", and a text without ':' is its own identity.
	/// </summary>
	protected override string DoGetIdentity(string instance) => instance.Split(':')[0];

	/// <summary>
	/// Existing keeps the stored entry when its decoded bytes equal the new text; any difference
	/// writes the new one.
	/// </summary>
	protected override MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, string newInstance)
		=> Encoding.UTF8.GetString(existsInstanceData) == newInstance ? MemoryCacheSelectObjectResult.Existing : MemoryCacheSelectObjectResult.New;

	protected override string DoGetObjectInstance(byte[] data) => Encoding.UTF8.GetString(data);
	protected override byte[] DoGetObjectBytes(string instance) => Encoding.UTF8.GetBytes(instance);
}

/// <summary>
///   Strings kept as UTF-8 bytes.
/// </summary>
sealed class TextBinaryCache(IEntryPointContext context, MemoryCacheSettings settings)
	: BaseMemoryCacheSlimBinary<string, string>(context.TimeService, settings, Guid.NewGuid(), "binary", "", context.ExceptionPolicy)
{
	protected override string DoGetObjectInstance(byte[] data) => Encoding.UTF8.GetString(data);
	protected override byte[] DoGetObjectBytes(string instance) => Encoding.UTF8.GetBytes(instance);
}
