using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// The one component that reads and writes the remembered-apps document (ADR-7). The
/// document is loaded lazily on first use and then held in memory: the store serves
/// that copy rather than re-reading the file around every change.
/// </summary>
public sealed class RememberedAppStore : IRememberedAppStore
{
	/// <summary>
	/// Boot-times equal within this tolerance denote the same session (ADR-7).
	/// </summary>
	public static readonly TimeSpan BootSessionTolerance = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Guards the document, the ownership map and the read-only flag; every private helper that
	/// touches them assumes the caller already holds it.
	/// </summary>
	private readonly object _lock = new object();
	private readonly IRememberedAppPersistence _persistence;
	private readonly IBootSessionProvider _bootSessionProvider;
	private readonly IRememberedAppWriteScheduler _writeScheduler;
	private readonly IRememberedAppMigration? _migration;
	private readonly Func<DateTime> _utcNow;

	/// <summary>
	/// Null until first use; the Document property fills it, and Load may set it early so MarkDirty
	/// can read it while the load is still running.
	/// </summary>
	private RememberedAppsDocument? _document;
	/// <summary>
	/// Set only by a failed load and never cleared, so the store stays read-only for the rest of
	/// the session.
	/// </summary>
	private bool _readOnly;

	/// <summary>
	/// The discriminator of a remembered record → the record. A discriminator is an
	/// exact identifier (ADR-9), so such a hit is decisive.
	/// </summary>
	private readonly Dictionary<string, RememberedApp> _owners =
		new Dictionary<string, RememberedApp>(StringComparer.OrdinalIgnoreCase);

	public RememberedAppStore(
		IRememberedAppPersistence persistence,
		IBootSessionProvider bootSessionProvider,
		IRememberedAppWriteScheduler? writeScheduler = null,
		IRememberedAppMigration? migration = null,
		Func<DateTime>? utcNow = null)
	{
		_persistence = persistence;
		_bootSessionProvider = bootSessionProvider;
		// Without a scheduler, every change is written right away.
		_writeScheduler = writeScheduler ?? new ImmediateWriteScheduler();
		_migration = migration;
		// Injectable clock so the CreatedTimeUtc and observation stamps can be fixed in tests.
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
	}

	/// <inheritdoc />
	public MigrationReport? MigrationReport { get; private set; }

	/// <inheritdoc />
	public IReadOnlyList<RememberedApp> RememberedApps
	{
		get
		{
			lock (_lock)
			{
				// Returns a sorted copy, so callers can enumerate it without holding the lock
				// while the live list changes.
				return Document.Apps
					.OrderBy(x => x.AppName, StringComparer.OrdinalIgnoreCase)
					.ThenBy(x => x.Publisher, StringComparer.OrdinalIgnoreCase)
					.ThenBy(x => x.Platform)
					.ThenBy(x => x.Language)
					.ToList();
			}
		}
	}

	/// <inheritdoc />
	public RememberedState Resolve(AppIdentity identity)
	{
		lock (_lock)
		{
			// Resolve also marks the document dirty through Adopt, so even a read can queue a
			// write.
			var record = MatchOne(identity, out var strength);
			return record is null
				? RememberedState.Nothing
				: Adopt(record, identity, strength);
		}
	}

	/// <inheritdoc />
	public IReadOnlyList<RememberedState> ResolveAll(IReadOnlyList<AppIdentity> identities)
	{
		lock (_lock)
		{
			// First compute the independent best match for every observation. A second
			// pass then lets only the strongest/exact observation own a shared record;
			// ties remain inert for all tied contenders (ADR-9).
			var candidates = new (RememberedApp? Record, MatchStrength Strength)[identities.Count];
			for (var i = 0; i < identities.Count; i++)
			{
				// Every match is computed before any ownership is decided, so the order of
				// identities does not change which record a given identity finds.
				candidates[i] = BestMatch(identities[i]);
			}

			var owners = new Dictionary<RememberedApp, int>();
			for (var i = 0; i < candidates.Length; i++)
			{
				var record = candidates[i].Record;
				if (record is null)
				{
					continue;
				}

				// The first identity to reach a record holds it until a later one strictly beats
				// it; on a full tie the earlier index keeps it.
				if (!owners.TryGetValue(record, out var currentIndex))
				{
					owners[record] = i;
				}
				else if (Beats(candidates[i], identities[i], candidates[currentIndex], identities[currentIndex], record))
				{
					owners[record] = i;
				}
			}

			var ownedIndices = new HashSet<int>(owners.Values);
			var states = new RememberedState[identities.Count];
			// A full batch rebuilds the ownership map from scratch, so a discriminator that no
			// longer appears in this scan loses its claim.
			_owners.Clear();
			for (var i = 0; i < identities.Count; i++)
			{
				var (record, strength) = candidates[i];
				// An identity that lost the contest for a shared record gets Nothing rather than a
				// weaker guess.
				if (record is null || !ownedIndices.Contains(i))
				{
					states[i] = RememberedState.Nothing;
					continue;
				}

				states[i] = Adopt(record, identities[i], strength);
				var discriminator = identities[i].Discriminator;
				// Only a non-blank discriminator can become a key in the ownership map.
				if (!string.IsNullOrWhiteSpace(discriminator))
				{
					_owners[discriminator!] = record;
				}
			}

			return states;
		}
	}

	/// <inheritdoc />
	public void SetIgnoreUpdate(AppIdentity identity, IgnoreVersionType ignoreType, Version? versionToIgnore)
	{
		lock (_lock)
		{
			// Clearing an ignore on an install we know nothing about has nothing to clear.
			if (ignoreType == IgnoreVersionType.None && MatchOne(identity, out _) == null)
			{
				return;
			}

			// GetOrCreate may create a record, so DropIfEmpty below is what keeps a set-then-clear
			// from leaving an empty record behind.
			var record = GetOrCreate(identity);
			record.IgnoreUpdate = new IgnoreUpdate
			{
				IgnoreType = ignoreType,
				VersionToIgnore = versionToIgnore
			};
			DropIfEmpty(record);
			MarkDirty();
		}
	}

	/// <inheritdoc />
	public void SetRestartRequired(AppIdentity identity, bool restartRequired)
	{
		lock (_lock)
		{
			// Clearing the flag for an unknown install would create a record only to drop it
			// again, so that case returns early.
			if (!restartRequired && MatchOne(identity, out _) == null)
			{
				return;
			}

			var record = GetOrCreate(identity);
			record.RestartRequired = restartRequired;
			DropIfEmpty(record);
			MarkDirty();
		}
	}

	/// <inheritdoc />
	public void SetLastUpdated(AppIdentity identity, DateTime whenUtc)
	{
		lock (_lock)
		{
			// Unlike the ignore and restart setters, this never drops the record, because a
			// timestamp counts as content.
			var record = GetOrCreate(identity);
			record.LastUpdated = whenUtc;
			MarkDirty();
		}
	}

	/// <inheritdoc />
	public void Forget(RememberedApp remembered)
	{
		lock (_lock)
		{
			Document.Apps.Remove(remembered);
			ForgetOwnership(remembered);
			// The change is applied before persistence; a failed write does not
			// resurrect the record (ADR-7).
			MarkDirty();
		}
	}

	/// <inheritdoc />
	public void ForgetAll()
	{
		lock (_lock)
		{
			Document.Apps.Clear();
			_owners.Clear();
			MarkDirty();
		}
	}

	/// <inheritdoc />
	public void Flush()
	{
		// Hands every queued write over to the scheduler; it does not take the lock, because the
		// write delegates take it themselves.
		_writeScheduler.Complete();
	}

	/// <summary>
	/// The in-memory document, loaded on first use. Must be called under _lock.
	/// </summary>
	private RememberedAppsDocument Document
	{
		// Reading this outside _lock could run Load twice or race the dirty bookkeeping.
		get => _document ?? (_document = Load());
	}

	/// <summary>
	/// Loads the document and performs the one-time migration and the boot-session
	/// handling. Must be called under _lock.
	/// </summary>
	private RememberedAppsDocument Load()
	{
		RememberedAppsDocument document;
		bool firstRun;

		try
		{
			var loaded = _persistence.Load();
			// A null from persistence means no file yet; only that first run may start the
			// migration.
			firstRun = loaded is null;
			document = loaded ?? new RememberedAppsDocument();
		}
		catch (Exception ex)
		{
			// A damaged store must not break the whole update check (ADR-7): the UI
			// opens with default values and the store runs read-only, so whatever is
			// set in this session cannot overwrite the evidence of qi.cfg.
			Trace.WriteLine($"*** RememberedAppStore: could not load remembered apps, running read-only for this session.\n{ex}");
			// Fresh state with the current boot time, and it is never persisted.
			_readOnly = true;
			return new RememberedAppsDocument { SystemBootTimeUtc = _bootSessionProvider.GetBootTimeUtc() };
		}

		if (firstRun && _migration != null)
		{
			// The migration fills the new document from the old settings and reports how many
			// entries it carried over.
			MigrationReport = _migration.MigrateInto(document);
			// The migration runs at most once; the marker it sets suffices from now on.
			document.SystemBootTimeUtc = null;
		}

		// This runs after the migration, so migrated restart flags are reset too when the recorded
		// boot belongs to an earlier session.
		ApplyBootSession(document);

		// An empty record only arises from editing the file by hand; it is not worth
		// keeping.
		document.Apps.RemoveAll(x => x.IsEmpty);

		// Settings that existed only in qi.cfg are only written back once the migration
		// has actually carried something over.
		if (MigrationReport?.Migrated > 0)
		{
			// MarkDirty reads Document; setting _document first keeps that read from calling Load
			// again.
			_document = document;
			MarkDirty();
		}

		return document;
	}

	/// <summary>
	/// Resets the "RestartRequired" switches when the document recorded an earlier
	/// session (ADR-7), then marks the current one. Must be called under _lock.
	/// </summary>
	private void ApplyBootSession(RememberedAppsDocument document)
	{
		var boot = _bootSessionProvider.GetBootTimeUtc();
		var recordedBoot = document.SystemBootTimeUtc;
		// Example: a boot recorded at 08:00 and a current boot at 08:04 count as the same session;
		// a current boot at 08:06 counts as new. With no recorded boot, nothing is reset.
		var newSession = recordedBoot != null && boot > recordedBoot.Value.Add(BootSessionTolerance);

		if (newSession)
		{
			foreach (var record in document.Apps)
			{
				// Prompting about a restart that may already have happened is useless
				// after another reboot.
				record.RestartRequired = false;
			}
		}

		document.SystemBootTimeUtc = boot;
	}

	/// <summary>
	/// Merges an observation into a matched record and returns its state. Must be called
	/// under _lock.
	/// </summary>
	private RememberedState Adopt(RememberedApp remembered, AppIdentity identity, MatchStrength strength)
	{
		// The observation's current name, keys and attributes are folded into the record, so later
		// matches follow renames.
		remembered.AbsorbObserved(identity, _utcNow());
		MarkDirty();
		return RememberedState.From(remembered, strength);
	}

	/// <summary>
	/// Returns the record for an install, creating one if there is none. Must be called
	/// under _lock.
	/// </summary>
	private RememberedApp GetOrCreate(AppIdentity identity)
	{
		var remembered = MatchOne(identity, out var strength);

		// A weak sole-candidate match that belongs to a different discriminator gets a new record
		// instead of taking over that install's state.
		if (remembered != null && !WouldOverwriteAnotherInstall(remembered, identity, strength))
		{
			remembered.AbsorbObserved(identity, _utcNow());
			return remembered;
		}

		var created = new RememberedApp
		{
			CreatedTimeUtc = _utcNow()
		};
		// One clock read sets the creation time and another the observation time, so the two
		// stamps can differ slightly.
		created.AbsorbObserved(identity, _utcNow());
		Document.Apps.Add(created);
		return created;
	}

	/// <summary>Finds the one unambiguous owner for one observed identity.
	/// Ownership was already decided when each record last absorbed an unambiguous
	/// observation, so later queries reuse that decision instead of re-evaluating a
	/// sole identity-bearing candidate today (ADR-9, ADR-10).</summary>
	private RememberedApp? MatchOne(AppIdentity identity, out MatchStrength strength)
	{
		var discriminator = identity.Discriminator;
		// The ownership hit counts only while the record is still in the document; a forgotten
		// record falls back to attribute matching.
		if (!string.IsNullOrWhiteSpace(discriminator) &&
			_owners.TryGetValue(discriminator!, out var owned) &&
			Document.Apps.Contains(owned))
		{
			strength = MatchStrength.Owned;
			return owned;
		}

		var (candidate, candidateStrength) = BestMatch(identity);
		// A best match that another install already owns is withheld, so this identity reports no
		// match instead of that install's state.
		if (candidate != null && IsHeldByAnotherInstall(candidate, discriminator))
		{
			strength = MatchStrength.None;
			return null;
		}

		strength = candidateStrength;
		return candidate;
	}

	/// <summary>
	/// A discriminator-bearing observation may not save state onto an existing record
	/// that is the only attributes-level candidate but belongs to another install
	/// (ADR-9). The new install gets its own record instead.
	/// </summary>
	private static bool WouldOverwriteAnotherInstall(RememberedApp remembered, AppIdentity identity, MatchStrength strength)
	{
		if (strength != MatchStrength.AttributesSoleCandidate)
		{
			return false;
		}

		var owner = remembered.Discriminator;
		return !string.IsNullOrWhiteSpace(owner) && !SameText(owner, identity.Discriminator);
	}

	/// <summary>Whether the record already names a different exact identity.</summary>
	private bool IsHeldByAnotherInstall(RememberedApp remembered, string? discriminator)
	{
		var owner = remembered.Discriminator;
		if (string.IsNullOrWhiteSpace(owner) || SameText(owner, discriminator))
		{
			return false;
		}

		// A record counts as held only while the ownership map still points its own discriminator
		// at this exact record instance.
		return _owners.TryGetValue(owner!, out var existing) && ReferenceEquals(existing, remembered);
	}

	/// <summary>
	/// The strongest (record, strength) pair for an identity; (null, None) when nothing
	/// matches. Must be called under _lock.
	/// </summary>
	private (RememberedApp? Record, MatchStrength Strength) BestMatch(AppIdentity identity)
	{
		var apps = Document.Apps;

		// Checks run strongest first: package family, registry key, package uid, exact attributes,
		// then the bare triple. Any one that is ambiguous falls through to the next weaker check.
		var record = Single(apps, x => SameText(x.PackageFamilyName, identity.PackageFamilyName), !string.IsNullOrWhiteSpace(identity.PackageFamilyName));
		if (record != null)
		{
			return (record, MatchStrength.PackageFamilyName);
		}

		record = Single(apps, x => SameText(x.RegistryKey, identity.RegistryKey), !string.IsNullOrWhiteSpace(identity.RegistryKey));
		if (record != null)
		{
			return (record, MatchStrength.RegistryKey);
		}

		record = Single(apps, x => x.PackageUid == identity.PackageUid, identity.PackageUid.HasValue);
		if (record != null)
		{
			return (record, MatchStrength.PackageUid);
		}

		// A full attributes match is decisive even when a discriminator is missing: a
		// legacy record may still not carry the identifier.
		record = Single(apps, x => AttributesMatchExactly(x, identity), enabled: true);
		if (record != null)
		{
			return (record, MatchStrength.AttributesExact);
		}

		// Sole candidate: the triple matches, but user, language and install type do
		// not. These attributes are not decisive (x86 may be preferred even on x64; a
		// per-user vs machine-wide install under the same name and version has no
		// reliable indicator), which is exactly why the result is weaker than any other
		// strength here (ADR-9).
		record = Single(apps, x => TripleMatches(x, identity), enabled: true);
		return record != null
			? (record, MatchStrength.AttributesSoleCandidate)
			: (null, MatchStrength.None);
	}

	private static bool Beats(
		(RememberedApp? Record, MatchStrength Strength) challenger,
		AppIdentity challengerIdentity,
		(RememberedApp? Record, MatchStrength Strength) incumbent,
		AppIdentity incumbentIdentity,
		RememberedApp record)
	{
		if (challenger.Strength != incumbent.Strength)
		{
			// This relies on the MatchStrength enum ordering its members by strength.
			return challenger.Strength > incumbent.Strength;
		}

		var owner = record.Discriminator;
		var challengerExact = SameText(challengerIdentity.Discriminator, owner);
		var incumbentExact = SameText(incumbentIdentity.Discriminator, owner);
		// On equal strength, only a challenger whose discriminator equals the record's own
		// displaces the incumbent; two exact matches leave the earlier one in place.
		return challengerExact && !incumbentExact;
	}

	/// <summary>
	/// The record for which exactly one candidate exists; null when there are none or
	/// ambiguous.
	/// </summary>
	private static RememberedApp? Single(List<RememberedApp> apps, Func<RememberedApp, bool> predicate, bool enabled)
	{
		// A disabled check, for example because the identity lacks that key, counts as no match,
		// so blank keys never match blank records.
		if (!enabled)
		{
			return null;
		}

		RememberedApp? found = null;
		foreach (var remembered in apps)
		{
			if (!predicate(remembered))
			{
				continue;
			}

			if (found != null)
			{
				// Two hits make the result ambiguous, and ambiguity is treated as no match.
				return null;
			}

			found = remembered;
		}

		return found;
	}

	private static bool AttributesMatchExactly(RememberedApp remembered, AppIdentity identity)
	{
		return TripleMatches(remembered, identity) &&
			remembered.Platform == identity.Platform &&
			remembered.Language == identity.Language &&
			remembered.IsCurrentUser == identity.IsCurrentUser &&
			remembered.IsMsi == identity.IsMsi;
	}

	/// <summary>
	/// Name, publisher and portability: the weakest attribute match there is (ADR-9).
	/// </summary>
	private static bool TripleMatches(RememberedApp remembered, AppIdentity identity)
	{
		return SameText(remembered.AppName, identity.AppName) &&
			SameText(remembered.Publisher, identity.Publisher) &&
			remembered.IsPortable == identity.IsPortable;
	}

	private static bool SameText(string? left, string? right)
	{
		var l = left?.Trim();
		var r = right?.Trim();
		// Values are trimmed and compared case-insensitively; null, empty and whitespace all count
		// as equal to each other.
		return string.IsNullOrEmpty(l) ? string.IsNullOrEmpty(r) : l.Equals(r, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Removes a record that no longer carries anything, so that setting and clearing the
	/// same ignore is a no-op rather than leaving an empty element behind.
	/// </summary>
	private void DropIfEmpty(RememberedApp remembered)
	{
		if (!remembered.IsEmpty)
		{
			return;
		}

		Document.Apps.Remove(remembered);
		ForgetOwnership(remembered);
	}

	private void ForgetOwnership(RememberedApp remembered)
	{
		// The keys are collected first, because removing them while enumerating the dictionary
		// would throw.
		var discriminators = _owners
			.Where(x => ReferenceEquals(x.Value, remembered))
			.Select(x => x.Key)
			.ToList();

		foreach (var discriminator in discriminators)
		{
			_owners.Remove(discriminator);
		}
	}

	/// <summary>
	/// Queues a write of the document. Must be called under _lock.
	/// </summary>
	private void MarkDirty()
	{
		// The scheduler writes a recoverable snapshot. A later change to the live
		// document must not be serialized together with -- and silently discarded
		// along with -- a write that is already failing (ADR-7: failure must
		// produce indeterminate local state, never a false negative).
		var document = Document;

		if (_readOnly)
		{
			// No file I/O at all: a second attempt could overwrite the qi.cfg evidence
			// the next session may still rely on.
			Trace.WriteLine("*** RememberedAppStore: change not persisted — store is read-only after a failed load.");
			return;
		}

		_writeScheduler.RequestWrite(() =>
		{
			RememberedAppsDocument snapshot;
			// The write can run on another thread, so the lock is taken again to copy a consistent
			// app list.
			lock (_lock)
			{
				snapshot = new RememberedAppsDocument
				{
					SchemaVersion = document.SchemaVersion,
					SystemBootTimeUtc = document.SystemBootTimeUtc,
					Apps = document.Apps.ToList()
				};
			}

			// Saving happens outside the lock, so slow I/O does not block resolves or setters.
			_persistence.Save(snapshot);
		});
	}
}
