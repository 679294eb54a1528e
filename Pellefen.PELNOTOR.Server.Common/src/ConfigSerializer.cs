/*
 * Loads and saves a single object of type T as a JSON file at the path given to the constructor.
 * Load and Save take the same semaphore before touching the file and release it in finally, so
 * within one process a read never overlaps a write.
 */
using System.Text.Json;

namespace Pellefen.PELNOTOR.Server.Common;

public class ConfigSerializer<T> where T : class
{
    /// <summary>
    /// Static in a generic class, so there is one lock per closed type T, shared by every instance
    /// even when they point at different files.
    /// </summary>
    private static readonly SemaphoreSlim fileLock = new SemaphoreSlim(1, 1);

    private readonly string filePath;

    public ConfigSerializer(string filePath)
    {
        this.filePath = filePath;
    }

    public async Task<T> Load()
    {
        await fileLock.WaitAsync();

        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file gives null instead of an exception, so callers must check the
                // result.
                return null;
            }

            var fileContent = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<T>(fileContent);
        }
        finally
        {
            fileLock.Release();
        }
    }

    public async Task Save(T argument)
    {
        await fileLock.WaitAsync();

        try
        {
            string json = JsonSerializer.Serialize(argument, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites any existing file at the path.
            await File.WriteAllTextAsync(filePath, json);
        }
        finally
        {
            fileLock.Release();
        }
    }
}
