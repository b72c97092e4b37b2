/*
 * Builds the launcher window, runs an Atualizador as soon as the form is first shown, and enables
 * the play button only after that run succeeds. OnShown reads the manifest URL from Config, passes
 * the updater's Status and Progresso events to the UI thread with BeginInvoke, and awaits Executar
 * with a token that the close button cancels. After a successful run it does one of two things. If
 * PrecisaReiniciar is set, it restarts the executable with the same arguments. Otherwise it fills
 * the bar, ensures the shortcut, and starts the client at once when "--jogar" was passed. OnShown
 * and OnFormClosing share the execucao task and the cancelar source, so closing during an update
 * becomes a cancel, and OnShown finishes the close afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvneMex {
    // Janela do launcher: atualiza ao abrir, depois libera o "Jogar"
    class MainForm : Form {
        readonly string[] argumentos;
        readonly string pasta = Config.PastaPadraoCliente;
        /// <summary>
        /// With Maximum at 1000, the progress handler scales the downloaded fraction to steps of
        /// one thousandth.
        /// </summary>
        readonly Barra barra = new Barra { Maximum = 1000 };
        readonly Label status = new Label();
        readonly Button jogar = new Button();
        readonly LinkLabel atalho = new LinkLabel();
        readonly CancellationTokenSource cancelar = new CancellationTokenSource();
        /// <summary>
        /// Stays null until OnShown runs. Jogar reads its Manifesto, which is only reachable once
        /// the play button is enabled.
        /// </summary>
        Atualizador atualizador;
        /// <summary>
        /// Stays null until the update starts, so OnFormClosing lets a close through before OnShown
        /// has begun the run.
        /// </summary>
        Task<bool> execucao;

        public MainForm(string[] argumentos) {
            this.argumentos = argumentos;
            Text = "Solnovan";
            ClientSize = new Size(960, 540);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(6, 6, 10);
            BackgroundImage = Visual.Fundo(ClientSize.Width, ClientSize.Height);

            status.SetBounds(30, 440, 700, 24);
            status.BackColor = Color.Transparent;
            status.ForeColor = Color.Gainsboro;
            barra.SetBounds(30, 470, 700, 18);
            jogar.SetBounds(760, 450, 170, 50);
            jogar.Text = "Jogar";
            jogar.BackColor = Color.FromArgb(196, 132, 28);
            jogar.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            // Stays disabled until OnShown finishes an update that was neither failed, cancelled
            // nor followed by a restart.
            jogar.Enabled = false;
            jogar.Click += (s, e) => Jogar();
            atalho.SetBounds(760, 510, 170, 20);
            atalho.Text = "Recriar atalho";
            atalho.BackColor = Color.Transparent;
            atalho.LinkColor = Color.FromArgb(255, 226, 120);
            atalho.LinkClicked += (s, e) => RecriarAtalho();
            Controls.AddRange(new Control[] { status, barra, jogar, atalho });
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            object url;
            // If launcher.json has no "urlManifesto" entry, the built-in default URL is used. Any
            // stored value is turned into text with Convert.ToString.
            atualizador = new Atualizador(Config.Ler().TryGetValue("urlManifesto", out url) ? Convert.ToString(url) : Config.UrlManifestoPadrao, pasta) { AutoAtualizar = true };
            // os eventos vem de threads do pool
            atualizador.Status += s => BeginInvoke((Action)(() => status.Text = s));
            // The bar is scaled by multiplying before dividing. For example, 3,145,728 of
            // 12,582,912 bytes gives 3,145,728 × 1000 / 12,582,912 = 250. A total of 0 shows an
            // empty bar instead of dividing by zero.
            atualizador.Progresso += (feitos, total, arquivos, arquivosTotal) =>
                BeginInvoke((Action)(() => barra.Value = total > 0 ? (int)(feitos * barra.Maximum / total) : 0));
            try {
                execucao = atualizador.Executar(cancelar.Token);
                await execucao;
            } catch (Exception ex) {
                // When a cancel was requested, the exception is the expected end of a cancelled
                // run and is not reported. Any other exception stops here, leaving the play button
                // disabled.
                if (!cancelar.IsCancellationRequested) { Falhar(ex); return; }
            }
            // This second Close succeeds because execucao has now completed, so OnFormClosing no
            // longer blocks it.
            if (cancelar.IsCancellationRequested) { Close(); return; }

            if (atualizador.PrecisaReiniciar) {
                // Each argument is re-quoted so that, for example, "--jogar" survives the restart
                // into the replaced executable.
                Process.Start(Application.ExecutablePath, string.Join(" ", argumentos.Select(a => "\"" + a + "\"")));
                Close();
                return;
            }
            // The bar is filled directly because a run that downloads nothing may never raise
            // Progresso.
            barra.Value = barra.Maximum;
            // A shortcut failure is only logged, so it never keeps the player from playing.
            // RecriarAtalho passes true instead of false.
            try { Atalho.Garantir(pasta, false); }
            catch (Exception ex) { Log.Escrever("Nao consegui criar o atalho: " + ex); }
            jogar.Enabled = true;
            // Starts the client without a click, which is how the shortcut test drives a full
            // update-and-play run.
            if (argumentos.Contains("--jogar")) Jogar();
        }

        void Jogar() {
            try {
                // The executable path comes from the verified manifest and is resolved inside
                // pasta. The working directory is also pasta, so the client's relative files land
                // in the client folder.
                Process.Start(new ProcessStartInfo(Path.Combine(pasta, atualizador.Manifesto.Executavel)) { WorkingDirectory = pasta, UseShellExecute = false });
                Close();
            } catch (Exception ex) { Falhar(ex); }
        }

        void RecriarAtalho() {
            try { Atalho.Garantir(pasta, true); status.Text = "Atalho criado."; }
            catch (Exception ex) { Log.Escrever("Nao consegui criar o atalho: " + ex); status.Text = "Nao consegui criar o atalho: " + ex.Message; }
        }

        /// <summary>
        /// The log gets the full exception with its stack trace, while the status line and the
        /// dialog show only the message.
        /// </summary>
        void Falhar(Exception ex) {
            Log.Escrever("Erro: " + ex);
            status.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Solnovan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // fechar no meio da atualizacao cancela e espera o Executar terminar (ele salva o estado)
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The first close during a run is refused and turned into a cancel. OnShown closes the
            // form again once Executar has returned.
            if (execucao != null && !execucao.IsCompleted) {
                e.Cancel = true;
                status.Text = "Cancelando...";
                cancelar.Cancel();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing) {
            // The gradient bitmap made in the constructor belongs to this form and is released
            // here.
            if (disposing && BackgroundImage != null) BackgroundImage.Dispose();
            base.Dispose(disposing);
        }
    }
}
