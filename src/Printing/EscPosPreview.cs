/*
 * Turns an ESC/POS byte stream into a preview bitmap by running one interpreter twice. Run walks
 * the bytes and tracks alignment, emphasis, size and the vertical pen position in a RenderState.
 * It hands buffered printable text to Flush at each line feed and at the end of data. The first
 * pass gets no Graphics, so it only measures height. Render sizes the bitmap from that height,
 * then runs again with a Graphics and two fonts to draw text, raster images through DrawRaster,
 * and dashed cut lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Talrivo.Desktop.Printing
{
    /// <summary>
    /// Renders an ESC/POS byte stream into a thermal-receipt bitmap for preview. Handles alignment, bold,
    /// double width/height and raster bit images.
    /// </summary>
    internal static class EscPosPreview
    {
        /// <summary>
        /// Width in pixels of one character column; the paper width is columns times this, so 48
        /// columns give 576 pixels.
        /// </summary>
        private const int Cell = 12;
        /// <summary>
        /// Vertical advance in pixels for one normal-height text line, and for each line of an ESC
        /// d feed.
        /// </summary>
        private const int LineDots = 30;
        /// <summary>
        /// Blank border in pixels on the left and right; it is also the starting y and the extra
        /// height added below the last line.
        /// </summary>
        private const int Margin = 16;

        public static Bitmap Render(byte[] data, int columns, Encoding encoding)
        {
            int width = columns * Cell;
            // With no Graphics, the first pass only advances y, so its return value is the content
            // height before the bottom margin is added.
            int height = Run(data, columns, encoding, null, null) + Margin;
            // The image is at least 40 pixels tall, so an empty stream still gives a usable
            // bitmap; the width adds the margin on both sides.
            var bitmap = new Bitmap(width + 2 * Margin, Math.Max(height, 40));
            bitmap.SetResolution(203f, 203f);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Font sizes are given in pixels, the same unit as Cell and LineDots.
                using (var regular = new Font("Consolas", 20.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (var bold = new Font("Consolas", 20.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                    Run(data, columns, encoding, g, (regular, bold));
            }

            return bitmap;
        }

        /// <summary>
        /// Interpreter state is passed to Flush by ref, so changes to y and the line buffer carry
        /// back into Run.
        /// </summary>
        private struct RenderState
        {
            public Encoding encoding;
            public List<byte> line;
            public bool wide;
            public bool tall;
            public int columns;
            public Graphics g;
            public (Font Regular, Font Bold)? fonts;
            /// <summary>
            /// 0 is left, 1 is centre, 2 is right as Flush reads it; any other value draws
            /// left-aligned.
            /// </summary>
            public int align;
            public int width;
            /// <summary>
            /// Next vertical pixel to draw at; Run also returns it as the running height.
            /// </summary>
            public int y;
            public bool emphasized;
        }


        private static int Run(byte[] data, int columns, Encoding encoding, Graphics g, (Font Regular, Font Bold)? fonts)
        {
            var state = default(RenderState);
            state.encoding = encoding;
            state.columns = columns;
            state.g = g;
            state.fonts = fonts;
            state.width = state.columns * Cell;
            state.y = Margin;
            state.align = 0;
            state.emphasized = state.wide = state.tall = false;
            state.line = new List<byte>();

            // Commands skip their operands by adding to i inside the switch; the loop's own
            // increment then steps past the last consumed byte.
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                // ESC counts as a command only when a byte follows; a lone trailing ESC falls
                // through and is dropped, being below 0x20.
                if (b == 0x1B && i + 1 < data.Length)
                {
                    // The operand reads as 0 when the stream ends right after the command byte, so
                    // these cases never index past the end.
                    byte argument = i + 2 < data.Length ? data[i + 2] : (byte)0;
                    switch (data[i + 1])
                    {
                        case 0x40: // initialize
                            // Skips only the command byte; the loop increment moves past it.
                            state.align = 0; state.emphasized = state.wide = state.tall = false; i += 1; break;
                        case 0x61: // align
                            // Both binary and ASCII-digit forms are accepted: 0x31 and 0x01 both
                            // give 1, centre.
                            state.align = argument >= 48 ? argument - 48 : argument; i += 2; break;
                        case 0x45: // emphasis
                            // Only the lowest bit counts, so 0x01 and 0x31 turn emphasis on, and
                            // 0x00 and 0x30 turn it off.
                            state.emphasized = (argument & 0x01) == 1; i += 2; break;
                        case 0x64: // feed n lines
                            // For example, n = 3 moves y down 90 pixels.
                            state.y += argument * LineDots; i += 2; break;
                        case 0x4A: // feed n dots
                            // One dot is one pixel here.
                            state.y += argument; i += 2; break;
                        case 0x70: // pulse (drawer)
                            // Skips the command byte and three operand bytes without drawing
                            // anything.
                            i += 4; break;
                        default:
                            // Any other ESC command is taken to carry one operand and is skipped.
                            i += 2; break;
                    }

                    continue;
                }

                if (b == 0x1C) // FS prefixes unsupported graphics
                {
                    // FS and the byte after it are skipped.
                    i += 1; continue;
                }

                if (b == 0x1D && i + 1 < data.Length)
                {
                    switch (data[i + 1])
                    {
                        case 0x21: // size
                            // The upper nibble selects width and the lower nibble height; any
                            // nonzero multiplier is drawn as exactly double, so 0x11 gives both.
                            state.wide = (data[i + 2] & 0x70) != 0;
                            state.tall = (data[i + 2] & 0x07) != 0;
                            i += 2; break;
                        case 0x76: // raster image
                            {
                                // The two bytes after the command byte are not read; width in
                                // bytes and height in rows follow little-endian, so 0x30 0x00 is
                                // 48 bytes, or 384 dots.
                                int bytesPerRow = data[i + 4] | (data[i + 5] << 8);
                                int rows = data[i + 6] | (data[i + 7] << 8);
                                int bitmapOffset = i + 8;
                                if (g != null)
                                    DrawRaster(g, data, bitmapOffset, bytesPerRow, rows, Margin, state.y);
                                // Image rows map one-to-one to pixels, so y grows by the row count
                                // in both passes.
                                state.y += rows;
                                // Points at the last image byte so the loop increment lands on the
                                // next command; 2 rows of 48 bytes from offset 100 give i = 195.
                                i = bitmapOffset + rows * bytesPerRow - 1;
                                break;
                            }
                        case 0x56: // cut
                            if (g != null)
                            {
                                using (var pen = new Pen(Color.FromArgb(150, 150, 150), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                                    g.DrawLine(pen, 0, state.y + 10, state.width + 2 * Margin, state.y + 10);
                            }

                            // A cut takes 20 pixels, with the dashed line drawn at its middle.
                            state.y += 20;
                            // Mode values 65 and above are followed by one more byte, which is
                            // skipped too.
                            i += data[i + 2] >= 65 ? 3 : 2;
                            break;
                        default:
                            // Other GS commands are skipped as a command byte plus one operand.
                            i += 2; break;
                    }

                    continue;
                }

                // An LF prints the buffer even when it is empty, so a bare LF still advances one
                // blank line.
                if (b == 0x0A)
                {
                    Flush(ref state); continue;
                }

                // Other control bytes are dropped; bytes 0x20 and above, including those above
                // 0x7F, are kept for the encoding to decode.
                if (b >= 0x20)
                    state.line.Add(b);
            }

            // Text after the last LF is still printed; an empty tail adds no line.
            if (state.line.Count > 0)
                Flush(ref state);

            return state.y;
        }

        /// <summary>
        /// Decodes the 1-bit raster image and blits it.
        /// </summary>
        private static void DrawRaster(Graphics g, byte[] data, int offset, int bytesPerRow, int rows, int x, int y)
        {
            // The height is at least 1, so zero rows still make a valid Bitmap; the width is eight
            // pixels per byte.
            using (var image = new Bitmap(bytesPerRow * 8, Math.Max(1, rows)))
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int b = 0; b < bytesPerRow; b++)
                    {
                        // Bits are read most significant first, so bit 7 is the leftmost pixel and
                        // a set bit is black.
                        byte bits = data[offset + row * bytesPerRow + b];
                        for (int bit = 0; bit < 8; bit++)
                            image.SetPixel(b * 8 + bit, row, (bits & (0x80 >> bit)) != 0 ? Color.Black : Color.White);
                    }
                }

                // Both settings are restored after the blit, so later text keeps the caller's
                // rendering modes.
                var mode = g.InterpolationMode;
                var offsetMode = g.PixelOffsetMode;
                // Nearest-neighbour sampling with half-pixel offset keeps the 1-bit dots
                // hard-edged.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Drawn at native size at the left margin; alignment does not apply to images.
                g.DrawImage(image, new Rectangle(x, y, image.Width, image.Height));
                g.InterpolationMode = mode;
                g.PixelOffsetMode = offsetMode;
            }
        }

        private static void Flush(ref RenderState state)
        {
            // Decodes with the stream's encoding and empties the buffer for the next line.
            string text = state.encoding.GetString(state.line.ToArray());
            state.line.Clear();
            int scaleX = state.wide ? 2 : 1;
            int scaleY = state.tall ? 2 : 1;
            // Double width halves the characters per row: 48 columns give 24 wide characters
            // before wrapping.
            int perLine = state.columns / scaleX;
            // The start == 0 test makes an empty line run once, so it still advances y.
            for (int start = 0; start < text.Length || start == 0; start += perLine)
            {
                string chunk = text.Length == 0 ? "" : text.Substring(start, Math.Min(perLine, text.Length - start));
                if (state.g != null && state.fonts.HasValue)
                {
                    var font = state.fonts.Value;
                    int textWidth = chunk.Length * Cell * scaleX;
                    // Centre example: width 576 with 10 wide characters gives textWidth 240 and x
                    // = 16 + 168 = 184.
                    int x = Margin + (state.align == 1 ? (state.width - textWidth) / 2 : state.align == 2 ? state.width - textWidth : 0);

                    // Monospaced output: placing each char on its own cell yields predictable columns.
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        // Spaces draw nothing, but still take a cell because x uses the index i.
                        if (chunk[i] == ' ') continue;
                        // Save and Restore undo this character's translate and scale before the
                        // next one.
                        var saved = state.g.Save();
                        // Each character is drawn at its own origin scaled by scaleX and scaleY, so
                        // double-size glyphs keep a fixed pitch of Cell * scaleX.
                        state.g.TranslateTransform(x + i * Cell * scaleX, state.y);
                        state.g.ScaleTransform(scaleX, scaleY);
                        // GenericTypographic removes layout padding, and the -1 pixel x shift
                        // moves the glyph slightly left within its cell.
                        state.g.DrawString(chunk[i].ToString(), state.emphasized ? font.Bold : font.Regular, Brushes.Black, -1f, 0f, StringFormat.GenericTypographic);
                        state.g.Restore(saved);
                    }
                }

                // Tall lines advance 54 pixels, a little under twice LineDots.
                state.y += state.tall ? 54 : LineDots;
                // Stops after the chunk that reaches the end of the text.
                if (start + perLine >= text.Length) break;
            }
        }
    }
}
