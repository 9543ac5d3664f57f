/*
 * Stores one scheduled-integration registration as indented JSON at a single absolute path. Load
 * returns null when the file is absent and throws when the content deserializes to null. Both Load
 * and Save force PrivilegedAuthorizationEnabled to false, so the flag never comes back true from
 * this store. Save writes a temporary sibling file first, then moves it over the target.
 */
using System.Text.Json;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Exact-path durable registration store. The path is derived by the composer from the
/// established owned install/data roots; this type does not discover paths.
/// </summary>
public sealed class JsonScheduledIntegrationStore : FENDANIA.PrivilegedOperations.IScheduledIntegrationStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _registrationPath;

    public JsonScheduledIntegrationStore(string registrationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(registrationPath);
        // The path is resolved against the current directory once, here, so later changes to the
        // current directory do not move the file.
        _registrationPath = Path.GetFullPath(registrationPath);
    }

    public FENDANIA.PrivilegedOperations.ScheduledIntegrationRegistration? Load()
    {
        if (!File.Exists(_registrationPath))
        {
            return null;
        }

        // A literal JSON null becomes InvalidDataException here. Malformed JSON throws from the
        // serializer itself.
        FENDANIA.PrivilegedOperations.ScheduledIntegrationRegistration registration = JsonSerializer.Deserialize<
                FENDANIA.PrivilegedOperations.ScheduledIntegrationRegistration>(
                File.ReadAllText(_registrationPath), SerializerOptions) ??
            throw new InvalidDataException("Scheduled integration registration is empty or invalid.");

        // The with expression returns a copy whose flag is false, whatever the file contained.
        return registration with { PrivilegedAuthorizationEnabled = false };
    }

    public void Save(FENDANIA.PrivilegedOperations.ScheduledIntegrationRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        registration = registration with { PrivilegedAuthorizationEnabled = false };

        string? folderPath = Path.GetDirectoryName(_registrationPath);
        if (folderPath is null)
        {
            throw new InvalidOperationException(
                "Scheduled integration registration has no parent directory.");
        }

        Directory.CreateDirectory(folderPath);
        // The temporary name is a dot, the target name, a 32-hex-digit GUID and .tmp, for example
        // .registration.json.<guid>.tmp, kept in the same folder as the target.
        string temporaryPath = Path.Combine(
            folderPath,
            $".{Path.GetFileName(_registrationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(registration, SerializerOptions));
            // The target only receives a fully written file; a failed write leaves any previous
            // file untouched.
            File.Move(temporaryPath, _registrationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this cleanup acts only when
            // writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public void Delete()
    {
        if (File.Exists(_registrationPath))
        {
            File.Delete(_registrationPath);
        }
    }
}
