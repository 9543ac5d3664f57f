using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Syncfusion.Telemetry
{
    /// <summary>
    /// Public configuration model for Syncfusion SDK telemetry.
    /// Applications and SDK clients use this model to enable or disable
    /// telemetry collection for a process.
    /// </summary>
    public sealed class TelemetryOptions
    {
        /// <summary>
        /// Initializes a new <see cref="TelemetryOptions"/> instance with
        /// default values populated for the current runtime environment.
        /// </summary>
        public TelemetryOptions()
        {
            // Every default is assigned here, so a new instance is usable without further setup;
            // callers override properties after construction.
            Enabled = true;
            ConnectionString = "<CONNECTION_STRING_PLACEHOLDER>";
            Endpoint = "https://dc.services.visualstudio.com";
            // SdkName, SdkVersion and AssemblyName start empty and are expected to be filled in by
            // the SDK that bootstraps telemetry.
            SdkName = "";
            SdkVersion = "";
            // These helpers are instance methods called from the constructor, so they must not
            // read properties that are assigned later in this block.
            ServiceName = GetServiceName();
            ServiceVersion = GetServiceVersion();
            // FrameworkDescription is a descriptive string, while Environment.Version gives only
            // the numeric runtime version, so both are kept.
            Framework = RuntimeInformation.FrameworkDescription;
            FrameworkVersion = Environment.Version.ToString();
            OperatingSystem = GetOSPlatform();
            // OSArchitecture reports the machine's architecture, not the process's, so a 32-bit
            // process on a 64-bit OS still reports the 64-bit value.
            Architecture = RuntimeInformation.OSArchitecture.ToString();
            AssemblyName = "";
            // Evaluated once per instance; a later change in the environment is not picked up by
            // an existing options object.
            EnvironmentName = TelemetryEnvironmentDetector.GetEnvironment();
            // With these defaults a full queue of 250 items drains in 10 batches of 25. A batch is
            // normally sent every 60 seconds unless a flush happens earlier.
            MaxQueueSize = 250;
            BatchSize = 25;
            BatchInterval = TimeSpan.FromSeconds(60);
            // The timeout is twice the batch interval, so a slow request can still be running when
            // the next interval comes around.
            RequestTimeout = TimeSpan.FromSeconds(120);
            // With 2 retries, a batch is attempted at most 3 times in total.
            MaxRetries = 2;
            EnableGzip = true;
            // When true, production runs use the no-op sender unless this is changed, even though
            // Enabled is true.
            ProductionNoOpByDefault = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether telemetry collection is
        /// enabled for the current process. This property is public because
        /// it is part of the SDK's configuration surface.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the connection string used to authenticate and route
        /// telemetry to the Application Insights ingestion endpoint.
        /// This property is internal because it is a low-level connection
        /// detail expected to be configured by Syncfusion's SDKs.
        /// </summary>
        internal string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the ingestion endpoint used for telemetry. This
        /// property is internal because callers should not normally override
        /// the ingestion endpoint directly.
        /// </summary>
        internal string Endpoint { get; set; }

        /// <summary>
        /// Gets or sets the name of the Syncfusion SDK that owns this
        /// telemetry configuration. This property is public so that SDK
        /// clients and product integrators can see or override the value when
        /// bootstrapping telemetry.
        /// </summary>
        public string SdkName { get; set; }

        /// <summary>
        /// Gets or sets the version of the Syncfusion SDK that owns this
        /// telemetry configuration. This property is public to allow
        /// application code or SDKs to supply their own version information
        /// if needed.
        /// </summary>
        public string SdkVersion { get; set; }

        /// <summary>
        /// Gets or sets the service name used to identify the component in
        /// telemetry. This property is internal because it is populated by
        /// the SDK rather than being set directly by most callers.
        /// </summary>
        internal string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the service version used to identify the component
        /// or application version that emitted telemetry. This property is
        /// internal because it is populated automatically when available.
        /// </summary>
        internal string ServiceVersion { get; set; }

        /// <summary>
        /// Gets or sets the runtime framework description (for example,
        /// ".NET Core 3.1" or ".NET Framework 4.8"). This property is
        /// internal because it is an environment detail derived from the
        /// runtime rather than a value usually supplied by application code.
        /// </summary>
        internal string Framework { get; set; }

        /// <summary>
        /// Gets or sets the runtime framework version string. This property
        /// is internal because it exposes low-level runtime metadata that is
        /// normally populated by the SDK.
        /// </summary>
        internal string FrameworkVersion { get; set; }

        /// <summary>
        /// Gets or sets the operating system platform for which telemetry is
        /// being emitted. This property is internal because it represents
        /// detected, runtime-specific information.
        /// </summary>
        internal string OperatingSystem { get; set; }

        /// <summary>
        /// Gets or sets the operating system architecture (for example, x64
        /// or Arm64). This property is internal because it is an environment
        /// detail determined by the runtime.
        /// </summary>
        internal string Architecture { get; set; }

        /// <summary>
        /// Gets or sets the evaluated environment name for runtime telemetry.
        /// </summary>
        internal string EnvironmentName { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of telemetry items that can be
        /// queued in memory. This property is internal because it is an
        /// implementation detail tuned by the SDK.
        /// </summary>
        internal int MaxQueueSize { get; set; }

        /// <summary>
        /// Gets or sets the number of telemetry items sent per batch. This
        /// property is internal to allow SDK-level tuning without exposing
        /// transport details to applications.
        /// </summary>
        internal int BatchSize { get; set; }

        /// <summary>
        /// Gets or sets the interval between telemetry flushes. This
        /// property is internal, as control of flushing behavior is exposed
        /// through higher-level APIs (for example, <see cref="TelemetryRuntime.FlushAsync"/>).
        /// </summary>
        internal TimeSpan BatchInterval { get; set; }

        /// <summary>
        /// Gets or sets the HTTP request timeout for telemetry submissions.
        /// This property is internal to keep SDK resilience tuning inside the
        /// SDK rather than as a public knob.
        /// </summary>
        internal TimeSpan RequestTimeout { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of retries for failed submissions.
        /// This property is internal as part of the transport configuration.
        /// </summary>
        internal int MaxRetries { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether gzip compression should be
        /// used for telemetry payloads. This property is internal as a
        /// technical optimization controlled by the SDK.
        /// </summary>
        internal bool EnableGzip { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether production should use the
        /// no-op sender by default. This property is internal to keep the
        /// safe rollout behavior owned by Syncfusion.
        /// </summary>
        internal bool ProductionNoOpByDefault { get; set; }

        /// <summary>
        /// Gets or sets an optional assembly name or product name that
        /// identifies the component emitting telemetry. This property is
        /// public so that SDKs can provide a human-readable component name
        /// as an extra dimension in telemetry; if it is not set, the SDK
        /// falls back to the service name.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Determines the service name for telemetry based on the entry assembly
        /// or the current AppDomain. This method attempts to retrieve the
        /// assembly name from the entry assembly first, falling back to the
        /// AppDomain's friendly name if no entry assembly is found. If neither
        /// can be determined, it defaults to "Unknown".
        /// </summary>
        /// <returns>The determined service name.</returns>
        internal string GetServiceName()
        {
            // GetEntryAssembly returns null when the process was started from unmanaged code or
            // from some test hosts, so a fallback is needed.
            Assembly? entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly is not null)
            {
                string? assemblyName = entryAssembly.GetName().Name;
                // A whitespace-only name is treated the same as a missing name, so it never
                // becomes the service name.
                if (!string.IsNullOrWhiteSpace(assemblyName))
                {
                    return assemblyName;
                }
            }

            // FriendlyName is normally non-null on .NET, so the "Unknown" branch rarely applies.
            return AppDomain.CurrentDomain.FriendlyName ?? "Unknown";
        }

        /// <summary>
        /// Determines the service version based on the entry assembly.
        /// If the entry assembly is null or does not contain a valid version,
        /// it returns "unknown".
        /// </summary>
        /// <returns>The service version string, or "unknown" if not available.</returns>
        internal string GetServiceVersion()
        {
            Assembly? entryAssembly = Assembly.GetEntryAssembly();
            // The null-conditional operator covers both a missing entry assembly and a missing
            // version with one check.
            Version? version = entryAssembly?.GetName().Version;
            // The fallback is lowercase "unknown", unlike the "Unknown" used by GetServiceName and
            // GetOSPlatform. Any consumer comparing these values must match the case.
            return version != null ? version.ToString() : "unknown";
        }

        /// <summary>
        /// Determines the operating system platform based on the current environment.
        /// </summary>
        /// <returns>
        /// A string representing the operating system platform. Possible values are:
        /// "Windows", "macOS", "Linux", "Android", "iOS", or "Unknown".
        /// </returns>
        internal string GetOSPlatform()
        {
            // The checks run in order and the first match wins.
            if (System.OperatingSystem.IsWindows())
            {
                return "Windows";
            }
            // Mac Catalyst apps are reported as "macOS" and not as "iOS". This check must stay
            // before the iOS check, because IsIOS also returns true on Mac Catalyst.
            if (System.OperatingSystem.IsMacOS() || System.OperatingSystem.IsMacCatalyst())
            {
                return "macOS";
            }
            if (System.OperatingSystem.IsLinux())
            {
                return "Linux";
            }
            // IsLinux is false on Android, so the Linux check placed before this one does not
            // catch Android.
            if (System.OperatingSystem.IsAndroid())
            {
                return "Android";
            }
            if (System.OperatingSystem.IsIOS())
            {
                return "iOS";
            }

            // Reached on platforms not listed here, such as FreeBSD or browser WebAssembly.
            return "Unknown";
        }
    }
}
