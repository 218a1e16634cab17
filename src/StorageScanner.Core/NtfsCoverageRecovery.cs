/*
 * Re-checks a finished scan tree with the standard per-item file APIs: it fills in files whose
 * metadata was never read, lists folders whose children were never listed, and adds any entries it
 * finds. Recover first queues every folder that needs listing or holds files that need reading.
 * Worker threads then drain that queue and may add newly found subfolders to it. After the workers
 * finish, a pass over the whole tree leaves one owner per hard-linked file, and a bottom-up pass
 * rebuilds folder totals, counts and coverage. NativeReader gives each worker thread its own chain
 * of open folder handles, reopened relative to the parent handle and checked at each level.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

using Microsoft.Win32.SafeHandles;

namespace StorageScanner.Core;

internal static class NtfsCoverageRecovery
{
	/// <summary>
	/// The task gets CancellationToken.None so it always starts; Recover watches the token itself
	/// and returns a partial result marked Cancelled instead of a cancelled task.
	/// </summary>
	internal static Task<ScanResult> RecoverAsync(ScanResult scan, IProgress<string>? phase, CancellationToken cancellation) =>
		Task.Run(() => Recover(scan, new NativeReader(), phase, cancellation), CancellationToken.None);

	/// <summary>
	/// maxWorkers of 0 means one worker per processor, capped at 16; any other value is clamped to
	/// 1..16. The reader is disposed here when it is disposable.
	/// </summary>
	internal static ScanResult Recover(ScanResult scan, IReader reader, IProgress<string>? phase, CancellationToken cancellation, int maxWorkers = 0)
	{
		using var _ = reader as IDisposable;
		// A scan that was already cancelled is returned unchanged.
		if (scan.Cancelled) return scan;
		var watch = Stopwatch.StartNew();
		// Kept so Recovery can report how many bytes were added: the final root total minus this
		// value.
		var oldAccounted = scan.Root.AllocatedBytes;
		var pending = new ConcurrentQueue<StorageNode>();
		// Ensures each folder is queued at most once, so no two workers ever process the same
		// folder and its Children list.
		var queued = new ConcurrentDictionary<StorageNode, byte>();
		// Allocation read during recovery for each hard-linked identity; when the link owners are
		// chosen, this value wins over the older fast-scan figure.
		var freshLinks = new ConcurrentDictionary<FileIdentity, long>();
		long outstanding = 0, metadataReads = 0, recovered = 0, enumerated = 0, discovered = 0, nextReport = 0;
		void Enqueue(StorageNode folder)
		{
			// outstanding is raised before the folder becomes visible in the queue. Otherwise a
			// worker could see zero while work still remained and quit early.
			if (!HandleOpenable(folder) || !queued.TryAdd(folder, 0)) return;
			Interlocked.Increment(ref outstanding);
			pending.Enqueue(folder);
		}
		void Progress()
		{
			var now = watch.ElapsedTicks;
			var due = Volatile.Read(ref nextReport);
			// Reports at most once every quarter second. The compare-exchange lets only one thread
			// claim each slot, so concurrent callers do not report twice.
			if (phase != null && now >= due && Interlocked.CompareExchange(ref nextReport, now + Stopwatch.Frequency / 4, due) == due) phase.Report($"Checking unaccounted items · {Volatile.Read(ref metadataReads):N0} metadata checks · {Volatile.Read(ref enumerated):N0} folders checked");
		}
		void Apply(StorageNode node, Metadata meta)
		{
			// Throws RecoveryException, an IOException, so the callers' catch filters record the
			// item as not covered and ClassifyFailure reads its kind.
			if (meta.Allocation < 0 || meta.Logical < 0 || ((meta.Attributes & FileAttributes.Directory) != 0) != node.IsFolder)
				throw new RecoveryException("Item type or allocation changed during recovery.", ScanWarningKind.StandardMissingOrChanged);
			if (node.Identity != default && node.Identity != meta.Identity)
				throw new RecoveryException("Item identity changed during recovery; rescan before collecting it.", ScanWarningKind.StandardMissingOrChanged);
			node.Identity = meta.Identity;
			node.LinkCount = meta.Links;
			node.ModifiedUtc = meta.ModifiedUtc;
			node.Attributes = meta.Attributes;
			node.ReparseTag = meta.ReparseTag;
			// The node's fields are already updated at this point, so a target found to be a link
			// or a non-cloud reparse point stays recorded with its new attributes.
			if (!HandleOpenable(node)) throw new RecoveryException("Link or unsupported reparse target was not read.", ScanWarningKind.UnsupportedReparse);
			if (!node.IsFolder)
			{
				node.AllocatedBytes = meta.Allocation;
				node.LogicalBytes = meta.Logical;
				// Folders never take their allocation from metadata; their totals come only from
				// the bottom-up pass at the end.
				if (meta.Links > 1) freshLinks[meta.Identity] = meta.Allocation;
			}
			// The Metadata flag is cleared only after every check has passed, so a failed read
			// leaves the item pending and counted as an issue.
			if (node.RecoveryNeeded.HasFlag(ScanRecoveryKind.Metadata))
			{
				node.RecoveryNeeded &= ~ScanRecoveryKind.Metadata;
				node.Warning = null;
				node.CoverageIssue = ScanWarningKind.None;
				node.AllocationKnown = true;
				if (!node.IsFolder) Interlocked.Increment(ref recovered);
			}
		}
		void ReadChild(IDirectory directory, StorageNode child)
		{
			if (cancellation.IsCancellationRequested) return;
			Interlocked.Increment(ref metadataReads);
			try { Apply(child, directory.ReadChild(child)); }
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
			{
				MarkNotCovered(child, "Standard metadata check could not read this item: " + exception.Message, ClassifyFailure(exception));
			}
			Progress();
		}
		// The directory handle is borrowed from the thread's chain, so disposing it here does not
		// close anything.
		void ProcessFolder(StorageNode folder)
		{
			using var directory = reader.Open(folder, scan.Root);
			Apply(folder, directory.ReadSelf());
			foreach (var child in folder.Children)
			{
				if (cancellation.IsCancellationRequested) return;
				if (!child.IsFolder && child.RecoveryNeeded.HasFlag(ScanRecoveryKind.Metadata) && HandleOpenable(child))
					ReadChild(directory, child);
			}
			// Folders that were queued only for their unread files stop here, without being
			// listed.
			if (!folder.RecoveryNeeded.HasFlag(ScanRecoveryKind.Children) || cancellation.IsCancellationRequested) return;
			// Names are compared ordinally, so a fast-scan entry that differs only in letter case
			// counts as a new entry.
			var existing = new HashSet<string>(folder.Children.Select(n => n.Name), StringComparer.Ordinal);
			Interlocked.Increment(ref enumerated);
			void Enumerated(NativeFiles.FindData data)
			{
				if (cancellation.IsCancellationRequested || data.Name is "." or ".." || existing.Contains(data.Name)) return;
				// An empty name, or one with a separator, colon or NUL, could not be opened as a
				// single relative component. The IOException ends the listing, and the worker
				// marks the whole folder as not covered.
				if (string.IsNullOrEmpty(data.Name) || data.Name.AsSpan().IndexOfAny(InvalidNameCharacters) >= 0) throw new IOException("Invalid directory entry during recovery.");
				existing.Add(data.Name);
				var child = new StorageNode
				{
					Name = data.Name,
					Parent = folder,
					IsFolder = (data.Attributes & (uint)FileAttributes.Directory) != 0,
					Attributes = (FileAttributes)data.Attributes,
					LogicalBytes = data.Size,
					AllocationKnown = false,
					RecoveryNeeded = ScanRecoveryKind.Metadata
				};
				folder.Children.Add(child);
				if (!child.IsFolder) Interlocked.Increment(ref discovered);
				ReadChild(directory, child);
				// A new subfolder is queued only when its own metadata read worked. Otherwise it
				// keeps its warning and is not listed.
				if (child.IsFolder && child.AllocationKnown && HandleOpenable(child))
				{
					child.RecoveryNeeded |= ScanRecoveryKind.Children;
					Enqueue(child);
				}
			}
			directory.Enumerate(Enumerated, cancellation);
			if (cancellation.IsCancellationRequested) return;
			// Children is cleared only after a full, uncancelled listing, so a cancelled folder
			// still counts as an issue.
			folder.RecoveryNeeded &= ~ScanRecoveryKind.Children;
			// Compares against the modification time read at the start of ProcessFolder. A change
			// means entries may have been added or removed while the listing ran.
			if (directory.ReadSelf().ModifiedUtc != folder.ModifiedUtc)
				MarkNotCovered(folder, "This folder changed during the standard check. Coverage is provisional.", ScanWarningKind.StandardDirectoryChanged);
			Progress();
		}
		foreach (var node in scan.Root.Descendants())
		{
			if (!node.IsFolder || !HandleOpenable(node)) continue;
			var mustEnumerate = node.RecoveryNeeded.HasFlag(ScanRecoveryKind.Children) ||
				node.Children.Any(child => !child.IsFolder && HandleOpenable(child) && child.RecoveryNeeded.HasFlag(ScanRecoveryKind.Metadata));
			if (mustEnumerate) Enqueue(node);
		}
		// With nothing to do, the scan is returned unchanged, and counts and Recovery stay as they
		// were.
		if (pending.IsEmpty) return scan;
		phase?.Report("Checking unaccounted items with the standard scanner…");
		var workerCount = maxWorkers == 0 ? Math.Clamp(Environment.ProcessorCount, 1, 16) : Math.Clamp(maxWorkers, 1, 16);
		void Worker()
		{
			while (!cancellation.IsCancellationRequested && Interlocked.Read(ref outstanding) > 0)
			{
				// An empty queue with work outstanding means another worker may still add
				// subfolders, so this one waits briefly instead of exiting.
				if (!pending.TryDequeue(out var folder)) { Thread.Sleep(1); continue; }
				try { ProcessFolder(folder); }
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception) { MarkNotCovered(folder, "Standard folder check could not finish: " + exception.Message, ClassifyFailure(exception)); }
				catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
				finally { Interlocked.Decrement(ref outstanding); }
			}
		}
		Task.WaitAll(Enumerable.Range(0, workerCount).Select(_ => Task.Run(Worker)).ToArray());
		// Only identities that at least one known file reports as linked take part. Each gets a
		// single owner, which keeps the allocation, while every other path is zeroed and marked as
		// a duplicate.
		var linkOwners = new Dictionary<FileIdentity, (StorageNode? Node, long Allocation)>();
		foreach (var node in scan.Root.Descendants())
			if (!node.IsFolder && node.AllocationKnown && node.LinkCount > 1) linkOwners.TryAdd(node.Identity, (null, 0));
		foreach (var node in scan.Root.Descendants())
			if (!node.IsFolder && node.AllocationKnown && linkOwners.TryGetValue(node.Identity, out var state))
			{
				var allocation = freshLinks.TryGetValue(node.Identity, out var fresh) ? fresh : node.AllocatedBytes;
				if (state.Node is not null)
				{
					// A freshly read size is used as it is. Otherwise the largest size seen among
					// the links is kept.
					allocation = freshLinks.ContainsKey(node.Identity) ? allocation : Math.Max(allocation, state.Allocation);
					// The owner is the path that sorts first, ignoring case. For example, if
					// "D:\b\f" is seen first and "D:\a\f" later, "D:\b\f" is zeroed and "D:\a\f"
					// takes over the allocation.
					if (string.Compare(node.Path, state.Node.Path, StringComparison.OrdinalIgnoreCase) < 0)
					{
						state.Node.AllocatedBytes = 0;
						state.Node.IsLinkDuplicate = true;
					}
					else
					{
						node.AllocatedBytes = 0;
						node.IsLinkDuplicate = true;
						state.Node.AllocatedBytes = allocation;
						linkOwners[node.Identity] = (state.Node, allocation);
						continue;
					}
				}
				node.IsLinkDuplicate = false;
				node.AllocatedBytes = allocation;
				linkOwners[node.Identity] = (node, allocation);
			}
		long files = 0, folders = 0; int issues = 0; var errors = new List<string>();
		if (cancellation.IsCancellationRequested)
		{
			scan.Root.AllocationKnown = false;
			scan.Root.Warning ??= "Standard coverage check cancelled. Fast-scan results and completed checks were retained.";
			scan.Root.CoverageIssue = ScanWarningKind.Cancelled;
		}
		var collector = new ScanCoverage.Collector();
		// Iterative post-order: a node is pushed again with Done set before its children are
		// pushed, so its totals are added up only after all of its children are done.
		var collectStack = new Stack<(StorageNode Node, bool Done)>();
		collectStack.Push((scan.Root, false));
		while (collectStack.TryPop(out var collectState))
		{
			var node = collectState.Node;
			if (!collectState.Done)
			{
			collector.Add(node);
			// Each item with a warning or pending recovery counts as one issue, but no more than
			// 200 messages are kept.
			if (node.Warning != null || node.RecoveryNeeded != ScanRecoveryKind.None) { issues++; if (errors.Count < 200) errors.Add(node.Warning ?? "Some items were not checked before cancellation."); }
			if (!node.IsFolder) { files++; continue; }
			if (node != scan.Root) folders++;
			collectStack.Push((node, true));
			foreach (var child in node.Children) { collectStack.Push((child, false)); }
			continue;
			}
			// A folder is known only if it has no warning and no pending recovery and every child
			// is known. On cancellation the root's warning therefore makes the root unknown.
			long allocation = 0, logical = 0; var known = node.Warning == null && node.RecoveryNeeded == ScanRecoveryKind.None;
			node.ContainsCloudMetadata = false;
			// Checked arithmetic makes a total that overflows throw OverflowException instead of
			// wrapping.
			foreach (var child in node.Children) { allocation = checked(allocation + child.AllocatedBytes); logical = checked(logical + child.LogicalBytes); known &= child.AllocationKnown; node.ContainsCloudMetadata |= child.CloudMetadata || child.ContainsCloudMetadata; }
			node.AllocatedBytes = allocation; node.LogicalBytes = logical; node.AllocationKnown = known;
		}
		// Elapsed adds recovery time to the original scan time. The coverage catalog from the
		// earlier scan is passed on to the new collector.
		return scan with { Files = files, Folders = folders, Issues = issues, Errors = errors, Cancelled = cancellation.IsCancellationRequested, CompletedUtc = DateTime.UtcNow, Elapsed = scan.Elapsed + watch.Elapsed, Recovery = new(metadataReads, recovered, enumerated, discovered, scan.Root.AllocatedBytes - oldAccounted, watch.Elapsed), Coverage = collector.Finish(scan.Coverage?.Catalog) };
	}

	internal static readonly SearchValues<char> InvalidNameCharacters = SearchValues.Create("\\/:\0");

	/// <summary>
	/// Excludes filesystem links and any reparse point except cloud placeholders, so recovery never
	/// reads through to a link's target.
	/// </summary>
	internal static bool HandleOpenable(StorageNode node) => !node.IsFileSystemLink &&
		((node.Attributes & FileAttributes.ReparsePoint) == 0 || NativeFiles.IsCloudTag(node.ReparseTag));

	internal static void MarkNotCovered(StorageNode node, string reason, ScanWarningKind kind = ScanWarningKind.StandardMetadataFailure)
	{
		node.AllocationKnown = false; node.Warning = reason; node.CoverageIssue = kind;
	}

	/// <summary>
	/// RecoveryException must be matched first, because it is also an IOException. Win32 code 5
	/// maps to access denied, and codes 2, 3 and 1168 map to missing or changed.
	/// </summary>
	internal static ScanWarningKind ClassifyFailure(Exception exception) => exception switch
	{
		RecoveryException recovery => recovery.Kind,
		UnauthorizedAccessException => ScanWarningKind.StandardAccessDenied,
		Win32Exception { NativeErrorCode: 5 } => ScanWarningKind.StandardAccessDenied,
		Win32Exception { NativeErrorCode: 2 or 3 or 1168 } => ScanWarningKind.StandardMissingOrChanged,
		FileNotFoundException or DirectoryNotFoundException => ScanWarningKind.StandardMissingOrChanged,
		_ => ScanWarningKind.StandardMetadataFailure
	};

	internal interface IReader { IDirectory Open(StorageNode folder, StorageNode root); }
	internal interface IDirectory : IDisposable
	{
		Metadata ReadSelf();
		Metadata ReadChild(StorageNode child);
		/// <summary>
		/// Calls visit for each raw directory entry, including "." and "..", which the caller
		/// skips.
		/// </summary>
		void Enumerate(Action<NativeFiles.FindData> visit, CancellationToken cancellation);
	}
	internal readonly record struct Metadata(FileIdentity Identity, uint Links, DateTime ModifiedUtc, FileAttributes Attributes, uint ReparseTag, long Allocation, long Logical);
	/// <summary>
	/// Derived from IOException so that the existing I/O catch filters also catch it and
	/// ClassifyFailure can read its kind.
	/// </summary>
	private sealed class RecoveryException(string message, ScanWarningKind kind) : IOException(message) { internal ScanWarningKind Kind { get; } = kind; }

	internal sealed class NativeReader : IReader, IDisposable
	{
		/// <summary>
		/// trackAllValues lets Dispose reach the chain created on each worker thread.
		/// </summary>
		private readonly ThreadLocal<DirectoryChain> chains = new(() => new(), trackAllValues: true);
		public IDirectory Open(StorageNode folder, StorageNode root) =>
			new NativeRecoveryDirectory(folder, root, chains.Value!);
		public void Dispose() { foreach (var chain in chains.Values) chain.Dispose(); chains.Dispose(); }
	}

	private sealed class DirectoryChain : IDisposable
	{
		private readonly List<(StorageNode Node, SafeFileHandle Handle)> opened = [];
		/// <summary>
		/// Returns the handle of folder, reusing the open handles shared with the last folder
		/// opened on this thread. For example, with [root, A, B] open and [root, A, C] wanted, B is
		/// closed and C is opened relative to A. Every newly opened level is checked, and so is the
		/// leaf again.
		/// </summary>
		internal SafeFileHandle Open(StorageNode folder, StorageNode root)
		{
			var path = new Stack<StorageNode>();
			// Walks parent links up to root. A node whose chain ends without reaching root throws.
			for (var node = folder; ; node = node.Parent ?? throw new IOException("Recovery folder escaped its scan root."))
			{
				path.Push(node);
				if (node == root) break;
			}
			// A Stack's ToArray lists items in pop order, so index 0 is root and the last index is
			// folder.
			var wanted = path.ToArray();
			var stable = 0;
			while (stable < opened.Count && stable < wanted.Length && opened[stable].Node == wanted[stable]) stable++;
			// Deeper handles are closed first, so a parent is never closed while a child taken
			// from it is still listed.
			while (opened.Count > stable)
			{
				opened[^1].Handle.Dispose();
				opened.RemoveAt(opened.Count - 1);
			}
			for (var depth = stable; depth < wanted.Length; depth++)
			{
				var node = wanted[depth];
				var handle = depth == 0 ? NativeDirectory.OpenRoot(root.Path) : NativeDirectory.OpenRelative(opened[^1].Handle, node.Name, true);
				// A handle that fails the check is closed here, because it never enters opened and
				// Dispose would not see it.
				try { NativeRecoveryDirectory.Verify(node, NativeRecoveryDirectory.Read(handle, node.Path, true)); }
				catch { handle.Dispose(); throw; }
				opened.Add((node, handle));
			}
			var leaf = opened[^1].Handle;
			NativeRecoveryDirectory.Verify(folder, NativeRecoveryDirectory.Read(leaf, folder.Path, true));
			return leaf;
		}
		public void Dispose() { foreach (var (_, handle) in opened) handle.Dispose(); opened.Clear(); }
	}

	private sealed class NativeRecoveryDirectory : IDirectory
	{
		private readonly SafeFileHandle handle;
		private readonly string path;
		internal NativeRecoveryDirectory(StorageNode folder, StorageNode root, DirectoryChain chain)
		{
			path = folder.Path;
			handle = chain.Open(folder, root);
		}
		internal static Metadata Read(SafeFileHandle file, string path, bool folder, SafeFileHandle? parent = null, string? name = null)
		{
			var (info, allocation, logical) = NativeFiles.ReadMetadata(file, path, folder, parent, name);
			return new(info.Identity, info.Links, info.ModifiedUtc, (FileAttributes)info.Attributes, NativeFiles.ReadReparseTag(file.DangerousGetHandle(), info.Attributes), allocation, logical);
		}
		internal static void Verify(StorageNode expected, Metadata actual)
		{
			// A stored identity of default means the item was never identified, so any identity is
			// accepted.
			if (expected.Identity != default && expected.Identity != actual.Identity)
				throw new RecoveryException("Folder identity changed during recovery.", ScanWarningKind.StandardMissingOrChanged);
			if ((actual.Attributes & FileAttributes.ReparsePoint) != 0 && !NativeFiles.IsCloudTag(actual.ReparseTag))
				throw new RecoveryException("Recovery does not follow filesystem-link targets.", ScanWarningKind.UnsupportedReparse);
		}
		public Metadata ReadSelf() => Read(handle, path, true);
		public Metadata ReadChild(StorageNode child) { var (info, allocation, logical, tag) = NativeFiles.ReadRelativeMetadataWithTag(handle, child.Name, child.IsFolder); return new(info.Identity, info.Links, info.ModifiedUtc, (FileAttributes)info.Attributes, tag, allocation, logical); }
		public void Enumerate(Action<NativeFiles.FindData> visit, CancellationToken cancellation) => NativeDirectory.Enumerate(handle, visit, cancellation);
		/// <summary>
		/// Does nothing because the handle belongs to the DirectoryChain, which closes it when the
		/// chain moves or when NativeReader is disposed.
		/// </summary>
		public void Dispose() { }
	}
}
