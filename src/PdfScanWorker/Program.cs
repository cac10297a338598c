/*
 * A command-line worker that reads a JSON request from the file in args[0], processes one image,
 * and writes a JSON response to args[1]. A detect request finds page corners (by model, by contour
 * search, or as the full frame) and writes a source preview. A render request warps the image to
 * the given corners, enhances it, and writes the result. Corners travel as normalized 0..1
 * coordinates, ordered from the corner nearest the top-left. Exit code 2 means the wrong number of
 * arguments. 1 means the response file could not be written. Other failures are reported in the
 * response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using OpenCvSharp;

namespace PdfScanWorker;

static partial class Program
{
    /// <summary>
    /// Set once in Main before Run. All Request* helpers read from it.
    /// </summary>
    static Dictionary<string, object> request;
    /// <summary>
    /// Collects fallback notices from any step and is copied into the response even when processing
    /// fails.
    /// </summary>
    static readonly List<string> warnings = new List<string>();

    static int Main(string[] args)
    {
        if (args.Length != 2) return 2;
        // Every key is present from the start, so a failed run still returns the full response
        // shape with defaults.
        var response = new Dictionary<string, object> { { "ok", false }, { "error", "" }, { "width", 0 }, { "height", 0 }, { "corners", null }, { "detected", false }, { "cornerMethod", "" }, { "warnings", null }, { "candidateCorners", null }, { "needsReview", false }, { "detectionReason", "" }, { "outputPath", "" }, { "sourcePreviewPath", "" } };
        // An InvalidDataException's message is reported as-is, while any other exception's message
        // gets a generic failure prefix.
        try
        {
            // Any read or parse failure is turned into InvalidDataException, so the user sees the
            // short message without that prefix.
            try { request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0], Encoding.UTF8)); }
            catch (Exception) { throw new InvalidDataException("扫描请求无法读取。"); }
            Run(response);
            response["ok"] = true;
        }
        catch (Exception e) { response["error"] = e is InvalidDataException ? e.Message : "扫描处理失败：" + e.Message; }
        response["warnings"] = warnings.ToArray();
        // Written as UTF-8 without a byte-order mark.
        try { File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(response), new UTF8Encoding(false)); return 0; }
        catch (Exception) { return 1; }
    }

    /// <summary>
    /// A missing or null key yields the fallback. Values are converted with the invariant culture.
    /// </summary>
    static string RequestString(string key, string fallback) => request.TryGetValue(key, out object v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : fallback;
    static double RequestNumber(string key, double fallback) => request.TryGetValue(key, out object v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : fallback;
    /// <summary>
    /// Rounds to 6 decimals for the JSON. A null quad stays null.
    /// </summary>
    static double[][] Json(Point2f[] q) => q?.Select(p => new[] { Math.Round(p.X, 6), Math.Round(p.Y, 6) }).ToArray();
    /// <summary>
    /// f is capped at 1, so images are only ever shrunk. For example, 4000x3000 with edge 1000
    /// gives f 0.25 and a 1000x750 result.
    /// </summary>
    static Mat Small(Mat img, double edge, out double f) { f = Math.Min(1, edge / Math.Max(img.Width, img.Height)); return img.Resize(new Size(), f, f, InterpolationFlags.Area); }

    static void Run(Dictionary<string, object> response)
    {
        // Detect writes to sourcePreview and render writes to output, so the required target key
        // depends on the operation.
        string operation = RequestString("operation", ""), target = RequestString(operation == "detect" ? "sourcePreview" : "output", "");
        // && binds tighter than ||. The request is rejected when the operation is neither detect
        // nor render, or when the target is empty.
        if (operation != "detect" && operation != "render" || target.Length == 0) throw new InvalidDataException("扫描请求无效。");
        Mat src;
        // Any read or decode exception is folded into the null check below, so it surfaces as an
        // unreadable-image error.
        try { src = Cv2.ImDecode(File.ReadAllBytes(RequestString("input", "")), ImreadModes.Color); }
        catch (Exception) { src = null; }
        if (src == null || src.Empty()) throw new InvalidDataException("无法读取图片。");
        response["width"] = src.Width; response["height"] = src.Height;
        // 0 or less means no size limit for the preview or the warped output.
        int maxEdge = (int)RequestNumber("maxEdge", 0);
        Point2f[] quad = null;
        // Supplied corners skip detection entirely, for detect requests as well as render
        // requests.
        if (request.TryGetValue("corners", out object raw) && raw is IEnumerable list)
        {
            var points = list.Cast<object>().Select(p => (p as IEnumerable)?.Cast<object>().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            // Exactly four points of two numbers each are required. The !(v >= 0 && v <= 1) form
            // also rejects NaN.
            if (points.Length != 4 || points.Any(p => p == null || p.Length != 2 || p.Any(v => !(v >= 0 && v <= 1)))) throw new InvalidDataException("扫描角点无效。");
            quad = points.Select(p => new Point2f((float)p[0], (float)p[1])).ToArray();
            response["detected"] = true; response["cornerMethod"] = "manual";
        }
        else quad = Detect(src, response);
        response["corners"] = Json(quad);
        // Detect saves only a possibly downscaled copy of the source. Render warps, enhances, and
        // saves.
        if (operation == "detect") { Write(maxEdge > 0 ? Small(src, maxEdge, out _) : src, target); response["sourcePreviewPath"] = target; }
        else { Write(Enhance(Warp(src, quad, maxEdge)), target); response["outputPath"] = target; }
    }

    /// <summary>
    /// detectMode auto tries the corner model and then the classic search. full skips both and uses
    /// the whole frame. Any other value runs only the classic search.
    /// </summary>
    static Point2f[] Detect(Mat src, Dictionary<string, object> response)
    {
        string mode = RequestString("detectMode", "auto"), method = "classic";
        Point2f[] quad = null;
        // Any failure to load or run the model, such as a missing file or runtime, becomes a
        // warning, and the classic search runs instead.
        if (mode == "auto")
            try { quad = ModelCorners(src, Path.Combine(RequestString("modelsDirectory", ""), "models", "lc100.onnx")); method = "lc100"; }
            catch (Exception) { warnings.Add("智能四角定位模型未能加载，已改用传统边缘定位。"); }
        // A null from the model (no confident or valid quad) also reaches the classic search.
        if (mode != "full")
        {
            if (quad == null) { quad = Classic(src); method = "classic"; }
            // With no quad found, the page is flagged for review, and the full frame is returned
            // below.
            if (quad == null) { response["needsReview"] = true; response["detectionReason"] = "未找到清晰的纸张四边，已保留整图。"; }
        }
        // Pixel corners become normalized fractions of the source size.
        quad = quad?.Select(p => new Point2f(p.X / src.Width, p.Y / src.Height)).ToArray();
        // Full mode counts as detected even though no quad was searched for.
        response["detected"] = quad != null || mode == "full";
        response["cornerMethod"] = quad == null ? "full" : method;
        response["candidateCorners"] = Json(quad);
        // The full-frame fallback runs clockwise from the top-left, in the same order Order
        // produces.
        return quad ?? new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) };
    }

    /// <summary>
    /// Searches a copy shrunk to at most 1000 pixels, using two binary images: dilated Canny edges
    /// and an Otsu threshold. The largest convex quadrilateral covering more than 20% of the small
    /// image wins across both.
    /// </summary>
    static Point2f[] Classic(Mat src)
    {
        Mat small = Small(src, 1000, out double f), gray = new Mat(), canny = new Mat(), otsu = new Mat();
        Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);
        Cv2.Canny(gray, canny, 50, 150);
        // Dilation joins small gaps in the edges, so the page outline forms one closed contour.
        Cv2.Dilate(canny, canny, Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)));
        Cv2.Threshold(gray, otsu, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
        // Starting bestArea at 20% of the image rejects any smaller quad without a separate check.
        Point2f[] best = null; double bestArea = 0.2 * small.Width * small.Height;
        foreach (Mat edges in new[] { canny, otsu })
        {
            Cv2.FindContours(edges, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (var contour in contours)
            {
                var hull = Cv2.ConvexHull(contour);
                // A tolerance of 2% of the hull perimeter simplifies the hull, so a page outline
                // reduces to four vertices.
                var q = Cv2.ApproxPolyDP(hull, 0.02 * Cv2.ArcLength(hull, true), true);
                double area = Cv2.ContourArea(q), cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
                // Only a convex four-vertex shape larger than the best so far replaces it.
                if (q.Length != 4 || area <= bestArea || !Cv2.IsContourConvex(q)) continue;
                bestArea = area;
                // d is half the distance to the centroid, so (cx-p.X)/d moves each vertex 2
                // small-image pixels toward the centre. The result is then divided by f to return
                // to source pixels. For example, a vertex 100 pixels from the centre gives d 50
                // and a shift of 2.
                best = q.Select(p => { double d = Math.Max(1, Math.Sqrt((cx - p.X) * (cx - p.X) + (cy - p.Y) * (cy - p.Y))) / 2; return new Point2f((float)((p.X + (cx - p.X) / d) / f), (float)((p.Y + (cy - p.Y) / d) / f)); }).ToArray();
            }
        }
        return best == null ? null : Order(best);
    }

    /// <summary>
    /// Sorts the corners by angle around their centroid and rotates the list to start at the point
    /// with the smallest x+y. With y pointing down, this gives top-left, top-right, bottom-right,
    /// bottom-left for an upright page. Warp depends on this order.
    /// </summary>
    static Point2f[] Order(Point2f[] q)
    {
        float cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
        var sorted = q.OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx)).ToArray();
        int first = Array.IndexOf(sorted, sorted.OrderBy(p => p.X + p.Y).First());
        return Enumerable.Range(0, 4).Select(i => sorted[(first + i) % 4]).ToArray();
    }

    /// <summary>
    /// Rejects NaN coordinates, orders the corners, and keeps the quad only if it is convex and
    /// covers at least 20% of the image.
    /// </summary>
    static Point2f[] Valid(Point2f[] q, Mat src)
    {
        if (q.Any(p => float.IsNaN(p.X) || float.IsNaN(p.Y))) return null;
        q = Order(q);
        return Cv2.ContourArea(q) < 0.2 * src.Width * src.Height || !Cv2.IsContourConvex(q) ? null : q;
    }

    /// <summary>
    /// Maps the normalized quad onto an upright rectangle. Its width and height are the averages of
    /// opposite edge lengths, scaled so the longer side is at most maxEdge.
    /// </summary>
    static Mat Warp(Mat src, Point2f[] corners, int maxEdge)
    {
        var q = corners.Select(p => new Point2f(p.X * src.Width, p.Y * src.Height)).ToArray();
        // Assumes the corner order from Order: 0 to 1 is the top edge and 3 to 2 the bottom edge.
        double w = (q[0].DistanceTo(q[1]) + q[3].DistanceTo(q[2])) / 2, h = (q[0].DistanceTo(q[3]) + q[1].DistanceTo(q[2])) / 2;
        // Example: w 3000, h 2000 and maxEdge 1500 give f 0.5 and a 1500x1000 output. Output is
        // never enlarged beyond the quad's own size.
        double f = maxEdge > 0 ? Math.Min(1, maxEdge / Math.Max(w, h)) : 1;
        int outputWidth = Math.Max(1, (int)Math.Round(w * f)), outputHeight = Math.Max(1, (int)Math.Round(h * f));
        var result = new Mat();
        // Area interpolation is used when shrinking and cubic otherwise. Replicating the border
        // fills any area outside the source with edge pixels.
        Cv2.WarpPerspective(src, result, Cv2.GetPerspectiveTransform(q, new[] { new Point2f(0, 0), new Point2f(outputWidth, 0), new Point2f(outputWidth, outputHeight), new Point2f(0, outputHeight) }), new Size(outputWidth, outputHeight), f < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic, BorderTypes.Replicate);
        return result;
    }

    static Mat Enhance(Mat img)
    {
        // strength 0..100 is clamped to 0..1. contrast is a percentage added to a multiplier of 1.
        // brightness is scaled by 2.55, so 100 corresponds to a shift of 255.
        double s = Math.Max(0, Math.Min(100, RequestNumber("strength", 60))) / 100, contrast = 1 + RequestNumber("contrast", 0) / 100, brightness = RequestNumber("brightness", 0) * 2.55;
        string shadow = RequestString("shadowMode", "local"), denoise = RequestString("denoise", "light"), color = RequestString("colorMode", "color");
        // Any model failure records a warning and switches to local shadow removal.
        if (s > 0 && shadow == "model")
            try { img = ModelShadow(img, Path.Combine(RequestString("shadowModelsDirectory", ""), "models", "shadow.onnx")); }
            catch (Exception) { warnings.Add("去阴影模型未能加载，已改用本地去阴影。"); shadow = "local"; }
        // A strength of 0 skips shadow removal and whitening entirely.
        if (s > 0 && shadow == "local") img = LocalShadow(img);
        // Denoise values other than light or strong skip this step.
        if (denoise == "light") Cv2.MedianBlur(img, img, 3);
        else if (denoise == "strong") { var d = new Mat(); Cv2.BilateralFilter(img, d, 9, 60, 60); img = d; }
        if (s > 0) Whiten(img, s);
        // Contrast pivots around mid-grey: out = c*v + 128(1-c) + b, so 128 maps to 128+b for any
        // c. For example, contrast 20 gives c 1.2, and 200 becomes 214.4 before brightness.
        if (contrast != 1 || brightness != 0) img.ConvertTo(img, -1, contrast, 128 * (1 - contrast) + brightness);
        // color returns BGR. bw returns a binarized image. Any other value returns grayscale.
        if (color == "color") return img;
        var gray = img.CvtColor(ColorConversionCodes.BGR2GRAY);
        // Division binds before |, so the block size is longest/40 forced odd, but at least 15.
        // For example, a longest side of 2000 gives 51.
        if (color == "bw") Cv2.AdaptiveThreshold(gray, gray, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, Math.Max(15, Math.Max(gray.Width, gray.Height) / 40 | 1), 12);
        return gray;
    }

    /// <summary>
    /// Estimates the paper background from the brightness channel of a copy shrunk to at most 512
    /// pixels. Each pixel's gain is the mean background over its local background.
    /// </summary>
    static Mat LocalShadow(Mat img)
    {
        Mat bg = new Mat(), gain = new Mat();
        Cv2.ExtractChannel(Small(img, 512, out _).CvtColor(ColorConversionCodes.BGR2HSV), bg, 2);
        // Dilation spreads bright paper over thin dark strokes, so text does not count as
        // background.
        Cv2.Dilate(bg, bg, Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(9, 9)));
        Cv2.MedianBlur(bg, bg, 31);
        bg.ConvertTo(bg, MatType.CV_32F);
        // A floor of 1 keeps the division from dividing by zero.
        Cv2.Max(bg, 1, bg);
        // Example: a mean background of 200 and a local background of 160 give a gain of 1.25 for
        // that area.
        Cv2.Divide(Cv2.Mean(bg).Val0, bg, gain);
        gain = gain.Resize(img.Size(), 0, 0, InterpolationFlags.Linear);
        // One gain plane is repeated for all three colour channels.
        Cv2.Merge(new[] { gain, gain, gain }, gain);
        return ApplyGain(img, gain);
    }

    /// <summary>
    /// Multiplies in floating point, so gains above 1 are not clipped until the conversion back to
    /// 8 bits, which saturates to 0..255.
    /// </summary>
    static Mat ApplyGain(Mat img, Mat gain)
    {
        var result = new Mat();
        img.ConvertTo(result, MatType.CV_32FC3);
        Cv2.Multiply(result, gain, result);
        result.ConvertTo(result, MatType.CV_8UC3);
        return result;
    }

    /// <summary>
    /// Builds a per-channel lookup table that stretches each channel so its paper level reaches
    /// white. Values that are already bright are then eased further toward 255, weighted by
    /// strength s.
    /// </summary>
    static void Whiten(Mat img, double s)
    {
        var planes = Cv2.Split(Small(img, 256, out _));
        // The 768 bytes are interleaved as 3*i+c, so they form a 1x256 three-channel table.
        var lut = new byte[768];
        for (int c = 0; c < 3; c++)
        {
            planes[c].GetArray(out byte[] values); Array.Sort(values);
            // Paper is the 90th-percentile value of the channel in a copy of at most 256 pixels,
            // floored at 64. The gain scales with s: at paper 200 and s 0.6, gain = 1 + (1.275 -
            // 1) * 0.6 = 1.165.
            double paper = Math.Max(64, (int)values[(int)(values.Length * 0.9)]), gain = 1 + (255 / paper - 1) * s;
            for (int i = 0; i < 256; i++)
            {
                // t ramps from 0 at 55% to 1 at 90% of full scale, and the smoothstep t*t*(3-2t)
                // shapes the blend.
                double v = Math.Min(255, i * gain), t = Math.Max(0, Math.Min(1, (v / 255 - 0.55) / 0.35));
                // Example with gain 1.165 and s 0.6: input 180 gives v 209.7 and t 0.778, so the
                // smoothstep is 0.874 and the output is 209.7 + 45.3 * 0.6 * 0.874, which rounds
                // to 233.
                lut[3 * i + c] = (byte)Math.Round(v + (255 - v) * s * t * t * (3 - 2 * t));
            }
        }
        // The table is applied to the full-size image in place.
        Cv2.LUT(img, Mat.FromPixelData(1, 256, MatType.CV_8UC3, lut), img);
    }

    /// <summary>
    /// .jpg or .jpeg encodes JPEG with quality clamped to 40..100 (default 92). Every other
    /// extension is written as PNG bytes, whatever its name says.
    /// </summary>
    static void Write(Mat img, string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool jpeg = ext == ".jpg" || ext == ".jpeg";
        // Encoding in memory and writing the bytes keeps a file-system failure separate, reported
        // as its own message.
        Cv2.ImEncode(jpeg ? ".jpg" : ".png", img, out byte[] bytes, jpeg ? new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, (int)Math.Max(40, Math.Min(100, RequestNumber("jpegQuality", 92)))) } : new ImageEncodingParam[0]);
        try { File.WriteAllBytes(path, bytes); }
        catch (Exception) { throw new InvalidDataException("无法写入结果图片。"); }
    }
}
