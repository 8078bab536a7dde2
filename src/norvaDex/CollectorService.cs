/*
 * Runs as a hosted background loop that starts the file-activity provider once. At each interval
 * it takes the activities collected so far, rewrites kernel device paths into drive, VHDX or
 * volume-label names, and hands the result to the summary writer. The interval comes from the
 * shared CollectorConfig, and the same config is passed on to the writer. Path rewriting needs
 * volume data from VolumePathHelper; when none is found, the names stay as collected but the
 * summary is still written.
 */
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace norvaDex
{
    internal class CollectorService : BackgroundService
    {
        private readonly IProcessFileActivityProvider _processFileActivityProvider;
        private readonly ISummaryWriter _summaryWriter;
        private readonly CollectorConfig _config;
        private readonly ILogger<CollectorService> _logger;

        public CollectorService(IProcessFileActivityProvider processFileActivityProvider, ISummaryWriter summaryWriter, CollectorConfig config, ILogger<CollectorService> logger)
        {
            _processFileActivityProvider = processFileActivityProvider;
            _summaryWriter = summaryWriter;
            _config = config;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Called once, before the loop starts; after this the loop only reads results from the
            // provider.
            _processFileActivityProvider.Start(_config);
            // Splits a kernel path into the device part and the rest. For example,
            // "\Device\HarddiskVolume3\Users\a.txt" gives "\Device\HarddiskVolume3" and
            // "Users\a.txt", and the separator between them is dropped.
            var deviceRegex = new Regex(@"^(\\Device\\[^\\]+)\\?(.*)$");
            // Each pass waits IntervalMin minutes before reading the provider: an IntervalMin of 5
            // gives a delay of 300000 ms.
            while (!cancellationToken.IsCancellationRequested)
            {

                _logger.LogInformation($"Start collecting info for the next {_config.IntervalMin} min. Next summary will be created at:" +
                    $"{DateTime.Now.AddMinutes(_config.IntervalMin)}");
                // A stop request ends the wait at once and with it the loop, without a summary.
                await Task.Delay(_config.IntervalMin * 60 * 1000, cancellationToken);
                if (_processFileActivityProvider != null)
                {
                    var result = _processFileActivityProvider.GetProcessFileActivities();
                    if (result?.ProcessFileActivities != null)
                    {
                        var volumes = VolumePathHelper.GetVolumeInformation();
                        // With no volumes, the mapping is skipped, but the summary below is still
                        // written with the raw device paths.
                        if (volumes == null || volumes.Count == 0)
                        {
                            _logger.LogInformation("No volume information found.");
                        }
                        else
                        {

                            foreach (var file in result.ProcessFileActivities)
                            {
                                // Names that do not start with \Device\ fail to match and keep
                                // their original form.
                                var match = deviceRegex.Match(file?.FileName);
                                if (match != null && match.Success)
                                {
                                    string deviceName = match.Groups[1].Value;
                                    string restOfPath = match.Groups[2].Value;

                                    // Device names are compared ignoring case. When nothing
                                    // matches, FirstOrDefault yields the default pair, whose null
                                    // Value is checked next.
                                    var drive = volumes.FirstOrDefault(x => x.Value.DosDeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
                                    if (drive.Value != null)
                                    {
                                        // A mounted drive path is preferred. With a Paths[0] of
                                        // C:\, the example path becomes C:\Users\a.txt.
                                        if (drive.Value.Paths != null && drive.Value.Paths.Count > 0 && drive.Value.Paths[0].Length > 0)
                                        {
                                            var resultPath = drive.Value.Paths[0] + restOfPath;
                                            if (!string.IsNullOrEmpty(resultPath))
                                            {
                                                file.FileName = resultPath;
                                            }
                                        }
                                        else if (drive.Value.Vhdx != null && drive.Value.Vhdx.Length > 0)
                                        {
                                            // Without a drive path, the VHDX value, or else the
                                            // volume label, becomes the prefix, joined to the rest
                                            // by an asterisk: a label Data gives Data*Users\a.txt.
                                            file.FileName = drive.Value.Vhdx + "*" + restOfPath;
                                        }
                                        else if (drive.Value.VolumeLabel != null && drive.Value.VolumeLabel.Length > 0)
                                        {
                                            file.FileName = drive.Value.VolumeLabel + "*" + restOfPath;
                                        }
                                    }
                                }
                            }
                        }
                        _logger.LogInformation($"Collected {result.ProcessFileActivities.Count()} activities for the last {_config.IntervalMin} min. Writing summary to file.");
                        _summaryWriter.Write(result, _config);
                    }
                }
            }
        }
    }
}
