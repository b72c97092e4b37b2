using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace EvneMex
{
    static class Assinatura
    {
        // Chaves publicas embarcadas (recurso chaves.txt, um modulo RSA em hex por linha).
        // A assinatura e aceita se conferir com qualquer uma delas, o que permite manter
        // uma chave de reserva alem da atual.
        static List<RSAParameters> Chaves()
        {
            var lista = new List<RSAParameters>();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("chaves.txt"))
            {
                // A missing resource gives no keys, and Verificar then rejects every signature.
                if (s == null) return lista;
                using (var r = new StreamReader(s))
                {
                    string linha;
                    while ((linha = r.ReadLine()) != null)
                    {
                        linha = linha.Trim();
                        // Lines under 256 hex chars (a modulus under 128 bytes) and lines starting
                        // with "#" are skipped. A non-hex character makes Convert.ToByte throw out
                        // of Chaves.
                        if (linha.Length < 256 || linha.StartsWith("#")) continue;
                        var mod = new byte[linha.Length / 2];
                        for (int i = 0; i < mod.Length; i++) mod[i] = Convert.ToByte(linha.Substring(i * 2, 2), 16);
                        // The exponent is fixed at 65537 for every key.
                        lista.Add(new RSAParameters { Modulus = mod, Exponent = new byte[] { 1, 0, 1 } });
                    }
                }
            }
            return lista;
        }

        public static bool Verificar(byte[] dados, byte[] assinatura)
        {
            // 128 to 1024 bytes covers 1024- to 8192-bit moduli.
            if (assinatura == null || assinatura.Length < 128 || assinatura.Length > 1024) return false;
            var chaves = Chaves();
            if (chaves.Count == 0) return false;
            foreach (var rp in chaves)
            {
                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(rp);
                        // The data is hashed with SHA-256 and checked against the signature under
                        // this modulus.
                        if (rsa.VerifyData(dados, new SHA256CryptoServiceProvider(), assinatura))
                            return true;
                    }
                }
                catch (CryptographicException) { /* assinatura invalida pra ESTA chave, tenta a proxima */ }
            }
            return false;
        }
    }
}
