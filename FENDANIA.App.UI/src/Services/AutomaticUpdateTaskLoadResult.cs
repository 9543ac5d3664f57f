/*
 * Immutable result of loading the automatic-update task. NotFound and Unavailable are shared
 * instances that hold no definition, and Loaded requires a non-null one. Because the constructor
 * is private, these three paths are the only way to create a result, so Definition is non-null
 * exactly when State is Loaded.
 */
namespace FENDANIA.App.UI.Services;

public sealed record AutomaticUpdateTaskLoadResult
{
    private AutomaticUpdateTaskLoadResult(
        AutomaticUpdateTaskLoadState state,
        AppTaskDefinition? definition,
        bool requiresCanonicalRewrite = false)
    {
        State = state;
        Definition = definition;
        RequiresCanonicalRewrite = requiresCanonicalRewrite;
    }

    public static AutomaticUpdateTaskLoadResult NotFound { get; } =
        new(AutomaticUpdateTaskLoadState.NotFound, definition: null);

    public static AutomaticUpdateTaskLoadResult Unavailable { get; } =
        new(AutomaticUpdateTaskLoadState.Unavailable, definition: null);

    public AutomaticUpdateTaskLoadState State { get; }

    public AppTaskDefinition? Definition { get; }

    /// <summary>
    /// This is true only when Loaded receives it as true; both shared results keep it false.
    /// </summary>
    public bool RequiresCanonicalRewrite { get; }

    public static AutomaticUpdateTaskLoadResult Loaded(
        AppTaskDefinition definition,
        bool requiresCanonicalRewrite = false) =>
        new(
            AutomaticUpdateTaskLoadState.Loaded,
            definition ?? throw new ArgumentNullException(nameof(definition)),
            requiresCanonicalRewrite);
}
