/*
 * Carries one flag telling whether the client started as a scheduled run.
 */
namespace FENDANIA.App.UI.Services;

public sealed record ScheduledClientStartup(bool IsScheduled);
