using System.Diagnostics;
using System.IO;

namespace Norviren.net.Win.Installer.Helpers
{
	/// <summary>
	/// Hands over to the Norviren.net installer, which the MSI puts in Form1.CurrentPath.
	/// </summary>
	internal static class RunHelper
	{
		public static void RunInstaller(Form1 form)
		{
			form.WriteMessage("Starting Norviren.net installer...");
			Process.Start(Path.Combine(Form1.CurrentPath, "Norviren.net.Installer.exe"));
			form.Close();
		}
	}
}
