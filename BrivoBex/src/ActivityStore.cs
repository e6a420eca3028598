using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrivoBex
{
    internal sealed class ActivityEntry
    {
        public DateTime When;
        public string Title, Detail;
    }

    internal sealed class ActivityStore
    {
        // The cap keeps the file well under the 1 MB that GameFiles.Read accepts.
        const int Limit = 200;
        readonly string file;
        // Newest first.
        public readonly List<ActivityEntry> Entries = new List<ActivityEntry>();
        public string LoadNote;
        public ActivityStore(string directory)
        {
            file = Path.Combine(directory, "atividade.xml");
            if (!File.Exists(file)) return;
            try
            {
                // Only the first 200 entries are read. A missing or malformed when attribute makes
                // the DateTime cast throw, and the whole load then falls to the catch below.
                foreach (var node in GameFiles.Read(file, "Activity").Elements("Entry").Take(Limit))
                    Entries.Add(new ActivityEntry { When = (DateTime)node.Attribute("when"), Title = (string)node.Attribute("title") ?? "", Detail = (string)node.Attribute("detail") ?? "" });
            }
            catch
            {
                // Entries read before the failure are dropped, so the list is all or nothing. The
                // next Add rewrites the file with only the new list.
                Entries.Clear();
                LoadNote = "Não foi possível ler a atividade salva. Os próximos registros começam uma lista nova.";
            }
        }
        // The entry stays in memory even when the save fails.
        public void Add(string title, string detail)
        {
            Entries.Insert(0, new ActivityEntry { When = DateTime.UtcNow, Title = title, Detail = detail ?? "" });
            if (Entries.Count > Limit) Entries.RemoveRange(Limit, Entries.Count - Limit);
            GameFiles.Write(file, new XElement("Activity", Entries.Select(x => new XElement("Entry", new XAttribute("when", x.When), new XAttribute("title", x.Title), new XAttribute("detail", x.Detail)))));
        }
    }
}
