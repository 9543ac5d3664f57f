namespace ZalnoRia.Core.Common.Json;

/// <summary>Loads settings objects, whole or by section, from a JSON file and saves them back.</summary>
public interface IJsonSettingsReader
{
    string ConfigurationFilePath { get; set; }

    T Load<T>() where T : class, new();

    T LoadSection<T>(string sectionName = "") where T : class, new();

    object Load(Type type);

    object LoadSection(Type type, string sectionName = "");

    void Save(object saveObject);
}
