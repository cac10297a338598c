/*
 * Assembles a content-addressed folder for the scan worker process and returns the path of its
 * executable. The folder holds the embedded executable and config, the OpenCV and runtime
 * libraries beside the stable helper, and any AI runtime files present under aiRoot. The folder
 * name is taken from a SHA-256 of every file name and hash, so an identical set reuses the folder
 * and any change produces a new one. Publish copies each file through a verified temporary file
 * and a rename. NoLinks rejects reparse points on a path and its ancestors before files are
 * touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PdfWorkbench {
	static class ScanWorkerResources {
		internal static string Ensure(string root,string stableHelper,string aiRoot,CancellationToken cancellation) {
			// Sorted, case-insensitive keys keep the hashed material in the same order on every
			// run. A duplicate name makes Add throw.
			SortedDictionary<string,byte[]> embedded=new SortedDictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
			foreach(string name in new[]{"PdfScanWorker.exe","PdfScanWorker.exe.config"}) using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfWorkbench.ScanWorker."+name)) {
				// A missing resource, or one larger than 2 MiB, stops the build.
				if(input==null || input.Length>2097152) throw new InvalidDataException("缺少新版扫描处理程序，请更新 PDF 工作台。");
				using(MemoryStream bytes=new MemoryStream()) { input.CopyTo(bytes); embedded.Add(name,bytes.ToArray()); }
			}
			string stableRoot=Path.GetDirectoryName(stableHelper);
			SortedDictionary<string,string> dependencies=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
			// These libraries are required. A missing one throws when HashFile opens it.
			foreach(string name in new[]{"OpenCvSharp.dll","OpenCvSharpExtern.dll","System.Buffers.dll","System.Memory.dll","System.Numerics.Vectors.dll","System.Runtime.CompilerServices.Unsafe.dll"}) dependencies.Add(name,Path.Combine(stableRoot,name));
			// AI files are added one by one and only if they exist. A blank aiRoot skips all of
			// them.
			if(!string.IsNullOrWhiteSpace(aiRoot)) foreach(string name in new[]{"Microsoft.ML.OnnxRuntime.dll","onnxruntime.dll","onnxruntime_providers_shared.dll","msvcp140.dll","msvcp140_1.dll","vcruntime140.dll","vcruntime140_1.dll"}) {
				string path=Path.Combine(aiRoot,name); if(File.Exists(Io(path))) dependencies.Add(name,path);
			}
			// Embedded entries come first, then the dependencies, each group in sorted order. Each
			// line has the form "name:hash".
			StringBuilder material=new StringBuilder(); foreach(KeyValuePair<string,byte[]> pair in embedded) material.Append(pair.Key).Append(':').Append(Hash(pair.Value)).Append('\n');
			Dictionary<string,string> dependencyHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
			foreach(KeyValuePair<string,string> pair in dependencies) {
				cancellation.ThrowIfCancellationRequested();
				NoLinks(pair.Value);
				string hash=HashFile(pair.Value,cancellation);
				dependencyHashes[pair.Key]=hash;
				material.Append(pair.Key).Append(':').Append(hash).Append('\n');
			}
			// Only the first 24 hex characters of the hash name the folder. For example, a root of
			// C:\data gives C:\data\scan-worker\ followed by those 24 characters.
			string directory=Path.GetFullPath(Path.Combine(root,"scan-worker",Hash(Encoding.UTF8.GetBytes(material.ToString())).Substring(0,24)));
			NoLinks(directory);
			// NoLinks runs again after creation because it only inspects attributes of paths that
			// already exist.
			Directory.CreateDirectory(Io(directory)); NoLinks(directory);
			foreach(KeyValuePair<string,byte[]> pair in embedded) Publish(directory,pair.Key,pair.Value,null,Hash(pair.Value),cancellation);
			foreach(KeyValuePair<string,string> pair in dependencies) Publish(directory,pair.Key,null,pair.Value,dependencyHashes[pair.Key],cancellation);
			return Path.Combine(directory,"PdfScanWorker.exe");
		}
		/// <summary>
		/// Exactly one of bytes and source is expected. When bytes is non-null it is written and
		/// source is ignored.
		/// </summary>
		private static void Publish(string directory,string name,byte[] bytes,string source,string expected,CancellationToken cancellation) {
			cancellation.ThrowIfCancellationRequested();
			string target=Path.Combine(directory,name); NoLinks(target);
			if(File.Exists(Io(target))) {
				// A file already holding the expected content is left untouched.
				if(HashFile(target,cancellation)==expected) return;
				cancellation.ThrowIfCancellationRequested();
				// A mismatched file is renamed aside with a unique ".invalid-" suffix instead of
				// being deleted. If it is in use, the IOException is replaced with a user-facing
				// message.
				try { File.Move(Io(target),Io(target+".invalid-"+Guid.NewGuid().ToString("N"))); }
				catch(IOException) { throw new IOException("新版扫描程序缓存损坏且正被占用，请结束扫描修正并关闭工作台后重试。"); }
			}
			// A unique temporary name opened with CreateNew keeps concurrent publishers from
			// writing into the same file.
			string temporary=target+"."+Guid.NewGuid().ToString("N")+".part";
			try {
				using(FileStream output=new FileStream(Io(temporary),FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
					if(bytes!=null) output.Write(bytes,0,bytes.Length);
					else using(FileStream input=new FileStream(Io(source),FileMode.Open,FileAccess.Read,FileShare.Read)) {
						byte[] buffer=new byte[65536]; int read; while((read=input.Read(buffer,0,buffer.Length))!=0) { cancellation.ThrowIfCancellationRequested(); output.Write(buffer,0,read); }
					}
				}
				// The copy is hashed again before it can replace the target.
				if(HashFile(temporary,cancellation)!=expected) throw new InvalidDataException("扫描程序资源复制校验失败。");
				cancellation.ThrowIfCancellationRequested();
				NoLinks(target);
				// If the rename fails because another writer placed the file first, the error is
				// ignored only when the file now there has the expected hash.
				try { File.Move(Io(temporary),Io(target)); }
				catch(IOException) { if(!File.Exists(Io(target)) || HashFile(target,cancellation)!=expected) throw; }
			} finally { if(File.Exists(Io(temporary))) File.Delete(Io(temporary)); }
		}
		private static string Hash(byte[] bytes) { using(SHA256 hash=SHA256.Create()) return Hex(hash.ComputeHash(bytes)); }
		/// <summary>
		/// Reads the file in 64 KiB blocks and checks for cancellation between blocks.
		/// </summary>
		private static string HashFile(string file,CancellationToken cancellation) { using(FileStream stream=new FileStream(Io(file),FileMode.Open,FileAccess.Read,FileShare.Read)) using(SHA256 hash=SHA256.Create()) { byte[] buffer=new byte[65536]; int read; while((read=stream.Read(buffer,0,buffer.Length))!=0) { cancellation.ThrowIfCancellationRequested(); hash.TransformBlock(buffer,0,read,null,0); } hash.TransformFinalBlock(new byte[0],0,0); return Hex(hash.Hash); } }
		/// <summary>
		/// Produces lowercase hex with no separators, which is 64 characters for SHA-256.
		/// </summary>
		private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
		/// <summary>
		/// Every file system call in this class goes through this conversion.
		/// </summary>
		private static string Io(string path) { return QuickSession.ScanIoPath(path); }
		/// <summary>
		/// The path itself is checked only if it exists. Each existing ancestor of the full path is
		/// then checked up to the root.
		/// </summary>
		private static void NoLinks(string path) { FileInfo info=new FileInfo(Path.GetFullPath(path)); if((File.Exists(Io(path))||Directory.Exists(Io(path))) && (File.GetAttributes(Io(path))&FileAttributes.ReparsePoint)!=0) throw new IOException("扫描程序路径不能使用重解析点。"); for(DirectoryInfo current=info.Directory;current!=null;current=current.Parent) if(current.Exists && (current.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("扫描程序目录不能使用重解析点。"); }
	}
}
