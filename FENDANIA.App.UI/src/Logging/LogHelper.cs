/*
 * Sets up the process-wide Serilog file logger and a Microsoft.Extensions.Logging factory built on
 * top of it. The factory forwards to Serilog and also feeds the in-memory recent-event trail and
 * an optional diagnostic exception observer. The static constructor builds everything once.
 * CreateLoggerConfiguration rebuilds Log.Logger and the factory when the file path changes or
 * after log files are deleted. The debug and disabled toggles take effect without a rebuild,
 * because the level switch and the sink and trail predicates read the static fields on every
 * event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using ZalnoRia.Core;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Logging
{
    public static class LogHelper
    {
        #region Fields

        private static bool _isLoggingDisabled;
        private static bool _isDebugEnabled;
        private static readonly LoggingLevelSwitch _levelSwitch = new(LogEventLevel.Information);
        private static readonly RecentStructuredEventTrail _recentStructuredEventTrail = new();
        private static LoggerConfiguration _loggerConfiguration;
        private static DiagnosticExceptionLoggerProvider? _diagnosticExceptionObserver;
        /// <summary>
        /// Recomputed on every read from the app's local storage folder; LogFileName takes it as
        /// its starting value.
        /// </summary>
        public static string DefaultLogFilePath => FENDANIA.Models.Shared.AppVariables.AppUserLocalStorageFolder + @"\QuickInstallerBeta.log";

        #endregion Fields

        public static bool IsDebugEnabled
        {
            get => _isDebugEnabled;
            set
            {
                if (_isDebugEnabled == value)
                    return;

                _isDebugEnabled = value;
                // Pushes the change into the shared level switch, so the existing file sink moves
                // between Debug and Information at once.
                SetMinimumLevel();
            }
        }

        public static string LogFileName { get; set; } = DefaultLogFilePath;

        #region Constructors

        static LogHelper()
        {
            _levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information)
            {
                MinimumLevel = LogEventLevel.Information
            };
            CreateLoggerConfiguration();
        }

        #endregion Constructors

        #region Properties

        public static ILoggerFactory LoggerFactory { get; private set; }

        public static IRecentStructuredEventTrail RecentStructuredEventTrail => _recentStructuredEventTrail;

        public static bool IsLoggingDisabled
        {
            get => _isLoggingDisabled;
            set
            {
                if (_isLoggingDisabled == value)
                    return;
                // There are no side effects here; the file sink predicate and the trail provider
                // read this field on each event.
                _isLoggingDisabled = value;
            }
        }

        #endregion Properties

        #region Methods

        private static void SetMinimumLevel()
        {
            _levelSwitch.MinimumLevel = _isDebugEnabled ? LogEventLevel.Debug : LogEventLevel.Information;
        }

        private static void DisposeLoggers()
        {
            LoggerFactory?.Dispose();
            LoggerFactory = null;

            // The logger is captured before CloseAndFlush, which replaces the static Log.Logger,
            // so the old instance can still be disposed afterwards.
            var logger = Log.Logger;
            Log.CloseAndFlush();

            if (logger is IDisposable disposable)
                disposable.Dispose();
        }

        public static bool DeleteLogFiles(List<string> logFiles)
        {
            // The current flag is saved so the caller's setting comes back after the rebuild;
            // logging stays off while the sinks are down.
            var loggingEnabled = IsLoggingDisabled;
            IsLoggingDisabled = true;
            // The loggers are torn down before deleting so the file sink lets go of the log files.
            DisposeLoggers();
            var encountered = false;
            foreach (var file in logFiles)
            {
                // A file that cannot be deleted is truncated instead, and only a failure of both
                // makes the result false. An empty list therefore returns true, but the loggers
                // are still rebuilt.
                if (!file.FileSafeDelete())
                {
                    encountered |= !file.TruncateFile();
                }
            }
            CreateLoggerConfiguration();
            IsLoggingDisabled = loggingEnabled;
            return !encountered;
        }

        [MemberNotNull(nameof(LoggerFactory))]
        private static void CreateLoggerFactory()
        {
            // With dispose: true, disposing this factory also disposes the Serilog logger passed
            // in.
            var factory = new LoggerFactory().AddSerilog(Log.Logger, dispose: true);
            // The provider gets delegates rather than values, so it follows later changes to the
            // debug and disabled flags without needing a new factory.
            factory.AddProvider(new StructuredEventTrailLoggerProvider(
                _recentStructuredEventTrail,
                () => _isDebugEnabled ? LogLevel.Debug : LogLevel.Information,
                () => _isLoggingDisabled));
            // Each rebuild creates a fresh factory, so a configured observer has to be added again
            // every time.
            var diagnosticExceptionObserver = _diagnosticExceptionObserver;
            if (diagnosticExceptionObserver != null)
            {
                factory.AddProvider(diagnosticExceptionObserver);
            }
            LoggerFactory = factory;
        }

        public static void ConfigureDiagnosticExceptionObserver(DiagnosticExceptionLoggerProvider observer)
        {
            // The swap is atomic. The previous observer is deactivated but stays registered in the
            // current factory; only the new one is added to it.
            var previousObserver = Interlocked.Exchange(ref _diagnosticExceptionObserver, observer);
            previousObserver?.SetActive(false);

            if (observer is null)
                return;

            observer.SetActive(true);
            LoggerFactory.AddProvider(observer);
        }

        public static List<string> GetLogFiles(bool fullPath = true)
        {
            var fileInfo = new FileInfo(LogFileName);
            var fileName = Path.GetFileNameWithoutExtension(LogFileName);
            fileName = Path.GetFileName(fileName);
            var extension = fileInfo.Extension;
            var searchPattern = fileName + "*" + extension;
            // With the default name the pattern is QuickInstallerBeta*.log, which also matches
            // rolled-over files that add a suffix to the base name. Results are ordered newest
            // first by last write time.
            var logFilesOrdered = fileInfo.Directory.GetFiles(searchPattern).OrderByDescending(x => x.LastWriteTime);
            return logFilesOrdered.Select(x => fullPath ? x.FullName : x.Name).ToList();
        }

        internal static void ApplySettings(bool loggingDisabled, bool debugEnabled, string logLocation)
        {
            IsLoggingDisabled = loggingDisabled;
            IsDebugEnabled = debugEnabled;
            // An empty location keeps the current path. The logger is rebuilt only when the
            // resulting path differs, compared case-insensitively.
            if (!string.IsNullOrEmpty(logLocation))
            {
                var newLogFileName = LogFileName.ChangeFilePath(logLocation);
                if (!string.Equals(LogFileName, newLogFileName, StringComparison.OrdinalIgnoreCase))
                {
                    LogFileName = newLogFileName;
                    CreateLoggerConfiguration();
                }
            }
        }

        [MemberNotNull(nameof(_loggerConfiguration))]
        [MemberNotNull(nameof(LoggerFactory))]
        public static void CreateLoggerConfiguration()
        {
            var logsPath = LogFileName.GetDirectoryPath();
            if (!logsPath.DirectoryExists())
            {
                logsPath.CreateDirectory();
            }
            // Brings the switch in line with the debug flag before the new logger is built.
            SetMinimumLevel();
            _loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_levelSwitch)
                .Enrich.FromLogContext()
                .WriteTo.Conditional(
                    logEvent => !_isLoggingDisabled,
                    x => x.File(
                        LogFileName,
                        LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        CultureInfo.InvariantCulture,
                        10_485_760,
                        null,
                        false,
                        true,
                        null,
                        RollingInterval.Infinite,
                        true,
                        5));

            Log.Logger = _loggerConfiguration.CreateLogger();
            CreateLoggerFactory();
        }

        #endregion Methods

        public static void LogEntry(this Microsoft.Extensions.Logging.ILogger logger, LogLevel logEntryType, string message)
        {
            // The message is passed as an argument to a fixed template, so any braces in it are
            // written literally rather than read as placeholders.
            logger.Log(logEntryType, "{Message}", message);
        }
    }
}
