// Servidor de atualizacao substituto: o servidor real (download.jogo.example) nao existe aqui.
// Monta manifest.json a partir de uma pasta de cliente, assina os bytes exatos com a chave privada
// embarcada (o par da src/chaves.txt; RSA PKCS#1 v1.5 com SHA-256) e serve tudo em
// http://127.0.0.1:PORTA/ (o launcher so aceita HTTP em loopback).
// Uso: Servidor.exe <pasta> <porta> <versao> [--launcher exe] [--se-faltar caminho]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EvneMex.Stubs {
    public class Servidor {
        readonly HttpListener ouvinte = new HttpListener();
        readonly string pasta, launcher;
        public byte[] Manifesto, Assinatura;
        public int Cortar;   // quantas das proximas respostas de arquivo do cliente caem no meio (queda de conexao)

        public Servidor(string pasta, int porta, string versao, string launcher, params string[] seFaltar) {
            this.pasta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar);
            this.launcher = launcher;
            string raiz = "http://127.0.0.1:" + porta + "/";
            var arquivos = new List<object>();
            foreach (string f in Directory.GetFiles(this.pasta, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal)) {
                string c = f.Substring(this.pasta.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                arquivos.Add(new Dictionary<string, object> {
                    { "path", c }, { "size", new FileInfo(f).Length }, { "sha256", Hash(f) }, { "ifMissing", seFaltar.Contains(c) } });
            }
            var m = new Dictionary<string, object> {
                { "version", versao }, { "baseUrl", raiz + "client/" }, { "launch", "bin/client.exe" }, { "files", arquivos } };
            if (launcher != null)
                m["launcher"] = new Dictionary<string, object> {
                    { "url", raiz + "launcher/EvneMex.exe" }, { "size", new FileInfo(launcher).Length }, { "sha256", Hash(launcher) } };
            Publicar(new JavaScriptSerializer().Serialize(m));
            ouvinte.Prefixes.Add(raiz);
        }

        public static string Hash(string arquivo) {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arquivo))).Replace("-", "").ToLowerInvariant();
        }

        // Troca o manifesto servido e assina seus bytes exatos.
        public void Publicar(string json) {
            Manifesto = Encoding.UTF8.GetBytes(json);
            using (var s = typeof(Servidor).Assembly.GetManifestResourceStream("chave-privada.xml"))
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(new StreamReader(s).ReadToEnd());
                Assinatura = rsa.SignData(Manifesto, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        public void Iniciar() {
            ouvinte.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext c;
                    try { c = ouvinte.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Responder(c));
                }
            }) { IsBackground = true }.Start();
        }

        public void Parar() { ouvinte.Close(); }

        void Responder(HttpListenerContext c) {
            try {
                // a query (?t=...) fica de fora: AbsolutePath nao a inclui
                string caminho = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                byte[] corpo = null;
                bool cortar = false;
                if (caminho == "/client/manifest.json") corpo = Manifesto;
                else if (caminho == "/client/manifest.json.sig") corpo = Assinatura;
                else if (caminho == "/launcher/EvneMex.exe" && launcher != null) corpo = File.ReadAllBytes(launcher);
                else if (caminho.StartsWith("/client/")) {
                    string f = Path.GetFullPath(Path.Combine(pasta, caminho.Substring(8)));
                    if (f.StartsWith(pasta + Path.DirectorySeparatorChar) && File.Exists(f)) corpo = File.ReadAllBytes(f);
                    cortar = corpo != null && Cortar > 0 && Interlocked.Decrement(ref Cortar) >= 0;
                }
                c.Response.StatusCode = corpo == null ? 404 : 200;
                if (corpo != null) {
                    c.Response.ContentLength64 = corpo.Length;
                    c.Response.OutputStream.Write(corpo, 0, cortar ? corpo.Length / 2 : corpo.Length);
                    if (cortar) { c.Response.Abort(); return; }
                }
            } catch (Exception e) { Console.WriteLine(e.Message); }
            finally { c.Response.Close(); }
        }

        static void Main(string[] a) {
            string launcher = null;
            var seFaltar = new List<string>();
            for (int i = 3; i + 1 < a.Length; i += 2) {
                if (a[i] == "--launcher") launcher = a[i + 1];
                else if (a[i] == "--se-faltar") seFaltar.Add(a[i + 1]);
            }
            new Servidor(a[0], int.Parse(a[1]), a[2], launcher, seFaltar.ToArray()).Iniciar();
            Console.WriteLine("Servidor substituto em http://127.0.0.1:" + a[1] + "/client/manifest.json");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
