/*
 * Stand-in for Windows' OCR engine: the Windows Runtime types that HuntMultiView's WinOcr reaches by
 * reflection (assembly "Windows"), built for Mono on Linux. Only the members WinOcr calls are here.
 * Recognition is handed to Debian's tesseract: the bitmap is written as a PPM file, tesseract's TSV
 * output gives the words and their boxes, and words are grouped into lines as tesseract numbered
 * them. Korean ("ko") uses the kor data and takes the image as a block of lines; English ("en")
 * serves WinOcr's digit engine only, so it takes the image as one line and is held to digits and
 * the punctuation numbers are written with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    // Stand-in: AsTask (System.Runtime.WindowsRuntime) waits on GetResults.
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) : this()
        { X = x; Y = y; Width = width; Height = height; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) { return new ByteBuffer((byte[])value.Clone()); }
    }

    sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Security.Cryptography;
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly int Width, Height;
        internal byte[] Bgra;

        SoftwareBitmap(byte[] bgra, int width, int height) { Bgra = bgra; Width = width; Height = height; }

        /// <summary>
        /// The alpha argument is ignored here, and only Bgra8 is accepted, so any other format
        /// throws ArgumentException, unlike Windows, whose SoftwareBitmap also takes its other
        /// pixel formats.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            var bytes = source as ByteBuffer;
            if (bytes == null || format != BitmapPixelFormat.Bgra8 || width <= 0 || height <= 0 || bytes.Bytes.Length < width * height * 4)
                throw new ArgumentException("Bgra8 buffer of width*height*4 bytes expected");
            return new SoftwareBitmap((byte[])bytes.Bytes.Clone(), width, height);
        }

        public void Dispose() { Bgra = null; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect rect) { Text = text; BoundingRect = rect; }
        public string Text { get; private set; }
        public Rect BoundingRect { get; private set; }
    }

    public sealed class OcrLine
    {
        internal readonly List<OcrWord> WordList = new List<OcrWord>();
        public IReadOnlyList<OcrWord> Words { get { return WordList; } }
        public string Text
        {
            get
            {
                var parts = new List<string>();
                foreach (OcrWord w in WordList) parts.Add(w.Text);
                return string.Join(" ", parts);
            }
        }
    }

    public sealed class OcrResult
    {
        internal readonly List<OcrLine> LineList = new List<OcrLine>();
        public IReadOnlyList<OcrLine> Lines { get { return LineList; } }
    }

    public sealed class OcrEngine
    {
        static string[] _installed;
        readonly string _data, _whitelist;

        OcrEngine(string data, string whitelist) { _data = data; _whitelist = whitelist; }

        // tesseract's language data for a BCP-47 tag: ko → kor, en → eng; null when not installed.
        static string DataFor(string tag)
        {
            string lang = (tag ?? string.Empty).Split('-')[0].ToLowerInvariant();
            string data = lang == "ko" ? "kor" : lang == "en" ? "eng" : null;
            if (_installed == null)
            {
                try { _installed = Tesseract("--list-langs").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries); }
                catch (Exception) { _installed = new string[0]; }
            }
            return data != null && Array.IndexOf(_installed, data) >= 0 ? data : null;
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string data = DataFor(language.LanguageTag);
            if (data == null) return null;
            // The English engine in this stub reads only digits and the punctuation in
            // "0123456789,.%[]", unlike Windows, whose English engine reads any Latin text.
            return new OcrEngine(data, data == "eng" ? "0123456789,.%[]" : null);
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            // This stub tries only the current UI culture, then Korean as a fallback, unlike
            // Windows, which chooses from the user's profile languages and gives null when none of
            // them is supported.
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name))
                ?? TryCreateFromLanguage(new Language("ko"));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            if (bitmap == null || bitmap.Bgra == null) throw new ArgumentNullException("bitmap");
            byte[] bgra = bitmap.Bgra;
            int w = bitmap.Width, h = bitmap.Height;
            return new Operation<OcrResult>(Task.Run(() => Recognize(bgra, w, h)));
        }

        OcrResult Recognize(byte[] bgra, int w, int h)
        {
            string file = Path.Combine(Path.GetTempPath(), "winrt-ocr-" + Guid.NewGuid().ToString("N") + ".ppm");
            try
            {
                using (var s = new FileStream(file, FileMode.Create))
                {
                    byte[] head = Encoding.ASCII.GetBytes("P6\n" + w + " " + h + "\n255\n");
                    s.Write(head, 0, head.Length);
                    byte[] rgb = new byte[w * h * 3];
                    for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
                    { rgb[j] = bgra[i + 2]; rgb[j + 1] = bgra[i + 1]; rgb[j + 2] = bgra[i]; }
                    s.Write(rgb, 0, rgb.Length);
                }
                string args = "\"" + file + "\" stdout -l " + _data
                    + (_whitelist != null ? " --psm 7 -c tessedit_char_whitelist=" + _whitelist : " --psm 6") + " tsv";
                return Lines(Tesseract(args));
            }
            finally { try { File.Delete(file); } catch (IOException) { } }
        }

        // TSV columns: level page block par line word left top width height conf text; level 5 is
        // a word, and block/par/line number the line it belongs to.
        static OcrResult Lines(string tsv)
        {
            var result = new OcrResult();
            string lastKey = null;
            foreach (string row in tsv.Split('\n'))
            {
                string[] c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                string key = c[2] + "." + c[3] + "." + c[4];
                if (key != lastKey) { result.LineList.Add(new OcrLine()); lastKey = key; }
                var rect = new Rect(int.Parse(c[6]), int.Parse(c[7]), int.Parse(c[8]), int.Parse(c[9]));
                result.LineList[result.LineList.Count - 1].WordList.Add(new OcrWord(c[11].Trim(), rect));
            }
            return result;
        }

        static string Tesseract(string args)
        {
            var start = new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (Process p = Process.Start(start))
            {
                Task<string> err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                err.Wait();
                if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
                return output;
            }
        }
    }

    sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        readonly Task<TResult> _work;
        public Operation(Task<TResult> work) { _work = work; }
        /// <summary>
        /// This blocks until the tesseract run ends, unlike Windows, where calling GetResults
        /// before the operation has completed fails rather than waiting.
        /// </summary>
        public TResult GetResults() { return _work.GetAwaiter().GetResult(); }
    }
}
