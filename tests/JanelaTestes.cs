/*
 * Tests the window's helpers and a full run of the launcher as a separate process. The first test
 * checks the gradient bitmap. The second checks that Atalho.Garantir copies the launcher before
 * the .lnk step fails. The third starts the launcher with "--jogar" against a local substitute
 * server that offers a newer launcher, then polls for the marker file written by the client stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvneMex.Stubs;
using Xunit;

namespace EvneMex.Tests {
    public class JanelaTestes {
        [Fact]
        public void FundoTemOTamanhoPedidoEEscureceEmBaixo() {
            using (var b = Visual.Fundo(320, 400)) {
                Assert.Equal(320, b.Width);
                Assert.Equal(400, b.Height);
                // In the middle column, the bottom row must be darker than the top row.
                Assert.True(b.GetPixel(160, 399).GetBrightness() < b.GetPixel(160, 0).GetBrightness());
            }
        }

        // Nesta maquina (Mono) nao ha WScript.Shell: a copia acontece, o .lnk falha e a marca fica sem gravar
        [Fact]
        public void AtalhoCopiaOLauncherEFalhaSemCom() {
            // The file is deleted first, so its presence afterwards proves Garantir copied it.
            if (File.Exists(Config.LauncherInstalado)) File.Delete(Config.LauncherInstalado);
            Assert.Throws<NotImplementedException>(() => Atalho.Garantir(Apoio.NovaPasta(), false));
            Assert.True(File.Exists(Config.LauncherInstalado));
            // The shortcut failure must leave no "atalho" entry in the stored config.
            Assert.False(Config.Ler().ContainsKey("atalho"));
        }

        // EvneMex.exe --jogar com um launcher novo no manifesto: troca a si mesmo, reabre, instala e joga
        [Fact]
        public void JogarPeloAtalhoSeAtualizaReabreInstalaEIniciaOCliente() {
            string casa = Apoio.NovaPasta(), pastaExe = Path.Combine(casa, "launcher");
            string exe = Path.Combine(pastaExe, "EvneMex.exe"), novo = Path.Combine(casa, "novo.exe");
            Directory.CreateDirectory(pastaExe);
            File.Copy(typeof(Atualizador).Assembly.Location, exe);
            File.Copy(exe, novo);
            // Appending text changes novo's hash, so the manifest's launcher block differs from
            // the running executable and triggers the self-update.
            File.AppendAllText(novo, "launcher novo");

            int porta = Apoio.PortaLivre();
            var servidor = new Servidor(Apoio.Amostra(), porta, "2026.12.13-0001", novo);
            servidor.Iniciar();
            string dados = Path.Combine(casa, "dados", "Solnovan");
            Directory.CreateDirectory(dados);
            // HOME and XDG_DATA_HOME point the child process at casa. The test expects it to read
            // this launcher.json from dados and to install the client under dados/Client.
            File.WriteAllText(Path.Combine(dados, "launcher.json"), "{\"urlManifesto\":\"http://127.0.0.1:" + porta + "/client/manifest.json\"}");

            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --jogar") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(casa, "dados");
            Process.Start(psi);
            string iniciado = Path.Combine(dados, "Client", "cliente-iniciado.txt");
            // Waits up to 600 × 200 ms = 120 seconds for the client stub's marker file.
            for (int i = 0; i < 600 && !File.Exists(iniciado); i++) Thread.Sleep(200);
            servidor.Parar();

            // The installed executable was replaced by novo, and the previous one was kept beside
            // it with ".old" added.
            Assert.Equal(Servidor.Hash(novo), Servidor.Hash(exe));
            Assert.True(File.Exists(exe + ".old"));
            Assert.True(File.Exists(Path.Combine(dados, "Client", "leiame.txt")));
            // The stub writes its working directory, which proves the client ran from the client
            // folder.
            Assert.Equal("Cliente iniciado em " + Path.Combine(dados, "Client"), File.ReadAllText(iniciado).Trim());
        }
    }
}
