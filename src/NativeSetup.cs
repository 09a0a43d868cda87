using System;
using System.IO;
using MelonLoader;

namespace V2T;

/// V2T does its own transcription through whisper.net, so it makes sure whisper's native
/// backend can be found. The natives ship in the mod's own `runtimes/<rid>` folder; they
/// are staged, once, into `runtimes/<rid>` under the runtime's base directory, where the
/// loader probes for them. A file is copied again when it is missing or its size differs.
internal static class NativeSetup
{
    static readonly string[] Required = { "whisper.dll", "ggml-whisper.dll", "ggml-base-whisper.dll", "ggml-cpu-whisper.dll" };

    public static bool Ensure(string modDir)
    {
        string rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
        string pluginDir = Path.Combine(modDir, "runtimes", rid);

        string probeDir = Path.Combine(AppContext.BaseDirectory, "runtimes", rid);
        MelonLogger.Msg($"native probe dir: {probeDir}");

        // The probe folder is already complete and the mod folder no longer is, so the staged copy
        // is used as it stands.
        if (AllPresent(probeDir) && !AllPresent(pluginDir))
        {
            return true;
        }

        // Past this point the mod folder must hold all four natives, or nothing can be staged.
        if (!AllPresent(pluginDir))
        {
            MelonLogger.Error($"whisper natives missing from {pluginDir}");
            MelonLogger.Error("Expected: " + string.Join(", ", Required));
            return false;
        }

        try
        {
            Directory.CreateDirectory(probeDir);
            int copied = 0;
            // Every DLL in the mod folder is staged, not only the required ones.
            foreach (var src in Directory.GetFiles(pluginDir, "*.dll"))
            {
                var dst = Path.Combine(probeDir, Path.GetFileName(src));
                bool missingOrStale =
                    !File.Exists(dst) ||
                    new FileInfo(dst).Length != new FileInfo(src).Length;
                if (missingOrStale)
                {
                    File.Copy(src, dst, true);
                    copied++;
                }
            }
            MelonLogger.Msg($"staged {copied} whisper native(s) into {probeDir}");
            // Success means all four required files ended up in the probe folder, whatever the
            // copy count.
            return AllPresent(probeDir);
        }
        catch (Exception e)
        {
            MelonLogger.Error($"could not stage whisper natives: {e.Message}");
            MelonLogger.Error($"Copy {pluginDir}\\*.dll to {probeDir} manually.");
            return false;
        }
    }

    static bool AllPresent(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return false;
        }
        foreach (var n in Required)
        {
            if (!File.Exists(Path.Combine(dir, n)))
            {
                return false;
            }
        }
        return true;
    }
}
