/*
 * Turns a sign-in shortcut named BrivoBex.lnk on or off in a given folder; the shortcut points at
 * a fixed executable with the --tray argument. The WScript.Shell COM object is driven through
 * late-bound reflection calls, and every COM object obtained is released in finally. Enabled is
 * true only when the existing shortcut targets exactly that executable with --tray. SetEnabled
 * writes a new shortcut under a random temporary name and then moves it over the real one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrivoBex {
sealed class StartupRegistration : IStartupRegistration {
 readonly string file; readonly string executable;
 /// <summary>
 /// The full path is stored so that Enabled compares TargetPath with an absolute path.
 /// </summary>
 public StartupRegistration(string directory, string target) { file = Path.Combine(directory, "BrivoBex.lnk"); executable = Path.GetFullPath(target); }
 static object Get(object obj, string name) { return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, obj, null); }
 static void Set(object obj, string name, object value) { obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { value }); }
 static object Open(object shell, string path) { return shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path }); }
 static object Shell() { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)); }
 /// <summary>
 /// The target is compared case-insensitively, while Arguments must equal --tray exactly.
 /// </summary>
 public bool Enabled { get { if (!File.Exists(file)) return false; object shell = null, link = null; try { shell = Shell(); link = Open(shell, file); return string.Equals((string)Get(link, "TargetPath"), executable, StringComparison.OrdinalIgnoreCase) && (string)Get(link, "Arguments") == "--tray"; } finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); } } }
 public void SetEnabled(bool enabled) {
  // The temporary name is in the same folder, so the final move stays on one volume. Any leftover
  // temporary file is deleted in finally.
  object shell = null, link = null; string temporary = Path.Combine(Path.GetDirectoryName(file), "BrivoBex-" + Guid.NewGuid().ToString("N") + ".lnk");
  try {
   // Refuses to touch a shortcut with this name unless it targets a BrivoBex.exe with --tray, so
   // it won't overwrite or delete a shortcut it didn't create.
   shell = Shell(); if (File.Exists(file)) { link = Open(shell, file); string existing = (string)Get(link, "TargetPath"); if (!string.Equals(Path.GetFileName(existing), "BrivoBex.exe", StringComparison.OrdinalIgnoreCase) || (string)Get(link, "Arguments") != "--tray") throw new IOException("Já existe um atalho diferente chamado BrivoBex na pasta de Inicializar. Ele foi preservado."); Marshal.FinalReleaseComObject(link); link = null; }
   // Disabling deletes only after the ownership check above has passed, and an absent shortcut is
   // not an error.
   if (!enabled) { if (File.Exists(file)) File.Delete(file); return; }
   if (!File.Exists(executable)) throw new FileNotFoundException("Mantenha o BrivoBex.exe na pasta escolhida antes de ativar.");
   Directory.CreateDirectory(Path.GetDirectoryName(file)); link = Open(shell, temporary); Set(link, "TargetPath", executable); Set(link, "Arguments", "--tray"); Set(link, "WorkingDirectory", Path.GetDirectoryName(executable)); Set(link, "Description", "DORRIREX Boost · iniciar na bandeja"); link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null); Marshal.FinalReleaseComObject(link); link = null;
   // The flags are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH, so the finished shortcut
   // replaces the old one in a single move and a half-written file never sits under the real name.
   if (!Native.MoveFileEx(temporary, file, 0x00000001 | 0x00000008)) throw new IOException("Não foi possível salvar o atalho de inicialização.");
  } finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); if (File.Exists(temporary)) File.Delete(temporary); }
 }
}
}
