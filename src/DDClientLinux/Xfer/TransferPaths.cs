/*
 * Pure string helpers for local transfer paths, with no state beyond the fixed set of filesystem
 * types. They pick the desktop, documents and downloads folders from user-dirs text, list real
 * mounted volumes from /proc/mounts text, and make a job folder name.
 */
using System.Globalization;

namespace PriviRen.RC.DDClientLinux.Xfer;

/// <summary>Локальні шляхи для передавання файлів та їх безпечні імена. Усе — без живого стану.</summary>
internal static class TransferPaths
{
    /// <summary>
    /// Filesystem types Mounts keeps; the match is ordinal, so case must be exact.
    /// </summary>
    static readonly HashSet<string> s_realFs = new(StringComparer.Ordinal)
    {
        "ext2", "ext3", "ext4", "xfs", "btrfs", "f2fs", "zfs", "jfs", "reiserfs", "vfat", "exfat", "ntfs", "ntfs3", "fuseblk", "hfsplus", "udf", "iso9660", "nfs", "nfs4", "cifs", "smb3", "9p",
    };

    /// <summary>Стандартні каталоги користувача з вмісту user-dirs.dirs (формат KEY="$HOME/шлях"); відсутні чи неприйнятні значення — типові.</summary>
    public static (string desktop, string documents, string downloads) Folders(string home, string userDirsText)
    {
        // These defaults stay whenever a key is absent or its value is rejected.
        var desktop = home + "/Desktop";
        var documents = home + "/Documents";
        var downloads = home + "/Downloads";
        if (string.IsNullOrEmpty(userDirsText)) return (desktop, documents, downloads);
        foreach (var raw in userDirsText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            // Quotes are trimmed before expansion, so with home /home/a the line
            // XDG_DOWNLOAD_DIR="$HOME/Load" gives /home/a/Load.
            var value = Expand(line[(eq + 1)..].Trim().Trim('"'), home);
            // A rejected value keeps the current folder, and a later valid line for the same key
            // replaces an earlier one.
            if (value is null) continue;
            switch (key)
            {
                case "XDG_DESKTOP_DIR": desktop = value; break;
                case "XDG_DOCUMENTS_DIR": documents = value; break;
                case "XDG_DOWNLOAD_DIR": downloads = value; break;
            }
        }
        return (desktop, documents, downloads);
    }

    static string? Expand(string value, string home)
    {
        // Slicing from index 5 keeps the slash, so "$HOME/x" becomes home + "/x".
        if (value.StartsWith("$HOME/", StringComparison.Ordinal)) value = home + value[5..];
        else if (value == "$HOME") value = home;
        // Relative paths, any "..", and any $ variable still left are rejected.
        if (!value.StartsWith('/') || value.Contains("..", StringComparison.Ordinal) || value.Contains('$')) return null;
        var trimmed = value.TrimEnd('/');
        // Trailing slashes are dropped, and a value of only slashes becomes "/".
        return trimmed.Length > 0 ? trimmed : "/";
    }

    /// <summary>Реальні змонтовані томи з /proc/mounts: лише справжні ФС у /, /media, /mnt, /run/media — без tmpfs/cgroup/proc; / завжди перший.</summary>
    public static List<(string path, string fstype)> Mounts(string procMounts)
    {
        var result = new List<(string path, string fstype)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in procMounts.Split('\n'))
        {
            // Space-separated fields: device, mount point, filesystem type.
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3) continue;
            var mountPoint = Unescape(f[1]);
            var fstype = f[2];
            if (!s_realFs.Contains(fstype)) continue;
            // The prefixes end in a slash, so /media or /mnt alone is not kept.
            if (mountPoint != "/" && !mountPoint.StartsWith("/media/", StringComparison.Ordinal) && !mountPoint.StartsWith("/mnt/", StringComparison.Ordinal) && !mountPoint.StartsWith("/run/media/", StringComparison.Ordinal)) continue;
            // When a mount point repeats, the first line's filesystem type is kept.
            if (seen.Add(mountPoint)) result.Add((mountPoint, fstype));
        }
        // Root maps to the empty key so it sorts first; the other paths sort ordinally.
        return result.OrderBy(m => m.path == "/" ? "" : m.path, StringComparer.Ordinal).ToList();
    }

    static string Unescape(string s) => s.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\012", "\n").Replace("\\134", "\\"); // /proc/mounts-кодування спецсимволів

    /// <summary>Безпечне ім'я папки завдання: токен (латинські літери, цифри, -, _, до 64 символів), інакше — локальний час завдання.</summary>
    public static string JobFolderName(string? token, DateTime now)
    {
        // Only ASCII letters and digits pass, and the token is returned unchanged.
        if (!string.IsNullOrEmpty(token) && token.Length <= 64 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return token;
        return now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
    }
}
