/*
 * Declares the two fixed resource stores: the scan worker runtime and the shadow-removal model.
 * Each has its own lock file, folder, settings key and download archive.
 */
using System;
using System.IO;
using System.Threading;

namespace PdfWorkbench {
	public static class ScanResources {
		/// <summary>
		/// For the runtime, the probe file is also a required file, so a chosen local folder needs
		/// exactly the listed files.
		/// </summary>
		static readonly ScanModelResourceStore Store=new ScanModelResourceStore("PdfWorkbench.ScanRuntime.resources.lock.json","scan-runtime","scanRuntime","扫描运行库","PdfScanWorker.exe",new[]{"PdfScanWorker.exe","PdfScanWorker.exe.config","OpenCvSharp.dll","OpenCvSharpExtern.dll","System.Buffers.dll","System.Memory.dll","System.Numerics.Vectors.dll","System.Runtime.CompilerServices.Unsafe.dll"},Dependencies.DownloadScanRuntimeArchive);
		/// <summary>
		/// Returns the worker executable's path inside the resolved folder rather than the folder
		/// itself.
		/// </summary>
		public static string Ensure(string root,string share,CancellationToken cancellation,Action<string,int> progress) { return Path.Combine(Store.Ensure(root,share,cancellation,progress),"PdfScanWorker.exe"); }
	}
	public static class ScanShadowResources {
		static readonly ScanModelResourceStore Store=new ScanModelResourceStore("PdfWorkbench.ScanShadow.resources.lock.json","scan-shadow","scanShadow","阴影去除模型","models/shadow.onnx",new[]{"models/shadow.onnx"},Dependencies.DownloadScanShadowArchive);
		/// <summary>
		/// Returns the folder itself. The required model is the models/shadow.onnx entry inside it,
		/// which is the relative path the worker's Enhance looks up.
		/// </summary>
		public static string Ensure(string root,string source,CancellationToken cancellation,Action<string,int> progress) { return Store.Ensure(root,source,cancellation,progress); }
	}
}
