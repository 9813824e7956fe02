using System.IO;

namespace AlsaLix.Services;

/// <summary>Removes what a launcher update left behind.</summary>
public static class SelfUpdater
{
    /// <summary>
    /// Deletes the *.old files beside the launcher: files an update had to rename because they were
    /// running. One that is still locked stays for the next start.
    /// </summary>
    public static void CleanUp()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.old"))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still in use: the next start tries again.
            }
        }
    }
}
