// Substituto do cliente do jogo (o jogo de verdade nao existe aqui): so mostra que foi iniciado,
// escrevendo a pasta de trabalho no console e em cliente-iniciado.txt dentro dela.
using System;
using System.IO;

namespace EvneMex.Stubs {
    static class Cliente {
        static void Main(string[] args) {
            string linha = "Cliente iniciado em " + Environment.CurrentDirectory;
            Console.WriteLine(linha);
            File.AppendAllText("cliente-iniciado.txt", linha + Environment.NewLine);
        }
    }
}
