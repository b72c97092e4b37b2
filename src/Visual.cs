/*
 * Builds the launcher background from the embedded resource "fundo.jpg". The image is stretched to
 * the requested size, and a gradient darkens the bottom 250 pixels. Returns null when the resource
 * is absent or loading fails.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;

namespace EvneMex {
    // Fundo do launcher: usa o recurso fundo.jpg quando existe, com leve escurecimento na base
    static class Visual {
        public static Bitmap Fundo(int w, int h) {
            try {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("fundo.jpg")) {
                    // A missing resource gives null without writing to the log.
                    if (s == null) return null;
                    using (var origem = Image.FromStream(s)) {
                        // The caller owns the returned bitmap and must dispose it.
                        var b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                        using (var g = Graphics.FromImage(b)) {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(origem, new Rectangle(0, 0, w, h));
                            // escurece a faixa de baixo
                            var faixa = new Rectangle(0, h - 250, w, 250);
                            // The bottom band fades from fully transparent at its top to alpha 225
                            // at the bottom edge.
                            using (var sombra = new LinearGradientBrush(faixa, Color.FromArgb(0, 6, 6, 10),
                                    Color.FromArgb(225, 6, 6, 10), LinearGradientMode.Vertical))
                                g.FillRectangle(sombra, faixa);
                        }
                        return b;
                    }
                }
            } catch (Exception e) {
                Log.Escrever("Imagem de fundo nao carregada: " + e.Message);
                return null;
            }
        }
    }
}
