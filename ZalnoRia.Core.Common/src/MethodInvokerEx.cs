/*
 * Invokes a method found by reflection on an instance created from a named type in a loaded
 * assembly. The full constructor resolves the assembly, instance and method once, and
 * ExecuteMethod reuses them on each call. The Assembly-only constructor sets neither the instance
 * nor the method, so its ExecuteMethod returns null.
 */
using System;
using System.Linq;
using System.Reflection;

public class MethodInvokerEx
{
    private readonly Assembly _assembly;
    private readonly object _classInstance;
    private readonly string _className;
    private readonly MethodInfo _methodInfo;
    private readonly string _methodName;

    public MethodInvokerEx(AssemblyName assemblyName, string className, string methodName)
    {
        _assembly = Assembly.Load(assemblyName);
        _className = className;
        _methodName = methodName;
        var classType = _assembly.GetType(_className);
        // The type needs a public parameterless constructor; an unknown class name leaves
        // classType null and CreateInstance throws.
        _classInstance = Activator.CreateInstance(classType) ?? throw new ArgumentNullException("_classInstance");
        // A method with a single parameter of the class's own type is preferred; otherwise the
        // first public method with that name is used.
        _methodInfo = classType.GetRuntimeMethod(_methodName, new[] { classType })
            ?? classType.GetRuntimeMethods().FirstOrDefault(m => m.Name == _methodName && m.IsPublic)
            ?? throw new ArgumentNullException("_methodInfo");
    }

    public MethodInvokerEx(Assembly assembly)
    {
        _assembly = assembly;
    }

    public T ExecuteMethod<T>(params object[] parameters) where T : class
    {
        return ExecuteMethod<T>(_assembly, _classInstance, _methodInfo, parameters);
    }

    public static T ExecuteMethod<T>(Assembly assembly, object classInstance, MethodInfo methodInfo, params object[] parameters)
        where T : class
    {
        T ret = default(T);
        if (methodInfo != null)
        {
            // A result that is not a T, including a boxed value type, comes back as null through
            // the as cast.
            ret = methodInfo.Invoke(classInstance, parameters) as T;
        }

        return ret;
    }
}
