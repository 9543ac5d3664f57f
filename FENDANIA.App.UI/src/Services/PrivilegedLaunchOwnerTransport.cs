using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// ScheduledInvocation is null when the request carries no scheduled invocation.
/// </summary>
public sealed record PrivilegedLaunchOwnerRequest(
    Guid RequestId,
    PrivilegedLaunchIntent Intent,
    ScheduledClientInvocation? ScheduledInvocation);

public sealed record PrivilegedLaunchOwnerProposal(
    PrivilegedLaunchOwnerRequest Request,
    PrivilegedLaunchProposalMode Mode);

/// <summary>
/// Commit is matched to its request by RequestId; ExpectedOwnerProcessId names the one process
/// meant to own the launch. Descriptor is null when the owner reuses the host it already retains.
/// </summary>
public sealed record PrivilegedLaunchOwnerCommit(
    Guid RequestId,
    int ExpectedOwnerProcessId,
    PrivilegedHostHandoffDescriptor? Descriptor);
