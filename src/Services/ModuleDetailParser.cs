/*
 * Reads a module's detail XML to list the image and video files it refers to, and checks that each
 * of them exists inside the module directory. IsPreviewComplete resolves the detail path, collects
 * the media paths through the file-based overload, then resolves each one against the module
 * directory.
 */
using System.IO;
using System.Xml.Linq;

namespace CommunityPack.Installer.Services;

/// <summary>Локальный разбор detail*.xml (ссылки images/videos).</summary>
public static class ModuleDetailParser
{
    public static string ResolveDetailPath(string moduleDirectory, string detailPath)
    {
        // A relative detail path is taken as relative to the module directory; a rooted one is
        // used unchanged.
        if (!Path.IsPathRooted(detailPath))
            return Path.Combine(moduleDirectory, detailPath);
        return detailPath;
    }

    public static IReadOnlyList<string> CollectRelativeMediaPaths(XDocument doc)
    {
        var paths = new List<string>();
        var root = doc.Root;
        if (root == null)
            return paths;

        // Reads root/images/image and then root/videos/video, so images come before videos in the
        // result.
        foreach (var (container, element) in new[] { ("images", "image"), ("videos", "video") })
        {
            var section = root.Element(container);
            if (section == null)
                continue;
            foreach (var node in section.Elements(element))
            {
                // Backslashes become '/' so paths look the same whatever separator the XML used;
                // blank entries are skipped.
                var rel = node.Value.Trim().Replace('\\', '/');
                if (!string.IsNullOrWhiteSpace(rel))
                    paths.Add(rel);
            }
        }

        return paths;
    }

    public static IReadOnlyList<string> CollectRelativeMediaPaths(string detailXmlPath)
    {
        // A missing file gives an empty list, while malformed XML makes XDocument.Load throw.
        if (!File.Exists(detailXmlPath))
            return Array.Empty<string>();

        return CollectRelativeMediaPaths(XDocument.Load(detailXmlPath));
    }

    public static bool IsPreviewComplete(string moduleDirectory, string detailPath)
    {
        var fullDetailPath = ResolveDetailPath(moduleDirectory, detailPath);
        if (!File.Exists(fullDetailPath))
            return false;

        foreach (var relative in CollectRelativeMediaPaths(fullDetailPath))
        {
            // Each media path is made absolute and must start with the module directory's full
            // path, otherwise the preview counts as incomplete.
            var full = Path.GetFullPath(Path.Combine(moduleDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
            var normalizedRoot = Path.GetFullPath(moduleDirectory);
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!File.Exists(full))
                return false;
        }

        // A detail file that lists no media counts as complete.
        return true;
    }

    /// <summary>Является ли путь видеофайлом (по расширению).</summary>
    public static bool IsVideoPath(string path)
    {
        // The comparison ignores case; a path with no extension gives an empty string and is not a
        // video.
        var ext = Path.GetExtension(path);
        return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".mov", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase);
    }
}
