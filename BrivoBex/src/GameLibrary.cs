/*
 * Holds the Game On library, where each LibraryGame is either a single executable or a folder
 * whose processes count as that game. LaunchTarget decides what may be started, and Matches
 * decides which running processes belong to an entry. GameLibrary.Merge folds discovered games
 * into the saved list, skipping hidden ids and keeping a 500-entry cap. GameLibraryStore loads and
 * saves that list as XML through GameFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrivoBex
{
    internal sealed class LibraryGame
    {
        /// <summary>
        /// Store URI prefixes that are launched as given rather than as file paths.
        /// </summary>
        static readonly string[] Schemes = {"steam://", "com.epicgames.launcher://", "uplay://", "goggalaxy://"};
        /// <summary>
        /// Substrings that mark an executable name as a helper rather than the game itself.
        /// </summary>
        static readonly string[] NoiseWords = {"crash", "report", "launcher", "bootstrap", "updater", "unins", "install", "prereq", "redist", "anticheat", "diag", "console", "service", "helper", "handler", "setup", "config", "benchmark", "cleanup"};
        public string Id, Name, Location, Source, Launch;
        public bool Folder, Favorite, Enabled = true;
        /// <summary>
        /// Shallow copy of every field.
        /// </summary>
        public LibraryGame Copy() { return (LibraryGame)MemberwiseClone(); }
        public string LaunchTarget()
        {
            if (string.IsNullOrWhiteSpace(Launch)) return null;
            // A matching scheme settles the result: the URI is returned only if it has at most 512
            // characters and no quotes or whitespace; otherwise the result is null, with no path
            // fallback.
            foreach (var scheme in Schemes)
                if (Launch.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                    return Launch.Length <= 512 && Launch.IndexOfAny(new[] { '"', '\'', '\r', '\n', '\t', ' ' }) < 0 ? Launch : null;
            try
            {
                var path = GameFiles.Full(Launch);
                if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
                // Folder entries accept any existing .exe inside Location, while single entries
                // require the path to equal Location; invalid or unreadable paths give null.
                return Folder ? GameFiles.Within(path, Location) ? path : null : string.Equals(path, Location, StringComparison.OrdinalIgnoreCase) ? path : null;
            }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException || e is IOException) { return null; }
        }
        public bool Matches(GameOnProcess p, bool alreadyTracked)
        {
            if (!Enabled || p == null || string.IsNullOrEmpty(p.Path)) return false;
            // Single-executable entries match by exact full path, ignoring case.
            if (!Folder) return string.Equals(Location, p.Path, StringComparison.OrdinalIgnoreCase);
            // Folder entries match only windowed processes unless the process is already tracked;
            // a relative process path makes Within throw InvalidDataException.
            return (p.HasWindow || alreadyTracked) && GameFiles.Within(p.Path, Location) && !IsNoise(p.Path);
        }
        // Executable names observed in helper and bootstrap processes that look like games.
        internal static bool IsNoise(string path)
        {
            // Substring match, so "UnityCrashHandler64.exe" hits "crash" and "GameLauncher.exe"
            // hits "launcher"; an empty path counts as noise.
            if (string.IsNullOrEmpty(path)) return true;
            var name = Path.GetFileNameWithoutExtension(path);
            foreach (var word in NoiseWords)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        public static LibraryGame Manual(string executable)
        {
            var path = GameFiles.Full(executable);
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Escolha o arquivo .exe do jogo.");
            // The id is "file:" plus the uppercased full path, so picking the same executable with
            // different casing gives the same id.
            return new LibraryGame { Id = "file:" + path.ToUpperInvariant(), Name = Path.GetFileNameWithoutExtension(path), Location = path, Source = "Adicionado por você", Launch = path };
        }
    }

    internal sealed class GameLibrary
    {
        public List<LibraryGame> Games = new List<LibraryGame>();
        /// <summary>
        /// Ids the user removed; Merge never adds them back.
        /// </summary>
        public HashSet<string> Hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool Enabled;
        public void Merge(IEnumerable<LibraryGame> found)
        {
            foreach (var game in found)
            {
                if (Hidden.Contains(game.Id)) continue;
                var same = Games.FirstOrDefault(x => string.Equals(x.Id, game.Id, StringComparison.OrdinalIgnoreCase));
                // A known id refreshes name, location and launch but keeps Favorite, Enabled,
                // Folder and Source; a new game is added only if no entry of the same kind covers
                // that location and fewer than 500 exist.
                if (same != null) { same.Name = game.Name; same.Location = game.Location; same.Launch = game.Launch; }
                else if (!Games.Any(x => x.Folder == game.Folder && string.Equals(x.Location, game.Location, StringComparison.OrdinalIgnoreCase)) && Games.Count < 500) Games.Add(game);
            }
        }
    }

    internal sealed class GameLibraryStore
    {
        readonly string file;
        public string Note;
        public GameLibraryStore(string directory) { file = Path.Combine(directory, "game-on-jogos.xml"); }
        public GameLibrary Load()
        {
            // A missing file yields an empty, disabled library and leaves Note unset.
            var value = new GameLibrary(); if (!File.Exists(file)) return value;
            // Any failure discards everything read so far: Note is set and a fresh, disabled
            // library is returned.
            try
            {
                // A missing library enabled attribute means false, while a missing per-game
                // enabled attribute means true.
                var root = GameFiles.Read(file, "GameLibrary"); value.Enabled = (bool?)root.Attribute("enabled") == true;
                foreach (var node in root.Elements("Game").Take(500))
                {
                    var id = (string)node.Attribute("id"); var name = (string)node.Attribute("name");
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
                    // A missing or relative location makes Full throw, which sends the whole load
                    // to the catch.
                    value.Games.Add(new LibraryGame { Id = id, Name = name, Location = GameFiles.Full((string)node.Attribute("location")), Folder = (bool?)node.Attribute("folder") == true, Favorite = (bool?)node.Attribute("favorite") == true, Enabled = (bool?)node.Attribute("enabled") != false, Source = (string)node.Attribute("source") ?? "Local", Launch = (string)node.Attribute("launch") });
                }
                // Hidden ids are capped at 1000, and an element without an id adds an empty
                // string.
                foreach (var node in root.Elements("Hidden").Take(1000)) value.Hidden.Add((string)node.Attribute("id") ?? "");
                return value;
            }
            catch { Note = "Não foi possível ler a biblioteca salva. O Game On está desativado; adicione seus jogos novamente."; return new GameLibrary(); }
        }
        public void Save(GameLibrary value)
        {
            // Save writes every game and hidden id, with a null Launch stored as an empty string;
            // Load reads back at most 500 games and 1000 hidden ids.
            GameFiles.Write(file, new XElement("GameLibrary", new XAttribute("enabled", value.Enabled),
                value.Games.Select(x => new XElement("Game", new XAttribute("id", x.Id), new XAttribute("name", x.Name), new XAttribute("location", x.Location), new XAttribute("folder", x.Folder), new XAttribute("enabled", x.Enabled), new XAttribute("favorite", x.Favorite), new XAttribute("source", x.Source), new XAttribute("launch", x.Launch ?? ""))),
                value.Hidden.Select(x => new XElement("Hidden", new XAttribute("id", x)))));
        }
    }

}
