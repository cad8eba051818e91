// Stand-in for Easy Save 3 (ES3): keys and values in a JSON file named by the save file, under
// Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    static string PathOf(string file) => Path.Combine(Application.persistentDataPath, file);

    static JObject Read(string file)
    {
        var path = PathOf(file);
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    /// <summary>
    /// A file that does not exist comes back empty here, so this throws KeyNotFoundException, where
    /// Easy Save throws FileNotFoundException for a missing file.
    /// </summary>
    public static T Load<T>(string key, string filePath) =>
        Read(filePath).TryGetValue(key, out var v) ? v.ToObject<T>() : throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\"");

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var v) ? v.ToObject<T>() : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        var all = Read(filePath);
        all[key] = JToken.FromObject(value, JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(PathOf(filePath), all.ToString());
    }
}
