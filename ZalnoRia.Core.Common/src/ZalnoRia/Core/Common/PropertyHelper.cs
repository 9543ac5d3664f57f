using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;

namespace ZalnoRia.Core.Common;

public static class PropertyHelper
{
    /// <summary>
    /// Creates a new instance of T1 and copies the properties from <paramref name="source" /> objects.
    /// </summary>
    /// <typeparam name="T1">Destination type.</typeparam>
    /// <typeparam name="T2">Source type.</typeparam>
    /// <param name="source">Source object.</param>
    /// <returns></returns>
    [DebuggerStepThrough]
    public static T1 CopyProperties<T1, T2>(T2 source) where T1 : new()
    {
        // T1 needs a parameterless constructor because the copy target is created here before any
        // property is copied.
        var propertyObject = new T1();
        CopyProperties(source, propertyObject);
        return propertyObject;
    }

    /// <summary>
    /// Creates a new instance of T1 and copies the properties from <paramref name="source" /> objects.
    /// </summary>
    /// <typeparam name="T1">Destination type.</typeparam>
    /// <param name="source">Source object.</param>
    /// <returns></returns>
    [DebuggerStepThrough]
    public static T1 CopyProperties<T1>(T1 source) where T1 : new()
    {
        var propertyObject = new T1();
        CopyProperties(source, propertyObject);
        return propertyObject;
    }

    /// <summary>
    /// Creates a new instance of T1 and copies the properties from <paramref name="source" /> objects.
    /// </summary>
    /// <typeparam name="T1">Destination type.</typeparam>
    /// <param name="source">Source object.</param>
    /// <returns></returns>
    [DebuggerStepThrough]
    public static T1 CopyProperties<T1>(this object source) where T1 : new()
    {
        var propertyObject = new T1();
        CopyProperties(source, propertyObject);
        return propertyObject;
    }

    /// <summary>
    /// Copy the properties from the one object to another using reflection.
    /// </summary>
    /// <typeparam name="T1">Destination type.</typeparam>
    /// <typeparam name="T2">Source type.</typeparam>
    /// <param name="source">Source object.</param>
    /// <param name="destination">Destination object; will be overwritten.</param>
    /// <param name="overwrite">Indicates whether to overwrite the property in the destination object if it exists there. Default is TRUE.</param>
    /// <param name="overWriteIfEmpty">Indicates whether to overwrite a property when the property value is empty in destination and either it's null or an empty string in source?  Can be used with overwrite.</param>
    /// <param name="excludedProps"></param>
    [DebuggerStepThrough]
    public static void CopyProperties<T1, T2>(this T2 source, T1 destination, bool overwrite = true, bool overWriteIfEmpty = true, string[]? excludedProps = null)
    {
        // Copying the array into a list lets a null excludedProps become an empty list, so the
        // Where filter below never has to check for null.
        List<string>? excludedList = excludedProps == null ? null : [.. excludedProps];
        excludedList ??= new(0);
        var destProperties = destination.GetType().GetProperties()
            .Where(x => x.CanWrite && !excludedList.Contains(x.Name));

        foreach (var propertyInfo in destProperties)
        {
            // The source and destination property lists are rebuilt on every pass of the loop.
            // SingleOrDefault throws if two properties share a name, for example when a derived
            // type hides a base property with new.
            var sourceProp = source.GetType().GetProperties().Where(x => x.CanRead)
                .ToList()
                .SingleOrDefault(x => x.Name == propertyInfo.Name);
            var destProp = destination.GetType().GetProperties()
                .ToList()
                .SingleOrDefault(x => x.Name == propertyInfo.Name);

            // Properties that exist only on the destination are left untouched. SetValue still
            // throws if the source and destination property types are not assignable.
            if (sourceProp == null || destProp == null || destProp.CanWrite == false)
                continue;

            var value = sourceProp.GetValue(source, null);
            // A null source value is skipped only when overWriteIfEmpty is false. Otherwise the
            // null is written over whatever the destination holds.
            if (value is null and not string && !overWriteIfEmpty)
                continue;

            if (!overwrite)
            {
                // In no-overwrite mode, a value of "0" counts as empty, so a default numeric 0 in
                // the destination can still be filled from the source.
                var t1 = destProp.GetValue(destination, null).ToStringX("");
                if (t1 == "0")
                    t1 = string.Empty;

                var t2 = value.ToStringX("");
                if (t2 == "0")
                    t2 = string.Empty;

                // The value is written only when the destination is empty and the source is not.
                // For example, destination 0 with source 5 writes 5, but destination 3 with source
                // 5 keeps 3.
                if (!t1.IsEmpty())
                    continue;

                if (t2.IsEmpty())
                    continue;
            }
            else 
            {
                // In overwrite mode with overWriteIfEmpty false, a blank or whitespace source
                // string does not replace a non-empty destination value.
                if (!overWriteIfEmpty && destProp.CanRead)
                {
                    var destValue = destProp.GetValue(destination, null).ToStringX("");
                    var valueStr = value.ToStringX("");

                    if (!string.IsNullOrEmpty(destValue) && string.IsNullOrWhiteSpace(valueStr))
                        continue;
                }
            }

            // propertyInfo and destProp are the same property, found by name on the same
            // destination type.
            propertyInfo.SetValue(destination, value, null);
        }
    }

    /// <summary>
    /// Is the Property a primary data type, such as a string, int, decimal, etc?
    /// </summary>
    /// <param name="propertyInfo">The <see cref="PropertyInfo" /> to check.</param>
    [DebuggerStepThrough]
    public static bool IsPropertyPrimaryDataType(this PropertyInfo propertyInfo)
    {
        var propType = propertyInfo.PropertyType;

        // Primitive covers int, bool, char, double and the like. Nullable types such as int? are
        // not primitive and give false here.
        return propType.IsPrimitive || propType == typeof(string) || propType == typeof(decimal) || propType == typeof(DateTime);
    }

    /// <summary>
    /// Does the property contain a <see cref="List{T}" />?
    /// </summary>
    /// <param name="propertyInfo">The <see cref="PropertyInfo" /> to check.</param>
    [DebuggerStepThrough]
    public static bool IsPropertyListOfT(this PropertyInfo propertyInfo)
    {
        // Only List<T> itself matches. IList<T>, arrays and subclasses of List<T> give false.
        if (propertyInfo.PropertyType.IsGenericType && propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            return true;

        return false;
    }

    /// <summary>
    /// Copy a list from one generic type to another.
    /// This uses <see cref="CopyProperties{T1,T2}(T2)" />
    /// </summary>
    /// <typeparam name="T1">The destination generic type.</typeparam>
    /// <typeparam name="T2">The source generic type.</typeparam>
    /// <param name="source">The source list.</param>
    /// <returns></returns>
    [DebuggerStepThrough]
    public static List<T1> CopyList<T1, T2>(List<T2> source) where T1 : new()
    {
        // The list is pre-sized to the source count. Each item is copied with the default
        // overwrite settings.
        var sourceList = new List<T1>(source.Count);
        foreach (var item in source)
        {
            var destObj = CopyProperties<T1, T2>(item);
            sourceList.Add(destObj);
        }

        return sourceList;
    }

    /// <summary>
    /// Takes a dictionary of values read from a runtime source and updates the properties of a given poco object using reflection.
    /// </summary>
    /// <param name="dictionary">The property key-value-pairs read from runtime XML file elements.</param>
    /// <param name="propertyObject">The object to be updated via reflection.</param>
    [DebuggerStepThrough]
    public static void CopyProperties<T>(IDictionary<string, string> dictionary, T propertyObject) where T : class
    {
        if (propertyObject == null)
            throw new ArgumentNullException(nameof(propertyObject), @"Cannot set values to a property object that is NULL.");

        var allProperties = propertyObject.GetType().GetProperties();
        // A null dictionary is treated as empty, so nothing is set and nothing is thrown.
        dictionary ??= new Dictionary<string, string>(0);
        foreach (var dictionaryItem in dictionary)
        {
            object value = dictionaryItem.Value;

            // Keys are matched without regard to case, so "name" sets Name. SingleOrDefault throws
            // if the type has two properties that differ only by case.
            var propertyInfo = allProperties.SingleOrDefault(x => x.Name.Equals(dictionaryItem.Key, StringComparison.OrdinalIgnoreCase));
            if (propertyInfo == null)
            {
                System.Diagnostics.Trace.WriteLine($@"Could not find property for: {dictionaryItem.Key} = {value}.");
                continue;
            }

            if (propertyInfo.CanWrite == false)
            {
                System.Diagnostics.Trace.WriteLine($@"Cannot set values for property without a setter: {dictionaryItem.Key} = {value}.");
                continue;
            }

            // Conversion runs only when the property is not already a string. Every dictionary
            // value starts as a string.
            if (propertyInfo.PropertyType != value.GetType())
                value = Conversion.GetValue(propertyInfo.PropertyType, value, null);

            propertyInfo.SetValue(propertyObject, value, null);
        }

    }

    /// <summary>
    /// Sets a property's value.
    /// Can only SET properties.
    /// </summary>
    /// <typeparam name="T">The Type of object to check for the property.</typeparam>
    /// <param name="source">The object to check for the property.</param>
    /// <param name="propertyName">The name of the property to set.</param>
    /// <param name="newValue">The value to set on the property.</param>
    /// <returns>TRUE indicates the value was set.</returns>
    [DebuggerStepThrough]
    public static bool SetProperty<T>(T source, string propertyName, object newValue) where T : class
    {
        // Only writable properties with an exact, case-sensitive name match are found. A read-only
        // property gives false instead of an exception.
        var propInfo = source.GetType().GetProperties().SingleOrDefault(x => x.CanWrite && x.Name == propertyName);
        if (propInfo == null)
            return false;

        propInfo.SetValue(source, newValue, null);
        return true;
    }

    /// <summary>
    /// Gets a property's value.
    /// Can only GET properties.
    /// </summary>
    /// <typeparam name="T">The Type of object to check for the property.</typeparam>
    /// <param name="source">The object to check for the property.</param>
    /// <param name="propertyName">The name of the property to get.</param>
    public static object GetProperty<T>(T source, string propertyName)
    {
        // A null source gives null, the same as a missing property.
        var propInfo = source?.GetType().GetProperties().SingleOrDefault(x => x.Name == propertyName);
        if (propInfo == null)
            return null;

        return propInfo.GetValue(source, null);
    }
}

public static class StringHelper
{
    /// <summary>
    /// Dynamically, using reflection, goes through all properties in the given entity <paramref name="entity" />
    /// and trims any string properties on that entity, sets to string.Empty if it's null.
    /// </summary>
    /// <typeparam name="T">The entity type.</typeparam>
    /// <param name="entity">The entity to trim <see cref="string" /> properties on.</param>
    /// <param name="setEmptyIfNull">With old database, you can get empty strings in the database.  These can sometimes cause issues
    /// with foreign key validation and execution.  However, you also don't want to insert an empty string in the database for no reason.
    /// So passing in TRUE will set empty strings for strings (nullable or not) if they are currently NULL. Default is TRUE.</param>        
    public static void TrimObject<T>(T entity, bool setEmptyIfNull = true)
    {
        // Lists are handled first. String items are trimmed in place, and any other item is
        // trimmed recursively, so a list of objects has each object's string properties trimmed.
        if (entity is System.Collections.IList listObj)
        {
            for (var i = 0; i < listObj.Count; i++)
            {
                var item = listObj[i];

                // A null item inside a list goes to the recursive call. That call finds no
                // properties and returns without setting anything.
                if (item is string strVal)
                {
                    strVal = strVal.Trim();
                    item = strVal;

                    listObj[i] = item;
                }
                else
                {
                    TrimObject(item, setEmptyIfNull);
                }
            }

            return;
        }

        var propertyInfo = entity?.GetType()?.GetProperties() ?? Array.Empty<PropertyInfo>();
        foreach (var property in propertyInfo)
        {
            if (property.PropertyType == typeof(string))
            {
                // Read-only string properties are skipped and keep their untrimmed value.
                if (property.CanWrite)
                {
                    var stringValue = property.GetValue(entity, null);
                    if (stringValue != null)
                        property.SetValue(entity, ((string)stringValue).Trim(), null);
                    else
                    {
                        if (setEmptyIfNull)
                            property.SetValue(entity, string.Empty, null);
                    }
                }
            }
            else
            {
                // Only properties whose current value is an IList are walked. Single nested
                // objects are not trimmed.
                if (property.GetValue(entity, null) is System.Collections.IList listProperty)
                    TrimObject(listProperty, setEmptyIfNull);
            }
        }
    }

    /// <summary>
    /// Creates a query string (excluding the '?') from the properties on the given object.
    /// </summary>
    /// <param name="urlObject">The object to create query string from.</param>
    public static string GetQueryString<T>(T urlObject)
    {
        var result = string.Empty;
        // Properties come from the static type T, not the runtime type. Names are written as-is,
        // values are URL encoded, and a null value gives an empty entry such as
        // "Name=".
        foreach (var propertyInfo in typeof(T).GetProperties().Where(x => x.CanRead))
                    result += $@"&{propertyInfo.Name}={Uri.EscapeDataString(propertyInfo.GetValue(urlObject)?.ToString() ?? string.Empty)}";

        // This drops the leading '&' added before the first pair. For example, "&a=1&b=2" becomes
        // "a=1&b=2".
        if (!string.IsNullOrEmpty(result))
            result = result[1..];
        return result;
    }

    /// <summary>
    /// Use randomness to generate a string.
    /// </summary>
    /// <param name="length">The length of the string. Max length currently is 32.</param>
    /// <param name="option">The Guid option used to create the fairly unique string.
    /// "N" - digits only (as default).
    /// "D" - digits and dashes.
    /// "B" - numbers, dashes, and braces.
    /// "P" - numbers, dashes and parentheses.
    /// "X" - hexadecimal pseudo array with numbers.
    /// </param>        
    public static string GetRandomString(int length = 32, string option = "N")
    {
        // The cap keeps the length at 32 or less. "N" gives 32 hex characters, so any length up to
        // 32 fits. A negative length makes Substring throw.
        return Guid
            .NewGuid()
            .ToString(option)
            .Substring(0, length > 32 ? 32 : length);
    }
}
