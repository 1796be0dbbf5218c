/*
 * Builds the HTML string an App's WebView loads from the project's entry file. Local stylesheets
 * are inlined, with their url() references rebased; local scripts are inlined next; a time-based
 * query is then added to local media and non-stylesheet link URLs; last, a base tag pointing at
 * the entry file's folder is placed in the head so any remaining relative URL resolves there. A
 * reference counts as local only when it resolves inside the entry folder; anything else keeps its
 * original tag.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SymeVex.SynapseApps
{
    public static class SynapseAppHtmlLoader
    {
        private static readonly (string Element, string Attribute)[] BustableAttributes =
        {
            ("img", "src"),
            ("source", "src"),
            ("video", "src"),
            ("video", "poster"),
            ("audio", "src")
        };

        public static string ReadProjectHtml(SynapseAppProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            // EntryPath must name a readable file; File.ReadAllText throws for a missing one and
            // the exception reaches the caller.
            string entryPath = project.EntryPath;
            string html = File.ReadAllText(entryPath);
            string baseDirectory = Path.GetDirectoryName(entryPath);

            html = InlineLocalStylesheets(html, baseDirectory);
            html = InlineLocalScripts(html, baseDirectory);
            html = BustCacheOnLocalReferences(html);

            string baseHref = new Uri(baseDirectory + Path.DirectorySeparatorChar).AbsoluteUri;
            string baseTag = $"<base href=\"{baseHref}\">";
            // The base tag goes right after the first '>' following "<head"; without a head tag,
            // or with an unterminated one, it is put at the very start.
            int headIndex = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headIndex < 0)
            {
                return baseTag + html;
            }
            int headEnd = html.IndexOf(">", headIndex, StringComparison.OrdinalIgnoreCase);
            if (headEnd < 0)
            {
                return baseTag + html;
            }
            return html.Insert(headEnd + 1, $"\n  {baseTag}");
        }

        private static string InlineLocalStylesheets(string html, string baseDirectory)
        {
            return Regex.Replace(
                html,
                @"<link\b(?=[^>]*\brel=[""']stylesheet[""'])(?=[^>]*\bhref=[""']([^""']+)[""'])[^>]*>",
                (Match match) =>
                {
                    string assetPath = ResolveProjectAssetPath(baseDirectory, match.Groups[1].Value);
                    if (string.IsNullOrEmpty(assetPath) || !File.Exists(assetPath))
                    {
                        return match.Value;
                    }
                    // The CSS moves from its own folder into the entry document, so its relative
                    // url() values are rebased against the entry folder.
                    string css = RebaseCssUrls(File.ReadAllText(assetPath), baseDirectory, Path.GetDirectoryName(assetPath));
                    return $"<style>\n{css}\n</style>";
                },
                RegexOptions.IgnoreCase);
        }

        private static string RebaseCssUrls(string css, string baseDirectory, string stylesheetDirectory)
        {
            // For a base of /app and a stylesheet at /app/css/site.css the prefix is "css", so
            // url(img/bg.png) becomes url(css/img/bg.png). A stylesheet in the base folder itself
            // gives ".", and its CSS is left untouched.
            string prefix = Path.GetRelativePath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory, stylesheetDirectory).Replace('\\', '/');
            if (prefix == ".")
            {
                return css;
            }
            return Regex.Replace(
                css,
                @"url\(\s*([""']?)([^""')]+)\1\s*\)",
                (Match match) =>
                {
                    string url = match.Groups[2].Value.Trim();
                    // Values containing a colon (schemes such as data:), root-relative paths and
                    // fragment references are kept as written.
                    if (url.Length == 0
                        || url.Contains(":")
                        || url.StartsWith("/", StringComparison.Ordinal)
                        || url.StartsWith("#", StringComparison.Ordinal))
                    {
                        return match.Value;
                    }
                    string quote = match.Groups[1].Value;
                    return $"url({quote}{prefix}/{url}{quote})";
                },
                RegexOptions.IgnoreCase);
        }

        private static string InlineLocalScripts(string html, string baseDirectory)
        {
            return Regex.Replace(
                html,
                @"<script\b([^>]*)\bsrc=[""']([^""']+)[""']([^>]*)>\s*</script>",
                (Match match) =>
                {
                    string src = match.Groups[2].Value;
                    string assetPath = ResolveProjectAssetPath(baseDirectory, src);
                    if (string.IsNullOrEmpty(assetPath) || !File.Exists(assetPath))
                    {
                        return match.Value;
                    }

                    string preservedAttributes = (match.Groups[1].Value + match.Groups[3].Value).Trim();
                    // A literal "</script" inside the code would end the inline tag early, so it
                    // is escaped as "<\/script".
                    string scriptContent = File.ReadAllText(assetPath).Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(preservedAttributes))
                    {
                        return $"<script {preservedAttributes}>\n{scriptContent}\n</script>";
                    }
                    return $"<script>\n{scriptContent}\n</script>";
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string BustCacheOnLocalReferences(string html)
        {
            // One version value is shared by every reference in this document, so each load
            // produces fresh URLs, for example a.png?v=<ticks>, or a.png?x=1&v=<ticks> when a
            // query already exists.
            long version = DateTime.UtcNow.Ticks;
            foreach ((string element, string attribute) in BustableAttributes)
            {
                html = Regex.Replace(
                    html,
                    "(<" + element + @"\b[^>]*\b" + attribute + @"=[""'])([^""']+)([""'])",
                    (Match match) => RewriteIfLocal(match, version),
                    RegexOptions.IgnoreCase);
            }
            html = Regex.Replace(
                html,
                @"(<link\b(?![^>]*\brel=[""']stylesheet[""'])[^>]*\bhref=[""'])([^""']+)([""'])",
                (Match match) => RewriteIfLocal(match, version),
                RegexOptions.IgnoreCase);
            return html;
        }

        private static string RewriteIfLocal(Match match, long version)
        {
            string prefix = match.Groups[1].Value;
            string url = match.Groups[2].Value;
            string suffix = match.Groups[3].Value;
            // Unlike ResolveProjectAssetPath, this does not check the folder: any reference that
            // is not http, https, data, file or a fragment gets the version query.
            if (string.IsNullOrEmpty(url)
                || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("#", StringComparison.Ordinal))
            {
                return match.Value;
            }
            string separator = url.Contains("?") ? "&" : "?";
            return prefix + url + separator + "v=" + version + suffix;
        }

        private static string ResolveProjectAssetPath(string baseDirectory, string href)
        {
            if (string.IsNullOrEmpty(href)
                || href.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Query and fragment are dropped so "app.js?x=1#top" resolves to the file app.js.
            string path = href.Split('?')[0].Split('#')[0];
            string resolved;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                resolved = Path.GetFullPath(new Uri(path).LocalPath);
            }
            else
            {
                resolved = Path.GetFullPath(Path.Combine(baseDirectory ?? string.Empty, path));
            }
            // Anything resolving outside the entry folder, such as "../shared/site.css", yields
            // null, and the caller leaves that tag as it was.
            return IsInsideDirectory(baseDirectory, resolved) ? resolved : null;
        }

        /// <summary>
        /// A separator is appended to the root so that a sibling like /app-old does not pass as
        /// inside /app; the prefix test ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
