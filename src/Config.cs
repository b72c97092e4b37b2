/*
 * Holds fixed locations under the user's local application data folder and a small JSON-backed
 * settings dictionary. Callers read it with Ler, change entries and write the whole dictionary
 * back with Salvar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace EvneMex
{
    static class Config
    {
        public const string VersaoLauncher = "1.2";
        public const string UrlManifestoPadrao = "https://download.jogo.example/client/manifest.json";

        public static readonly string PastaDados = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solnovan");

        public static string ArquivoConfig { get { return Path.Combine(PastaDados, "launcher.json"); } }
        public static string ArquivoLog    { get { return Path.Combine(PastaDados, "launcher.log"); } }

        public static string PastaPadraoCliente { get { return Path.Combine(PastaDados, "Client"); } }

        // o launcher se copia pra ca pro atalho da area de trabalho apontar pra um lugar
        // permanente (o exe pode estar em Downloads, Desktop, etc, que o usuario pode apagar)
        public static string LauncherInstalado { get { return Path.Combine(PastaDados, "EvneMex.exe"); } }

        /// <summary>
        /// A missing file, an unreadable file or JSON whose root is not an object yields an empty
        /// dictionary, so the next Salvar replaces the bad contents.
        /// </summary>
        public static Dictionary<string, object> Ler()
        {
            try
            {
                if (File.Exists(ArquivoConfig))
                    return (Dictionary<string, object>)new JavaScriptSerializer()
                        .DeserializeObject(File.ReadAllText(ArquivoConfig));
            }
            catch { }
            return new Dictionary<string, object>();
        }

        public static void Salvar(Dictionary<string, object> d)
        {
            Directory.CreateDirectory(PastaDados);
            // Overwrites the entire file, so existing keys survive only if the dictionary came
            // from Ler first.
            File.WriteAllText(ArquivoConfig, new JavaScriptSerializer().Serialize(d));
        }
    }
}
