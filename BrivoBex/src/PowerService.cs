using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace BrivoBex
{
    internal sealed class PowerService
    {
        public const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
        private readonly IPowerBackend backend;
        private readonly string file;

        public PowerService(IPowerBackend backend, string dataDirectory)
        {
            this.backend = backend;
            file = Path.Combine(dataDirectory, "plano-energia.xml");
        }

        public bool CanRestore => File.Exists(file);
        public List<PowerPlan> Plans() => backend.Plans();
        public string Active() => backend.ActiveId();

        public void Apply(string id)
        {
            // Only the first change records the plan, so a restore returns to the user's own plan
            // however many changes came after it.
            if (!CanRestore) GameFiles.Write(file, new XElement("PowerPlan", backend.ActiveId()));
            backend.SetActive(id);
        }

        public string Restore()
        {
            string id = GameFiles.Read(file, "PowerPlan").Value;
            backend.SetActive(id);
            File.Delete(file);
            return id;
        }
    }
}
