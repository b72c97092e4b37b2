/*
 * Helpers shared by the tests: fresh temporary folders, a free loopback port, and a private copy
 * of the sample client folder that the substitute server can serve and modify.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EvneMex.Tests {
    static class Apoio {
        public static string NovaPasta() {
            // The GUID in "N" form is 32 hex digits without dashes, so every call yields a new
            // folder.
            string p = Path.Combine(Path.GetTempPath(), "evnemex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        public static int PortaLivre() {
            // Port 0 lets the system pick a free port. The listener is stopped right after, so the
            // caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        // Copia de stubs/amostra (com o bin/client.exe que o build dos stubs poe la)
        public static string Amostra() {
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs", "amostra"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            string origem = Path.Combine(raiz, "stubs", "amostra"), destino = NovaPasta();
            foreach (string f in Directory.GetFiles(origem, "*", SearchOption.AllDirectories)) {
                // Keeps the path relative to origem, so subfolders such as bin are recreated under
                // destino.
                string novo = destino + f.Substring(origem.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(novo));
                File.Copy(f, novo);
            }
            return destino;
        }
    }
}
