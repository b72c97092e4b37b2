/*
 * Turns manifest JSON into a Manifesto holding the client's file list, the executable to start and
 * optional launcher download details, and rejects anything out of bounds. Ler checks each entry in
 * turn: path rules from ValidarCaminho, uniqueness ignoring case, size and hash format. It then
 * checks the running size total and that the launch executable is one of the entries. A rule
 * failure throws InvalidDataException, while a missing required key or a wrong JSON type surfaces
 * as the dictionary or cast exception instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvneMex
{
    class ArquivoManifesto
    {
        public string Caminho;
        public long Tamanho;
        public string Sha256;
        /// <summary>
        /// Set from "ifMissing" only when that value is a JSON boolean true.
        /// </summary>
        public bool SoSeFaltar;
    }

    class LauncherInfo
    {
        public string Url;
        public long Tamanho;
        public string Sha256;
    }

    class Manifesto
    {
        public string Versao;
        public string UrlBase;
        public string Executavel;
        public LauncherInfo Launcher;     // null se nao vier no manifesto (versao antiga)
        public List<ArquivoManifesto> Arquivos = new List<ArquivoManifesto>();

        public static Manifesto Ler(string json)
        {
            // Lifts the serializer's default length limit so large manifests can be parsed.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var raiz = (Dictionary<string, object>)ser.DeserializeObject(json);
            var m = new Manifesto();
            m.Versao = Convert.ToString(raiz["version"]);
            m.UrlBase = Convert.ToString(raiz["baseUrl"]);
            m.Executavel = Convert.ToString(raiz["launch"]);
            if (!m.UrlBase.EndsWith("/")) m.UrlBase += "/";

            var files = (object[])raiz["files"];
            if (files.Length == 0 || files.Length > 50000)
                throw new InvalidDataException("Manifesto com quantidade de arquivos invalida.");

            long totalBytes = 0;
            // Case-insensitive, so "data/A.pak" and "DATA/a.pak" count as a duplicate, matching
            // how Windows treats them.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> f in files)
            {
                string p = Convert.ToString(f["path"]);
                ValidarCaminho(p);
                if (!vistos.Add(p)) throw new InvalidDataException("Arquivo repetido no manifesto: " + p);
                long tam = Convert.ToInt64(f["size"]);
                if (tam < 0 || tam > 2000000000L) throw new InvalidDataException("Tamanho invalido para " + p);
                totalBytes += tam;
                // Lowercased before the check, so uppercase hex is accepted and stored as
                // lowercase.
                string sha = Convert.ToString(f["sha256"]).ToLowerInvariant();
                if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
                    throw new InvalidDataException("Hash invalido para " + p);
                object so;
                bool ifMissing = f.TryGetValue("ifMissing", out so) && (so is bool) && (bool)so;
                m.Arquivos.Add(new ArquivoManifesto { Caminho = p, Tamanho = tam, Sha256 = sha, SoSeFaltar = ifMissing });
            }
            // The cap is 8,589,934,592 bytes; the sum cannot overflow a long, since 50,000 entries
            // of at most 2,000,000,000 bytes stay near 10^14.
            if (totalBytes > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Tamanho total do manifesto invalido.");

            ValidarCaminho(m.Executavel);
            // Uses the same case-insensitive set, so the executable must match a listed path
            // ignoring case.
            if (!vistos.Contains(m.Executavel))
                throw new InvalidDataException("O executavel nao esta na lista de arquivos do manifesto.");

            // bloco do proprio launcher — opcional, so versoes novas do manifesto trazem
            object lo;
            // When the key is absent or not an object, Launcher stays null.
            if (raiz.TryGetValue("launcher", out lo) && lo is Dictionary<string, object>)
            {
                var ld = (Dictionary<string, object>)lo;
                // The launcher size must be between 1 and 52,428,800 bytes (50 MiB), and its hash
                // must be 64 hex characters after lowercasing.
                var li = new LauncherInfo
                {
                    Url = Convert.ToString(ld["url"]),
                    Tamanho = Convert.ToInt64(ld["size"]),
                    Sha256 = Convert.ToString(ld["sha256"]).ToLowerInvariant()
                };
                // a propria exe do launcher nao pode ser maior que isso
                if (li.Tamanho < 1 || li.Tamanho > 50L * 1024 * 1024)
                    throw new InvalidDataException("Tamanho invalido do launcher no manifesto.");
                if (!Regex.IsMatch(li.Sha256, "^[0-9a-f]{64}$"))
                    throw new InvalidDataException("Hash invalido do launcher no manifesto.");
                m.Launcher = li;
            }
            return m;
        }

        static void ValidarCaminho(string c)
        {
            // Rejects empty strings, anything over 240 characters, a leading '/', any backslash
            // and any colon, so only relative '/'-separated paths pass.
            bool ruim = string.IsNullOrEmpty(c) || c.Length > 240 || c[0] == '/' ||
                        c.IndexOf('\\') >= 0 || c.IndexOf(':') >= 0;
            if (!ruim)
            {
                foreach (char ch in c)
                    if (ch < 32 || ch == '<' || ch == '>' || ch == '"' || ch == '|' || ch == '?' || ch == '*') { ruim = true; break; }
            }
            if (!ruim)
            {
                // Splitting on '/' turns "a//b" or a trailing '/' into an empty segment. Segments
                // "." and "..", as in "x/../y", are refused, as are segment names ending in a
                // space or a dot.
                foreach (string parte in c.Split('/'))
                {
                    if (parte.Length == 0 || parte == "." || parte == ".." || parte.EndsWith(" ") || parte.EndsWith("."))
                    { ruim = true; break; }
                }
            }
            // nomes reservados pro uso interno do launcher (prefixo .launcher e downloads pela metade .part)
            if (!ruim)
            {
                if (c.StartsWith(".launcher", StringComparison.OrdinalIgnoreCase) || c.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    ruim = true;
            }
            if (ruim) throw new InvalidDataException("Caminho invalido no manifesto: " + c);
        }
    }
}
