using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrivoBex
{
    // The library's history: play sessions and benchmarks, newest first, at most 300.
    internal sealed class LibraryJournal
    {
        readonly string file;
        public List<LibraryRecord> Records = new List<LibraryRecord>();
        public string Note;

        public LibraryJournal(string directory)
        {
            file = Path.Combine(directory, "game-on-historico.xml");
            if (!File.Exists(file)) return;
            try
            {
                // Loading keeps the same 300-record cap as Add.
                foreach (var node in GameFiles.Read(file, "LibraryHistory").Elements("Record").Take(300))
                    Records.Add(new LibraryRecord { GameId = (string)node.Attribute("game"), Kind = (string)node.Attribute("kind") ?? "Partida", Detail = (string)node.Attribute("detail"), Started = (DateTime)node.Attribute("started"), Ended = (DateTime)node.Attribute("ended") });
            }
            catch { Records.Clear(); Note = "Não foi possível ler o histórico salvo. Os próximos registros começam um histórico novo."; }
        }

        public void Add(LibraryRecord record)
        {
            Records.Insert(0, record);
            // Example: with 300 records, adding one drops the oldest, which is the last in the
            // list.
            if (Records.Count > 300) Records.RemoveRange(300, Records.Count - 300);
            Save();
        }

        // Open sessions are saved without their open state: one left open by a crash loads as ended.
        public void Save()
        {
            GameFiles.Write(file, new XElement("LibraryHistory", Records.Select(x => new XElement("Record", new XAttribute("game", x.GameId), new XAttribute("kind", x.Kind), new XAttribute("started", x.Started), new XAttribute("ended", x.Ended), x.Detail == null ? null : new XAttribute("detail", x.Detail)))));
        }

        /// <summary>
        /// Empty text matches every name, and a null source or Todas as lojas matches every store.
        /// Results are sorted by name, ignoring case.
        /// </summary>
        public static IEnumerable<LibraryGame> Filter(IEnumerable<LibraryGame> games, string text, string source, bool favouritesOnly)
        {
            text = (text ?? "").Trim();
            return games.Where(g => (text.Length == 0 || g.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                && (source == null || source == "Todas as lojas" || g.Source == source) && (!favouritesOnly || g.Favorite))
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
