namespace ZalnoRia.Core;

public static class DictionaryExtensions
{
    /// <summary>
    /// A present key whose text is passed to ConvertTo with the default as a type hint; a missing
    /// key returns the default unchanged.
    /// </summary>
    public static T GetValue<T>(this IDictionary<string, string> settings, string paramName, T defaultValue = default)
    {
        if (settings.TryGetValue(paramName, out var stringValue))
            return stringValue.ConvertTo(defaultValue);

        return defaultValue;
    }

	public static IDictionary<string, string> GetCommandLineArgs(this IEnumerable<string> args)
	{
		var dic = new Dictionary<string, string>();
		var argsArray = args.ToArray();
		if (argsArray.Length == 0) return dic;

		//parse the command line arguments passed to the App
		for (var i = 0; i < argsArray.Length; i++)
		{
			//first get the key
			var key = argsArray[i].Trim('"', ' ');
			string? value = null;
			if (key.StartsWith('-') || key.StartsWith('/'))
			{
				//ok it is a key, now look for the values
				var values = new List<string>();
				// Consumes every following token until one starting with '-' or '/', so "-a x y
				// -b" gives a="x y" and b=null.
				while (i < argsArray.Length - 1)
				{
					var nextValue = argsArray[i + 1].Trim('"', ' ');
					if (nextValue.StartsWith('-') || nextValue.StartsWith('/'))
					{
						//ok it is a new key
						break;
					}

					//this is a value
					values.Add(argsArray[++i].Trim('"',' '));
				}

				value = values.Count == 0 ? null : string.Join(" ", values);
			}
			// Trimming happens after value collection, so "--name" and "/name" both become "name"
			// and count as duplicates.
			key = key.Trim('/', '-');
			value = value?.Trim('/', '-', '"', ' ');

			if (dic.ContainsKey(key))
				throw new ArgumentException("Command line arguments has duplicate parameters.");

			// A bare token that is not a switch is also stored as a key with a null value.
			dic.Add(key, value!);
		}

		return dic;
	}

	public static void AddRange(this IDictionary<string, string> destination, IDictionary<string, string>? source)
    {
	    if (source == null) return;

	    foreach (var keyValue in source)
	    {
		    // Add throws on a key already in the destination rather than overwriting it.
		    destination.Add(keyValue.Key, keyValue.Value);
	    }
    }
}
