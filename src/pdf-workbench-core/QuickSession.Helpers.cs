/*
 * Shared static helpers for QuickSession. They convert between normal paths and Windows
 * extended-length paths, read typed values out of loosely typed JSON maps, and load or atomically
 * replace JSON files. File system calls go through ScanIoPath, while path comparisons and
 * displayed paths use ScanPlainPath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    public sealed partial class QuickSession
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The prefix is added only where the separator is a backslash: \\server\share\a becomes
        /// \\?\UNC\server\share\a, and C:\a becomes \\?\C:\a. Null, empty and already prefixed
        /// paths pass through unchanged.
        /// </summary>
        public static string ScanIoPath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar != '\\' || path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            string full = Path.GetFullPath(path);
            return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
        }

        /// <summary>
        /// Reverses ScanIoPath and returns a full path. The path must not be null.
        /// </summary>
        public static string ScanPlainPath(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path.Substring(8);
            else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path.Substring(4);
            return Path.GetFullPath(path);
        }

        internal static bool Within(string directory, string path)
        {
            // The trailing separator keeps C:\ab from counting as inside C:\a. The strict length
            // test means a directory is never within itself.
            string parent = ScanPlainPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string child = ScanPlainPath(path);
            return child.Length > parent.Length && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }

        internal static string StringValue(IDictionary<string, object> map, string key, string fallback)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, Inv) : fallback;
        }

        internal static bool BooleanValue(IDictionary<string, object> map, string key, bool fallback)
        {
            object value; bool parsed;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return fallback;
            if (value is bool) return (bool)value;
            return bool.TryParse(Convert.ToString(value, Inv), out parsed) ? parsed : fallback;
        }

        internal static List<object> Values(object raw)
        {
            // A string is an IEnumerable of chars, so it is excluded. It yields an empty list, the
            // same as null or any non-collection.
            IEnumerable items = raw is string ? null : raw as IEnumerable;
            return items == null ? new List<object>() : items.Cast<object>().ToList();
        }

        internal static Dictionary<string, object> CloneMap(IDictionary<string, object> map)
        {
            Dictionary<string, object> copy = new Dictionary<string, object>();
            if (map != null)
                foreach (KeyValuePair<string, object> pair in map)
                    copy[pair.Key] = pair.Value is IDictionary<string, object> ? CloneMap((IDictionary<string, object>)pair.Value) : pair.Value;
            return copy;
        }

        internal static Dictionary<string, object> ReadObject(string path, int maxBytes)
        {
            // The size limit is checked before any reading. The root of the JSON must be an
            // object, not an array or a scalar.
            if (new FileInfo(path).Length > maxBytes) throw new InvalidDataException("数据文件过大：" + Path.GetFileName(path));
            Dictionary<string, object> value = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("数据文件格式错误：" + Path.GetFileName(path));
            return value;
        }

        internal static void WriteAtomic(string path, object value, bool backup, CancellationToken cancellation = default(CancellationToken))
        {
            cancellation.ThrowIfCancellationRequested();
            // The temporary file sits beside the target, which keeps the swap on one volume as
            // File.Replace needs. The second cancellation check leaves the old file untouched. The
            // finally block removes a leftover temporary file after a failure or cancellation.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value), new UTF8Encoding(false));
                cancellation.ThrowIfCancellationRequested();
                if (File.Exists(path)) File.Replace(temporary, path, backup ? path + ".bak" : null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
