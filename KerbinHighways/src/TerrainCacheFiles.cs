/*
 * Deletes the earthwork caches kept on disk: fill geometry (.khf) in PluginData/FillCache and
 * cutting geometry (.khc) in PluginData/TerrainCache. Clear runs on a worker task, so it touches
 * files only and no engine object.
 */
using System.IO;

namespace KerbinHighways
{
    internal static class TerrainCacheFiles
    {
        /// <summary>
        /// A missing directory counts as empty; files with other extensions stay.
        /// </summary>
        internal static int Clear(string directory, string extension)
        {
            if (!Directory.Exists(directory)) return 0;
            int count = 0;
            foreach (string file in Directory.GetFiles(directory, "*" + extension)) { File.Delete(file); count++; }
            return count;
        }
    }
}
