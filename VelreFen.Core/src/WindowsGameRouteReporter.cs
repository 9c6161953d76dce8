/*
 * Watches the library's games running in this Windows session, attributes their DNS lookups and
 * outbound TCP/UDP destinations to one capture per game, and queues each finished capture as a
 * JSON report on disk under the account. RunAsync polls every two seconds: it rebuilds the
 * PID-to-capture map, keeps one ETW reader alive on a dedicated thread, and starts an upload only
 * after no game has been seen for the quiet period. The ETW callbacks and the polling loop share
 * _captures, _processOwners and _settings under _captureLock, and read _hasProcessOwners without
 * the lock as an early exit. Nothing is traced until Update supplies an account and a token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace VelreFen.Core;

public sealed partial class WindowsGameRouteReporter {
	/// <summary>
	/// Used both to enable the provider on the session and to filter dynamic events back down to
	/// it.
	/// </summary>
	private static readonly Guid DnsProvider =
		new("1c95126e-7eea-49a9-a3fe-a378b03ddb4d");

	private static readonly JsonSerializerOptions JsonOptions =
		new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Uploads wait until no game process has been seen for this long, so they never overlap play.
	/// </summary>
	private static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan UploadInterval = TimeSpan.FromSeconds(90);

	// Settable so tests can point the queue at a temporary folder.
	internal static string Outbox = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Callero", "game-route-reports");

	private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

	/// <summary>
	/// Processes with these file names never become owners, even when found as related or companion
	/// processes of a game.
	/// </summary>
	private static readonly HashSet<string> Browsers = new(PathComparer) {
		"chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe"
	};

	private CalleroApiClient api;
	private readonly object _captureLock = new();

	// Windows remains the authoritative machine/session scope for process ownership.
	private readonly uint? _windowsSessionId =
		ProcessTreeSnapshot.GetWindowsSessionId(Environment.ProcessId);
	/// <summary>
	/// One open capture per running game, keyed by the game's executable path.
	/// </summary>
	private readonly Dictionary<string, Capture> _captures = new(PathComparer);
	/// <summary>
	/// Maps a PID to its capture, executable name and creation time; it is rebuilt on every refresh
	/// and trimmed on process stop.
	/// </summary>
	private readonly Dictionary<int, ProcessOwner> _processOwners = [];
	/// <summary>
	/// Volatile so ETW callbacks can skip the lock entirely while no process is being watched.
	/// </summary>
	private volatile bool _hasProcessOwners;
	private Settings _settings = new(null, null, [], false);
	/// <summary>
	/// Holds the library array that the cached game index was built from; a new array reference
	/// triggers a rebuild.
	/// </summary>
	private TunnelApp[] _indexedLibrary = [];
	private Dictionary<string, TunnelApp> _games = new(PathComparer);
	private Dictionary<string, string[]> _companionPaths = new(PathComparer);
	private HashSet<string> _gameNames = new(PathComparer);
	private DateTimeOffset _lastGameSeen;
	/// <summary>
	/// Shared so RefreshProcessOwners and Update can cancel an in-flight upload when a game starts
	/// or the credentials change.
	/// </summary>
	private CancellationTokenSource? _upload;

	public WindowsGameRouteReporter(CalleroApiClient api) {
		this.api = api;
	}

	/// <summary>
	/// The settings record is replaced as a whole, never mutated, so RunAsync can read it without
	/// the lock and compare references.
	/// </summary>
	public void Update(string? account, string? token, TunnelApp[] library, bool allowUpload) {
		lock (_captureLock) {
			var previous = _settings;
			_settings = new(account, token, library, allowUpload);
			// A different account, or a missing token, drops open captures without saving them; a
			// token change alone for the same account keeps them.
			if (previous.Account != account || token is null) {
				_captures.Clear();
				_processOwners.Clear();
				_hasProcessOwners = false;
			}
			// Any credential change or withdrawn upload consent stops the current upload, because
			// it was started with the older settings.
			if (previous.Account != account || previous.Token != token || !allowUpload)
				_upload?.Cancel();
		}
	}

	public async Task RunAsync(CancellationToken stopping) {
		// Missing session identity is treated as no authority to read or expose a process.
		if (_windowsSessionId is null) return;

		Task? trace = null;
		CancellationTokenSource? traceCancellation = null;
		Task? uploadTask = null;
		// MinValue lets the first tick start the trace and the upload check at once.
		var nextTraceRestart = DateTimeOffset.MinValue;
		var nextUpload = DateTimeOffset.MinValue;
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));

		try {
			try {
				do {
					// Read Once instead of taking a mutex on every ETW packet event.
					var settings = Volatile.Read(ref _settings);
					var now = DateTimeOffset.UtcNow;
					if (settings is { Token: not null and var token, Account: not null and var account }) {
						// Passing true also saves and closes captures whose games are no longer
						// running.
						RefreshProcessOwners(now, true);
						if (settings.Library.Length != 0 &&
							(trace is null || trace.IsCompleted) && now >= nextTraceRestart) {
							traceCancellation?.Dispose();
							// A retry is required after Windows rejects a transient trace-session collision.
							traceCancellation = CancellationTokenSource.CreateLinkedTokenSource(stopping);
							var traceToken = traceCancellation.Token;
							// The trace reader waits inside ETW; keep it off ordinary thread-pool workers.
							trace = Task.Factory.StartNew(
								() => ReadTrace(traceToken),
								CancellationToken.None,
								TaskCreationOptions.LongRunning,
								TaskScheduler.Default);
							// A trace that ends early, for example because another reader holds
							// the session mutex, is retried no sooner than one minute after it was
							// started.
							nextTraceRestart = now.AddMinutes(1);
						}
						if ((uploadTask is null || uploadTask.IsCompleted) && now >= nextUpload) {
							lock (_captureLock) {
								// The reference check skips the upload if Update replaced the
								// settings after they were read at the top of this tick.
								if (ReferenceEquals(settings, _settings) && settings.AllowUpload &&
									_captures.Count == 0 && now - _lastGameSeen >= QuietPeriod) {
									_upload?.Dispose();
									_upload = CancellationTokenSource.CreateLinkedTokenSource(stopping);
									// The token ends the upload after twelve seconds, on shutdown,
									// or when _upload is cancelled elsewhere.
									_upload.CancelAfter(TimeSpan.FromSeconds(12));
									var uploadToken = _upload.Token;
									uploadTask = Task.Run(() => UploadOldestAsync(settings, now, uploadToken));
									nextUpload = now + UploadInterval;
								}
							}
						}
					} else if (traceCancellation is not null) {
						// Exit never publishes partial game captures.
						traceCancellation.Cancel();
						// Waiting for the reader thread before clearing the state lets a later
						// sign-in start a fresh trace on the next tick.
						if (trace is not null)
							await trace;
						traceCancellation.Dispose();
						traceCancellation = null;
						trace = null;
						// Resetting the gate restarts the trace immediately once an account and
						// token return.
						nextTraceRestart = DateTimeOffset.MinValue;
					}
				} while (await timer.WaitForNextTickAsync(stopping));
			} catch (OperationCanceledException) when (stopping.IsCancellationRequested) {
			}
		} finally {
			// Teardown runs in this order: stop and await the trace, await any upload, then save
			// every open capture for the current account to the outbox.
			traceCancellation?.Cancel();
			if (trace is not null)
				await trace;
			traceCancellation?.Dispose();
			if (uploadTask is not null)
				await uploadTask;

			lock (_captureLock) {
				_upload?.Dispose();
				_upload = null;
				var account = _settings.Account;
				if (account is not null)
					foreach (var capture in _captures.Values)
						SaveReport(account, capture, DateTimeOffset.UtcNow);
				_captures.Clear();
				_processOwners.Clear();
			}
		}
	}

	private void ReadTrace(CancellationToken stopping) {
		// The session and mutex names include the Windows session ID, so each session has its own
		// single reader.
		var sessionName = $"CalleroGameRoutes-{_windowsSessionId!.Value}";
		using var single = new Mutex(false, $@"Local\{sessionName}");
		try {
			// WaitOne(0) fails at once if another reader holds the mutex, and this attempt simply
			// ends. An AbandonedMutexException still grants ownership, so reading continues.
			if (!single.WaitOne(0)) return;
		} catch (AbandonedMutexException) {
		}
		try {
			using var session = new TraceEventSession(sessionName, TraceEventSessionOptions.Create);
			// Stopping the session is what makes source.Process return, so cancellation ends the
			// blocking read.
			using var stopRegistration = stopping.Register(() => {
				try {
					session.Stop(false);
				} catch (Exception error) {
					DiagnosticsLog.Warn("Game route tracing could not stop: " + error.GetType().Name);
				}
			});
			// Register runs the callback immediately if the token is already cancelled; this check
			// then avoids enabling providers on a stopped session.
			if (stopping.IsCancellationRequested) return;
			session.EnableKernelProvider(
				KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.NetworkTCPIP);
			session.EnableProvider(DnsProvider, TraceEventLevel.Informational);
			var source = session.Source;

			// A new process named like a game, or started by a watched process, triggers a refresh
			// right away so its first traffic is attributed. Ended games are finalized only by the
			// polling loop.
			source.Kernel.ProcessStart += e => {
				lock (_captureLock) {
					if (_gameNames.Contains(Path.GetFileName(e.ImageFileName)) ||
						_processOwners.ContainsKey(e.ParentID))
						RefreshProcessOwners(DateTimeOffset.UtcNow, false);
				}
			};
			source.Kernel.ProcessStop += e => {
				lock (_captureLock) {
					// The owner is removed only if the stop event is not older than the recorded
					// process, so a stale stop cannot evict a reused PID.
					if (TryResolveOwner(e, out _))
						_processOwners.Remove(e.ProcessID);
					_hasProcessOwners = _processOwners.Count > 0;
				}
			};

			// Connect events pass increment 0: they record a destination without counting it,
			// while each send adds one.
			source.Kernel.TcpIpConnect += e => ObserveIp(e, "tcp", 0);
			source.Kernel.TcpIpConnectIPV6 += e => ObserveIp(e, "tcp", 0);
			source.Kernel.TcpIpSend += e => ObserveIp(e, "tcp", 1);
			source.Kernel.TcpIpSendIPV6 += e => ObserveIp(e, "tcp", 1);
			source.Kernel.UdpIpSend += e => ObserveIp(e, "udp", 1);
			source.Kernel.UdpIpSendIPV6 += e => ObserveIp(e, "udp", 1);

			// The manifest ID keeps us off TraceLogging's payload reflection path.
			source.Dynamic.All += e => {
				// The lock-free owner check and the provider/ID filter come first, so unrelated
				// events never contend for the lock.
				if (!_hasProcessOwners || e.ProviderGuid != DnsProvider || (int)e.ID != 3008) return;
				lock (_captureLock) {
					if (!TryResolveOwner(e, out var owner)) return;
					var query = (e.PayloadByName("QueryName") as string)?.TrimEnd('.');
					// The query is kept only if, after its trailing dot is trimmed, it has at
					// least one dot, is not an IP literal and is a DNS host name. For example,
					// "example.com." becomes "example.com", while "printer" is dropped.
					if (string.IsNullOrWhiteSpace(query) || !query.Contains('.') ||
						IPAddress.TryParse(query, out _) ||
						Uri.CheckHostName(query) != UriHostNameType.Dns) return;
					string ascii;
					try {
						// The STD3 rules make invalid labels throw an ArgumentException, which
						// drops the query instead of storing an unnormalized name.
						ascii = new IdnMapping { UseStd3AsciiRules = true }
							.GetAscii(query).ToLowerInvariant();
					} catch (ArgumentException) {
						return;
					}
					// Queries longer than 253 characters, or ending in .local or .home.arpa, are
					// not reported.
					if (ascii.Length > 253 || ascii.EndsWith(".local", StringComparison.Ordinal) ||
						ascii.EndsWith(".home.arpa", StringComparison.Ordinal)) return;
					owner.Capture.Add(new GameRouteObservation(owner.Executable, "dns", ascii));
				}
			};
			if (!stopping.IsCancellationRequested)
				source.Process();
		} catch (Exception error) when (!stopping.IsCancellationRequested) {
			DiagnosticsLog.Warn("Game route tracing stopped: " + error.GetType().Name);
		} catch (Exception) when (stopping.IsCancellationRequested) {
		} finally {
			single.ReleaseMutex();
		}
	}

	/// <summary>
	/// Rebuilds the PID-to-capture map from a full process snapshot while holding the lock. The
	/// lock is reentrant, so the ProcessStart callback can call it while already holding
	/// _captureLock.
	/// </summary>
	private void RefreshProcessOwners(DateTimeOffset now, bool finalizeEnded) {
		lock (_captureLock) {
			// The game index is cached per library reference.
			if (_settings.Token is null || _settings.Account is null) return;
			if (!ReferenceEquals(_indexedLibrary, _settings.Library)) {
				_indexedLibrary = _settings.Library;
				_games = _indexedLibrary.Where(InstalledAppScanner.IsGameRouteReportTarget)
					.DistinctBy(game => game.Path, PathComparer).ToDictionary(game => game.Path, PathComparer);
				// File names are kept separately so ProcessStart can match on the image name
				// without knowing the full path.
				_gameNames = _games.Keys.Select(Path.GetFileName).ToHashSet(PathComparer);
				_companionPaths = new(PathComparer);
			}
			_processOwners.Clear();
			// With no games and no open captures there is nothing to attribute or finalize, so the
			// snapshot is skipped.
			if (_games.Count == 0 && _captures.Count == 0) {
				_hasProcessOwners = false;
				return;
			}
			var all = ProcessTreeSnapshot.Capture();
			if (all.Count == 0) {
				_hasProcessOwners = false;
				return;
			}
			// A game counts as active only if its exact executable path is indexed and it runs in
			// this reporter's Windows session.
			var active = all.Values.Where(p => p.ExecutablePath is { } path &&
				_games.ContainsKey(path) &&
				ProcessTreeSnapshot.GetWindowsSessionId(p.ProcessId) == _windowsSessionId)
				.GroupBy(p => p.ExecutablePath!, PathComparer).ToArray();
			if (active.Length != 0) {
				_lastGameSeen = now;
				// Any running game cancels an upload in flight and pushes back the quiet period.
				_upload?.Cancel();
			}
			var owners = new Dictionary<int, Capture?>();
			foreach (var group in active) {
				var game = _games[group.Key];
				if (!_captures.TryGetValue(game.Path, out var capture))
					_captures.Add(game.Path, capture = new(game, now));
				if (!_companionPaths.TryGetValue(game.Path, out var companionPaths))
					_companionPaths.Add(game.Path, companionPaths =
						InstalledAppScanner.GetRouteReportCompanionPaths(game).ToArray());
				// Related and companion processes are gathered for each game; companions may also
				// run in session 0.
				var related = RunningGameWatcher.ResolveRelatedProcesses(
					all, new HashSet<string>(PathComparer) { game.Path }, true, out _, false);
				var companions = all.Values.Where(p => p.ExecutablePath is { } path &&
					companionPaths.Contains(path, PathComparer) &&
					ProcessTreeSnapshot.GetWindowsSessionId(p.ProcessId) is { } session &&
					(session == 0 || session == _windowsSessionId));
				foreach (var process in related.Concat(companions)) {
					// A non-game process claimed by two different captures is marked null and
					// ignored. The game's own processes are assigned afterwards, so they always
					// keep their own capture.
					if (!_games.ContainsKey(process.ExecutablePath!) &&
						!owners.TryAdd(process.ProcessId, capture) && owners[process.ProcessId] != capture)
						owners[process.ProcessId] = null;
				}
				foreach (var process in group)
					owners[process.ProcessId] = capture;
			}
			foreach (var process in all.Values) {
				// A zero creation time would make TryResolveOwner accept every event, so such
				// processes are skipped.
				if (process.CreatedAt == 0 || process.ExecutablePath is not { } path ||
					!owners.TryGetValue(process.ProcessId, out var capture) || capture is null) continue;
				var executable = Path.GetFileName(path).ToLowerInvariant();
				if (executable.Length > 255 || !executable.EndsWith(".exe", StringComparison.Ordinal) ||
					Browsers.Contains(executable)) continue;
				_processOwners[process.ProcessId] = new(capture, executable, process.CreatedAt);
			}
			_hasProcessOwners = _processOwners.Count > 0;
			if (!finalizeEnded) return;

			var activePaths = active.Select(group => group.Key).ToHashSet(PathComparer);
			// The keys are copied with ToArray before the loop, because entries are removed while
			// iterating.
			foreach (var path in _captures.Keys.Where(path => !activePaths.Contains(path)).ToArray()) {
				SaveReport(_settings.Account!, _captures[path], now);
				_captures.Remove(path);
			}
		}
	}

	/// <summary>
	/// Compares the event time with the recorded creation time, both as UTC file times. An event
	/// stamped before the owner's creation came from an earlier process that used the same PID.
	/// </summary>
	private bool TryResolveOwner(TraceEvent e, out ProcessOwner owner) {
		// Reject stale snapshots when a PID is reused before the corresponding stop event.
		if (_processOwners.TryGetValue(e.ProcessID, out var candidate) &&
			e.TimeStamp.ToFileTimeUtc() >= candidate.CreatedAt) {
			owner = candidate;
			return true;
		}
		owner = null!;
		return false;
	}

	/// <summary>
	/// Callers hold no lock; _hasProcessOwners is checked first so busy network traffic is cheap
	/// when no game runs.
	/// </summary>
	private void ObserveIp(TraceEvent e, string protocol, int increment = 1) {
		if (!_hasProcessOwners) return;
		lock (_captureLock) {
			if (!TryResolveOwner(e, out var owner)) return;
			// Any other event type throws, so only the six subscribed TCP and UDP event classes
			// are expected here.
			IPAddress address = e switch {
				TcpIpConnectTraceData data => data.daddr,
				TcpIpV6ConnectTraceData data => data.daddr,
				TcpIpSendTraceData data => data.daddr,
				TcpIpV6SendTraceData data => data.daddr,
				UdpIpTraceData data => data.daddr,
				UpdIpV6TraceData data => data.daddr,
				_ => throw new ArgumentOutOfRangeException(nameof(e))
			};
			// Dual-stack listeners can appear as IPv4-mapped IPv6; report the comparable IPv4 route.
			if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
			// Only destinations that pass IsPublicDestination are recorded; local and reserved
			// ranges are ignored.
			if (IsPublicDestination(address))
				owner.Capture.Add(new(owner.Executable, protocol, address.ToString()), increment);
		}
	}

	internal static bool IsPublicDestination(IPAddress address) {
		var octets = address.GetAddressBytes();
		if (octets.Length == 16)
			return (octets[0] & 0xe0) == 0x20 &&
				!(octets[0] == 0x20 && octets[1] == 0x01 &&
					(octets[2] < 0x02 || octets[2] == 0x0d && octets[3] == 0xb8)) &&
				!(octets[0] == 0x20 && octets[1] == 0x02) &&
				!(octets[0] == 0x3f && (octets[1] & 0xf0) == 0xf0);
		return octets[0] is > 0 and < 224 and not (10 or 127) &&
			!(octets[0] == 100 && octets[1] is >= 64 and <= 127) &&
			!(octets[0] is 169 && octets[1] == 254) &&
			!(octets[0] == 172 && octets[1] is >= 16 and <= 31) &&
			!(octets[0] == 192 && (octets[1] == 168 || octets[1] == 0 &&
				octets[2] is 0 or 2)) && !(octets[0] == 198 && octets[1] is 18 or 19 ||
				octets[0] == 198 && octets[1] == 51 && octets[2] == 100) &&
			!(octets[0] == 203 && octets[1] == 0 && octets[2] == 113);
	}

	/// <summary>
	/// Each account gets its own folder, named by the lowercase hex SHA-256 of the account string,
	/// so the account text never appears in the path.
	/// </summary>
	private static string AccountOutbox(string account) => Path.Combine(Outbox, Hash(account));

	private static string Hash(string value) => Convert.ToHexStringLower(
		SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

	internal static void SaveReport(string account, Capture capture, DateTimeOffset ended) {
		if (capture.IsEmpty) return;
		var directory = AccountOutbox(account);
		var report = capture.ToReport(ended);
		// Ticks padded to 19 digits make file names sort in time order, which the pruning below
		// relies on.
		var path = Path.Combine(directory, ended.UtcTicks.ToString("D19") + "-" +
			report.ReportId.ToString("N") + ".json");
		try {
			Directory.CreateDirectory(directory);
			// The report is written to a .tmp file and then moved over the final name, so *.json
			// files are only ever complete.
			File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions));
			File.Move(path + ".tmp", path, true);
			// Only the 32 newest reports are kept per account; older ones are deleted.
			foreach (var old in Directory.EnumerateFiles(directory, "*.json")
				.OrderDescending().Skip(32)) File.Delete(old);
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
			DiagnosticsLog.Warn("Game route report could not be queued: " + error.GetType().Name);
		}
	}

	internal sealed class Capture(TunnelApp game, DateTimeOffset started) {
		private TunnelApp game = game;
		private DateTimeOffset started = started;
		/// <summary>
		/// Maps each distinct observation, with its default count, to how many times it was seen.
		/// </summary>
		private readonly Dictionary<GameRouteObservation, int> _counts = [];
		private int _dnsCount;
		private int _observationBytes;

		public bool IsEmpty => _counts.Count == 0;

		/// <summary>
		/// A repeated observation only increments its count, which stops growing at int.MaxValue.
		/// New observations are limited to 64 DNS entries and 64 other entries, and to 92160 bytes
		/// in total.
		/// </summary>
		public void Add(GameRouteObservation observation, int increment = 1) {
			if (_counts.TryGetValue(observation, out var count)) {
				if (increment != 0 && count < int.MaxValue)
					_counts[observation] = count + increment;
				return;
			}
			var dns = observation.Kind == "dns";
			if ((dns ? _dnsCount : _counts.Count - _dnsCount) >= 64)
				return;
			// Each entry's size is measured with Count set to int.MaxValue, its widest form, plus
			// one byte, so the final report stays within the budget whatever the counts become.
			var size = JsonSerializer.SerializeToUtf8Bytes(
				observation with { Count = int.MaxValue }, JsonOptions).Length + 1;
			if (_observationBytes + size > 92160) return;
			_counts.Add(observation, increment);
			_observationBytes += size;
			if (dns) _dnsCount++;
		}

		public WindowsGameRouteReport ToReport(DateTimeOffset ended) {
			var executable = Path.GetFileName(game.Path).ToLowerInvariant();
			var name = game.Name.Trim();
			var gameKey = game.PolicyKey?.ToLowerInvariant();
			// The policy key is used only if it is 1 to 160 ASCII letters, digits, '-', '.' or
			// '_'. Otherwise the key becomes "exe-" plus a hash of the executable and the
			// lowercased name, so a game keeps the same key across reports.
			if (string.IsNullOrWhiteSpace(gameKey) || gameKey.Length > 160 ||
				gameKey.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
				gameKey = "exe-" + Hash(executable + "\n" + name.ToLowerInvariant());
			// Names are cut to 160 characters, and an end time before the start is clamped to the
			// start.
			return new(Guid.NewGuid(), gameKey, name.Length <= 160 ? name : name[..160],
				executable, started, ended < started ? started : ended,
				_counts.Select(entry => entry.Key with { Count = entry.Value }).ToArray());
		}
	}

	internal sealed record Settings(string? Account, string? Token, TunnelApp[] Library, bool AllowUpload);
	private sealed record ProcessOwner(Capture Capture, string Executable, long CreatedAt);
}
