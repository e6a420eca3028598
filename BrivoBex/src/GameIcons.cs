using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivoBex
{
    internal static class GameIcons
    {
        // The exe's icon; a folder game shows its first exe that is not a helper's. Null when
        // there is none, so the badge keeps the initial.
        public static ImageSource For(LibraryGame game)
        {
            try
            {
                var exe = game.Folder ? Directory.EnumerateFiles(game.Location, "*.exe").FirstOrDefault(x => !LibraryGame.IsNoise(x)) : game.Location;
                if (exe == null || !File.Exists(exe)) return null;
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe))
                {
                    var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frozen, so the UI thread may paint what a worker made.
                    source.Freeze();
                    return source;
                }
            }
            catch { return null; }
        }
    }
}
