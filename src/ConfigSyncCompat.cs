using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using System.Runtime.CompilerServices;

namespace DvergrRedux
{
    // Kept in its own class, with its methods not inlined, so the sync library's
    // types are only touched when these methods are actually called.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so the class itself declares no field of the sync library's type.
        /// </summary>
        private static object configSync;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConfigSync sync = new ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            // Setting the minimum to the current version means peers on older versions of this mod
            // are not accepted.
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry);
        }

        internal static readonly bool CompiledIn = true;
    }
}
