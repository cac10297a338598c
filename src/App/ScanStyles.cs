/*
 * Holds the preset scan styles and the helpers that read, apply and reconcile a scan settings
 * dictionary. Apply writes a fixed style's image parameters. Normalize copies the input, fills
 * missing or null entries from the base style's defaults, and marks the result "custom" if any
 * image parameter differs from those defaults. Description and Warning return user-facing text for
 * a style or for settings that may degrade the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PdfWorkbench {
	static class ScanStyles {
		internal static readonly string[] Keys = new[]{"natural","paper","certificate","photo","bw","custom"};
		internal static readonly string[] Labels = new[]{"自然保色","白纸净化","证书保真","照片与封皮","黑白文档","自定义调整"};
		internal static readonly string[] ImageKeys = new[]{"colorMode","strength","denoise","shadowMode","brightness","contrast","detectMode"};
		/// <summary>
		/// Returns the fallback when the dictionary is null, the key is missing or the value is
		/// null. Otherwise the value is converted with the invariant culture, so a number such as
		/// 0.5 always uses a dot.
		/// </summary>
		internal static string String(IDictionary<string,object> values, string key, string fallback) { object value; if(values==null || !values.TryGetValue(key,out value) || value==null) return fallback; return Convert.ToString(value,CultureInfo.InvariantCulture); }
		/// <summary>
		/// Parses the string form of the value. If parsing fails, or the value is NaN or infinite,
		/// the fallback is returned without clamping. Otherwise the value is clamped to [min,max]
		/// and then rounded. For example, "120.6" with max 100 gives 100, and "7.4" gives 7.
		/// </summary>
		internal static int Number(IDictionary<string,object> values, string key, int fallback, int min, int max) { double value; if(!double.TryParse(String(values,key,""),NumberStyles.Float,CultureInfo.InvariantCulture,out value) || double.IsNaN(value) || double.IsInfinity(value)) return fallback; return (int)Math.Round(Math.Max(min,Math.Min(max,value))); }
		/// <summary>
		/// Every key except the last one counts as fixed, so "custom" must stay at the end of Keys.
		/// The comparison is ordinal, so "Paper" is not fixed.
		/// </summary>
		internal static bool IsFixed(string style) { return Keys.Take(Keys.Length-1).Contains(style,StringComparer.Ordinal); }
		/// <summary>
		/// If scanStyle is "custom" or unknown, the remembered scanStyleBase is used instead. If
		/// that is also not fixed, the result is "natural".
		/// </summary>
		internal static string BaseStyle(IDictionary<string,object> values) { string style=String(values,"scanStyle","natural"); if(IsFixed(style)) return style; style=String(values,"scanStyleBase","natural"); return IsFixed(style) ? style : "natural"; }
		internal static void Apply(IDictionary<string,object> values, string style) {
			if(values==null) throw new ArgumentNullException("values");
			// A non-fixed style such as "custom" keeps the base style already recorded in the
			// dictionary, so the stored presets are reapplied.
			if(!IsFixed(style)) style=BaseStyle(values);
			values["scanStyle"]=values["scanStyleBase"]=style;
			values["colorMode"]=style=="bw"?"bw":"color";
			// Strengths are paper 90, certificate 30, photo 0 and bw 85. Any other fixed style,
			// which can only be natural, gets 60.
			values["strength"]=style=="paper"?90:(style=="certificate"?30:(style=="photo"?0:(style=="bw"?85:60)));
			values["denoise"]=style=="certificate"||style=="photo"?"off":"light";
			values["shadowMode"]=style=="certificate"||style=="photo"?"off":"local";
			values["brightness"]=0;
			values["contrast"]=0;
			values["detectMode"]="auto";
		}
		internal static Dictionary<string,object> Normalize(IDictionary<string,object> values) {
			Dictionary<string,object> result=values==null?new Dictionary<string,object>():new Dictionary<string,object>(values);
			string style=String(result,"scanStyle","natural"),baseStyle=BaseStyle(result);
			Dictionary<string,object> defaults=new Dictionary<string,object>(); Apply(defaults,baseStyle);
			// Only absent or null entries take the defaults. Existing values are kept as they are,
			// even when out of range.
			foreach(KeyValuePair<string,object> item in defaults) if(!result.ContainsKey(item.Key) || result[item.Key]==null) result[item.Key]=item.Value;
			// Values are compared by their invariant string form, so an integer 60 and the string
			// "60" count as equal. For example, scanStyle "paper" with strength 80 becomes
			// "custom", with scanStyleBase "paper".
			bool same=IsFixed(style) && !ImageKeys.Any(key=>!string.Equals(String(result,key,""),String(defaults,key,""),StringComparison.Ordinal));
			result["scanStyle"]=same?style:"custom";
			result["scanStyleBase"]=baseStyle;
			return result;
		}
		internal static string Description(string style) {
			switch(style) {
				case "paper": return "适合白纸正文、表格和票据；提亮纸面并减轻阴影。淡色批注较多时请降低强度。";
				case "certificate": return "保留证书底色、防伪纹、淡章与手写笔迹；默认关闭去阴影和去噪，可按需微调。";
				case "photo": return "适合照片、彩色图稿和深色封皮；默认只矫正边缘，保留原有明暗与质感。";
				case "bw": return "适合纯文字白纸；输出黑白，彩色印章、浅色底纹和照片会改变。";
				case "custom": return "当前为手动调整；参数应用于本批图片，四角修正仍逐张保留。";
				default: return "适合普通彩色文档；温和减轻纸面阴影，保留印章和批注的颜色。";
			}
		}
		/// <summary>
		/// The model shadow mode is checked before strong denoise, so at most one warning is
		/// returned. The result is an empty string when neither setting applies.
		/// </summary>
		internal static string Warning(IDictionary<string,object> values) {
			if(String(values,"shadowMode","local")=="model") return "强力去阴影适合白纸，会减淡底纹、淡章和照片细节。证书、照片或深色封皮请优先关闭，并对照原件。";
			if(String(values,"denoise","light")=="strong") return "较强去噪会柔化细字、人像和纸张底纹；建议先查看效果。";
			return "";
		}
	}
}
