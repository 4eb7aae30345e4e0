/*
 * Turns screen images into text and learned digit shapes. WinOcr reaches the Windows Runtime OCR
 * engine only through reflection. It sets the engine up once under a lock in Ensure. Recognize
 * copies a Bitmap into a BGRA buffer, waits on recognition with a timeout, and flattens the result
 * into OcrLineBox/OcrWordBox lists. PixelFrame snapshots a bitmap's pixels for colour and
 * brightness tests and scaled crops. GlyphMask holds a boolean ink grid, cuts a text line into
 * column runs and turns each run into a string key; GlyphBook counts which character each key was
 * confirmed as per font, keeps those votes in a JSON file, and reads a whole line back only when
 * every glyph is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace HuntMultiView
{
    // ───────────────────────────────────────────────────── Windows OCR
    internal static class WinOcr
    {
        /// <summary>
        /// Guards the one-time engine setup in Ensure and serialises every Recognize call, so the
        /// shared engines and reflected members are never used by two threads at once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set on the first Ensure call whether setup succeeds or not, so a failed setup is never
        /// retried for the life of the process.
        /// </summary>
        private static bool _tried;
        private static object _engine;            // 전체 인식용 (OcrEngine)
        private static object _digitEngine;       // 숫자 전용 (영문)
        private static Type _engineType, _bitmapType, _pixelFormatType, _alphaType, _resultType;
        /// <summary>
        /// Open generic AsTask(IAsyncOperation&lt;T&gt;) from System.Runtime.WindowsRuntime;
        /// Recognize closes it over the OcrResult type so it can wait on RecognizeAsync.
        /// </summary>
        private static MethodInfo _asTaskGeneric;
        private static MethodInfo _asBuffer;
        /// <summary>
        /// Last failure message from Ensure or Recognize; a later successful recognition does not
        /// clear it.
        /// </summary>
        private static string _error = string.Empty;
        /// <summary>
        /// Records which probe produced the main engine: "ko", "ko-KR", or "user" for the profile
        /// fallback; stays empty when none did.
        /// </summary>
        private static string _language = string.Empty;

        public static string Error { get { return _error; } }
        public static string Language { get { return _language; } }

        private static Type WinRtType(string name)
        {
            // Tries each candidate metadata assembly in turn with ContentType=WindowsRuntime and
            // returns the first type that resolves, or null when none does. Load errors are
            // swallowed, so a missing assembly just moves the search to the next one.
            string[] assemblies = {
                "Windows.Foundation",
                "Windows",
                "Windows.Media",
                "Windows.Graphics",
                "Windows.Foundation.UniversalApiContract"
            };
            foreach (string asm in assemblies)
            {
                try
                {
                    Type t = Type.GetType(name + ", " + asm + ", ContentType=WindowsRuntime", false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Does the setup at most once and reports whether the main engine exists; later calls
        /// return the cached outcome without trying again.
        /// </summary>
        public static bool Ensure()
        {
            lock (Gate)
            {
                if (_tried) return _engine != null;
                _tried = true;
                try
                {
                    // The WinRT interop helpers AsTask and AsBuffer come from this framework
                    // assembly; if it cannot load, the catch below records the error and setup
                    // fails for good.
                    Assembly rt = Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                    Type ext = rt.GetType("System.WindowsRuntimeSystemExtensions", true);
                    foreach (MethodInfo m in ext.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (m.Name != "AsTask" || !m.IsGenericMethodDefinition) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        // Picks the AsTask overload whose only parameter is IAsyncOperation`1,
                        // matched by type name because the open generic parameter type cannot be
                        // compared directly; overloads taking a cancellation token or progress
                        // have more parameters and are skipped.
                        if (ps.Length == 1 && ps[0].ParameterType.Name == "IAsyncOperation`1")
                        { _asTaskGeneric = m; break; }
                    }
                    // 없으면 Recognize 가 CryptographicBuffer 로 버퍼를 만든다.
                    Type buf = rt.GetType("System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions", false);
                    if (buf != null)
                        foreach (MethodInfo m in buf.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            ParameterInfo[] ps = m.GetParameters();
                            if (m.Name == "AsBuffer" && ps.Length == 1 && ps[0].ParameterType == typeof(byte[]))
                            { _asBuffer = m; break; }
                        }

                    _engineType = WinRtType("Windows.Media.Ocr.OcrEngine");
                    _bitmapType = WinRtType("Windows.Graphics.Imaging.SoftwareBitmap");
                    _pixelFormatType = WinRtType("Windows.Graphics.Imaging.BitmapPixelFormat");
                    _alphaType = WinRtType("Windows.Graphics.Imaging.BitmapAlphaMode");
                    _resultType = WinRtType("Windows.Media.Ocr.OcrResult");
                    // The alpha mode type is not required, because Recognize can fall back to the
                    // four-argument CreateCopyFromBuffer overload without it.
                    if (_engineType == null || _bitmapType == null || _pixelFormatType == null || _resultType == null || _asTaskGeneric == null)
                    {
                        _error = "Windows 글자 인식(OCR)을 이 PC에서 찾지 못했습니다 (Windows 10 이상 필요).";
                        return false;
                    }

                    Type langType = WinRtType("Windows.Globalization.Language");

                    // 한국어(ko)를 먼저 고르고, 없으면 사용자 프로필 언어로 채운다. 숫자 전용은 영문으로 따로 고른다.
                    MethodInfo tryFrom = _engineType.GetMethod("TryCreateFromLanguage");
                    foreach (string probe in new string[] { "ko", "ko-KR" })
                    {
                        // Stops as soon as an engine exists, so "ko-KR" is tried only when "ko"
                        // yields nothing; TryCreateFromLanguage gives null for a language with no
                        // installed OCR pack, and exceptions from either step are ignored.
                        if (_engine != null || langType == null || tryFrom == null) break;
                        try
                        {
                            object lang = Activator.CreateInstance(langType, probe);
                            _engine = tryFrom.Invoke(null, new object[] { lang });
                            if (_engine != null) _language = probe;
                        }
                        catch { }
                    }
                    if (_engine == null)
                    {
                        MethodInfo fromProfile = _engineType.GetMethod("TryCreateFromUserProfileLanguages");
                        if (fromProfile != null) _engine = fromProfile.Invoke(null, null);
                        if (_engine != null) _language = "user";
                    }
                    // The digit engine is optional: when no English engine is created, Recognize
                    // with digits=true quietly uses the main engine instead.
                    if (langType != null && tryFrom != null)
                    {
                        foreach (string probe in new string[] { "en-US", "en" })
                        {
                            try
                            {
                                object lang = Activator.CreateInstance(langType, probe);
                                _digitEngine = tryFrom.Invoke(null, new object[] { lang });
                                if (_digitEngine != null) break;
                            }
                            catch { }
                        }
                    }
                    // Only the main engine decides success; an English digit engine alone is not
                    // enough.
                    if (_engine == null)
                    {
                        _error = "Windows 글자 인식 언어팩이 없습니다. 설정 > 시간 및 언어 > 언어에서 한국어(광학 문자 인식)를 설치해 주세요.";
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Drops any engine created before the exception so the result is consistently
                    // a failure; because _tried is already set, later calls also return false.
                    _engine = null;
                    _error = "Windows 글자 인식을 시작하지 못했습니다: " + ex.GetBaseException().Message;
                    return false;
                }
            }
        }

        public static List<OcrLineBox> Recognize(Bitmap image)
        {
            return Recognize(image, false);
        }

        /// <summary>
        /// Returns null on any failure (no engine, no bitmap, timeout, exception) with the reason
        /// in Error, and an empty list when the result has no lines.
        /// </summary>
        public static List<OcrLineBox> Recognize(Bitmap image, bool digits)
        {
            if (image == null || !Ensure()) return null;
            // digits selects the English engine when one was created; otherwise the main engine is
            // used.
            object engine = (digits && _digitEngine != null) ? _digitEngine : _engine;
            lock (Gate)
            {
                try
                {
                    int w = image.Width, h = image.Height;
                    // Packed rows with no stride padding, sized exactly w*h*4. Format32bppArgb
                    // keeps its bytes as B,G,R,A in memory, which matches the Bgra8 format passed
                    // below.
                    byte[] pixels = new byte[w * h * 4];
                    BitmapData data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // Copied row by row because Stride can be wider than w*4; for example, w=3
                        // always fills 12 bytes per destination row, whatever the source stride.
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * w * 4, w * 4);
                    }
                    finally { image.UnlockBits(data); }
                    // 알파를 전부 불투명으로.
                    for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

                    object buffer = null;
                    // Prefers the interop AsBuffer wrapper; if it is missing or returns null, the
                    // buffer is built with CryptographicBuffer.CreateFromByteArray.
                    if (_asBuffer != null) buffer = _asBuffer.Invoke(null, new object[] { pixels });
                    if (buffer == null)
                    {
                        Type crypto = WinRtType("Windows.Security.Cryptography.CryptographicBuffer");
                        buffer = crypto.GetMethod("CreateFromByteArray").Invoke(null, new object[] { pixels });
                    }
                    object format = Enum.ToObject(_pixelFormatType, 87); // Bgra8
                    object soft = null;
                    // The five-argument overload (with alpha mode) is preferred and ends the
                    // search. A four-argument match is kept but the loop goes on, in case the
                    // five-argument one comes later.
                    foreach (MethodInfo ci in _bitmapType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (ci.Name != "CreateCopyFromBuffer") continue;
                        ParameterInfo[] ps = ci.GetParameters();
                        if (ps.Length == 5 && _alphaType != null)
                        { soft = ci.Invoke(null, new object[] { buffer, format, w, h, Enum.ToObject(_alphaType, 0) }); break; }
                        if (ps.Length == 4)
                            soft = ci.Invoke(null, new object[] { buffer, format, w, h });
                    }
                    if (soft == null)
                    {
                        _error = "글자 인식용 그림을 만들지 못했습니다.";
                        return null;
                    }

                    // RecognizeAsync returns a WinRT IAsyncOperation; AsTask closed over OcrResult
                    // turns it into a Task<OcrResult> that can be waited on synchronously.
                    object opTask = _engineType.GetMethod("RecognizeAsync").Invoke(engine, new object[] { soft });
                    Task task = (Task)_asTaskGeneric.MakeGenericMethod(_resultType).Invoke(null, new object[] { opTask });
                    // Blocks the caller for up to eight seconds while holding Gate, so other
                    // recognitions queue behind it; on timeout null is returned with the reason in
                    // Error.
                    if (!task.Wait(8000))
                    {
                        _error = "글자 인식 시간이 초과됐습니다.";
                        return null;
                    }
                    // Result is read by reflection because the Task's generic type is known only
                    // at run time.
                    object result = task.GetType().GetProperty("Result").GetValue(task, null);
                    var disposable = soft as IDisposable;
                    if (disposable != null) disposable.Dispose();
                    return ReadLines(result);
                }
                catch (Exception ex)
                {
                    _error = "글자 인식 오류: " + ex.GetBaseException().Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Looks on the object's own type first and then on each interface it implements, because a
        /// projected WinRT member may be reachable only through an interface. Returns null for a
        /// null object or an unknown name, so missing data becomes empty text or a zero rectangle
        /// further up instead of an exception.
        /// </summary>
        private static object Prop(object o, string name)
        {
            if (o == null) return null;
            PropertyInfo p = o.GetType().GetProperty(name);
            if (p != null) return p.GetValue(o, null);
            foreach (Type iface in o.GetType().GetInterfaces())
            {
                p = iface.GetProperty(name);
                if (p != null) return p.GetValue(o, null);
            }
            return null;
        }

        /// <summary>
        /// Copies each OcrResult line and its words into plain OcrLineBox/OcrWordBox objects, so
        /// callers never touch WinRT types. A result with no Lines collection gives an empty list.
        /// </summary>
        private static List<OcrLineBox> ReadLines(object result)
        {
            var lines = new List<OcrLineBox>();
            var seq = Prop(result, "Lines") as System.Collections.IEnumerable;
            if (seq == null) return lines;
            foreach (object line in seq)
            {
                var lb = new OcrLineBox();
                lb.Text = Convert.ToString(Prop(line, "Text")) ?? string.Empty;
                var words = Prop(line, "Words") as System.Collections.IEnumerable;
                if (words != null)
                {
                    foreach (object word in words)
                    {
                        object rect = Prop(word, "BoundingRect");
                        var wb = new OcrWordBox();
                        wb.Text = Convert.ToString(Prop(word, "Text")) ?? string.Empty;
                        RectangleF bounds = RectangleF.Empty;
                        // A word with no BoundingRect keeps RectangleF.Empty rather than failing
                        // the whole line.
                        if (rect != null)
                        {
                            bounds = new RectangleF(
                                Convert.ToSingle(Prop(rect, "X")),
                                Convert.ToSingle(Prop(rect, "Y")),
                                Convert.ToSingle(Prop(rect, "Width")),
                                Convert.ToSingle(Prop(rect, "Height")));
                        }
                        wb.Rect = bounds;
                        lb.Words.Add(wb);
                    }
                }
                lines.Add(lb);
            }
            return lines;
        }

        // 모든 줄을 공백으로 이어 붙인 텍스트
        public static string RecognizeText(Bitmap image)
        {
            return RecognizeText(image, false);
        }

        public static string RecognizeDigits(Bitmap image)
        {
            return RecognizeText(image, true);
        }

        /// <summary>
        /// Returns null, not an empty string, when recognition failed, so callers can tell a
        /// failure from an image with no text, which gives "".
        /// </summary>
        public static string RecognizeText(Bitmap image, bool digits)
        {
            List<OcrLineBox> lines = Recognize(image, digits);
            if (lines == null) return null;
            var parts = new List<string>();
            foreach (OcrLineBox l in lines) parts.Add(l.Text);
            return string.Join(" ", parts.ToArray());
        }
    }

    // ───────────────────────────────── 비트맵 픽셀
    internal sealed class PixelFrame
    {
        public readonly int W, H;
        public readonly int[] P; // 0xAARRGGBB
        /// <summary>
        /// Copies the pixels once so later per-pixel reads need no GDI+ locking. Rows are copied
        /// one by one because Stride may include padding, and each row of W pixels lands at offset
        /// y*W. The accessors below index P[y*W+x] without checking x against W, so callers must
        /// keep both coordinates in range.
        /// </summary>
        public PixelFrame(Bitmap bitmap)
        {
            W = bitmap.Width; H = bitmap.Height;
            P = new int[W * H];
            BitmapData d = bitmap.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < H; y++)
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), P, y * W, W);
            }
            finally { bitmap.UnlockBits(d); }
        }
        public int R(int x, int y) { return (P[y * W + x] >> 16) & 0xFF; }
        public int G(int x, int y) { return (P[y * W + x] >> 8) & 0xFF; }
        public int B(int x, int y) { return P[y * W + x] & 0xFF; }
        /// <summary>
        /// Weighted brightness from 0 to 255 with integer weights 299/587/114 that sum to 1000; for
        /// example, pure red (255,0,0) gives 255*299/1000 = 76.
        /// </summary>
        public int Lum(int x, int y)
        {
            int c = P[y * W + x];
            return (((c >> 16) & 255) * 299 + ((c >> 8) & 255) * 587 + (c & 255) * 114) / 1000;
        }
        /// <summary>
        /// RGB to HSV with h in degrees from 0 to 360 and s and v from 0 to 1; a grey pixel, where
        /// max equals min, gets hue 0.
        /// </summary>
        public void Hsv(int x, int y, out float h, out float s, out float v)
        {
            int c = P[y * W + x];
            float r = ((c >> 16) & 255) / 255f, g = ((c >> 8) & 255) / 255f, b = (c & 255) / 255f;
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            float d = mx - mn;
            v = mx;
            s = mx <= 0f ? 0f : d / mx;
            if (d < 1e-6f) { h = 0f; return; }
            // In the red sector the difference can be negative, and the +360 below brings it back
            // into range; for example, (r,g,b)=(1,0,0.5) gives d=1, h=60*(-0.5)=-30 and then 330.
            if (mx == r) h = 60f * (((g - b) / d) % 6f);
            else if (mx == g) h = 60f * ((b - r) / d + 2f);
            else h = 60f * ((r - g) / d + 4f);
            if (h < 0f) h += 360f;
        }
        /// <summary>
        /// Clips the region to the frame and returns null when nothing is left. It enlarges by
        /// repeating pixels; for example, a 10x4 region at scale 3 becomes 30x12, with each source
        /// pixel a 3x3 block. Alpha is forced opaque, and a scale below 1 is treated as 1.
        /// </summary>
        public Bitmap Crop(Rectangle r, int scale)
        {
            r = Rectangle.Intersect(r, new Rectangle(0, 0, W, H));
            if (r.Width <= 0 || r.Height <= 0) return null;
            scale = Math.Max(1, scale);
            var bmp = new Bitmap(r.Width * scale, r.Height * scale, PixelFormat.Format32bppArgb);
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[bmp.Width];
                for (int y = 0; y < bmp.Height; y++)
                {
                    int sy = r.Y + (y / scale);
                    for (int x = 0; x < bmp.Width; x++)
                        row[x] = P[sy * W + (r.X + x / scale)] | unchecked((int)0xFF000000);
                    Marshal.Copy(row, 0, IntPtr.Add(d.Scan0, y * d.Stride), bmp.Width);
                }
            }
            finally { bmp.UnlockBits(d); }
            return bmp;
        }
    }

    // 글씨가 차지하는 자리를 참/거짓으로 담은 모양 격자. Key() 가 모양 열쇠가 된다.
    internal sealed class GlyphMask
    {
        public readonly int W, H;
        public readonly bool[] B;
        public GlyphMask(int w, int h) { W = w; H = h; B = new bool[Math.Max(0, w * h)]; }
        public bool this[int x, int y] { get { return B[y * W + x]; } set { B[y * W + x] = value; } }
        public int Count { get { int n = 0; foreach (bool b in B) if (b) n++; return n; } }
        public bool ColumnHasInk(int x)
        {
            for (int y = 0; y < H; y++) if (B[y * W + x]) return true;
            return false;
        }
        public bool RowHasInk(int y)
        {
            for (int x = 0; x < W; x++) if (B[y * W + x]) return true;
            return false;
        }
        /// <summary>
        /// Copies a w-by-h window starting at (x0,y0); cells that fall outside this mask stay
        /// false, so the window may reach past the edges or start at negative coordinates.
        /// </summary>
        public GlyphMask Crop(int x0, int y0, int w, int h)
        {
            var m = new GlyphMask(Math.Max(0, w), Math.Max(0, h));
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    int sx = x0 + x, sy = y0 + y;
                    if (sx >= 0 && sy >= 0 && sx < W && sy < H) m[x, y] = this[sx, sy];
                }
            return m;
        }
        // 칸을 잘라내고 칸 크기도 글씨에 맞춘 글리프
        public GlyphMask Tight(out Rectangle bounds)
        {
            // maxX stays -1 when there is no ink, and then null is returned with empty bounds.
            // For example, ink at (2,1) and (4,3) gives bounds (2,1,3,3) and a 3x3 mask.
            int minX = W, minY = H, maxX = -1, maxY = -1;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (B[y * W + x])
                    {
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
            if (maxX < 0) { bounds = Rectangle.Empty; return null; }
            bounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
            return Crop(minX, minY, bounds.Width, bounds.Height);
        }
        /// <summary>
        /// Draws each ink cell as a black square of scale pixels on white, with pad pixels of
        /// margin; for example, a 5x7 mask at scale 4 and pad 2 becomes a 24x32 bitmap.
        /// </summary>
        public Bitmap Render(int scale, int pad)
        {
            var b = new Bitmap(W * scale + pad * 2, H * scale + pad * 2, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        if (B[y * W + x])
                            g.FillRectangle(Brushes.Black, pad + x * scale, pad + y * scale, scale, scale);
            }
            return b;
        }

        // 회색 그림으로 번지게 그린다(밝기 0~255, 작을수록 진함).
        public Bitmap RenderSoft(int scale, int pad)
        {
            // The canvas starts white, and ink cells are painted fully black at the enlarged size
            // before blurring.
            int w = W * scale + pad * 2, h = H * scale + pad * 2;
            float[] map = new float[w * h];
            for (int i = 0; i < map.Length; i++) map[i] = 255f;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (B[y * W + x])
                        for (int kj = 0; kj < scale; kj++)
                            for (int kk = 0; kk < scale; kk++)
                                map[(pad + y * scale + kj) * w + pad + x * scale + kk] = 0f;
            // The box blur radius is a third of the scale, at least 1; for example, scale 6 gives
            // radius 2, a five-pixel window. Each of the two passes averages horizontally into a
            // new array and then vertically back into map. Near the borders only the pixels inside
            // the image are averaged, so n shrinks there.
            int radius = Math.Max(1, scale / 3);
            for (int pass = 0; pass < 2; pass++)
            {
                float[] from = new float[map.Length];
                for (int yy = 0; yy < h; yy++)
                    for (int xx = 0; xx < w; xx++)
                    {
                        float sum = 0f; int n = 0;
                        for (int dk = -radius; dk <= radius; dk++)
                        {
                            int j = xx + dk; if (j < 0 || j >= w) continue;
                            sum += map[yy * w + j]; n++;
                        }
                        from[yy * w + xx] = sum / n;
                    }
                for (int yy = 0; yy < h; yy++)
                    for (int xx = 0; xx < w; xx++)
                    {
                        float sum = 0f; int n = 0;
                        for (int dk = -radius; dk <= radius; dk++)
                        {
                            int k = yy + dk; if (k < 0 || k >= h) continue;
                            sum += from[k * w + xx]; n++;
                        }
                        map[yy * w + xx] = sum / n;
                    }
            }
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData dd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] buf = new int[w];
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        // Averages of 0 and 255 stay in that range, so the value fits one byte and
                        // is written to R, G and B alike for grey.
                        int v = (int)map[yy * w + xx];
                        buf[xx] = unchecked((int)0xFF000000) | (v << 16) | (v << 8) | v;
                    }
                    Marshal.Copy(buf, 0, IntPtr.Add(dd.Scan0, yy * dd.Stride), w);
                }
            }
            finally { b.UnlockBits(dd); }
            return b;
        }
        // 글자들 사이를 gap 만큼 비우고 옆으로 다시 늘어놓는다.
        public GlyphMask Spread(int gap)
        {
            // int.MaxValue as the word gap keeps every run in one word. Fewer than two runs
            // returns this mask itself, not a copy. For example, runs of widths 3, 4 and 2 with
            // gap 1 give width 3+4+2+2=11.
            List<GlyphRun> runs = Runs(int.MaxValue);
            if (runs.Count < 2) return this;
            int sum = 0;
            foreach (GlyphRun r in runs) sum += r.Width;
            int w = sum + gap * (runs.Count - 1);
            var m = new GlyphMask(w, H);
            int x = 0;
            foreach (GlyphRun r in runs)
            {
                for (int y = 0; y < H; y++)
                    for (int j = 0; j < r.Width; j++) m[x + j, y] = r.Mask[j, y];
                x += r.Width + gap;
            }
            return m;
        }
        /// <summary>
        /// Size plus the grid packed four cells per hex digit, row by row, high bit first, so two
        /// masks share a key only when their size and every cell match; for example, a 3x2 mask
        /// with cells 1,0,1,1,0,0 gives "3x2:b0".
        /// </summary>
        public string Key()
        {
            var sb = new StringBuilder();
            sb.Append(W).Append('x').Append(H).Append(':');
            int acc = 0, bits = 0;
            foreach (bool v in B)
            {
                acc = (acc << 1) | (v ? 1 : 0);
                if (++bits == 4) { sb.Append("0123456789abcdef"[acc]); acc = 0; bits = 0; }
            }
            if (bits > 0) sb.Append("0123456789abcdef"[acc << (4 - bits)]); // 남는 칸은 0으로 채운다
            return sb.ToString();
        }

        // 글자줄 하나를 잉크가 이어진 열 덩어리 단위로 자른다.
        // 앞 덩어리와 wordGap 이상 떨어지면 다른 낱말로 본다.
        public List<GlyphRun> Runs(int wordGap)
        {
            var result = new List<GlyphRun>();
            // The scan goes one column past W, so a run touching the right edge is still closed.
            // The first run never opens a new word because of the result.Count check.
            int runStart = -1, lastInk = -10000, word = 0;
            for (int x = 0; x <= W; x++)
            {
                bool ink = x < W && ColumnHasInk(x);
                if (ink && runStart < 0)
                {
                    // The gap is the count of empty columns between runs; a previous run ending at
                    // column 9 and a next one starting at 13 gives 13-9-1=3, which starts a new
                    // word when wordGap is 3 or less.
                    if (result.Count > 0 && x - lastInk - 1 >= wordGap) word++;
                    runStart = x;
                }
                else if (!ink && runStart >= 0)
                {
                    // Each run keeps a full-line-height mask (cropped from row 0), so the same
                    // digit gives the same key only when its position in the line and the line
                    // height match; Top and Height record the ink's own vertical extent.
                    var r = new GlyphRun { X = runStart, Width = x - runStart, Word = word };
                    int topY = H, botY = -1;
                    for (int y = 0; y < H; y++)
                        for (int xx = runStart; xx < x; xx++)
                            if (this[xx, y])
                            {
                                if (y < topY) topY = y;
                                if (y > botY) botY = y;
                            }
                    r.Top = topY; r.Height = botY - topY + 1;
                    r.Mask = Crop(runStart, 0, x - runStart, H);
                    result.Add(r);
                    lastInk = x - 1;
                    runStart = -1;
                }
            }
            return result;
        }
    }

    internal sealed class GlyphRun
    {
        public int X, Width, Top, Height, Word;
        public GlyphMask Mask;
    }

    // 숫자 모양 → 글자, 글꼴별로 확인된 기억. 파일로 남아 다음에 켜도 쓴다.
    internal static class GlyphBook
    {
        /// <summary>
        /// Guards _votes and _dirtySince; every public method takes it before touching them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by font + "|" + GlyphMask.Key(); each inner entry counts how often that character
        /// was learned for the shape.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> _votes;
        /// <summary>
        /// MinValue means nothing is waiting to be saved; otherwise it holds the time of the first
        /// unsaved Learn.
        /// </summary>
        private static DateTime _dirtySince = DateTime.MinValue;

        /// <summary>
        /// Builds the path on every access and creates the folder first, so the folder always
        /// exists before a read or write.
        /// </summary>
        private static string PathName
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuntMultiView");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "hunt_glyphs.json");
            }
        }

        /// <summary>
        /// Loads lazily, once; a missing, unreadable or corrupt file leaves an empty book instead
        /// of an error, and the file is not read again while _votes is set.
        /// </summary>
        private static void Load()
        {
            if (_votes != null) return;
            _votes = new Dictionary<string, Dictionary<string, int>>();
            try
            {
                if (File.Exists(PathName))
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var read = ser.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(PathName, Encoding.UTF8));
                    if (read != null) _votes = read;
                }
            }
            catch { }
        }

        // 이 글꼴에서 이 숫자 모양이 무슨 글자인지. 가장 많이 나온 해답이 3표 이상이고 둘째의 3배 이상일 때만 믿는다
        public static string Lookup(string font, GlyphMask glyph)
        {
            lock (Gate)
            {
                Load();
                Dictionary<string, int> v;
                if (!_votes.TryGetValue(font + "|" + glyph.Key(), out v) || v.Count == 0) return null;
                string best = null;
                // Tracks the two highest counts. For example, {"8":6,"3":2} gives best 6 and
                // second 2, accepted because 6>=3 and 6>=2*3; {"8":5,"3":2} is rejected because
                // 5<6.
                int bestV = 0, secondV = 0;
                foreach (var kv in v)
                {
                    if (kv.Value > bestV) { secondV = bestV; bestV = kv.Value; best = kv.Key; }
                    else if (kv.Value > secondV) secondV = kv.Value;
                }
                return bestV >= 3 && bestV >= secondV * 3 ? best : null;
            }
        }

        // 글자줄을 통째로. 낱말이 바뀌면 공백을 넣고, 모르는 글자가 하나라도 섞이면 null 을 돌려준다.
        public static string Read(string font, List<GlyphRun> runs)
        {
            if (runs == null || runs.Count == 0) return null;
            var sb = new StringBuilder();
            // Word numbers come from GlyphMask.Runs, and a space is written each time the number
            // changes; for example, runs in words 0,0,1 read as "12 3".
            int k = runs[0].Word;
            foreach (GlyphRun r in runs)
            {
                string g = Lookup(font, r.Mask);
                if (g == null) return null;
                if (r.Word != k) { sb.Append(' '); k = r.Word; }
                sb.Append(g);
            }
            return sb.ToString();
        }

        // 확인된 재료로 배웁니다(글자 수가 같을 때만)
        public static void Learn(string font, List<GlyphRun> runs, string text)
        {
            if (runs == null || text == null) return;
            // Spaces are removed so the characters line up one to one with the runs; for example,
            // the text "1 234" with four runs teaches runs 0 to 3 as 1, 2, 3 and 4.
            string t = text.Replace(" ", string.Empty);
            if (t.Length != runs.Count) return;
            lock (Gate)
            {
                Load();
                for (int k = 0; k < runs.Count; k++)
                {
                    string key = font + "|" + runs[k].Mask.Key();
                    Dictionary<string, int> v;
                    if (!_votes.TryGetValue(key, out v)) _votes[key] = v = new Dictionary<string, int>();
                    string ch = t[k].ToString();
                    int c; v.TryGetValue(ch, out c);
                    // Each character's count for a shape stops growing at 50.
                    v[ch] = Math.Min(50, c + 1);
                }
                // The clear also drops the shapes this call just learned.
                if (_votes.Count > 4000) _votes.Clear(); // 글꼴이 바뀌며 쌓인 낡은 것
                if (_dirtySince == DateTime.MinValue) _dirtySince = DateTime.UtcNow;
            }
            // Save(false) writes only when five seconds have passed since the first unsaved
            // change; until then the change waits for a later Learn or a forced Save.
            Save(false);
        }

        // 바뀐 것을 5초 동안 모아 둔 뒤 묶어 쓴다. force 면 바로 쓴다.
        public static void Save(bool force)
        {
            lock (Gate)
            {
                if (_votes == null || _dirtySince == DateTime.MinValue) return;
                if (!force && (DateTime.UtcNow - _dirtySince).TotalSeconds < 5) return;
                try
                {
                    // Writes the full content to a .tmp file before the old file is deleted and
                    // replaced. Any I/O error leaves _dirtySince set, so the next Save tries
                    // again.
                    string tmp = PathName + ".tmp";
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    File.WriteAllText(tmp, ser.Serialize(_votes), Encoding.UTF8);
                    if (File.Exists(PathName)) File.Delete(PathName);
                    File.Move(tmp, PathName);
                    _dirtySince = DateTime.MinValue;
                }
                catch { }
            }
        }

        /// <summary>
        /// Empties the in-memory votes and deletes the saved file; an error while deleting is
        /// ignored.
        /// </summary>
        public static void Forget()
        {
            lock (Gate)
            {
                _votes = new Dictionary<string, Dictionary<string, int>>();
                try { if (File.Exists(PathName)) File.Delete(PathName); }
                catch { }
            }
        }
    }
}
