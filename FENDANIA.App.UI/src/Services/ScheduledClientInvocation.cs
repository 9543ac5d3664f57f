using System.Globalization;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Carries the automatic-update choices from scheduled Task Scheduler launches.
/// </summary>
public sealed record ScheduledClientInvocation(
    Guid RequestId,
    ScheduledUpdateSelection Selection)
{
    /// <summary>
    /// Is the first argument that requests the scheduled update check.
    /// </summary>
    public const string ModeArgument = "--updatecheck";

    /// <summary>
    /// Is the flag that enables automatic updates for the listed scopes.
    /// </summary>
    public const string ApplyUpdatesArgument = "--applyupdates";

    /// <summary>
    /// Is the value that starts the client minimized.
    /// </summary>
    public const string MinimizedArgument = "--minimized";

    /// <summary>
    /// The message format is prefix, request id as 32 hex digits, and the selection as a decimal
    /// integer, separated by pipes.
    /// </summary>
    private const string MessagePrefix = "SCHEDULED_UPDATE_V1";

    /// <summary>
    /// Indicates whether the program was started for the update-check flag.
    /// </summary>
    /// <param name="arguments">Are the arguments that were passed with the program.</param>
    /// <returns>True if the first argument requests the Task Scheduler update mode.</returns>
    public static bool IsRequested(IReadOnlyList<string> arguments) => arguments.Count > 0 && arguments[0].Equals(ModeArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts a Task Scheduler command-line selection into an invocation.
    /// </summary>
    /// <param name="arguments">Are the program arguments without the executable path.</param>
    /// <param name="invocation">Receives the parsed invocation when the call succeeds.</param>
    /// <returns>True if the program was asked to do the scheduled update task and the choices could be read.</returns>
    public static bool TryParseArguments(IReadOnlyList<string> arguments, out ScheduledClientInvocation? invocation)
    {
        invocation = null;
        // The selection is read from the arguments after the mode flag, so "--updatecheck
        // installed portable" passes ["installed", "portable"].
        if (!IsRequested(arguments) || !TryParseSelection(arguments.Skip(1).ToArray(), out var requestedSelection))
            return false;

        // A fresh id is made for each launch so a forwarded message can be told apart from earlier
        // ones.
        invocation = new ScheduledClientInvocation(Guid.NewGuid(), requestedSelection);
        return true;
    }

    /// <summary>
    /// Converts this invocation into a small second-instance message.
    /// </summary>
    /// <returns>Is the serialized invocation.</returns>
    public string ToMessage() => $"{MessagePrefix}|{RequestId:N}|{((int)Selection).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Converts a second-instance message into an invocation.
    /// </summary>
    /// <param name="message">Is the text received from another instance.</param>
    /// <param name="invocation">Receives the valid invocation when the message can be read.</param>
    /// <returns>True if the message contains a valid request.</returns>
    public static bool TryParseMessage(string message, out ScheduledClientInvocation? invocation)
    {
        invocation = null;
        // The longest well-formed message is 19 + 1 + 32 + 1 + a few digits, so anything over 80
        // characters is rejected before splitting.
        if (message.Length > 80)
            return false;

        var parts = message.Split('|');
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits reach the
        // cast, and the cast value must still pass the contract check.
        if (parts.Length != 3 || parts[0] != MessagePrefix || !Guid.TryParseExact(parts[1], "N", out var requestId) || requestId == Guid.Empty || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var rawSelection) || !ScheduledUpdateSelectionContract.IsValid((ScheduledUpdateSelection)rawSelection))
            return false;

        invocation = new ScheduledClientInvocation(requestId, (ScheduledUpdateSelection)rawSelection);
        return true;
    }

    /// <summary>
    /// Reads the selections from a command line.
    /// </summary>
    /// <param name="arguments">Are the selections after the update-check flag.</param>
    /// <param name="selection">Receives the selections that were requested.</param>
    /// <returns>True if the selections could be read.</returns>
    internal static bool TryParseSelection(IReadOnlyList<string> arguments, out ScheduledUpdateSelection selection)
    {
        selection = ScheduledUpdateSelection.None;
        // Both check scopes are required in fixed order; at most three more arguments fit: the
        // apply flag and two scopes.
        if (arguments.Count < 2 || arguments.Count > 5 || !arguments[0].Equals("installed", StringComparison.OrdinalIgnoreCase) || !arguments[1].Equals("portable", StringComparison.OrdinalIgnoreCase))
            return false;

        // Every accepted command line checks both stacks, so automatic scopes can never exceed the
        // check scopes.
        selection = ScheduledUpdateSelection.Installed | ScheduledUpdateSelection.Portable;
        if (arguments.Count == 2)
            return true;

        // The apply flag without any scope after it is rejected, as is any other third argument.
        if (!arguments[2].Equals(ApplyUpdatesArgument, StringComparison.OrdinalIgnoreCase) || arguments.Count == 3)
        {
            selection = ScheduledUpdateSelection.None;
            return false;
        }

        for (var i = 3; i < arguments.Count; i++)
        {
            var scope = arguments[i] switch
            {
                var value when value.Equals("installed", StringComparison.OrdinalIgnoreCase) => ScheduledUpdateSelection.AutomaticInstalled,
                var value when value.Equals("portable", StringComparison.OrdinalIgnoreCase) => ScheduledUpdateSelection.AutomaticPortable,
                _ => ScheduledUpdateSelection.None
            };

            // An unknown word or a repeated scope fails the whole parse, for example "installed
            // installed" after the apply flag.
            if (scope == ScheduledUpdateSelection.None || selection.HasFlag(scope))
            {
                // The selection is reset so a failed parse never leaves partial flags in the out
                // value.
                selection = ScheduledUpdateSelection.None;
                return false;
            }

            selection |= scope;
        }

        return true;
    }
}
