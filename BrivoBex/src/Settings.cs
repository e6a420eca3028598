using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BrivoBex
{
    // Public because XmlSerializer only handles public types.
    public sealed class AppSettings
    {
        public string Theme = "Dark";
        /// <summary>
        /// Fields missing from a saved file keep these initial values, since XmlSerializer only
        /// sets the elements it finds.
        /// </summary>
        public bool Fullscreen, Overlay, OverlayLows = true, OverlayCpu, OverlayGpu, OverlayTemperature, Tray, Alerts;
        public bool Animations = true, CheckUpdates = true;
        public double OverlayScale = 100;
        public int OverlayCorner;
        /// <summary>
        /// AlertTemperature is in °C. AlertSeconds and AlertCooldown are in seconds.
        /// </summary>
        public int AlertTemperature = 85, AlertFps = 30, AlertSeconds = 10, AlertCooldown = 120;
    }

    internal sealed class SettingsStore
    {
        /// <summary>
        /// Kept static because building an XmlSerializer is costly.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppSettings));
        readonly string file;
        public string LoadNote;
        public SettingsStore(string directory) { file = Path.Combine(directory, "preferencias.xml"); }
        public AppSettings Load()
        {
            if (!File.Exists(file)) return new AppSettings();
            // A failed load returns defaults without writing them. The file is replaced only by
            // the next Save.
            try { return (AppSettings)Serializer.Deserialize(GameFiles.Read(file, "AppSettings").CreateReader()); }
            catch { LoadNote = "Não foi possível ler as preferências salvas. Os padrões foram aplicados e serão salvos na próxima mudança."; return new AppSettings(); }
        }
        public void Save(AppSettings value)
        {
            var document = new XDocument();
            using (var writer = document.CreateWriter()) Serializer.Serialize(writer, value);
            GameFiles.Write(file, document.Root);
        }
    }
}
