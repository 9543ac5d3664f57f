/*
 * Registers the given logger factory and LogHelper's shared recent-event trail as singletons
 * before AddLogging, whose try-add registration then keeps this factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Logging;

internal static class LoggingServiceCollectionExtensions
{
    public static IServiceCollection AddQuickInstallerLogging(
        this IServiceCollection services,
        ILoggerFactory loggerFactory)
    {
        return services.AddSingleton(loggerFactory)
            .AddSingleton<IRecentStructuredEventTrail>(LogHelper.RecentStructuredEventTrail)
            .AddLogging();
    }
}
