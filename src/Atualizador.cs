/*
 * Checks and downloads the game files described by a signed manifest, fetched over HTTPS, into a
 * local installation folder. Executar is the entry point. It downloads the manifest and its
 * signature, verifies them, and rejects a version older than the one recorded locally. It may then
 * replace the running launcher and stop early. Otherwise it finds which files differ and downloads
 * them through BaixarAsync, at most eight at a time. A JSON state file stores each verified file's
 * size, write time and hash, so unchanged files are not hashed again on the next run. The Status
 * and Progresso events report progress, and may fire from worker threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvneMex {
    // Baixa so o que mudou, em paralelo.
    class Atualizador {
        /// <summary>
        /// Number of BaixarAsync calls the semaphore in Executar lets run at once.
        /// </summary>
        const int Paralelismo = 8;
        /// <summary>
        /// Attempts per file in BaixarAsync before the error is passed on.
        /// </summary>
        const int Tentativas = 4;

        readonly string urlManifesto;
        readonly string pasta;
        /// <summary>
        /// A single client shared by every concurrent request, including the manifest, signature,
        /// launcher and file downloads.
        /// </summary>
        readonly HttpClient http;

        // Progresso geral
        long bytesFeitos, bytesTotal;
        /// <summary>
        /// bytesFeitos is changed from many downloads through Interlocked. It is also reduced again
        /// when an attempt fails, so progress can go backwards.
        /// </summary>
        int arquivosFeitos, arquivosTotal;

        /// <summary>
        /// Null until Executar has verified the signature and parsed the manifest.
        /// </summary>
        public Manifesto Manifesto { get; private set; }
        public event Action<string> Status;
        public event Action<long, long, int, int> Progresso;

        /// <summary>
        /// Read only inside Executar, so it must be set before that call.
        /// </summary>
        public bool AutoAtualizar;
        /// <summary>
        /// Set when the executable was swapped; Executar then returns true without checking or
        /// downloading any game files.
        /// </summary>
        public bool PrecisaReiniciar { get; private set; }

        public Atualizador(string urlManifesto, string pasta) {
            this.urlManifesto = urlManifesto;
            this.pasta = pasta;

            // Downloads simultaneos no mesmo host: o padrao do .NET limita a 2 conexoes
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // Raised well above Paralelismo so eight parallel requests to one host are not queued
            // behind the per-host limit.
            ServicePointManager.DefaultConnectionLimit = 64;

            // With redirects off, a 3xx response is not followed and fails at
            // EnsureSuccessStatusCode or GetByteArrayAsync, so requests stay on the host that was
            // checked.
            var handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false    // redirect so pode ter um destino esperado
            };
            // The buffer cap limits GetByteArrayAsync (manifest and signature). Streamed downloads
            // read with ResponseHeadersRead are not buffered by it.
            http = new HttpClient(handler) {
                Timeout = TimeSpan.FromMinutes(10),
                MaxResponseContentBufferSize = 32 * 1024 * 1024
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvneMex/1.0");
        }

        /// <summary>
        /// Handlers run on the caller's thread, which during verification and download is a pool
        /// thread.
        /// </summary>
        void Dizer(string s) { Log.Escrever(s); if (Status != null) Status(s); }
        /// <summary>
        /// Only bytesFeitos is read atomically; the other counters are read as they are.
        /// </summary>
        void Avancar() { if (Progresso != null) Progresso(Interlocked.Read(ref bytesFeitos), bytesTotal, arquivosFeitos, arquivosTotal); }

        // ---------------- seguranca de caminho

        string Local(string caminho) {
            // garante que nada do manifesto escape da pasta de instalacao
            string base_ = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." before the prefix test. The base ends with a separator, so
            // a sibling folder whose name starts with the same text does not match. For example,
            // with pasta C:\Jogo, the path "../x" becomes C:\x and is rejected.
            string destino = Path.GetFullPath(Path.Combine(pasta, caminho.Replace('/', Path.DirectorySeparatorChar)));
            if (!destino.StartsWith(base_, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Caminho fora da pasta de instalacao: " + caminho);
            return destino;
        }

        // ---------------- versao instalada (anti-replay / rollback)

        string ArquivoVersao { get { return Path.Combine(pasta, ".launcher-versao"); } }

        /// <summary>
        /// Returns only the leading fixed-width digit stamp, and ignores any suffix. A null or
        /// non-matching version throws.
        /// </summary>
        static string PrefixoVersao(string versao) {
            var m = System.Text.RegularExpressions.Regex.Match(versao ?? "", @"^\d{4}\.\d{2}\.\d{2}-\d{4}");
            if (!m.Success) throw new InvalidDataException("Versao do manifesto invalida: " + versao);
            return m.Value;
        }

        /// <summary>
        /// Accepts when the version file is missing, malformed or unreadable, because IOException
        /// is swallowed. The rejection is an InvalidDataException, which is not an IOException, so
        /// it still reaches the caller. Both values have fixed width, so ordinal comparison orders
        /// them field by field.
        /// </summary>
        void VerificarNaoEMaisAntigo(string versao) {
            string nova = PrefixoVersao(versao);
            try {
                if (File.Exists(ArquivoVersao)) {
                    string atual = File.ReadAllText(ArquivoVersao).Trim();
                    if (System.Text.RegularExpressions.Regex.IsMatch(atual, @"^\d{4}\.\d{2}\.\d{2}-\d{4}$")
                        && string.CompareOrdinal(nova, atual) < 0)
                        throw new InvalidDataException("O manifesto (" + nova + ") e mais antigo que o ja instalado (" + atual + "). Recusado por seguranca.");
                }
            } catch (IOException) { }
        }

        /// <summary>
        /// A failed write is only logged, so the next run simply compares against the older value.
        /// </summary>
        void GravarVersao(string versao) {
            try { Directory.CreateDirectory(pasta); File.WriteAllText(ArquivoVersao, PrefixoVersao(versao)); }
            catch (Exception e) { Log.Escrever("Nao consegui gravar a versao: " + e.Message); }
        }

        // HTTPS obrigatorio. Porta de HTTP so pra teste local (loopback).
        static Uri ExigirHttps(string url) {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) throw new InvalidDataException("URL invalida: " + url);
            // Plain HTTP passes only when the host is loopback; every other scheme throws.
            if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
                throw new InvalidOperationException("Por seguranca so e permitido HTTPS: " + url);
            return u;
        }

        // Memoria do que ja foi conferido, pra nao recalcular SHA-256 em toda abertura.
        string ArquivoEstado { get { return Path.Combine(pasta, ".launcher-estado.json"); } }
        readonly object travaEstado = new object();
        /// <summary>
        /// Both maps are kept with identical keys (manifest paths). SalvarEstado indexes estadoHash
        /// with every key of estadoTam.
        /// </summary>
        Dictionary<string, long[]> estadoTam = new Dictionary<string, long[]>();   // caminho -> [tamanho, ticks]
        Dictionary<string, string> estadoHash = new Dictionary<string, string>();   // caminho -> sha256 confirmado

        /// <summary>
        /// Expects a JSON object mapping each path to [size, ticks, hash]. Any bad entry clears
        /// both maps, so no partial state survives, and every file is hashed again. It runs before
        /// the parallel work, so it takes no lock.
        /// </summary>
        void CarregarEstado() {
            try {
                if (!File.Exists(ArquivoEstado)) return;
                var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(ArquivoEstado));
                foreach (var kv in d) {
                    var v = (object[])kv.Value;
                    estadoTam[kv.Key] = new long[] { Convert.ToInt64(v[0]), Convert.ToInt64(v[1]) };
                    estadoHash[kv.Key] = Convert.ToString(v[2]);
                }
            } catch (Exception e) { Log.Escrever("Estado ilegivel, sera recalculado: " + e.Message); estadoTam.Clear(); estadoHash.Clear(); }
        }

        /// <summary>
        /// Copies the entries under the lock and writes the file outside it. Failures are only
        /// logged.
        /// </summary>
        void SalvarEstado() {
            try {
                var d = new Dictionary<string, object>();
                lock (travaEstado)
                    foreach (var kv in estadoTam) d[kv.Key] = new object[] { kv.Value[0], kv.Value[1], estadoHash[kv.Key] };
                var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Directory.CreateDirectory(pasta);
                File.WriteAllText(ArquivoEstado, js.Serialize(d));
            } catch (Exception e) { Log.Escrever("Nao consegui salvar o estado: " + e.Message); }
        }

        /// <summary>
        /// Must run after the file is in its final place, because the size and write time recorded
        /// here are what EstaOk compares later.
        /// </summary>
        void Registrar(string caminho, string hash) {
            var fi = new FileInfo(Local(caminho));
            lock (travaEstado) { estadoTam[caminho] = new long[] { fi.Length, fi.LastWriteTimeUtc.Ticks }; estadoHash[caminho] = hash; }
        }

        // Minusculo, sem traco
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// FileShare.ReadWrite lets a file already open elsewhere be hashed.
        /// </summary>
        static string HashArquivo(string caminho) {
            using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// The checks run from cheapest to most costly: the keep-if-present flag, then existence
        /// and size, then the cached size, ticks and hash, and finally a full SHA-256. A new
        /// manifest hash for the same file differs from the cached hash, so that file is hashed
        /// again.
        /// </summary>
        bool EstaOk(ArquivoManifesto f) {
            var fi = new FileInfo(Local(f.Caminho));
            if (f.SoSeFaltar && fi.Exists) return true;     // mundo/log/options do jogador: nunca mexe se ja existe
            if (!fi.Exists || fi.Length != f.Tamanho) return false;

            long[] tam; string hash;
            lock (travaEstado) {
                estadoTam.TryGetValue(f.Caminho, out tam);
                estadoHash.TryGetValue(f.Caminho, out hash);
            }
            // Mesmo tamanho e mesma data de quando conferimos por ultimo: nao precisa de hash
            if (tam != null && tam[0] == fi.Length && tam[1] == fi.LastWriteTimeUtc.Ticks && hash == f.Sha256) return true;

            // Primeira vez com esse manifesto (ou arquivo mexido): calcula de verdade
            string real = HashArquivo(fi.FullName);
            // A mismatch is not recorded, so the file becomes pending and is downloaded.
            if (real != f.Sha256) return false;
            Registrar(f.Caminho, real);
            return true;
        }

        // --------------------------------------------------------------
        // Auto-atualizacao do launcher
        // --------------------------------------------------------------
        async Task<bool> AtualizarLauncherAsync(Uri uriManifesto, CancellationToken ct) {
            var info = Manifesto.Launcher;
            var uriNova = ExigirHttps(info.Url);
            // The new launcher must come from the same host as the manifest.
            if (!string.Equals(uriNova.Host, uriManifesto.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("O launcher novo esta em outro servidor (" + uriNova.Host + "). Recusado.");

            string eu = System.Windows.Forms.Application.ExecutablePath;
            // The hash of the running executable matches the manifest, so nothing is replaced.
            if (HashArquivo(eu) == info.Sha256) return false;

            Dizer("Atualizando o launcher...");
            string novo = eu + ".new";
            try {
                // Baixa ja conferindo o que chegar: se vier maior que o manifesto, falha na hora
                string hashBaixado; long tamBaixado;
                using (var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct)) {
                    resp.EnsureSuccessStatusCode();
                    using (var entrada = await resp.Content.ReadAsStreamAsync())
                    using (var saida = new FileStream(novo, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    using (var sha = SHA256.Create()) {
                        var buf = new byte[64 * 1024]; long total = 0; int n;
                        while ((n = await entrada.ReadAsync(buf, 0, buf.Length, ct)) > 0) {
                            total += n;
                            // Aborts as soon as more bytes than declared arrive, instead of
                            // writing an oversized file.
                            if (total > info.Tamanho) throw new InvalidDataException("launcher maior que o declarado");
                            sha.TransformBlock(buf, 0, n, null, 0);
                            await saida.WriteAsync(buf, 0, n, ct);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        hashBaixado = Hex(sha.Hash); tamBaixado = total;
                    }
                }
                // Also catches a response shorter than declared, which the loop cannot detect.
                if (tamBaixado != info.Tamanho) throw new InvalidDataException("tamanho do launcher diferente do manifesto");
                if (hashBaixado != info.Sha256) throw new InvalidDataException("hash do launcher novo diferente do manifesto");

                // Troca: o .exe em execucao pode ser renomeado (so nao apagado nem sobrescrito)
                string guarda = eu + ".old";
                // The running file cannot be overwritten, so it is renamed to .old and the new
                // file is moved into its name. If that second move fails, the rename is undone and
                // the error rethrown. The finally block removes .new if it is still there.
                try { if (File.Exists(guarda)) File.Delete(guarda); } catch { }
                File.Move(eu, guarda);
                try { File.Move(novo, eu); }
                catch { File.Move(guarda, eu); throw; }     // nao deixa o cliente sem launcher

                Log.Escrever("Launcher atualizado para o hash " + info.Sha256.Substring(0, 12) + "; reabrindo.");
                // Executar turns this into PrecisaReiniciar and stops before touching game files
                // or the version file.
                return true;     // o MainForm reinicia
            } finally { TentarApagar(novo); }
        }

        // ---------------- execucao

        // Retorna false se o jogador cancelou.
        public async Task<bool> Executar(CancellationToken ct) {
            Dizer("Procurando atualizacoes...");
            // Validated before any request, so a non-HTTPS manifest URL fails without network
            // traffic.
            var uriManifesto = ExigirHttps(urlManifesto);

            byte[] manifestoBytes, assinaturaBytes;
            try {
                // The query is replaced with the current ticks, and the signature comes from the
                // same path plus ".sig". For example, "m.json?x=1" becomes "m.json?t=<ticks>" and
                // "m.json.sig?t=<ticks>".
                string semQuery = urlManifesto.Split('?')[0];
                string t = "?t=" + DateTime.UtcNow.Ticks;     // nunca cache de CDN
                manifestoBytes = await http.GetByteArrayAsync(semQuery + t);
                assinaturaBytes = await http.GetByteArrayAsync(semQuery + ".sig" + t);
            } catch (Exception e) {
                Log.Escrever("Falha ao baixar o manifesto: " + e);
                throw new InvalidOperationException("Nao consegui falar com o servidor de atualizacao.\n" + e.Message);
            }

            // Sem assinatura valida, nao instala nada.
            if (!Assinatura.Verificar(manifestoBytes, assinaturaBytes)) {
                // The check runs on the raw bytes, before anything is parsed.
                Log.Escrever("ASSINATURA INVALIDA no manifesto de " + urlManifesto);
                throw new InvalidDataException("A assinatura do manifesto e invalida. Atualizacao recusada por seguranca.");
            }

            // The parser sees exactly the bytes whose signature was verified.
            Manifesto = Manifesto.Ler(Encoding.UTF8.GetString(manifestoBytes));

            // Anti-replay: nunca "instala" uma versao mais antiga que a ja instalada.
            VerificarNaoEMaisAntigo(Manifesto.Versao);

            // O manifesto assinado decide onde estao os arquivos, entao tambem precisa estar preso a um servidor.
            var uriBase = ExigirHttps(Manifesto.UrlBase);
            // Every file URL is built from UrlBase, so its host must equal the manifest's host.
            if (!string.Equals(uriBase.Host, uriManifesto.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("O manifesto aponta para outro servidor (" + uriBase.Host + "). Recusado por seguranca.");

            // Launcher primeiro: se trocou, para tudo e reinicia (a versao nao e gravada, entao volta a conferir depois).
            if (AutoAtualizar && Manifesto.Launcher != null) {
                try {
                    // Cancellation passes through. Any other launcher failure is logged, and the
                    // game-file update continues.
                    if (await AtualizarLauncherAsync(uriManifesto, ct)) { PrecisaReiniciar = true; return true; }
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { Log.Escrever("Auto-atualizacao do launcher falhou (seguindo sem ela): " + e.Message); }
            }

            Log.Escrever("Manifesto " + Manifesto.Versao + " com " + Manifesto.Arquivos.Count + " arquivos. Pasta: " + pasta);
            Directory.CreateDirectory(pasta);
            // Must run before EstaOk so that the cached entries can skip hashing.
            CarregarEstado();

            // 1) Descobrir o que falta
            var pendentes = new List<ArquivoManifesto>();
            int visto = 0;
            // Checks files one by one on a pool thread, reporting status every 200 files;
            // pendentes is touched only by this thread.
            await Task.Run(() => {
                foreach (var f in Manifesto.Arquivos) {
                    ct.ThrowIfCancellationRequested();
                    if (!EstaOk(f)) pendentes.Add(f);
                    if (++visto % 200 == 0) Dizer("Verificando arquivos... " + visto + "/" + Manifesto.Arquivos.Count);
                }
            }, ct);
            // Saved even when files are pending, so files checked now need not be hashed next run.
            SalvarEstado();     // guarda o que acabou de conferir pra proxima vez nao precisar

            // Nothing to download, so the version is recorded right away.
            if (pendentes.Count == 0) {
                GravarVersao(Manifesto.Versao);
                Dizer("Tudo atualizado.");
                return true;
            }

            // Espaco em disco antes de comecar
            long totalBytes = pendentes.Sum(f => f.Tamanho);
            try {
                // Requires a 200 MB margin above the pending total; for example, 500 MB pending
                // needs 700 MB free. An ArgumentException from DriveInfo skips the check, while
                // the shortage IOException goes to the caller.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta)));
                if (drive.AvailableFreeSpace < totalBytes + 200L * 1024 * 1024)
                    throw new IOException($"Espaco insuficiente em {drive.Name}: precisa de {totalBytes / 1048576 + 200:N0} MB livres.");
            } catch (ArgumentException) { } // nao foi possivel consultar; seguimos

            // Counters are reset on every run before the first Avancar.
            bytesTotal = totalBytes; bytesFeitos = 0;
            arquivosTotal = pendentes.Count; arquivosFeitos = 0;
            Dizer($"Baixando {pendentes.Count} arquivo(s) ({totalBytes / 1048576:N0} MB)...");
            Avancar();

            // 2) Baixar em paralelo
            var sem = new SemaphoreSlim(Paralelismo);
            // All tasks start at once; the semaphore holds all but eight at WaitAsync. WaitAsync
            // sits outside the try, so Release runs only after a slot was actually taken.
            var tarefas = pendentes.Select(async f => {
                await sem.WaitAsync(ct);
                try { await BaixarAsync(f, ct); Interlocked.Increment(ref arquivosFeitos); Avancar(); }
                finally { sem.Release(); }
            }).ToList();

            // WhenAll rethrows a failure only after all tasks end. The finally saves the hashes of
            // files that finished, even on cancel or error.
            try { await Task.WhenAll(tarefas); }
            finally { SalvarEstado(); }     // grava o que terminou mesmo se cancelar no meio

            // The version is written only when every pending file succeeded.
            GravarVersao(Manifesto.Versao);
            Dizer("Atualizacao concluida.");
            return true;
        }

        /// <summary>
        /// Downloads one file to a ".part" file beside the target while hashing it, and moves it
        /// into place only when the SHA-256 matches. Failed attempts are retried with growing
        /// delays.
        /// </summary>
        async Task BaixarAsync(ArquivoManifesto f, CancellationToken ct) {
            string destino = Local(f.Caminho);
            string tmp = destino + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(destino));

            // Each path segment is escaped while the slashes are kept. UrlBase is concatenated as
            // it is, so any separator must already be part of it.
            string url = Manifesto.UrlBase + string.Join("/", f.Caminho.Split('/').Select(Uri.EscapeDataString));

            for (int tentativa = 1; ; tentativa++) {
                // Lets a failed attempt remove its bytes from the shared progress total.
                long contadoNestaTentativa = 0;
                // Marks failures that happen while replacing the target, not while downloading.
                bool substituindo = false;
                try {
                    string hash;
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)) {
                        resp.EnsureSuccessStatusCode();
                        using (var entrada = await resp.Content.ReadAsStreamAsync())
                        using (var saida = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        using (var sha = SHA256.Create()) {
                            var buf = new byte[64 * 1024];
                            int n;
                            while ((n = await entrada.ReadAsync(buf, 0, buf.Length, ct)) > 0) {
                                sha.TransformBlock(buf, 0, n, null, 0);
                                await saida.WriteAsync(buf, 0, n, ct);
                                contadoNestaTentativa += n;
                                Interlocked.Add(ref bytesFeitos, n);
                                if (contadoNestaTentativa > f.Tamanho)
                                    throw new InvalidDataException("arquivo maior que o declarado: " + f.Caminho);
                                // Reports progress once per 1 MiB boundary crossed. For example,
                                // going from 1,040,000 to 1,105,536 bytes with n = 65536 leaves
                                // 56,960 after the mask, which is less than n, so progress is
                                // reported.
                                if ((contadoNestaTentativa & 0xFFFFF) < n) Avancar();   // a cada ~1 MB
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            hash = Hex(sha.Hash);
                        }
                    }
                    if (hash != f.Sha256)
                        throw new InvalidDataException("hash diferente em " + f.Caminho);

                    // Confirmado: substitui
                    substituindo = true;
                    // The old file is deleted first, because File.Move throws when the destination
                    // exists.
                    if (File.Exists(destino)) File.Delete(destino);
                    File.Move(tmp, destino);
                    Registrar(f.Caminho, hash);       // conferido: nao precisa recalcular nas proximas aberturas
                    return;
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    // On cancellation the partial file is deleted and the exception rethrown
                    // without retry.
                    TentarApagar(tmp);
                    throw;
                } catch (Exception e) {
                    Interlocked.Add(ref bytesFeitos, -contadoNestaTentativa);
                    TentarApagar(tmp);
                    // Retrying would not help for an access error, or for an IOException while
                    // replacing when the target still exists, so those end the retries at once.
                    Log.Escrever($"Falha ({tentativa}/{Tentativas}) em {f.Caminho}: {e.Message}");

                    // Trava do Minecraft/antivirus: nao adianta repetir igual
                    if (e is UnauthorizedAccessException || (e is IOException && substituindo && File.Exists(destino)))
                        throw new IOException("Nao consegui gravar " + f.Caminho + ". Feche o jogo e tente de novo.", e);

                    // The delays are 1 s, 2 s and 3 s; the fourth failure is rethrown as an
                    // IOException. The delay can itself be cancelled.
                    if (tentativa >= Tentativas)
                        throw new IOException("Falha ao baixar " + f.Caminho + ": " + e.Message, e);
                    await Task.Delay(1000 * tentativa, ct);
                }
            }
        }

        /// <summary>
        /// Errors are swallowed; a leftover file is overwritten by FileMode.Create on the next
        /// attempt.
        /// </summary>
        static void TentarApagar(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    }
}
