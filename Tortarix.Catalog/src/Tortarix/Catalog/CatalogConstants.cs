namespace Tortarix.Catalog;

/// <summary>Folder and file names of the catalog caches, as the downloaders write them.</summary>
internal static class CatalogConstants
{
    internal static class SubFolders
    {
        internal static class Harmony
        {
            public static readonly string HarmonyDir = la.Defaults.s();
        }

        internal static class Melody
        {
            public static readonly string MelodyDir = la.Defaults.T();
        }

        internal static class Rhythm
        {
            public static readonly string RhythmDir = la.Defaults.t();
        }

        internal static class Accompaniment
        {
            public static readonly string BassDir = la.Defaults.r();
            public static readonly string ChordDir = la.Defaults.S();
        }

        internal static class Bundle
        {
            public static readonly string ProfilesFileName = la.Defaults.U();
        }

        internal static class ProfileRow
        {
            /// <summary>The JSON name of a profile row's id.</summary>
            public const string Key = "id";
        }
    }

    internal static class Diagnostics
    {
        public const string ProfileStoreFailToReadProfilesFromPrefix = "[catalog] Failed to read profiles from ";
        public const string ProfileStoreFailToReadProfilesFromSuffix = ": ";
    }
}
