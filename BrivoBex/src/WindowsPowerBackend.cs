using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivoBex
{
    // Windows' power schemes through powercfg, whose lines read "GUID: <id>  (<name>)".
    internal sealed class WindowsPowerBackend : IPowerBackend
    {
        private static readonly Regex Scheme = new Regex(
            @"([0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12})\s+\((.+)\)", RegexOptions.IgnoreCase);

        public List<PowerPlan> Plans() => Scheme.Matches(Run("/list")).Cast<Match>()
            .Select(x => new PowerPlan { Id = x.Groups[1].Value.ToLowerInvariant(), Name = x.Groups[2].Value })
            .ToList();

        public string ActiveId()
        {
            var match = Scheme.Match(Run("/getactivescheme"));
            if (!match.Success) throw new InvalidOperationException("O Windows não informou o plano de energia ativo.");
            return match.Groups[1].Value.ToLowerInvariant();
        }

        public void SetActive(string id) => Run("/setactive " + Guid.Parse(id));

        private static string Run(string arguments)
        {
            // powercfg writes in the console's OEM code page, which keeps accented plan names.
            var info = new ProcessStartInfo("powercfg", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(output.Trim());
                return output;
            }
        }
    }
}
