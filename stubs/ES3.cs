// Stand-in for Easy Save 3 (ES3): each save is a JSON file of keys, named after the save, in the
// game folder. A missing file or key gives the default; a value that can't be read as the type throws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllText(filePath, JsonSerializer.Serialize(keys));
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Read(filePath).TryGetValue(key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        return File.Exists(filePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath)) : new Dictionary<string, string>();
    }
}
