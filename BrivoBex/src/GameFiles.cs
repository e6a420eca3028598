/*
 * Normalizes and compares external game paths, loads bounded registry XML that must have an
 * expected root, and saves XML by writing a temporary file and then moving it over the target.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace BrivoBex
{
    // Shared file policy for the game library and registry: validate every
    // external path, bound registry documents, replace files atomically.
    internal static class GameFiles
    {
        public static string Full(string path)
        {
            // Blank or relative paths throw InvalidDataException; trailing separators are trimmed
            // so "C:\Games\" and "C:\Games" normalize alike.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidDataException("Caminho de jogo inválido.");
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        public static bool Within(string path, string directory)
        {
            // The appended separator keeps "C:\Games2\a.exe" from counting as inside "C:\Games"; a
            // directory is not within itself.
            return Full(path).StartsWith(Full(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        // The cap bounds memory use if a registry file is tampered with.
        public static XElement Read(string path, string rootName)
        {
            // DTDs are refused, no external resolver is used, and documents over one million
            // characters fail to load.
            using (var stream = File.OpenRead(path))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 }))
            {
                var root = System.Xml.Linq.XDocument.Load(reader).Root;
                if (root == null || root.Name != rootName) throw new InvalidDataException("Registro Game On inválido.");
                return root;
            }
        }
        public static void Write(string path, XElement root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // GUID-named sibling of the target; CreateNew fails rather than overwrite an existing
            // file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Flush(true) pushes the bytes to disk before the move makes them visible under
                // the real name.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new System.Xml.Linq.XDocument(root).Save(stream); stream.Flush(true); }
                // 0x9 combines MoveFileEx's replace-existing and write-through flags; after a
                // successful move the temp name is gone, otherwise the finally block deletes it.
                if (!Native.MoveFileEx(temp, path, 0x9)) throw new IOException("Não foi possível salvar o registro Game On.");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
