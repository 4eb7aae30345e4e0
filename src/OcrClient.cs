/*
 * Holds OCR results as plain data: each line's text and its words, where each word has its own
 * text and rectangle.
 */
using System.Collections.Generic;
using System.Drawing;

namespace HuntMultiView
{
    internal sealed class OcrWordBox
    {
        public string Text;
        public RectangleF Rect;
    }

    internal sealed class OcrLineBox
    {
        public string Text;
        public readonly List<OcrWordBox> Words = new List<OcrWordBox>();
    }
}
