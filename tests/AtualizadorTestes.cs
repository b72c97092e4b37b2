/*
 * Each test gets its own copy of the sample to serve (servida) and an empty client folder
 * (cliente). Servir starts a Servidor on a fresh port with options.txt marked ifMissing and points
 * url at it. Atualizar builds a new Atualizador on every call, so only what is on disk in cliente,
 * such as .launcher-versao, carries over between runs. Status messages collect in ditos for text
 * assertions. The tests cover a first install, an unchanged rerun, an incremental update with a
 * dropped connection, six kinds of rejection, a persistent hash mismatch and a cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvneMex.Stubs;
using Xunit;

namespace EvneMex.Tests {
    // O Atualizador como a janela o usa, contra o servidor substituto numa porta livre de loopback
    public class AtualizadorTestes : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so these initializers give every test separate
        /// folders.
        /// </summary>
        readonly string servida = Apoio.Amostra(), cliente = Apoio.NovaPasta();
        /// <summary>
        /// Access is locked because Status may be raised from pool threads, as MainForm's handler
        /// also assumes.
        /// </summary>
        readonly List<string> ditos = new List<string>();
        Servidor servidor;
        string url;

        /// <summary>
        /// The manifest is built from servida's current contents when the server is constructed, so
        /// any edit to servida must come before calling this. Calling it again stops the old server
        /// and switches url to a new port.
        /// </summary>
        void Servir(string versao = "2026.12.13-0001") {
            if (servidor != null) servidor.Parar();
            int porta = Apoio.PortaLivre();
            // Passing "options.txt" marks that file ifMissing in the manifest.
            servidor = new Servidor(servida, porta, versao, null, "options.txt");
            servidor.Iniciar();
            url = "http://127.0.0.1:" + porta + "/client/manifest.json";
        }

        Task<bool> Atualizar(CancellationToken ct = default(CancellationToken), Action<long> progresso = null) {
            var a = new Atualizador(url, cliente);
            a.Status += s => { lock (ditos) ditos.Add(s); };
            if (progresso != null) a.Progresso += (feitos, total, arq, arqTotal) => progresso(feitos);
            return a.Executar(ct);
        }

        string NoCliente(string caminho) { return Path.Combine(cliente, caminho); }

        /// <summary>
        /// Every test calls Servir first, so servidor is set by the time Dispose runs.
        /// </summary>
        public void Dispose() { servidor.Parar(); }

        [Fact]
        public async Task InstalaTudoDepoisSoOQueMudouSemMexerNoQueSoSeFaltar() {
            Servir();
            Assert.True(await Atualizar());
            foreach (string f in new[] { "leiame.txt", "options.txt", "mods de teste/a b.txt", "bin/client.exe" })
                Assert.Equal(Servidor.Hash(Path.Combine(servida, f)), Servidor.Hash(NoCliente(f)));
            Assert.Equal("2026.12.13-0001", File.ReadAllText(NoCliente(".launcher-versao")));
            // The status text expects the four sample files, which are small enough to be reported
            // as 0 MB.
            Assert.Contains("Baixando 4 arquivo(s) (0 MB)...", ditos);

            ditos.Clear();
            Assert.True(await Atualizar());
            // Rerunning with the same version and files downloads nothing.
            Assert.Contains("Tudo atualizado.", ditos);

            // o jogador mexeu no options.txt (ifMissing); o servidor mudou o leiame.txt
            File.WriteAllText(NoCliente("options.txt"), "volume=10\n");
            File.WriteAllText(Path.Combine(servida, "leiame.txt"), "leiame novo\n");
            // The rebuilt manifest carries leiame.txt's new hash under a newer version.
            Servir("2026.12.14-0001");
            servidor.Cortar = 1;   // a conexao cai no meio do leiame.txt que ja existe: tenta de novo, nao culpa o jogo
            ditos.Clear();
            Assert.True(await Atualizar());
            // Only leiame.txt is downloaded. options.txt differs from the served copy but already
            // exists, so, being ifMissing, it is left alone.
            Assert.Contains(ditos, s => s.StartsWith("Baixando 1 arquivo(s)"));
            Assert.Equal("leiame novo\n", File.ReadAllText(NoCliente("leiame.txt")));
            Assert.Equal("volume=10\n", File.ReadAllText(NoCliente("options.txt")));
            Assert.Equal("2026.12.14-0001", File.ReadAllText(NoCliente(".launcher-versao")));
        }

        [Theory]
        [InlineData("manifesto adulterado", "assinatura do manifesto e invalida")]
        [InlineData("mais antigo", "mais antigo que o ja instalado")]
        [InlineData("outro host", "aponta para outro servidor")]
        [InlineData("http fora do loopback", "so e permitido HTTPS")]
        [InlineData("servidor fora do ar", "Nao consegui falar com o servidor")]
        [InlineData("manifesto invalido", "executavel nao esta na lista")]
        public async Task RecusaNaoInstalaNada(string caso, string mensagem) {
            // Each case breaks exactly one thing before the run. The run must then throw with the
            // given text and install nothing.
            Servir();
            string json = Encoding.UTF8.GetString(servidor.Manifesto);
            switch (caso) {
                // A space after "size": changes the bytes without changing the meaning. Assigning
                // Manifesto directly skips re-signing, so the earlier signature no longer matches.
                case "manifesto adulterado": servidor.Manifesto = Encoding.UTF8.GetBytes(json.Replace("\"size\":", "\"size\": ")); break;
                // A marker with a higher sequence than the served manifest's version makes the
                // download a downgrade.
                case "mais antigo": File.WriteAllText(NoCliente(".launcher-versao"), "2026.12.13-0002"); break;
                // Publicar re-signs the edited JSON, so the signature is valid but baseUrl names a
                // different host from the manifest URL.
                case "outro host": servidor.Publicar(json.Replace("127.0.0.1", "localhost")); break;
                case "http fora do loopback": url = "http://download.jogo.example/client/manifest.json"; break;
                case "servidor fora do ar": servidor.Parar(); break;
                // Publicar re-signs this JSON too, so only the launch path, which is not among the
                // listed files, is wrong.
                case "manifesto invalido": servidor.Publicar(json.Replace("\"launch\":\"bin/client.exe\"", "\"launch\":\"bin/outro.exe\"")); break;
            }
            var e = await Assert.ThrowsAnyAsync<Exception>(() => Atualizar());
            Assert.Contains(mensagem, e.Message);
            // The absence of leiame.txt shows that no file from the list was written.
            Assert.False(File.Exists(NoCliente("leiame.txt")));
        }

        [Fact]
        public async Task ArquivoComHashErradoFalhaDepoisDasTentativasSemDeixarPart() {
            // The manifest records the hash of "x", then the served file becomes "y". The size
            // stays 1 byte, so only the hash differs on every retry.
            File.WriteAllText(Path.Combine(servida, "leiame.txt"), "x");
            Servir();
            File.WriteAllText(Path.Combine(servida, "leiame.txt"), "y");
            var e = await Assert.ThrowsAsync<IOException>(() => Atualizar());
            Assert.Contains("Falha ao baixar leiame.txt: hash diferente", e.Message);
            Assert.Empty(Directory.GetFiles(cliente, "*.part", SearchOption.AllDirectories));
            // A failed run leaves no version marker, so the next run starts from the same state.
            Assert.False(File.Exists(NoCliente(".launcher-versao")));
        }

        [Fact]
        public async Task CancelarNoMeioNaoDeixaPart() {
            // 4 MiB of zeros gives a download long enough for at least one progress report before
            // it ends. The callback cancels as soon as any bytes are reported.
            File.WriteAllBytes(Path.Combine(servida, "grande.bin"), new byte[4 * 1024 * 1024]);
            Servir();
            var cts = new CancellationTokenSource();
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Atualizar(cts.Token, feitos => { if (feitos > 0) cts.Cancel(); }));
            Assert.Empty(Directory.GetFiles(cliente, "*.part", SearchOption.AllDirectories));
            Assert.False(File.Exists(NoCliente("grande.bin")));
            Assert.False(File.Exists(NoCliente(".launcher-versao")));
        }
    }
}
