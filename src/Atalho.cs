/*
 * Makes sure a desktop shortcut named Solnovan.lnk exists that starts the launcher with "--jogar".
 * Unless forced, it stops once the config flag "atalho" is true. Otherwise it copies the running
 * executable to Config.LauncherInstalado, builds the shortcut through WScript.Shell late binding,
 * then sets the flag and logs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EvneMex
{
    static class Atalho
    {
        static string CaminhoAtalho()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Solnovan.lnk");
        }

        public static void Garantir(string pastaCliente, bool forcar)
        {
            var cfg = Config.Ler();
            object ja;
            // Only a stored boolean true skips the work; a missing key or a value of any other
            // type lets it run.
            if (!forcar && cfg.TryGetValue("atalho", out ja) && (ja is bool) && (bool)ja)
                return;

            // o launcher precisa morar num lugar permanente pro atalho funcionar
            string exe = Application.ExecutablePath;
            string dono = Config.LauncherInstalado;
            try
            {
                // Full paths are compared ignoring case, so the copy is skipped when the launcher
                // already runs from the installed location.
                if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(dono), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Config.PastaDados);
                    File.Copy(exe, dono, true);
                }
                // Reached only if the copy succeeded or was not needed; if the copy fails, exe
                // keeps the current path and the shortcut points there.
                exe = dono;
            }
            catch (Exception e) { Log.Escrever("Nao consegui copiar o launcher para " + dono + ": " + e.Message); }

            string alvo = Path.Combine(pastaCliente, "bin", "client.exe");
            // The ",0" suffix picks the first icon in the file; the client's icon is used only
            // when client.exe is present.
            string icone = File.Exists(alvo) ? alvo + ",0" : exe + ",0";
            Criar(CaminhoAtalho(), exe, "--jogar",
                  Path.GetDirectoryName(exe),
                  icone,
                  "Jogar Solnovan");
            // Exceptions from Criar are not caught here, so the flag is saved only after the
            // shortcut exists, and a failed attempt runs again on the next call.
            cfg["atalho"] = true;
            Config.Salvar(cfg);
            Log.Escrever("Atalho criado em " + CaminhoAtalho() + " -> " + exe);
        }

        // cria um .lnk sem depender de nenhuma dll de COM: usa o WSH via reflexao
        static void Criar(string lnk, string alvo, string args, string pastaTrabalho, string icone, string descricao)
        {
            Type tp = Type.GetTypeFromProgID("WScript.Shell");
            if (tp == null) throw new InvalidOperationException("WScript.Shell indisponivel");
            object shell = Activator.CreateInstance(tp);
            object sc = tp.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type ts = sc.GetType();
            ts.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { alvo });
            ts.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
            ts.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { pastaTrabalho });
            ts.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icone });
            ts.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { descricao });
            ts.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
    }
}
