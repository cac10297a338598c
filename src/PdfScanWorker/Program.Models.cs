/*
 * Runs ONNX models for the scan worker. RunModel feeds an image to a model as a normalized 1x3xHxW
 * RGB tensor and returns the first output as a flat array together with its shape. ModelCorners
 * turns that output into four page corners in source pixels, accepting either eight normalized
 * coordinates or four per-corner heatmaps. ModelShadow treats the output as the shadow-free page,
 * divides it by the downscaled input to get a per-pixel gain, and applies that gain to the
 * full-size image.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PdfScanWorker;

static partial class Program
{
    /// <summary>
    /// With no inlining, the ONNX Runtime types this method uses are resolved only when it runs, so
    /// a load failure is thrown inside the caller's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Point2f[] ModelCorners(Mat src, string model)
    {
        // 256 is used only for input dimensions the model leaves dynamic.
        var (values, dims) = RunModel(model, src, 256);
        // Eight values are read as x,y pairs in 0..1 and scaled to pixels. For example, x 0.5 on a
        // 2000-pixel-wide image gives 1000.
        if (values.Length == 8) return Valid(Enumerable.Range(0, 4).Select(i => new Point2f(values[2 * i] * src.Width, values[2 * i + 1] * src.Height)).ToArray(), src);
        if (dims.Length < 3) return null;
        // The heatmap case takes the last two dimensions as height and width. Corner k occupies
        // values[k*n] to values[k*n+n-1].
        int h = dims[dims.Length - 2], w = dims[dims.Length - 1], n = h * w;
        if (values.Length < 4 * n) return null;
        var points = new Point2f[4];
        for (int k = 0; k < 4; k++)
        {
            int best = 0;
            for (int i = 1; i < n; i++) if (values[k * n + i] > values[k * n + best]) best = i;
            // A corner whose strongest cell is below 0.3 makes the whole prediction unusable, and
            // the caller falls back.
            if (values[k * n + best] < 0.3f) return null;
            // The peak cell's centre is mapped to source pixels. For example, best 130 with w 64
            // is column 2, row 2, so x is 2.5*src.Width/64.
            points[k] = new Point2f((best % w + 0.5f) * src.Width / w, (best / w + 0.5f) * src.Height / h);
        }
        return Valid(points, src);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static Mat ModelShadow(Mat img, string model)
    {
        var (values, dims) = RunModel(model, img, 512);
        // The output must be NCHW with 1 or 3 channels. Anything else throws, and Enhance catches
        // it and falls back to local shadow removal.
        if (dims.Length != 4 || dims[1] != 1 && dims[1] != 3) throw new InvalidOperationException();
        int c = dims[1], h = dims[2], w = dims[3];
        var planes = Enumerable.Range(0, 3).Select(k => new Mat(h, w, MatType.CV_32FC1)).ToArray();
        // For 3 channels, plane k takes model channel 2-k, which turns the model's RGB order into
        // OpenCV's BGR. A single channel is copied into all three planes.
        for (int k = 0; k < 3; k++) planes[k].SetArray(values.Skip((c == 3 ? 2 - k : 0) * h * w).Take(h * w).ToArray());
        Mat output = new Mat(), input = new Mat(), gain = new Mat();
        Cv2.Merge(planes, output);
        // The input is shrunk to the output's size and scaled to 0..1 so the two images can be
        // divided element by element.
        img.Resize(new Size(w, h), 0, 0, InterpolationFlags.Area).ConvertTo(input, MatType.CV_32FC3, 1 / 255.0);
        // Flooring at 0.02 keeps near-black pixels from producing huge or infinite gains.
        Cv2.Max(input, new Scalar(0.02, 0.02, 0.02), input);
        // gain is model output over input. For example, 0.9 over 0.3 brightens that pixel
        // threefold.
        Cv2.Divide(output, input, gain);
        // The low-resolution gain is stretched back to the original size, so the full-resolution
        // detail is kept.
        return ApplyGain(img, gain.Resize(img.Size(), 0, 0, InterpolationFlags.Linear));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static (float[], int[]) RunModel(string model, Mat img, int size)
    {
        // The model file is loaded into a new session on every call and released when the method
        // returns.
        using var session = new InferenceSession(model);
        var input = session.InputMetadata.First();
        // The input is assumed to be NCHW. Fixed height and width come from the model's metadata,
        // and dynamic ones (zero or less) use size.
        int h = input.Value.Dimensions[2] > 0 ? input.Value.Dimensions[2] : size, w = input.Value.Dimensions[3] > 0 ? input.Value.Dimensions[3] : size;
        var rgb = new Mat();
        img.Resize(new Size(w, h), 0, 0, InterpolationFlags.Area).ConvertTo(rgb, MatType.CV_32FC3, 1 / 255.0);
        // Splitting into planes and concatenating them yields planar RGB data in the
        // channel-height-width order the tensor shape declares.
        var data = Cv2.Split(rgb.CvtColor(ColorConversionCodes.BGR2RGB)).SelectMany(p => { p.GetArray(out float[] a); return a; }).ToArray();
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<float>(data, new[] { 1, 3, h, w })) });
        var tensor = results.First().AsTensor<float>();
        return (tensor.ToArray(), tensor.Dimensions.ToArray());
    }
}
