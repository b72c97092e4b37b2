/*
 * Unit tests for Manifesto.Ler, fed with hand-built JSON. Arq builds one file entry, with a valid
 * size and hash unless resto overrides them. Json wraps the entries with version, baseUrl and
 * launch, plus optional extra top-level text. Every rejecting case keeps a valid bin/a.exe entry
 * so that only the bad part differs, and expects InvalidDataException.
 */
using System.IO;
using Xunit;

namespace EvneMex.Tests {
    public class ManifestoTestes {
        /// <summary>
        /// 64 hex digits in mixed case. The reader is expected to return them lowercased.
        /// </summary>
        const string H = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

        static string Arq(string caminho, string resto = "\"size\":1,\"sha256\":\"" + H + "\"") {
            return "{\"path\":\"" + caminho + "\"," + resto + "}";
        }

        /// <summary>
        /// baseUrl has no trailing slash here, and the first test expects Ler to add one.
        /// </summary>
        static string Json(string arquivos, string launch = "bin/a.exe", string extra = "") {
            return "{\"version\":\"2026.12.13-0001\",\"baseUrl\":\"https://h/c\",\"launch\":\"" + launch + "\",\"files\":[" + arquivos + "]" + extra + "}";
        }

        [Fact]
        public void LeArquivosSoSeFaltarSoComBooleanoEBlocoDoLauncher() {
            var m = Manifesto.Ler(Json(Arq("bin/a.exe") + "," + Arq("o.txt", "\"size\":2,\"sha256\":\"" + H + "\",\"ifMissing\":true") + ","
                + Arq("p.txt", "\"size\":3,\"sha256\":\"" + H + "\",\"ifMissing\":\"true\""),
                extra: ",\"launcher\":{\"url\":\"https://h/l.exe\",\"size\":9,\"sha256\":\"" + H + "\"}"));
            Assert.Equal("https://h/c/", m.UrlBase);
            // Only a JSON true counts as ifMissing. The string "true" reads as false.
            Assert.Equal(new[] { false, true, false }, m.Arquivos.ConvertAll(a => a.SoSeFaltar).ToArray());
            Assert.Equal(H.ToLowerInvariant(), m.Arquivos[0].Sha256);
            Assert.Equal(9, m.Launcher.Tamanho);
        }

        [Theory]
        [InlineData("../a.txt")]
        [InlineData("/a.txt")]
        [InlineData("bin\\\\a.txt")]
        [InlineData("c:a.txt")]
        [InlineData("a//b.txt")]
        [InlineData(".launcher-versao")]
        [InlineData("a.txt.part")]
        [InlineData("a.")]
        [InlineData("pasta /a.txt")]
        [InlineData("a?.txt")]
        public void RecusaCaminhoRuim(string caminho) {
            // Covered cases: parent steps, absolute paths, backslashes (one after JSON decoding),
            // drive prefixes, empty segments, the version marker's name, the .part suffix,
            // trailing dots or spaces, and '?'.
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler(Json(Arq("bin/a.exe") + "," + Arq(caminho))));
        }

        [Theory]
        [InlineData("{\"path\":\"BIN/A.EXE\",\"size\":1,\"sha256\":\"" + H + "\"}", "bin/a.exe", "")]
        [InlineData("{\"path\":\"b\",\"size\":-1,\"sha256\":\"" + H + "\"}", "bin/a.exe", "")]
        [InlineData("{\"path\":\"b\",\"size\":2000000001,\"sha256\":\"" + H + "\"}", "bin/a.exe", "")]
        [InlineData("{\"path\":\"b\",\"size\":2000000000,\"sha256\":\"" + H + "\"},{\"path\":\"c\",\"size\":2000000000,\"sha256\":\"" + H + "\"},"
            + "{\"path\":\"d\",\"size\":2000000000,\"sha256\":\"" + H + "\"},{\"path\":\"e\",\"size\":2000000000,\"sha256\":\"" + H + "\"},"
            + "{\"path\":\"f\",\"size\":2000000000,\"sha256\":\"" + H + "\"}", "bin/a.exe", "")]
        [InlineData("{\"path\":\"b\",\"size\":1,\"sha256\":\"abc\"}", "bin/a.exe", "")]
        [InlineData("", "bin/outro.exe", "")]
        [InlineData("", "bin/a.exe", ",\"launcher\":{\"url\":\"https://h/l.exe\",\"size\":0,\"sha256\":\"" + H + "\"}")]
        [InlineData("", "bin/a.exe", ",\"launcher\":{\"url\":\"https://h/l.exe\",\"size\":52428801,\"sha256\":\"" + H + "\"}")]
        [InlineData("", "bin/a.exe", ",\"launcher\":{\"url\":\"https://h/l.exe\",\"size\":9,\"sha256\":\"xyz\"}")]
        public void RecusaRepetidoTamanhoHashExecutavelELauncherRuins(string outros, string launch, string extra) {
            // Covered cases: a duplicate differing only in case, a negative size, a size one above
            // 2,000,000,000, and five entries of 2,000,000,000 (10,000,000,000 in total). Also a
            // short hash, a launch not in the list, and launcher sizes of 0 or 52,428,801 (one
            // above 50 × 1024 × 1024), plus a bad launcher hash.
            string arquivos = Arq("bin/a.exe") + (outros.Length > 0 ? "," + outros : "");
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler(Json(arquivos, launch, extra)));
        }

        [Fact]
        public void RecusaListaVazia() {
            // A manifest with no files is refused, which also leaves the launch executable
            // unlisted.
            Assert.Throws<InvalidDataException>(() => Manifesto.Ler(Json("")));
        }
    }
}
