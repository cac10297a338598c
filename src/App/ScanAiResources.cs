/*
 * Gives the scan AI component a static entry point over one shared ScanModelResourceStore. Every
 * public method passes its arguments unchanged to that single instance and returns whatever the
 * store returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PdfWorkbench {
	public static class ScanAiResources {
		/// <summary>
		/// The store is built once, when the class is first used. It receives a lock manifest
		/// resource name, two identifier strings, a display label, a primary native library name, a
		/// list of relative file paths that includes the ONNX model, and the archive download
		/// routine.
		/// </summary>
		static readonly ScanModelResourceStore Store=new ScanModelResourceStore("PdfWorkbench.ScanAi.resources.lock.json","scan-ai","scanAi","智能四角定位","onnxruntime.dll",new[]{"Microsoft.ML.OnnxRuntime.dll","onnxruntime.dll","onnxruntime_providers_shared.dll","models/lc100.onnx","msvcp140.dll","msvcp140_1.dll","vcruntime140.dll","vcruntime140_1.dll"},Dependencies.DownloadScanAiArchive);
		public static string Ensure(string root,string source,CancellationToken cancellation,Action<string,int> progress) { return Store.Ensure(root,source,cancellation,progress); }
		public static string Find(string root) { return Store.Find(root); }
		public static Dictionary<string,object> GetStatus(string root) { return Store.GetStatus(root); }
		public static string Import(string root,string zip,CancellationToken cancellation,Action<string,int> progress) { return Store.Import(root,zip,cancellation,progress); }
		public static void SetLocal(string root,string path,CancellationToken cancellation) { Store.SetLocal(root,path,cancellation); }
		public static string Remove(string root,CancellationToken cancellation) { return Store.Remove(root,cancellation); }
	}
}
