/*
 * Collects icon image bytes from up to three sources and yields each hit in a fixed order: the
 * archive lookup, the loose icon folder, then a custom PNG for the kind and id.
 * EnumerateCandidates is a lazy iterator. No lookup or file read happens until the caller
 * enumerates, so a caller that stops at the first candidate skips the later sources. File reads go
 * through ReadBoundedFile, which turns every failure into null, so one bad source never stops the
 * others.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VeldaLin.Data
{
    public static class CustomIconResolver
    {
        private static readonly byte[] PngSignature =
        {
            137, 80, 78, 71, 13, 10, 26, 10
        };

        public const int MaxCustomIconBytes = 1024 * 1024;

        /// <summary>
        /// iconName feeds only the archive and loose sources, and id feeds only the custom source.
        /// A blank name skips straight to the custom check.
        /// </summary>
        public static IEnumerable<IconCandidate> EnumerateCandidates(
            string iconName,
            CustomDataKind kind,
            int id,
            Func<string, byte[]> archiveLookup,
            string looseIconsRoot)
        {
            if (!string.IsNullOrWhiteSpace(iconName))
            {
                // The archive key swaps underscores for dots and appends the extension, so "a_b"
                // is looked up as "a.b.dds". A null lookup delegate yields nothing here.
                byte[] archivedIcon = archiveLookup?.Invoke(iconName.Replace('_', '.') + ".dds");
                if (archivedIcon != null)
                {
                    yield return new IconCandidate(IconSource.Archive, archivedIcon);
                }

                if (!string.IsNullOrEmpty(looseIconsRoot))
                {
                    // The loose path turns each dot into a directory separator, so "a.b" under the
                    // root becomes a/b.dds. Loose files are not checked for the PNG signature.
                    byte[] looseIcon = ReadBoundedFile(
                        Path.Combine(
                            looseIconsRoot,
                            iconName.Replace('.', Path.DirectorySeparatorChar) + ".dds"),
                        false);
                    if (looseIcon != null)
                    {
                        yield return new IconCandidate(IconSource.Loose, looseIcon);
                    }
                }
            }

            if (id > 0)
            {
                // Custom icons need a positive id, and the file must pass LooksLikePng.
                byte[] customIcon = ReadBoundedFile(CustomDataPaths.GetIconPath(kind, id), true);
                if (customIcon != null)
                {
                    yield return new IconCandidate(IconSource.Custom, customIcon);
                }
            }
        }

        public static bool LooksLikePng(byte[] bytes)
        {
            // Needs the 8 signature bytes plus at least 8 more, so anything under 16 bytes is
            // rejected. Only the signature itself is compared.
            if (bytes == null || bytes.Length < PngSignature.Length + 8)
            {
                return false;
            }

            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (bytes[i] != PngSignature[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static byte[] ReadBoundedFile(string path, bool requirePng)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // Gives null for an empty file, a file over 4 MiB (4,194,304 bytes), or a non-PNG
                // when requirePng is set. Any exception from the existence check or the read also
                // becomes null.
                return bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024
                    || (requirePng && !LooksLikePng(bytes))
                    ? null : bytes;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
