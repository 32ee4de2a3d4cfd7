// Stand-in for GhostscriptSharp: the two called methods, handing on to Debian's ghostscript (gs).
using System;
using System.Diagnostics;
using System.IO;

namespace GhostscriptSharp
{
	public static class GhostscriptWrapper
	{
		public static void GeneratePageThumb(string inputPath, string outputPath, int page, int width, int height)
		{
			GeneratePageThumbs(inputPath, outputPath, page, page, width, height);
		}

		/// <summary>Pages first..last of the PDF as images of width x height; %d in outputPath is the page number.</summary>
		public static void GeneratePageThumbs(string inputPath, string outputPath, int firstPage, int lastPage, int width, int height)
		{
			string cExt = Path.GetExtension(outputPath).ToLowerInvariant();
			string cDevice = cExt == ".png" ? "png16m" : cExt == ".bmp" ? "bmp16m" : "jpeg";
			ProcessStartInfo oInfo = new ProcessStartInfo("gs", String.Format(
				"-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE={0} -dFirstPage={1} -dLastPage={2} -g{3}x{4} -dPDFFitPage -sOutputFile=\"{5}\" \"{6}\"",
				cDevice, firstPage, lastPage, width, height, outputPath, inputPath));
			oInfo.UseShellExecute = false;
			oInfo.RedirectStandardError = true;
			using (Process oGs = Process.Start(oInfo))
			{
				string cErr = oGs.StandardError.ReadToEnd();
				oGs.WaitForExit();
				if (oGs.ExitCode != 0)
					throw new ApplicationException("Ghostscript: " + cErr);
			}
		}
	}
}
