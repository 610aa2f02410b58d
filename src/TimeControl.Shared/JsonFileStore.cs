/*
 * Loads and saves objects as indented camelCase JSON, recreating a default file when the stored
 * one is missing, empty or unparsable. Writes go to a ".tmp" sibling that is then moved over the
 * target. Both opening and moving retry briefly on IOException because the file may be held open
 * elsewhere.
 */
using System.Text.Json;

namespace TimeControl.Shared;

public static class JsonFileStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// A missing, empty or unparsable file is replaced on disk by createDefault's value. An
    /// IOException returns a default without writing it, and a JSON null deserializes to a default
    /// that is not persisted.
    /// </summary>
    public static T Read<T>(string path, Func<T> createDefault) where T : class
    {
        StoragePaths.EnsureDirectories();
        if (!File.Exists(path))
            return CreateAndPersist(path, createDefault);

        try
        {
            using var stream = OpenWithShare(path, FileMode.Open, FileAccess.Read);
            if (stream.Length == 0 || LooksCorrupt(stream))
                return CreateAndPersist(path, createDefault);

            // LooksCorrupt has already consumed one byte, so the position is reset before
            // deserializing.
            stream.Position = 0;
            return JsonSerializer.Deserialize<T>(stream, Options) ?? createDefault();
        }
        catch (JsonException)
        {
            return CreateAndPersist(path, createDefault);
        }
        catch (IOException)
        {
            return createDefault();
        }
    }

    public static void Write<T>(string path, T value)
    {
        StoragePaths.EnsureDirectories();
        var json = JsonSerializer.Serialize(value, Options);
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        // Retries the move up to 10 times, 50 ms apart. On the tenth failure the exception filter
        // is false, so the IOException propagates and the .tmp file stays behind.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < 9)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Persisting is best-effort: access and I/O errors are ignored and the in-memory default is
    /// still returned.
    /// </summary>
    private static T CreateAndPersist<T>(string path, Func<T> createDefault) where T : class
    {
        var created = createDefault();
        try
        {
            Write(path, created);
        }
        catch (UnauthorizedAccessException)
        {
            // Brak zapisu — watek UI i tak dostanie model; usluga utworzy plik z wlasciwymi katalogami.
        }
        catch (IOException)
        {
            // Plik moze byc otwarty przez usluge.
        }

        return created;
    }

    /// <summary>
    /// Checks only the first byte: '{', '[', a quote, whitespace or 0xEF pass. Anything else, such
    /// as a leading zero byte, counts as corrupt and makes Read overwrite the file with a default.
    /// </summary>
    private static bool LooksCorrupt(Stream stream)
    {
        stream.Position = 0;
        var first = stream.ReadByte();
        if (first < 0)
            return true;

        // JSON zwykle zaczyna sie od '{' lub '[' (po obcięciu — czesto '{' z zerami w pozniejszych bajtach).
        var b = (char)first;
        if (b is '{' or '[' or '\r' or '\n' or '\t' or ' ' or '"')
            return false;

        // Znacznik BOM UTF-8.
        return first != 0xEF;
    }

    /// <summary>
    /// Uses FileShare.ReadWrite so other readers and writers are not blocked. The first 9
    /// IOExceptions are retried 50 ms apart and the tenth propagates.
    /// </summary>
    private static FileStream OpenWithShare(string path, FileMode mode, FileAccess access)
    {
        // TrayApp i usluga moga czytac rownolegle.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                return new FileStream(path, mode, access, FileShare.ReadWrite);
            }
            catch (IOException) when (attempt < 9)
            {
                Thread.Sleep(50);
            }
        }

        return new FileStream(path, mode, access, FileShare.ReadWrite);
    }
}
