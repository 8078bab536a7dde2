/*
 * Collects per-process file write activity from the Windows kernel trace session and hands it out
 * on request. Start stops any earlier run and waits for its listener thread. It then fills a
 * file-key-to-name map from a short rundown session and starts a background thread whose blocking
 * event loop routes disk and file write events into a shared activity list and index. File-system
 * control events that carry a name later fill in names and process details for keys already
 * written. GetDetails and Stop read or reset that shared state under one lock, and Stop also
 * disposes the session, which ends the listener loop.
 */
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;

namespace norvaDex.Collector
{
    [SupportedOSPlatform("windows")]
    public class Collector : ICollector
    {
        /// <summary>
        /// Consulted only when FilterSystemRegistryMftEtc is set, before any lock is taken.
        /// </summary>
        private readonly IProcessFileActivityFilterer _processFileActivityFilterer;
        /// <summary>
        /// Activities handed out by GetDetails. GetDetails replaces this list with a new one rather
        /// than clearing it, so arrays already returned are unaffected.
        /// </summary>
        private List<ProcessFileActivityDetail> _processFileActivities = new List<ProcessFileActivityDetail>();
        /// <summary>
        /// Keyed by (file name, process name) so repeated writes add to one entry. Its values are
        /// the same objects held in the activity list, so an update through the index shows up in
        /// the list too.
        /// </summary>
        private Dictionary<Tuple<string, string>, ProcessFileActivityDetail> _indexedFileActivities = new();
        /// <summary>
        /// Default settings until Start supplies the caller's config.
        /// </summary>
        private CollectorConfig _collectorConfig = new CollectorConfig();
        /// <summary>
        /// Guards the activity list, the index and the rename set across the listener thread and
        /// callers. Stop also clears the name map under it.
        /// </summary>
        private object _syncRoot = new object();
        private readonly ILogger<Collector> _logger;
        /// <summary>
        /// Set by the listener thread and disposed by Stop from whichever thread calls it.
        /// </summary>
        private TraceEventSession _session;
        /// <summary>
        /// Maps kernel file keys to names from the rundown in FillFileNameByKeyDictionary.
        /// HandleDiskIOWrite reads it when an event has no file name.
        /// </summary>
        private Dictionary<ulong, string> _fileNames = new Dictionary<ulong, string>();
        /// <summary>
        /// Keys of files that have been written; file-system control events are acted on only for
        /// these.
        /// </summary>
        private HashSet<ulong> _fileKeysToTrackRename = new();
        /// <summary>
        /// Fixed at construction; it decides the extra FileIO keywords and whether FileIOWrite
        /// events are handled.
        /// </summary>
        private readonly bool _profileManagementDetected;
        private Thread _listenerThread;

        public Collector(IProcessFileActivityFilterer processFileActivityFilterer, ILogger<Collector> logger)
        {
            _processFileActivityFilterer = processFileActivityFilterer;
            _logger = logger;
            // The non-short-circuit | makes both checks run, so both drivers always get a trace
            // line.
            _profileManagementDetected = DriverChecker.IsDriverRunning("frxsvc") | DriverChecker.IsDriverRunning("UPMACTION");
            System.Diagnostics.Trace.WriteLine($"Profile management detected {_profileManagementDetected}");
        }

        public IEnumerable<ProcessFileActivityDetail> GetDetails()
        {
            lock (_syncRoot)
            {
                // In clean mode all history and rename tracking are handed over and reset.
                // Otherwise only activities newer than IntervalMin minutes are kept, and rename
                // tracking and the index are rebuilt from them, so later writes can add to entries
                // that were already returned, and those to a trimmed entry start a new one.
                if (_collectorConfig.CleanHistoryAfterEachRequest)
                {
                    // Snapshots the list before swapping in a fresh one, so the caller owns
                    // entries the collector no longer references.
                    var processFileActivitiesEnreached = _processFileActivities.ToArray();
                    _processFileActivities = new List<ProcessFileActivityDetail>();
                    _fileKeysToTrackRename = new HashSet<ulong>();
                    _indexedFileActivities = new();
                    return processFileActivitiesEnreached;
                }
                else
                {
                    // Timestamps are stored in UTC, matching UtcNow. For example, with IntervalMin
                    // 5 and a request at 10:06 UTC, an entry last stamped 10:00:30 is dropped and
                    // one stamped 10:01:30 is kept.
                    var processFileActivitiesEnreached = _processFileActivities
                        .Where(x => x.Timestamp > DateTime.UtcNow.AddMinutes(-1 * _collectorConfig.IntervalMin))
                        .ToList();
                    _processFileActivities = processFileActivitiesEnreached;
                    // Reference equality keeps an index entry only when that exact object survived
                    // trimming, whatever equality the detail type defines.
                    var keptActivities = processFileActivitiesEnreached.ToHashSet(ReferenceEqualityComparer.Instance);
                    _indexedFileActivities = _indexedFileActivities.Where(x => keptActivities.Contains(x.Value)).ToDictionary();
                    // Control events for keys whose entries were all trimmed are ignored from now
                    // on.
                    _fileKeysToTrackRename = new HashSet<ulong>(_processFileActivities.Select(x => x.FileKey).Distinct());
                    return _processFileActivities.ToArray();
                }
            }
        }

        public void Start(CollectorConfig collectorConfig)
        {
            Stop();
            // The old listener ends before the new one starts, so its own Stop can't reach the new
            // session or data. Stop runs again if it had not opened its session yet.
            while (_listenerThread?.Join(100) == false)
            {
                Stop();
            }
            _collectorConfig = collectorConfig;
            _logger.LogInformation("Starting collector.");
            // Runs on the caller's thread and blocks for about two seconds before the listener
            // starts. It refills the name map that Stop just cleared.
            FillFileNameByKeyDictionary();
            // A background thread does not keep the process alive on exit.
            _listenerThread = new Thread(StartListeningAsync) { IsBackground = true };
            _listenerThread.Start();
        }

        /// <summary>
        /// Attaches to the kernel session with the same keywords the listener uses, and records
        /// file-key-to-name pairs from FileIO rundown events until a two-second timer stops it.
        /// </summary>
        private void FillFileNameByKeyDictionary()
        {
            _logger.LogInformation("Start fill file names dictionary.");
            using (var session = new TraceEventSession(KernelTraceEventParser.KernelSessionName,
                       TraceEventSessionOptions.Attach))
            {
                var keywords = KernelTraceEventParser.Keywords.DiskIO | KernelTraceEventParser.Keywords.DiskFileIO;
                if (_profileManagementDetected )
                {
                    keywords |= KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.FileIOInit;
                }
                session.EnableKernelProvider(keywords);

                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Stopping the session makes Process below return, so this token bounds how long
                // the method blocks.
                cts.Token.Register(() => session.Stop(false));
                // Later rundown events for the same key overwrite earlier names.
                session.Source.Kernel.FileIOFileRundown += data => _fileNames[data.FileKey] = data.FileName;
                session.Source.Process();
            }

            _logger.LogInformation($"Finish fill file names dictionary. FSlogix is {_profileManagementDetected}");
        }

        /// <summary>
        /// Thread body despite its name: it blocks in Process for the whole run.
        /// </summary>
        private void StartListeningAsync()
        {
            try
            {
                // Stored in the field as well so Stop on another thread can dispose it and end
                // Process. The using disposes it when the loop ends here.
                using var session = _session = new TraceEventSession(KernelTraceEventParser.KernelSessionName, TraceEventSessionOptions.Attach);
                _logger.LogInformation("Starting ETW session.");
                var keywords = KernelTraceEventParser.Keywords.DiskIO | KernelTraceEventParser.Keywords.DiskFileIO;
                if (_profileManagementDetected)
                {
                    keywords |= KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.FileIOInit;
                }
                _session.EnableKernelProvider(keywords);
                _logger.LogInformation($"Enabling DiskIO and DiskFileIO provider. FSlogix {_profileManagementDetected} ");
                _session.Source.Kernel.DiskIOWrite += Kernel_DiskIOWrite;
                _session.Source.Kernel.FileIOFSControl += Kernel_FileIOFSControl;
                if (_profileManagementDetected)
                {
                    _session.Source.Kernel.FileIOWrite += Kernel_FileIOWrite;
                }
                // Blocks, dispatching events to the handlers above, until the session is stopped
                // or disposed.
                _session.Source.Process();
                _logger.LogInformation("Stopping ETW session.");
                
            }
            catch (Exception ex)
            {
                // Attach or enable failures land here too, so a failed start is only logged.
                _logger.LogError($"Failed to start ETW session. Error:{ex}");
            }
            finally
            {
                // However the loop ends, the session is released and all collected data is
                // cleared.
                Stop();
            }
        }

        private void Kernel_FileIOFSControl(FileIOInfoTraceData data)
        {
            try
            {
                if (!String.IsNullOrEmpty(data.FileName))
                {
                    lock (_syncRoot)
                    {
                        // Only keys seen in an earlier write are updated, and the check and update
                        // share one lock with the write handlers.
                        if (_fileKeysToTrackRename.Contains(data.FileKey))
                        {
                            UpdateActivitiesForTemporaryFilesAfterRename(data);
                        }
                    }

                }
                _logger.LogDebug($"Kernel_FileIOFSControl FileKey:{data.FileKey} FileName:{data.FileName}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to handle Kernel_FileIOFSControl. Exception:{ex}, Stacktrace:{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Some application (FSlogix) create temporary files. For such files there is only write info,
        /// file name and process name is missing. When file is rename these info is stored in a different event.
        /// In order to improve process name and file name info event renames is handle 
        /// </summary>
        private void UpdateActivitiesForTemporaryFilesAfterRename(FileIOInfoTraceData data)
        {
            // The newest entry for the key supplies the process name and id.
            var lastActivity = _processFileActivities
                .Where(x => x.FileKey == data.FileKey)
                .OrderByDescending(x => x.Timestamp)
                .FirstOrDefault();

            if (lastActivity != null)
            {
                _processFileActivities
                    .Where(x => x.FileKey == data.FileKey)
                    .ToList()
                    .ForEach(x =>
                    {
                        // Every entry for the key gets the event's name (or "*") and the newest
                        // process. For example, entries for key K from process A at 10:00 and B at
                        // 10:01 both end up as B.
                        x.FileName = _collectorConfig.HideFileName ? "*" : data.FileName;
                        x.ProcessName = lastActivity.ProcessName;
                        x.ProcessId = lastActivity.ProcessId;
                    });
            }
        }

        /// <summary>
        /// Subscribed only when profile management was detected. Unlike disk writes, these always
        /// aggregate through the index, whatever the clean mode is.
        /// </summary>
        private void Kernel_FileIOWrite(FileIOReadWriteTraceData data)
        {
            try
            {
                if (string.IsNullOrEmpty(data.FileName))
                {
                    return;
                }

                if (_collectorConfig.FilterSystemRegistryMftEtc && _processFileActivityFilterer.ShouldBeFilteredOut(data.ProcessName, data.FileName))
                {
                    return;
                }

                _logger.LogDebug($"FileIOWrite: Timestamp: {data.TimeStamp}, ProcessId: {data.ProcessID}, FileKey: {data.FileKey}, ProcessName: {data.ProcessName}, FileName: {data.FileName}, TransferSize: {data.IoSize}");

                lock (_syncRoot)
                {

                    // The index uses the real file name even when names are hidden, so hidden
                    // entries still aggregate per file.
                    var index = Tuple.Create(data.FileName, data.ProcessName);

                    if (_indexedFileActivities.TryGetValue(index, out var processFileActivityDetail))
                    {
                        // For example, writes of 4096 then 8192 bytes by one process to one file
                        // give a single entry of 12288 with the second write's timestamp.
                        processFileActivityDetail.TransferSize += (ulong)data.IoSize;
                        processFileActivityDetail.Timestamp = data.TimeStamp.ToUniversalTime();
                    }
                    else
                    {
                        var activity = new ProcessFileActivityDetail
                        {
                            FileName = _collectorConfig.HideFileName ? "*" : data.FileName,
                            FileKey = data.FileKey,
                            ProcessId = data.ProcessID,
                            ProcessName = data.ProcessName,
                            Timestamp = data.TimeStamp.ToUniversalTime(),
                            TransferSize = (ulong)data.IoSize
                        };

                        _processFileActivities.Add(activity);
                        _indexedFileActivities[index] = activity;
                    }
                    // Lets a later control event for this key rename and re-attribute the entry.
                    _fileKeysToTrackRename.Add(data.FileKey);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to handle FileIOWrite. Exception: {ex}, Stacktrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Keeps handler exceptions from reaching the trace event loop.
        /// </summary>
        private void Kernel_DiskIOWrite(DiskIOTraceData data)
        {
            try
            {
                HandleDiskIOWrite(data);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to handle Kernel_DiskIOWrite. Exception:{ex}, Stacktrace:{ex.StackTrace}");
            }
        }

        private void HandleDiskIOWrite(DiskIOTraceData data)
        {
            string? fileName = data.FileName;
            // The event's own name wins; otherwise the rundown map is tried, and the write is
            // skipped when neither has a name.
            if (string.IsNullOrEmpty(fileName) && !_fileNames.TryGetValue(data.FileKey, out fileName))
            {
                return;
            }


            if (_collectorConfig.FilterSystemRegistryMftEtc &&
                _processFileActivityFilterer.ShouldBeFilteredOut(data.ProcessName, fileName))
            {
                return;
            }

            _logger.LogDebug($"DiskIOWrite: Timestampt: {data.TimeStamp}, ProcessId {data.ProcessID}, FileKey:{data.FileKey}, ProcessName: {data.ProcessName}, FileName:{data.FileName}, TransferSize: {data.TransferSize}");

            lock (_syncRoot)
            {
                // In clean mode writes aggregate per (file name, process name).
                if (_collectorConfig.CleanHistoryAfterEachRequest)
                {
                    var index = Tuple.Create(fileName, data.ProcessName);

                    if (_indexedFileActivities.TryGetValue(index, out var processFileActivityDetail))
                    {
                        processFileActivityDetail.TransferSize += data.TransferSize;
                        processFileActivityDetail.Timestamp = data.TimeStamp.ToUniversalTime();
                    }
                    else
                    {
                        processFileActivityDetail = CreateActivity(data, fileName);
                        _processFileActivities.Add(processFileActivityDetail);
                        _indexedFileActivities[index] = processFileActivityDetail;
                    }
                }
                else
                {
                    // Outside clean mode each disk write becomes its own entry and is not indexed,
                    // so GetDetails trims these purely by age.
                    var activity = CreateActivity(data, fileName);
                    _processFileActivities.Add(activity);
                }
                _fileKeysToTrackRename.Add(data.FileKey);
            }
        }

        private ProcessFileActivityDetail CreateActivity(DiskIOTraceData data, string? fileName)
        {
            // A null name becomes an empty string, and hidden names become "*".
            return new ProcessFileActivityDetail()
            {
                FileName = _collectorConfig.HideFileName ? "*" : fileName ?? string.Empty,
                FileKey = data.FileKey,
                ProcessId = data.ProcessID,
                ProcessName = data.ProcessName,
                Timestamp = data.TimeStamp.ToUniversalTime(),
                TransferSize = (ulong)data.TransferSize
            };
        }

        /// <summary>
        /// Called by Start, by the listener when its loop ends, and by outside callers.
        /// </summary>
        public void Stop()
        {
            _logger.LogInformation("Stopping collector.");
            // Disposing the session makes Process return on the listener thread.
            _session?.Dispose();
            _session = null;
            lock (_syncRoot)
            {
                _processFileActivities.Clear();
                _indexedFileActivities.Clear();
                _fileNames.Clear();
                _fileKeysToTrackRename.Clear();
            }
            _logger.LogInformation("Collector stopped.");
        }
    }
}
