using System;
using System.Windows.Forms;
using RBDeleteControl;

namespace Example
{
	/// <summary>
	/// The host's part: opens the file-selection dialog, or with --silent FOLDER restores every
	/// marked file into FOLDER with no window.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "--silent")
			{
				new rbDeleteControl(true, args[1]).Start_Restore();
				return;
			}
			Application.Run(new rbDeleteControl());
		}
	}
}
