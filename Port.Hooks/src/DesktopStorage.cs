/*
 * Saves and loads the game's profile, player and custom data as one file in a save directory.
 * Write puts a format byte followed by each object's own Write(Stream) output, found by
 * reflection, and WriteBytes stores it through a temporary file that replaces savegame and keeps
 * the previous copy as savegame.bak. Read tries savegame, then the backup, and restores savegame
 * from a backup that loads; a structural check runs before any object is touched. The custom
 * section of the last successful load is kept so ReapplyCustom can read it into another object
 * once per Configure.
 */
using System.Reflection;
using Port.Bridge;

namespace Port.Hooks;

public static class DesktopStorage
{
    private const byte Version = 101;
    private static string? rootOverride;
    private static byte[]? savedCustomBytes;
    private static bool customReapplied;
    /// <summary>
    /// With no override, saves go under the user's Documents folder.
    /// </summary>
    public static string SaveDirectory => rootOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Z0MB1ES",
        "Saves");

    /// <summary>
    /// Also points LocalScores at the chosen directory and forgets custom bytes from any earlier
    /// load, so ReapplyCustom does nothing until a new load.
    /// </summary>
    public static void Configure(string? directory)
    {
        rootOverride = directory is null ? null : Path.GetFullPath(directory);
        LocalScores.Configure(SaveDirectory);
        savedCustomBytes = null;
        customReapplied = false;
    }

    public static void ReapplyCustom(object custom)
    {
        // Runs at most once per Configure and only after a successful load stored bytes; the flag
        // is set before reading, so a failed attempt is not retried.
        if (customReapplied || savedCustomBytes is null) return;
        customReapplied = true;
        try
        {
            using MemoryStream stream = new(savedCustomBytes, writable: false);
            Serialize(custom, nameof(Read), stream);
            // The custom reader must consume exactly the saved section.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unconsumed custom save bytes.");
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or TargetInvocationException or ArgumentException)
        {
            Console.Error.WriteLine(
                $"CUSTOM_SAVE_REAPPLY_SKIPPED reason={exception.GetBaseException().GetType().Name}");
        }
    }

    public static void Write(object profile, object player, object custom)
    {
        using MemoryStream stream = new();
        stream.WriteByte(Version);
        // TryLoad reads profile, player and custom in this same order after the format byte.
        Serialize(profile, nameof(Write), stream);
        Serialize(player, nameof(Write), stream);
        Serialize(custom, nameof(Write), stream);
        WriteBytes(stream.ToArray());
    }

    public static void Read(object profile, object player, object custom)
    {
        string path = Path.Combine(SaveDirectory, "savegame");
        string backup = path + ".bak";
        if (TryLoad(path, profile, player, custom)) return;
        // The backup is copied to a uniquely named temp file and moved over savegame, so savegame
        // is replaced in one move and the backup remains.
        if (TryLoad(backup, profile, player, custom))
        {
            string temp = path + ".recover-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(backup, temp);
                File.Move(temp, path, overwrite: true);
                Console.WriteLine("SAVE_RECOVERED backup");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Returns false for a missing or rejected file and logs why; on success the objects are filled
    /// and the custom bytes are kept. A reader that fails partway can leave the earlier objects
    /// already filled.
    /// </summary>
    private static bool TryLoad(string path, object profile, object player, object custom)
    {
        if (!File.Exists(path)) return false;
        try
        {
            byte[] data = File.ReadAllBytes(path);
            if (!Valid(data, profile, custom))
                throw new InvalidDataException("Invalid version-101 save structure.");
            using MemoryStream stream = new(data, writable: false);
            // Skips the format byte, which Valid has already checked.
            stream.Position = 1;
            Serialize(profile, nameof(Read), stream);
            Serialize(player, nameof(Read), stream);
            int customStart = (int)stream.Position;
            Serialize(custom, nameof(Read), stream);
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unconsumed save bytes.");
            savedCustomBytes = data[customStart..];
            Console.WriteLine($"SAVE_LOADED {Path.GetFileName(path)} bytes={data.Length}");
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidDataException or TargetInvocationException
            or ArgumentException)
        {
            // Reflection wraps reader exceptions in TargetInvocationException, so the base
            // exception's type is logged.
            Console.WriteLine($"SAVE_SKIPPED {Path.GetFileName(path)} reason={exception.GetBaseException().GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Checks the byte layout against the lengths of profile.achievables and custom.customImg
    /// without running any reader. Byte 0 is the format byte, byte 1 must be 4, bytes 2 to 5 are
    /// not checked, and then achievables.Length + 6 bytes must each be 0 or 1.
    /// </summary>
    private static bool Valid(byte[] data, object profile, object custom)
    {
        bool[]? achievables = (bool[]?)profile.GetType().GetField("achievables")?.GetValue(profile);
        Array? levels = (Array?)custom.GetType().GetField("customImg")?.GetValue(custom);
        if (achievables is null || levels is null ||
            data.Length < 6 + achievables.Length + 6 + levels.Length ||
            data[0] != Version || data[1] != 4) return false;
        int offset = 6;
        for (int index = 0; index < achievables.Length + 6; index++)
            if (data[offset++] > 1) return false;
        // Each level has a flag byte of 0 or 1; a set flag is followed by four bytes whose fourth
        // is a length, then that many bytes. Example: 10 achievables and 2 levels, the first with
        // length 3, need exactly 6 + 16 + 1 + 4 + 3 + 1 = 31 bytes.
        foreach (object level in levels)
        {
            if (offset >= data.Length || data[offset] > 1) return false;
            if (data[offset++] == 0) continue;
            if (offset + 4 > data.Length) return false;
            byte count = data[offset + 3];
            offset += 4;
            if (offset + (long)count > data.Length) return false;
            offset += count;
        }
        return offset == data.Length;
    }

    /// <summary>
    /// Calls an instance method of this name that takes one Stream, public or not; a missing method
    /// throws MissingMethodException, which the load and reapply catch filters do not list.
    /// </summary>
    private static void Serialize(object target, string method, Stream stream)
    {
        MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic, null, [typeof(Stream)], null)
            ?? throw new MissingMethodException(target.GetType().FullName, method + "(Stream)");
        _ = info.Invoke(target, [stream]);
    }

    public static void WriteBytes(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Only buffers that start with the current format byte are written.
        if (data.Length == 0 || data[0] != Version)
            throw new InvalidDataException("Expected version-101 save bytes.");
        string directory = SaveDirectory;
        _ = Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "savegame");
        string backup = path + ".bak";
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew on a GUID-named file fails instead of overwriting, and the data is flushed
            // to disk before it takes the place of savegame.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            // File.Replace moves the old savegame to savegame.bak as it swaps in the new file; the
            // first save has no old file and so leaves no backup.
            if (File.Exists(path)) File.Replace(temp, path, backup);
            else File.Move(temp, path);
            Console.WriteLine($"SAVE_WRITTEN bytes={data.Length}");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
