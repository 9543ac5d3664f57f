using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

public class ExpandoHelper
{
}

/// <summary>
/// Maps the members of an ExpandoObject onto a typed object, matching names without regard to case.
/// </summary>
public static class ExpandoMapper<T> where T : class
{
    private static readonly Dictionary<string, PropertyInfo> PropertyMap;

    static ExpandoMapper()
    {
        // Keys are lower-cased names, so a type with two properties differing only in case makes
        // ToDictionary throw when the type is first used.
        PropertyMap = typeof(T).GetRuntimeProperties().ToDictionary(p => p.Name.ToLower(), p => p);
    }

    public static void Map(ExpandoObject source, T destination)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        // For a reference type T, default(T) is null, so this rejects a null destination.
        if (destination == default(T))
        {
            throw new ArgumentNullException("destination");
        }

        // Iterate through the source expando object by converting it to a dictionary
        foreach (var kv in source)
        {
            // Look up the corresponding PropertyInfo on the destination type The source is not case sensitive so we
            // ensure all names are lower case before doing the lookup
            PropertyInfo propertyInfo;
            // Source members with no matching or no writable property are skipped silently rather
            // than reported.
            if (PropertyMap.TryGetValue(kv.Key.ToLower(), out propertyInfo) == true && propertyInfo.CanWrite == true)
            {
                // Get the type the property on the destination type
                var tod = propertyInfo.PropertyType;

                // If value is null we have to check it is nullable
                if (kv.Value == null)
                {
                    // Null is accepted for reference types and Nullable<T>; any other value type
                    // cannot hold it.
                    if (tod.IsValueType && tod.Name != "Nullable`1")
                    {
                        throw new ArgumentException("not nullable");
                    }
                }
                else
                {
                    // Check the .NET type of the source property and destination match - allows an exception to be
                    // thrown where the properties types dont match. The DLR will not throw this exeption it will just
                    // be ignored
                    if (kv.Value.GetType() != tod)
                    {
                        // On a type difference, conversion is tried first; only if that throws is
                        // the raw value tried as an Enum, and a second failure becomes "type
                        // mismatch".
                        try
                        {
                            var value = Conversion.GetValue(tod, kv.Value);

                            propertyInfo.SetValue(destination, value, null);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var newVal = (Enum)kv.Value;
                                propertyInfo.SetValue(destination, newVal, null);
                            }
                            catch (Exception)
                            {
                                throw new ArgumentException("type mismatch");
                            }
                        }
                    }
                    else
                    {
                        // Exact type match, so the value is assigned as it is with no conversion.
                        propertyInfo.SetValue(destination, kv.Value, null);
                    }
                }
            }
        }
    }
}
