/*
 * Draws a gold progress bar: a dark background, a vertical gradient fill sized by Value over
 * Maximum, and a border. Setting either property clamps it and redraws the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvneMex {

    // Barra dourada do launcher (a ProgressBar do Forms nao permite cor customizada de verdade)
    class Barra : Control {
        int valor;
        int maximo = 1000;

        public Barra() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// At least 1, so the division in OnPaint never divides by zero.
        /// </summary>
        public int Maximum { get { return maximo; } set { maximo = Math.Max(1, value); Invalidate(); } }
        /// <summary>
        /// Clamped to 0..Maximum. Lowering Maximum does not clamp a Value that was already set.
        /// </summary>
        public int Value { get { return valor; } set { valor = Math.Max(0, Math.Min(maximo, value)); Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            var area = new Rectangle(0, 0, Width - 1, Height - 1);

            using (var fundo = new SolidBrush(Color.FromArgb(28, 26, 24)))
                g.FillRectangle(fundo, area);

            // The product is computed in long so it cannot overflow. For example, Width 302, Value
            // 500 and Maximum 1000 give a fill 150 px wide.
            int largura = (int)((long)(Width - 2) * valor / maximo);
            if (largura > 0) {
                var preenchido = new Rectangle(1, 1, largura, Height - 2);
                using (var pincel = new LinearGradientBrush(preenchido,
                        Color.FromArgb(255, 226, 120), Color.FromArgb(196, 132, 28), LinearGradientMode.Vertical))
                    g.FillRectangle(pincel, preenchido);
            }
            using (var borda = new Pen(Color.FromArgb(150, 110, 60)))
                g.DrawRectangle(borda, area);
        }
    }
}
