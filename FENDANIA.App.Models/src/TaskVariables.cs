/*
 * Defines three shared string constants in a static, never-instantiated class.
 */
namespace FENDANIA.App.Models;
public static class TaskVariables {
    public const string APPLY_UPDATE = "UPDATE";
    public const string INSTALLED = "INSTALLED";
    public const string PORTABLE = "PORTABLE";
}
