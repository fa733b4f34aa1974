using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Skipper.Interfaces;

namespace Skipper.Core.Interfaces;

public static class SystemServicesExtensions
{
    /// <summary>
    /// Same as LoadFileAsync, but does deserialization of the file contents into an object
    /// </summary>
    public static async Task<T?> LoadObjectAsync<T>(this ISystemServices systemServices, ObjectStorageLocation location,
        string name) where T : class
    {
        var contents = await systemServices.LoadFileAsync(location, name);
        // Null or empty file contents yield null without attempting deserialization.
        if (string.IsNullOrEmpty(contents))
            return null;

        // Malformed JSON throws out of this method; nothing here catches it.
        return JsonConvert.DeserializeObject<T>(contents);
    }

    /// <summary>
    /// Same as StoreFileAsync, but does serialization of an object to json before passing it to StoreFileAsync
    /// </summary>
    public static Task StoreObjectAsync<T>(this ISystemServices systemServices, ObjectStorageLocation location,
        string name, T? obj) where T : class
    {
        // A null object passes null contents on, rather than being serialized to the JSON text
        // null.
        if (obj == null)
            return systemServices.StoreFileAsync(location, name, null);

        var contents = JsonConvert.SerializeObject(obj);
        return systemServices.StoreFileAsync(location, name, contents);
    }
}
