/*
 * Turns the coordinator's raw argument list into a validated, immutable command-line record. Parse
 * first walks the arguments once, putting each named option into a case-insensitive map (or the
 * repeatable restart list) and rejecting unknown, duplicate or unnamed entries. It then checks
 * values and the cross-option rules tied to the edition, and builds the record with full paths and
 * filtered restart arguments. Any violation surfaces as an ArgumentException, and TryParseEnum is
 * shared by every enum option.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

public sealed record CoordinatorCommandLine(Uri ServiceUrl, ClientReleaseChannel Channel, ClientEdition Edition,
    ClientDeploymentMode? DeploymentMode, InstallScopeType? InstallScope, string RuntimeIdentifier, string ClientVersion,
    ClientUpdateTrigger Trigger, int ClientProcessId, string ClientExecutablePath, string? PackageRoot,
    IReadOnlyList<string> RestartArguments, string? AcceptedEula = null)
{
    /// <summary>
    /// Throws ArgumentException on the first problem found and returns no partial result; value
    /// checks run only after all arguments are collected, so an unknown or duplicate option is
    /// reported before a bad value.
    /// </summary>
    public static CoordinatorCommandLine Parse(IReadOnlyList<string> args)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase); List<string> restart = [];
        // options holds every name the loop accepts for any edition; sourceOptions records which
        // non-restart names were actually given, for the per-edition check after the loop.
        HashSet<string> options = new(StringComparer.OrdinalIgnoreCase) { "service-url", "channel", "edition", "deployment-mode", "install-scope", "rid", "client-version", "trigger", "client-pid", "client-exe", "package-root", "restart", "snapshot-parent-pid", "accepted-eula" }; HashSet<string> sourceOptions = new(StringComparer.OrdinalIgnoreCase); bool snapshot = false;
        for(int index=0; index<args.Count; index++)
        {
            string argument = args[index];
            // The only flag without a value; given twice it is rejected.
            if(argument.Equals("--temporary-snapshot", StringComparison.OrdinalIgnoreCase)) { if(snapshot) throw new ArgumentException("Duplicate coordinator argument: temporary-snapshot"); snapshot=true; continue; }
            if(!argument.StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Coordinator arguments must be named options.");
            int separator=argument.IndexOf('='); string name,value;
            // An '=' at index 3 or later splits inline at the first '=', so '--rid=win-x64' gives
            // name 'rid' and value 'win-x64', and a value may itself contain '='; otherwise the
            // next argument is the value, which then may not start with '--'.
            if(separator>=3) { name=argument[2..separator]; value=argument[(separator+1)..]; }
            else { name=argument[2..]; if(++index>=args.Count || args[index].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Missing coordinator argument value: "+name); value=args[index]; }
            if(!options.Contains(name)) throw new ArgumentException("Unknown coordinator argument: "+name);
            // restart may repeat, but the same value twice, compared ignoring case, counts as a
            // duplicate.
            if(name.Equals("restart",StringComparison.OrdinalIgnoreCase)) { if(restart.Contains(value,StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Duplicate coordinator argument: "+name); restart.Add(value); }
            else { if(!sourceOptions.Add(name)) throw new ArgumentException("Duplicate coordinator argument: "+name); values.Add(name,value); }
        }
        // Plain HTTP is accepted only for a loopback host.
        Uri serviceUrl = new(Required("service-url"),UriKind.Absolute); if(serviceUrl.Scheme!=Uri.UriSchemeHttps && !serviceUrl.IsLoopback) throw new ArgumentException("The coordinator service URL must use HTTPS.");
        if(!TryParseEnum(Required("channel"),out ClientReleaseChannel channel)) throw new ArgumentException("Invalid client release channel.");
        if(!TryParseEnum(Required("edition"),out ClientEdition edition)) throw new ArgumentException("Invalid client edition.");
        ClientDeploymentMode? deploymentMode=null; if(values.TryGetValue("deployment-mode",out string? rawMode)) { if(!TryParseEnum(rawMode,out ClientDeploymentMode mode)) throw new ArgumentException("Invalid client deployment mode."); deploymentMode=mode; }
        // Installed defaults to the Machine deployment mode; any other edition must not name one.
        if(edition==ClientEdition.Installed && deploymentMode is null) deploymentMode=ClientDeploymentMode.Machine;
        if(edition!=ClientEdition.Installed && deploymentMode is not null) throw new ArgumentException("Portable does not accept an Installed deployment mode.");
        // Only the Machine and User members of InstallScopeType are accepted.
        InstallScopeType? installScope=null; if(values.TryGetValue("install-scope",out string? rawScope)) { if(!TryParseEnum(rawScope,out InstallScopeType scope) || scope is not (InstallScopeType.Machine or InstallScopeType.User)) throw new ArgumentException("Invalid client install scope."); installScope=scope; }
        if(edition==ClientEdition.Installed && installScope is null) throw new ArgumentException("Installed requires an install scope.");
        if(edition==ClientEdition.Portable && installScope is not null) throw new ArgumentException("Portable does not accept an Installed install scope.");
        if(!TryParseEnum(Required("trigger"),out ClientUpdateTrigger trigger)) throw new ArgumentException("Invalid coordinator trigger.");
        if(!int.TryParse(Required("client-pid"),out int clientProcessId) || clientProcessId<0) throw new ArgumentException("Invalid client process id.");
        string clientVersion=Required("client-version"); if(!Version.TryParse(clientVersion,out _)) throw new ArgumentException("Invalid client version.");
        // Non-Installed editions may not pass deployment-mode or install-scope, while Installed
        // may not pass package-root.
        HashSet<string> allowedOptions=edition!=ClientEdition.Installed ? new(StringComparer.OrdinalIgnoreCase) { "service-url", "channel", "edition", "rid", "client-version", "trigger", "client-pid", "client-exe", "package-root", "restart", "snapshot-parent-pid", "accepted-eula" } : new(StringComparer.OrdinalIgnoreCase) { "service-url", "channel", "edition", "deployment-mode", "install-scope", "rid", "client-version", "trigger", "client-pid", "client-exe", "restart", "snapshot-parent-pid", "accepted-eula" };
        if(sourceOptions.Any(option => !allowedOptions.Contains(option))) throw new ArgumentException("The coordinator arguments are not valid for this edition.");
        if(edition==ClientEdition.Portable && !values.ContainsKey("package-root")) throw new ArgumentException("Portable requires a package root.");
        // snapshot-parent-pid is valid only alongside --temporary-snapshot and must be a positive
        // integer.
        if(values.ContainsKey("snapshot-parent-pid") && !snapshot) throw new ArgumentException("The snapshot parent requires a temporary snapshot.");
        if(values.TryGetValue("snapshot-parent-pid",out string? rawSnapshotParent) && (!int.TryParse(rawSnapshotParent,out int snapshotParentProcessId) || snapshotParentProcessId<=0)) throw new ArgumentException("The snapshot parent process id is invalid.");
        string? acceptedEula=values.GetValueOrDefault("accepted-eula");
        // Expects an identifier of 1 to 64 characters, starting with a letter or digit and then
        // letters, digits, '.', '_' or '-', followed by ':' and exactly 64 lowercase hex digits;
        // \A and \z anchor the whole string.
        if(acceptedEula is not null && !Regex.IsMatch(acceptedEula,@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}:[0-9a-f]{64}\z",RegexOptions.CultureInvariant)) throw new ArgumentException("The accepted EULA argument is invalid.");
        return new(serviceUrl,channel,edition,deploymentMode,installScope,Required("rid"),clientVersion,trigger,clientProcessId,
            Path.GetFullPath(Required("client-exe")),values.TryGetValue("package-root",out string? packageRoot)?Path.GetFullPath(packageRoot):null,FENDANIA.PrivilegedOperations.PrivilegedProductRestartArgumentPolicy.Filter(restart),acceptedEula);

        // A missing option and one whose value is empty or whitespace fail alike.
        string Required(string name)=>values.TryGetValue(name,out string? value)&&!string.IsNullOrWhiteSpace(value)?value:throw new ArgumentException("Missing coordinator argument: "+name);
    }
    /// <summary>
    /// Enum.TryParse alone also accepts numeric strings such as '1' and comma lists; requiring the
    /// text to equal a declared name, ignoring case, limits input to a single named member.
    /// </summary>
    internal static bool TryParseEnum<T>(string value, out T parsed) where T : struct, Enum => Enum.TryParse(value, true, out parsed) && Enum.IsDefined(parsed) && Enum.GetNames<T>().Any(name => name.Equals(value, StringComparison.OrdinalIgnoreCase));
}
