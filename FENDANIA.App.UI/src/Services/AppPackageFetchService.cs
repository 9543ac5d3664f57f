/*
 * Downloads an app row's installer package into the configured download folder by resolving the
 * package metadata through the software client and then handing the byte transfer to a resumable
 * fetch service. DownloadAsync runs the flow on a worker task. It prepares the folder, loads
 * metadata through GetAndSetSoftwareDownloadAsync, reuses an existing file of the expected size,
 * and otherwise builds a range-request factory, a metadata-refresh callback and progress observers
 * for the fetch. After the transfer it checks that the file exists, verifies its hash when the
 * identity cannot resume, renames it to the canonical name and sets its file time. Hash mismatches
 * go through TryRefreshDownloadMetadata, which asks the server to rehash and reloads the metadata
 * into the execution context or onto the installer. Failures inside the worker become a
 * FailureContext and are shown on the row only when the classifier allows it.
 */
using System.Net;
using System.Net.Http;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.WPF.Localization;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.App.Web;
using FENDANIA.App.UI.Services;
using FENDANIA.Downloader.AppHttpClient;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

using System.IO;

using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Services;

public sealed class AppPackageFetchService : IAppPackageFetchService
{
    /// <summary>
    /// Static, so every instance of this service shares one lock; it serializes status updates made
    /// by the negotiation and progress callbacks.
    /// </summary>
    private static readonly object LockObject = new();
    private readonly SettingsModel _settings;
    private readonly ISoftwareClient _softwareClient;
    private readonly IResumableFetchService _resumableFetchService;
    private readonly IResumableFetchStore _resumableFetchStore;
    private readonly ILogger<AppPackageFetchService> _logger;

    /// <summary>
    /// Expression-bodied, so the folder is read from the settings on every access rather than
    /// captured once.
    /// </summary>
    private string downloadLocation => _settings.DownloadLocation;

    public AppPackageFetchService(SettingsModel settings, ISoftwareClient softwareClient,
        ILoggerFactory loggerFactory, IResumableFetchService resumableFetchService,
        IResumableFetchStore resumableFetchStore)
    {
        _logger = loggerFactory.CreateLogger<AppPackageFetchService>();
        _settings = settings;
        _softwareClient = softwareClient;
        _resumableFetchStore = resumableFetchStore;
        _resumableFetchService = resumableFetchService;
    }

    /// <summary>
    /// Loads the package metadata for the installer's PackageUid, retrying the client call, and
    /// applies it. With an execution context the selection is validated again after the network
    /// call, and the metadata goes into the context. Without one, the values are written onto the
    /// installer. The package is returned so the caller can decide the delivery route.
    /// </summary>
    private async Task<SWPackage> GetAndSetSoftwareDownloadAsync(IAppRowViewModel installer, CancellationToken ct,
        PackageExecutionContext? execution = null)
    {
        execution?.ValidateSelection(installer);

        SWInstaller swInstaller = installer.SoftwareInstaller;
        SWPackage? downloadPackage = null;

        List<Type> retryDeferTypes =
        [
            typeof(WebException),
            typeof(HttpRequestException)
        ];

        // Only WebException and HttpRequestException are passed to RetryOperation as the types it
        // treats as retryable.
        RetryOperation retryDownload = new(retryDeferTypes, 5, 500);
        await retryDownload.RetryActionAsync(async () =>
        {
            downloadPackage = await _softwareClient.GetSoftwareDownloadAsync(swInstaller.PackageUid, ct);

        }, ct);

        // The package is assigned inside the lambda, so a client result of null still reaches this
        // check and becomes a QIAppException.
        if (downloadPackage == null)
        {
            throw new QIAppException("Could not download SWPackage.");
        }

        if (execution != null)
        {
            execution.ValidateSelection(installer);
            execution.ApplyDownloadMetadata(downloadPackage);
        }
        else
        {
            swInstaller.UpdateInstallerValues(downloadPackage);
        }

        return downloadPackage;
    }

    /// <summary>
    /// Returns true when the file is already present with the expected size or when the download
    /// completes and passes checks. Most failures inside the worker are reported on the row and
    /// returned as false.
    /// </summary>
    public async Task<bool> DownloadAsync(IAppRowViewModel installer, CancellationToken ct)
    {
        // These checks run before Task.Run, so they throw to the caller instead of producing
        // false.
        ArgumentNullException.ThrowIfNull(installer.SoftwareInstaller, nameof(installer.SoftwareInstaller));
        ArgumentNullException.ThrowIfNull(installer.SWStatus, nameof(installer.SWStatus));
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadLocation, nameof(downloadLocation));

        SWInstaller swInstaller = installer.SoftwareInstaller;
        PackageExecutionContext? execution = installer.ExecutionContext;
        SWStatusModel swStatus = installer.SWStatus;
        // The progress callback sets this when reporting itself fails. The catch block then
        // returns false without reporting the error a second time.
        bool exceptionHandled = false;

        return await Task.Run(async () =>
        {
            // fetchStarted picks the "Fetch" or "Resolve" stage in failure reports.
            // directSourceHeaderTimeout is set by the request factory when a direct request timed
            // out before any status arrived.
            bool fetchStarted = false;
            bool directSourceHeaderTimeout = false;
            installer.IsBusy = true;
            ct.ThrowIfCancellationRequested();

            swStatus.SetStatus(SWPackageStatus.Preparing);

            try
            {
                #region Prepare Download Destination
                // Creates the download folder when it is missing. An UnauthorizedAccessException
                // here is later reported as a folder-not-writable message.
                DirectoryInfo downloadDir = new(downloadLocation);
                if (!downloadDir.Exists)
                {
                    downloadDir.Create();
                }

                ct.ThrowIfCancellationRequested();

                execution?.ValidateSelection(installer);
                SWPackage downloadPackage =
                    await GetAndSetSoftwareDownloadAsync(installer, ct, execution);

                // The file name is taken after the metadata has been applied, so it reflects the
                // refreshed installer values.
                string downloadFileName = swInstaller.GetDownloadFileName(downloadLocation);
                _resumableFetchStore.CleanupStale(downloadLocation);

                ct.ThrowIfCancellationRequested();

                // Download File Settings
                FileInfo fileInfo = new(downloadFileName);
                bool fileExists = false;
                if (fileInfo.Exists)
                {
                    // A file of exactly the expected size counts as already downloaded and is not
                    // hash-checked. For example, a DownloadSize of 1048576 and a file length of
                    // 1048576 return true with no fetch. Any other length is deleted, and a failed
                    // delete throws CoreException, which is reported as a Resolve-stage failure.
                    if (swInstaller.DownloadSize == fileInfo.Length)
                    {
                        fileExists = true;
                        swStatus.StatusText = Loc.Get("Status.AlreadyDownloaded");
                    }

                    if (!fileExists)
                    {
                        if (!FileHelper.FileSafeDelete(downloadFileName))
                        {
                            throw new CoreException("Error deleting download destination file: " + downloadFileName);
                        }
                    }
                }
                #endregion

                ct.ThrowIfCancellationRequested();

                // Returning inside try still runs the finally block, which clears IsBusy and the
                // progress display.
                if (fileExists)
                    return true;

                swStatus.SetStatus(SWPackageStatus.Processing);
                fetchStarted = true;

                // When no usable hash exists, the identity carries an empty hash value and the MD5
                // algorithm.
                ContentHash? expectedContentHash = GetPreferredContentHash(swInstaller);
                ResumableFetchIdentity identity = new(swInstaller.PackageUid,
                    expectedContentHash?.Value ?? string.Empty, swInstaller.DownloadSize,
                    Path.GetFileName(downloadFileName), downloadLocation,
                    expectedContentHash?.Algorithm ?? ContentHashAlgorithm.MD5);

                // The resumable fetch service calls this factory for each range request. The
                // timeout flag is reset on every call, so only the latest attempt decides whether
                // a header timeout is reported.
                Func<DownloadRangeRequest, CancellationToken, Task<DownloadStreamResponse>> downloadRequestFactory =
                    async (rangeRequest, token) =>
                    {
                        directSourceHeaderTimeout = false;
                        execution?.ValidateSelection(installer);

                        // The backend-stream route asks the software client for the bytes. The
                        // direct route builds an HTTP client from the package URL.
                        if (downloadPackage.UseBackendStream)
                        {
                            _logger.LogDebug("Downloading file using stream for id {PackageUid}...",
                                downloadPackage.PackageUid);
                            return await _softwareClient.GetDownloadResponseAsync(downloadPackage.PackageUid,
                                rangeRequest, token);
                        }

                        string downloadUrl = execution == null
                            ? downloadPackage.DownloadUrl.ExpandVariables(swInstaller.LCID, swInstaller.Platforms)
                            : execution.ExpandVariables(downloadPackage.DownloadUrl);
                        // Packages without HttpOptions use the user agent and referrer
                        // constructor. Otherwise the options object configures the client.
                        AppHttpClient onlineFile = downloadPackage.HttpOptions == null
                            ? new AppHttpClient(downloadUrl, downloadPackage.UserAgent,
                                downloadPackage.Referrer, logger: _logger)
                            : new AppHttpClient(downloadUrl,
                                downloadPackage.HttpOptions, logger: _logger);
                        try
                        {
                            return await onlineFile.GetDownloadResponseAsync(rangeRequest, token);
                        }
                        catch (TaskCanceledException exception)
                            when (exception.InnerException is TimeoutException
                                  && !token.IsCancellationRequested
                                  && onlineFile.ResponseContext.StatusCode == default(HttpStatusCode))
                        {
                            directSourceHeaderTimeout = true;
                            throw;
                        }
                    };

                // Invoked by the fetch service when downloaded data does not match the metadata.
                // It refreshes the metadata, then returns Unavailable, or returns the identity
                // with the new hash, algorithm and length.
                Func<CancellationToken, Task<ResumableFetchMetadataRefreshResult>> refreshMetadataAsync =
                    async refreshToken =>
                    {
                        installer.SWStatus.StatusText = Loc.Get("Status.VerifyingFileHash");
                        installer.SWStatus.SetWarning(Loc.Get("Status.VerifyingFileHash"));
                        AppRowReporting.SetInfo(installer, Loc.Get("Status.VerifyingFileHash"),
                            "Downloaded file metadata did not match; refreshing it from the server...");

                        DownloadMetadataRefreshOutcome refreshedMetadata =
                            await TryRefreshDownloadMetadata(installer, execution, refreshToken);
                        if (refreshedMetadata == DownloadMetadataRefreshOutcome.Unavailable)
                        {
                            return ResumableFetchMetadataRefreshResult.Unavailable;
                        }

                        SWPackage? refreshedExecutionMetadata = execution?.DownloadMetadata;
                        if (refreshedExecutionMetadata != null)
                        {
                            // A refresh that switches between backend stream and direct download
                            // is rejected, because the source, the completion policy and the
                            // delivery route were fixed from the first metadata.
                            if (refreshedExecutionMetadata.UseBackendStream !=
                                downloadPackage.UseBackendStream)
                            {
                                throw new InvalidDataException(
                                    "Refreshed metadata changed the package delivery route.");
                            }

                            // downloadPackage is a captured local, so later calls of the request
                            // factory use the refreshed URL and options.
                            downloadPackage = refreshedExecutionMetadata;
                        }

                        // The installer is read from the row again because
                        // TryRefreshDownloadMetadata assigns the row's SoftwareInstaller.
                        SWInstaller refreshedInstaller =
                            ((ISWInstallerItem)installer).SoftwareInstaller;
                        ContentHash? refreshedPreferredHash =
                            GetPreferredContentHash(refreshedInstaller);
                        // The record copy keeps the package id, file name and folder, and replaces
                        // only the hash and expected length.
                        return ResumableFetchMetadataRefreshResult.Refreshed(identity with
                        {
                            HashValue = refreshedPreferredHash?.Value ?? string.Empty,
                            HashAlgorithm = refreshedPreferredHash?.Algorithm ?? ContentHashAlgorithm.MD5,
                            ExpectedLength = refreshedInstaller.DownloadSize
                        });
                    };

                // Backend streams must pass metadata validation to complete. Direct downloads may
                // also complete on a clean end of stream.
                ResumableFetchSource source = new(downloadRequestFactory, refreshMetadataAsync,
                    downloadPackage.UseBackendStream
                        ? ResumableFetchCompletionPolicy.RequireMetadataValidation
                        : ResumableFetchCompletionPolicy.AllowCleanEof);

                // Only a switch into negotiation updates the status, showing a resuming message;
                // the switch back is ignored.
                Action<bool> handleNegotiationChanged = isNegotiating =>
                {
                    if (!isNegotiating)
                    {
                        return;
                    }

                    lock (LockObject)
                    {
                        swStatus.SetStatus(SWPackageStatus.Processing,
                            Loc.Get("Status.ResumingDownload"));
                    }
                };

                Action<long, long?> handleProgressChanged = (completed, total) =>
                {
                    lock (LockObject)
                    {
                        try
                        {
                            // Late callbacks are dropped once the status has left Processing or
                            // ProgressChanged, so they cannot overwrite a later state.
                            if (swStatus.Status != SWPackageStatus.Processing &&
                                swStatus.Status != SWPackageStatus.ProgressChanged)
                                return;

                            // An unknown total is shown as -1 with 0 percent, because a lifted
                            // comparison with null is false. For example, 512 of 2048 bytes gives
                            // 25 percent, and Math.Min keeps a completed count above the total at
                            // 100.
                            swStatus.TotalBytesToReceive = total ?? -1;
                            swStatus.BytesReceived = completed;
                            swStatus.Percentage = total > 0
                                ? Math.Min(100, (double)completed * 100 / total.Value)
                                : 0;
                            swStatus.SetStatus(SWPackageStatus.ProgressChanged);
                        }
                        catch (Exception ex)
                        {
                            // Marks the failure as already reported, so the outer catch returns
                            // false without a second error.
                            exceptionHandled = true;
                            AppRowReporting.SetError(installer, ex, Loc.Get("Common.ErrorOccured"),
                                "Exception while reporting download progress");
                        }
                    }
                };

                // The last two arguments follow the delivery route chosen from the package.
                await _resumableFetchService.DownloadAsync(
                    new ResumableFetchRequest(
                        identity,
                        downloadFileName,
                        downloadPackage.UseBackendStream ? 5000 : 0,
                        source,
                        new ResumableFetchObserver(handleNegotiationChanged, handleProgressChanged),
                        downloadPackage.UseBackendStream
                            ? ClientDeliveryRoute.BackendStream
                            : ClientDeliveryRoute.Direct), ct);

                // FileInfo caches file state from when it was created, so it must be refreshed
                // before checking the result of the transfer.
                fileInfo.Refresh();
                if (!fileInfo.Exists)
                {
                    throw new FileNotFoundException("Downloaded installer file doesn't exist.", fileInfo.FullName);
                }

                // The full hash check runs only when the identity cannot resume. A failed check is
                // raised as InvalidDataException and handled by the catch below.
                if (!identity.CanResume && !await VerifyFileHash(installer, ct, execution))
                {
                    throw new InvalidDataException(
                        $"Downloaded file size mismatch: Should be {swInstaller.DownloadSize}, is {fileInfo.Length}");
                }

                // A metadata refresh during the fetch can change the canonical name, so the file
                // is moved before its time is set.
                downloadFileName = EnsureCanonicalArtifactName(installer.SoftwareInstaller, downloadFileName);

                swStatus.SetStatus(SWPackageStatus.Completed);

                if (swInstaller.PackageLastModified != null)
                {
                    FileHelper.SetFileTime(downloadFileName, (DateTime)swInstaller.PackageLastModified,
                        true, true);
                }
            }
            catch (Exception ex)
            {
                // The progress callback already reported this failure.
                if (exceptionHandled)
                    return false;

                // A cancellation the caller requested ends quietly with false.
                if (ct.IsCancellationRequested && ex is OperationCanceledException)
                    return false;

                bool permissionDenied = ex is UnauthorizedAccessException;
                // A header timeout is treated as an expected external outcome only when it
                // happened after fetching began, the request factory flagged it, the caller did
                // not cancel, and the exception chain matches IsDirectSourceHeaderTimeout.
                bool headerTimeout = fetchStarted && directSourceHeaderTimeout
                                     && !ct.IsCancellationRequested && IsDirectSourceHeaderTimeout(ex);

                FailureContext failure = FailureContext.QuickInstaller(FailureOccurrence.For(ex), ex, true,
                        permissionDenied || headerTimeout
                            ? FailureExpectation.ExpectedExternalOutcome
                            : FailureExpectation.UnexpectedProductFailure,
                        CancellationOrigin.Internal, ct) with
                    {
                        Operation = new FailureOperationContext("Apps", "Download",
                            fetchStarted ? "Fetch" : "Resolve", "Failed", ct.IsCancellationRequested,
                            FailureOperationOutcomeCode.Unspecified),
                        Package = new FailurePackageContext($"catalog:{swInstaller.PackageUid}",
                            swInstaller.AppDisplayName, string.Empty, swInstaller.AppDisplayVersion,
                            swInstaller.InstallerType.ToString(), Array.Empty<string>())
                    };

                // The row is told about the failure only when the classifier says it should be
                // presented. The failure context is attached to the log scope while the error is
                // written.
                if (FailureClassifier.Classify(failure).ShouldPresent)
                {
                    using (_logger.BeginScope(DiagnosticLogScope.Owned(failure)))
                    {
                        AppRowReporting.SetError(installer, ex,
                            permissionDenied
                                ? Loc.Get("Status.DownloadFolderNotWritable", downloadLocation)
                                : Loc.Get("Common.ErrorOccured"),
                            fetchStarted
                                ? "Downloading " + swInstaller.AppDisplayNameAndVersion + " failed"
                                : "Preparing download " + swInstaller.AppDisplayNameAndVersion + " failed");
                    }
                }

                return false;
            }
            finally
            {
                // Runs on every exit from the try, including success. If the token is cancelled by
                // this point, the status becomes Cancelled.
                if (ct.IsCancellationRequested)
                {
                    swStatus.SetStatus(SWPackageStatus.Cancelled);
                }

                installer.IsBusy = false;
                swStatus.ShowProgress = false;
            }

            return true;
        }, ct);
    }

    /// <summary>
    /// Matches a timeout while waiting for response headers that carried no HTTP status,
    /// unless an actual response status or an aggregate failure appears anywhere in the chain.
    /// </summary>
    private static bool IsDirectSourceHeaderTimeout(Exception exception)
    {
        // The outer exception must be an HttpRequestException with no status, wrapping a
        // TaskCanceledException that wraps a TimeoutException. For example, a bare
        // TaskCanceledException at the top returns false.
        if (!(exception is HttpRequestException { StatusCode: null }
              && exception.InnerException is TaskCanceledException
              {
                  InnerException: TimeoutException
              }))
        {
            return false;
        }

        // The walk starts with the outer exception itself. Any HttpRequestException in the chain
        // that carries a status, or any AggregateException, rejects the match.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is AggregateException
                || (current is HttpRequestException statusException && statusException.StatusCode != null))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true when the file matches the preferred hash or when no hash is known. On a
    /// mismatch it requests a metadata refresh. After a successful refresh it compares the hashes
    /// already computed for the same path with the new expected hash and size, without reading the
    /// file again.
    /// </summary>
    internal async Task<bool> VerifyFileHash(IAppRowViewModel installer, CancellationToken ct,
        PackageExecutionContext? execution = null)
    {
        SWInstaller swInstaller = installer.SoftwareInstaller;
        // Falls back to the row's own execution context when the caller passes none.
        execution ??= installer.ExecutionContext;
        execution?.ValidateSelection(installer);
        ContentHash? preferredHash = GetPreferredContentHash(swInstaller);

        if (preferredHash != null)
        {
            installer.SWStatus.StatusText = Loc.Get("Status.VerifyingFileHash");
            AppRowReporting.SetDebug(installer, Loc.Get("Status.VerifyingFileHash"),
                "Calculating file hash...");

            string mainInstallerFile = swInstaller.GetDownloadFileName(downloadLocation);
            // The hashes are computed once and reused for the comparison after a refresh.
            ContentHashes hashes = await mainInstallerFile.CalculateContentHashesAsync(ct);

            if (Matches(preferredHash, hashes))
            {
                return true;
            }

            installer.SWStatus.SetWarning(Loc.Get("Status.VerifyingFileHash"));
            AppRowReporting.Debug(installer, $"Package file {preferredHash.Algorithm} hash is invalid.");
            AppRowReporting.SetInfo(installer, Loc.Get("Status.VerifyingFileHash"),
                "Sending processing request for failed hash to server...");

            DownloadMetadataRefreshOutcome refreshOutcome =
                await TryRefreshDownloadMetadata(installer, execution, ct);
            // The installer is re-read because the refresh may assign a new SoftwareInstaller to
            // the row.
            if (refreshOutcome == DownloadMetadataRefreshOutcome.Refreshed)
            {
                swInstaller = installer.SoftwareInstaller;
                FileInfo fileInfo = new(mainInstallerFile);
                ContentHash? refreshedHash = GetPreferredContentHash(swInstaller);
                return fileInfo.Exists && fileInfo.Length == swInstaller.DownloadSize
                    && refreshedHash != null && Matches(refreshedHash, hashes);
            }

            // Both a refresh that is unavailable and a mismatch are reported as an error and
            // return false.
            _logger.LogWarning(
                "{Method}: rehash service unavailable for package {PackageUid}; file hash does not match",
                nameof(VerifyFileHash), swInstaller.PackageUid);
            AppRowReporting.SetError(installer, Loc.Get("Common.ErrorOccured"),
                "Cannot execute package: file hash mismatch and rehash service is unavailable.");
            return false;
        }

        // With no hash to compare, the file is accepted and only a debug note is written.
        AppRowReporting.Debug(installer, "Missing file hash!");
        return true;
    }

    /// <summary>
    /// Renames the downloaded artifact to the installer's canonical download file name
    /// if it differs. Returns the (possibly new) path.
    /// </summary>
    private string EnsureCanonicalArtifactName(SWInstaller swInstaller, string downloadFileName)
    {
        // The comparison ignores case, so a name that differs only in case is not moved. The move
        // overwrites any file already at the canonical path.
        string canonical = swInstaller.GetDownloadFileName(downloadLocation);
        if (string.Equals(canonical, downloadFileName, StringComparison.OrdinalIgnoreCase))
        {
            return downloadFileName;
        }

        File.Move(downloadFileName, canonical, overwrite: true);
        _logger.LogDebug("Downloaded artifact renamed after metadata refresh: {Old} -> {New}",
            downloadFileName, canonical);
        return canonical;
    }

    /// <summary>
    /// Asks the server to rehash the package and reloads the metadata. With an execution context,
    /// the full package metadata is fetched again. Otherwise the four returned fields are copied
    /// onto the installer. Returns Unavailable when there is no response or an unexpected error
    /// occurs.
    /// </summary>
    private async Task<DownloadMetadataRefreshOutcome> TryRefreshDownloadMetadata(
        IAppRowViewModel installer, PackageExecutionContext? execution, CancellationToken ct)
    {
        SWInstaller swInstaller = installer.SoftwareInstaller;

        try
        {
            AppRehashReponse? refreshed = await _softwareClient.SendHashFailedAsync(swInstaller.PackageUid, ct);
            if (refreshed == null)
            {
                _logger.LogWarning("Rehash service returned no response for package {PackageUid}",
                    swInstaller.PackageUid);
                return DownloadMetadataRefreshOutcome.Unavailable;
            }

            if (execution != null)
            {
                await GetAndSetSoftwareDownloadAsync(installer, ct, execution);
            }
            else
            {
                swInstaller.HashValue = refreshed.HashValue;
                swInstaller.ContentHash = refreshed.ContentHash;
                swInstaller.AppDisplayVersion = refreshed.AppDisplayVersion;
                swInstaller.DownloadSize = refreshed.DownloadSize;
            }

            installer.SoftwareInstaller = swInstaller;
            // Uses CancellationToken.None, so refreshing the row's values is not cut short by the
            // download's cancellation.
            await installer.RefreshAppValuesAsync(CancellationToken.None);
            AppRowReporting.Debug(installer,
                $"Got updated file metadata from server: hash={GetPreferredContentHash(swInstaller)?.Identity}, size={swInstaller.DownloadSize}");
            return DownloadMetadataRefreshOutcome.Refreshed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (PackageExecutionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing download metadata");
            return DownloadMetadataRefreshOutcome.Unavailable;
        }
    }

    /// <summary>
    /// A valid ContentHash is normalized by trimming and lower-casing (for example " AB12 " becomes
    /// "ab12"). Otherwise a hash is chosen from HashValue through SelectPreferred.
    /// </summary>
    private static ContentHash? GetPreferredContentHash(SWInstaller installer)
    {
        ContentHash? contentHash = installer.ContentHash;
        if (contentHash != null && contentHash.IsValid)
        {
            return new ContentHash(contentHash.Algorithm, contentHash.Value.Trim().ToLowerInvariant());
        }

        return ContentHash.SelectPreferred(hashValue: installer.HashValue);
    }

    /// <summary>
    /// Chooses the computed value for the expected algorithm and compares it ignoring case. An
    /// algorithm other than MD5 or SHA-256 maps to an empty string instead of throwing.
    /// </summary>
    private static bool Matches(ContentHash expected, ContentHashes actual)
    {
        string value = expected.Algorithm switch
        {
            ContentHashAlgorithm.MD5 => actual.Md5,
            ContentHashAlgorithm.Sha256 => actual.Sha256,
            _ => string.Empty
        };

        return value.Equals(expected.Value, StringComparison.OrdinalIgnoreCase);
    }
}
