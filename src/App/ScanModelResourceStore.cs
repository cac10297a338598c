/*
 * Manages one folder of scan resources under a root: finding a usable copy, downloading and
 * importing a zip archive, pointing at a user-chosen local folder, and removing it. Find prefers a
 * local folder recorded under settingsKey in root/settings.json. Otherwise it uses root/folder,
 * but only if every required file matches the SHA-256 hashes in a lock file that Import writes.
 * Ensure and Import serialize on a per-instance gate. Settings writes serialize across processes
 * through a named mutex. Import extracts into a sibling staging folder and only then swaps it in,
 * so a failed extraction leaves the existing install untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace PdfWorkbench {
	public sealed class ScanModelResourceStore {
		/// <summary>
		/// files lists the entries that must exist in every install. probeFile is checked, on top
		/// of those, only when a local folder is chosen. The download delegate receives the source,
		/// the destination zip path, the cancellation token and the progress callback.
		/// </summary>
		readonly string lockName,folder,settingsKey,title,probeFile; readonly string[] files; readonly Action<string,string,CancellationToken,Action<string,int>> download; readonly object gate=new object();
		public ScanModelResourceStore(string lockName,string folder,string settingsKey,string title,string probeFile,string[] files,Action<string,string,CancellationToken,Action<string,int>> download) { this.lockName=lockName; this.folder=folder; this.settingsKey=settingsKey; this.title=title; this.probeFile=probeFile; this.files=files; this.download=download; }
		/// <summary>
		/// Returns an already usable folder when one is found. Otherwise it downloads to a
		/// temporary zip and imports it, all under the gate so two calls on one store cannot
		/// install at the same time.
		/// </summary>
		public string Ensure(string root,string source,CancellationToken cancellation,Action<string,int> progress) {
			lock(gate) {
				string found=Find(root); if(found!=null) return found;
				// A GUID in the file name gives each download its own temporary zip.
				string temp=Path.Combine(root,"temp",folder+"-"+Guid.NewGuid().ToString("N")+".zip"); Directory.CreateDirectory(Io(Path.Combine(root,"temp")));
				// The finally deletes the temporary zip whether the import succeeded, failed or
				// was cancelled, including a partial download.
				try { download(source,temp,cancellation,progress); return Import(root,temp,cancellation,progress); } finally { if(File.Exists(Io(temp))) File.Delete(Io(temp)); }
			}
		}
		/// <summary>
		/// A local folder only needs every required file to exist. The managed folder also needs
		/// its lock file, and each file's current hash must equal the recorded one. Any missing or
		/// changed file makes the result null.
		/// </summary>
		public string Find(string root) {
			string local=Local(root); if(local!=null && files.All(name=>File.Exists(Io(Path.Combine(local,name))))) return local;
			string directory=Dir(root),lockFile=Path.Combine(directory,lockName); if(!File.Exists(Io(lockFile))) return null;
			Dictionary<string,object> hashes=QuickSession.ReadObject(Io(lockFile),1048576);
			// Every required file is re-hashed on each call, so the cost grows with the size of
			// the resources.
			return files.All(name=>File.Exists(Io(Path.Combine(directory,name))) && QuickSession.StringValue(hashes,name,"")==Hash(Path.Combine(directory,name))) ? directory : null;
		}
		/// <summary>
		/// local is true only when the resolved folder is exactly the string the settings entry
		/// produced, as opposed to the managed install.
		/// </summary>
		public Dictionary<string,object> GetStatus(string root) { string found=Find(root); return new Dictionary<string,object>{{"installed",found!=null},{"path",found??""},{"local",found!=null && found==Local(root)},{"title",title}}; }
		/// <summary>
		/// Extracts the whole archive into a uniquely named staging folder beside the target,
		/// hashes the required files, and then moves the staging folder into place. The finally
		/// removes whichever of the staging and previous-install folders still exists, so on
		/// success only the new install remains.
		/// </summary>
		public string Import(string root,string zip,CancellationToken cancellation,Action<string,int> progress) {
			lock(gate) {
				string directory=Dir(root),staging=directory+".new-"+Guid.NewGuid().ToString("N"),old=directory+".old-"+Guid.NewGuid().ToString("N");
				try {
					using(ZipArchive archive=new ZipArchive(new FileStream(Io(zip),FileMode.Open,FileAccess.Read,FileShare.Read),ZipArchiveMode.Read)) {
						// All required entries are checked before anything is written, so an
						// incomplete archive fails without creating a staging folder.
						string missing=files.FirstOrDefault(name=>archive.GetEntry(name)==null); if(missing!=null) throw new InvalidDataException(title+"资源包不完整，缺少 "+missing+"。");
						Directory.CreateDirectory(Io(staging)); int done=0;
						foreach(ZipArchiveEntry entry in archive.Entries) {
							cancellation.ThrowIfCancellationRequested();
							// Backslashes are normalized and the path is made absolute, so ".."
							// segments collapse before the containment check.
							string target=Path.GetFullPath(Path.Combine(staging,entry.FullName.Replace('\\','/')));
							// Any entry that would resolve outside the staging folder aborts the
							// whole import.
							if(!QuickSession.Within(staging,target)) throw new InvalidDataException(title+"资源包含有不安全的路径："+entry.FullName);
							Directory.CreateDirectory(Io(Path.GetDirectoryName(target)));
							// Entries with an empty Name are directory entries. For those, only
							// the folder created above is needed.
							if(entry.Name!="") using(Stream input=entry.Open()) using(FileStream output=new FileStream(Io(target),FileMode.Create,FileAccess.Write)) input.CopyTo(output);
							// Progress is the share of entries processed, using integer division.
							// For example, 3 of 8 entries gives 37.
							if(progress!=null) progress("正在安装"+title,++done*100/archive.Entries.Count);
						}
					}
					// The hashes come from the staged copies and are written inside the staging
					// folder, so the lock file moves together with the files it describes.
					Dictionary<string,object> hashes=new Dictionary<string,object>(); foreach(string name in files) hashes[name]=Hash(Path.Combine(staging,name));
					QuickSession.WriteAtomic(Io(Path.Combine(staging,lockName)),hashes,false,cancellation);
					// The current install is moved aside first because Directory.Move fails when
					// the destination already exists.
					if(Directory.Exists(Io(directory))) Directory.Move(Io(directory),Io(old));
					Directory.Move(Io(staging),Io(directory));
					return directory;
				} finally { foreach(string path in new[]{staging,old}) if(Directory.Exists(Io(path))) Directory.Delete(Io(path),true); }
			}
		}
		public void SetLocal(string root,string path,CancellationToken cancellation) {
			// The chosen folder must contain probeFile and every required file. The path is stored
			// in its ScanPlainPath form.
			string directory=QuickSession.ScanPlainPath(path),missing=new[]{probeFile}.Concat(files).FirstOrDefault(name=>!File.Exists(Io(Path.Combine(directory,name))));
			if(missing!=null) throw new InvalidOperationException("所选文件夹不是有效的"+title+"资源（缺少 "+missing+"）。");
			Settings(root,cancellation,map=>map[settingsKey]=directory);
		}
		public string Remove(string root,CancellationToken cancellation) {
			// The settings entry is cleared before the managed folder is deleted. A user-chosen
			// local folder is only forgotten, never deleted.
			Settings(root,cancellation,map=>map.Remove(settingsKey));
			lock(gate) if(Directory.Exists(Io(Dir(root)))) Directory.Delete(Io(Dir(root)),true);
			return "已移除"+title+"资源。";
		}
		string Dir(string root) { return Path.GetFullPath(Path.Combine(root,folder)); }
		/// <summary>
		/// Returns null when settings.json is missing or the key is absent or empty. Otherwise it
		/// returns the stored path in plain form.
		/// </summary>
		string Local(string root) { string file=Path.Combine(root,"settings.json"); string local=File.Exists(Io(file)) ? QuickSession.StringValue(QuickSession.ReadObject(Io(file),1048576),settingsKey,"") : ""; return local=="" ? null : QuickSession.ScanPlainPath(local); }
		/// <summary>
		/// Performs a read-modify-write of settings.json while holding a mutex named after the
		/// root, so windows in other processes do not overwrite each other's changes.
		/// </summary>
		static void Settings(string root,CancellationToken cancellation,Action<Dictionary<string,object>> change) {
			using(Mutex mutex=new Mutex(false,QuickSession.SettingsMutexName(root))) {
				bool owned=false;
				// The wait is limited to 10 seconds. An abandoned mutex means its previous owner
				// ended without releasing it, and the mutex is then held by this thread, so owned
				// is set. Only an owned mutex is released in the finally.
				try { try { owned=mutex.WaitOne(10000); } catch(AbandonedMutexException) { owned=true; } if(!owned) throw new IOException("另一窗口正在保存设置，请稍后重试。");
					// A missing settings file starts from an empty map. The change runs on the
					// freshly read map, not on a cached copy.
					string file=Path.Combine(root,"settings.json"); Dictionary<string,object> map=File.Exists(Io(file)) ? QuickSession.ReadObject(Io(file),1048576) : new Dictionary<string,object>(); change(map); QuickSession.WriteAtomic(Io(file),map,true,cancellation);
				} finally { if(owned) mutex.ReleaseMutex(); }
			}
		}
		/// <summary>
		/// Produces the lowercase hex SHA-256 of the file, 64 characters with no dashes, in the
		/// same form that Import records.
		/// </summary>
		static string Hash(string file) { using(Stream stream=File.OpenRead(Io(file))) using(SHA256 hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
		/// <summary>
		/// Every file-system call goes through ScanIoPath, while the paths returned and stored stay
		/// in their plain form.
		/// </summary>
		static string Io(string path) { return QuickSession.ScanIoPath(path); }
	}
}
