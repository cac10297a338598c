/*
 * Fetches one named scan dependency archive into a destination file. The source is either a folder
 * to copy the archive from or an HTTP(S) base address to stream it from. The three public methods
 * differ only in the archive name they pass to Fetch. Fetch reports percent progress and stops
 * when cancellation is requested.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace PdfWorkbench {
	public static class Dependencies {
		public static void DownloadScanAiArchive(string source,string destination,CancellationToken cancellation,Action<string,int> progress) { Fetch("scan-ai.zip",source,destination,cancellation,progress); }
		public static void DownloadScanRuntimeArchive(string source,string destination,CancellationToken cancellation,Action<string,int> progress) { Fetch("scan-runtime.zip",source,destination,cancellation,progress); }
		public static void DownloadScanShadowArchive(string source,string destination,CancellationToken cancellation,Action<string,int> progress) { Fetch("scan-shadow.zip",source,destination,cancellation,progress); }
		static void Fetch(string name,string source,string destination,CancellationToken cancellation,Action<string,int> progress) {
			// A blank source has nowhere to fetch from, so the caller gets an error that names the
			// archive to import by hand.
			if(string.IsNullOrWhiteSpace(source)) throw new InvalidOperationException("未设置扫描依赖的获取位置，请手动导入 "+name+"。");
			string io=QuickSession.ScanIoPath(destination);
			if(!source.StartsWith("http://",StringComparison.OrdinalIgnoreCase) && !source.StartsWith("https://",StringComparison.OrdinalIgnoreCase)) {
				string file=Path.Combine(source,name); if(!File.Exists(QuickSession.ScanIoPath(file))) throw new FileNotFoundException("找不到扫描依赖 "+file+"，请手动导入 "+name+"。",file);
				File.Copy(QuickSession.ScanIoPath(file),io,true); return;
			}
			// Trailing slashes are trimmed from the source so exactly one slash separates it from
			// the archive name.
			HttpWebRequest request=(HttpWebRequest)WebRequest.Create(source.TrimEnd('/')+"/"+name);
			// Registering request.Abort lets cancellation interrupt a blocked GetResponse or Read.
			// Disposing the registration before the streams close stops a late cancel from
			// aborting a finished request.
			using(cancellation.Register(request.Abort)) using(WebResponse response=request.GetResponse()) using(Stream input=response.GetResponseStream()) using(FileStream output=new FileStream(io,FileMode.Create,FileAccess.Write)) {
				long total=response.ContentLength,done=0; byte[] buffer=new byte[65536]; int read;
				// Progress is reported only when the server sends a positive Content-Length.
				// done*100 is computed in long, so large files cannot overflow. For example, 32768
				// bytes of 65536 reports 50.
				while((read=input.Read(buffer,0,buffer.Length))!=0) { cancellation.ThrowIfCancellationRequested(); output.Write(buffer,0,read); done+=read; if(progress!=null && total>0) progress("正在下载 "+name,(int)(done*100/total)); }
			}
			// Cancellation requested after the last chunk still throws here, once the output file
			// has been closed.
			cancellation.ThrowIfCancellationRequested();
		}
	}
}
