/*
 * Settings are written to a sibling .tmp file, flushed to disk, and then swapped into place, with
 * the previous file kept as .bak. Reading goes the other way: it tries the main file, then .bak,
 * then .tmp. A reader can therefore still find usable text if a crash interrupted a save.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DeskPet;

/// <summary>
/// 設定ファイル保存時の不完全ファイル対策。
/// 本来のパスへ直接上書きすると、書き込み途中に強制終了された場合にファイルが壊れて
/// 起動不能になる。一時ファイルに書いてから置き換える。
/// 置き換え前の旧ファイルは本来のファイル名.bakに残す。
/// </summary>
internal static class AtomicFile
{
    /// <summary>
    /// 読み取り用ファイル候補。本来のファイル、.bak、.tmp の順に空でない内容を返す。
    /// </summary>
    public static IEnumerable<string> ReadCandidates(string path)
    {
        // The main file comes first. .bak holds the content from before the last swap, and .tmp
        // may hold a write that was never swapped in.
        foreach (var candidate in new[] { path, path + ".bak", path + ".tmp" })
        {
            if (!File.Exists(candidate))
            {
                continue;
            }
            string text;
            try
            {
                text = File.ReadAllText(candidate);
            }
            catch
            {
                continue;
            }
            // A zero-length or whitespace-only file counts as missing, which is what an
            // interrupted write can leave behind.
            if (!string.IsNullOrWhiteSpace(text))
            {
                yield return text;
            }
        }
    }

    public static void WriteAllText(string path, string content)
    {
        // UTF8Encoding(false) writes no byte order mark.
        WriteAllBytes(path, new UTF8Encoding(false).GetBytes(content));
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        string directory = Path.GetDirectoryName(path)!;
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        string temp = path + ".tmp";
        // FileMode.Create truncates any stale .tmp left by an earlier interrupted save.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes through to disk before the swap, so the file being
            // swapped in is complete.
            stream.Flush(true);
        }
        if (File.Exists(path))
        {
            string backup = path + ".bak";
            // File.Replace puts the temp content at path and moves the old content to .bak in one
            // call.
            File.Replace(temp, path, backup, true);
        }
        else
        {
            File.Move(temp, path);
        }
    }
}
