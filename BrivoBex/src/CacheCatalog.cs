using System;
using System.Collections.Generic;
using System.IO;

namespace BrivoBex
{
    /// <summary>
    /// One selectable group of folders. Clean matches categories by Id.
    /// </summary>
    internal sealed class CacheCategory
    {
        public string Id, Title, Description;
        // The image name, without .exe, of the program that must be closed before a scan.
        public string Process;
        public bool DefaultSelected;
        public string[] Folders;
    }

    internal static class CacheCatalog
    {
        /// <summary>
        /// Builds a new list on each call, with paths resolved for the current user at that moment.
        /// </summary>
        public static List<CacheCategory> Create()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // LocalLow has no SpecialFolder value; it sits beside Local.
            string low = local + "Low";
            // One description is shared by every shader category.
            const string Shaders = "Recriado pelo driver quando preciso; os primeiros minutos de um jogo podem ter engasgos.";
            // This order is the scan order. Because the file limit stops the scan, later
            // categories are the ones left out when it is reached.
            return new List<CacheCategory>
            {
                Category("user-temp", "Arquivos temporários do usuário",
                    "Sobras de instaladores e programas na pasta TEMP da sua conta.", true, null,
                    Path.GetTempPath()),
                Category("windows-temp", "Arquivos temporários do Windows",
                    "A pasta Temp do Windows. O que pede administrador é preservado.", true, null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")),
                Category("crash-dumps", "Despejos de falhas e relatórios de erro",
                    "Cópias de memória e relatórios deixados por programas que travaram.", true, null,
                    Path.Combine(local, "CrashDumps"),
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"),
                    Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue")),
                Category("directx-shaders", "Cache de sombreadores do DirectX", Shaders, false, null,
                    Path.Combine(local, "D3DSCache")),
                Category("nvidia-shaders", "Cache de sombreadores da NVIDIA", Shaders, false, null,
                    Path.Combine(local, "NVIDIA", "DXCache"), Path.Combine(local, "NVIDIA", "GLCache"),
                    Path.Combine(low, "NVIDIA", "PerDriverVersion", "DXCache")),
                Category("amd-shaders", "Cache de sombreadores da AMD", Shaders, false, null,
                    Path.Combine(local, "AMD", "DxCache"), Path.Combine(local, "AMD", "DxcCache"),
                    Path.Combine(local, "AMD", "GLCache"), Path.Combine(local, "AMD", "VkCache")),
                Category("intel-shaders", "Cache de sombreadores da Intel", Shaders, false, null,
                    Path.Combine(low, "Intel", "ShaderCache")),
                Category("chrome", "Cache do Google Chrome",
                    "Páginas e imagens guardadas pelo navegador. Feche o Chrome para analisar.", false, "chrome",
                    Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache")),
                Category("edge", "Cache do Microsoft Edge",
                    "Páginas e imagens guardadas pelo navegador. Feche o Edge para analisar.", false, "msedge",
                    Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"))
            };
        }

        /// <summary>
        /// Folders is a params array, so a category can hold several folders and is never null.
        /// </summary>
        private static CacheCategory Category(string id, string title, string description, bool selected,
            string process, params string[] folders) => new CacheCategory { Id = id, Title = title,
                Description = description, DefaultSelected = selected, Process = process, Folders = folders };
    }
}
