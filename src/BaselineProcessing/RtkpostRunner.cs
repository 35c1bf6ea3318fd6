/*
 * Runs the native rtkpost_run entry point in-process, passing a C-style argument vector whose slot
 * zero holds a fixed program name and whose remaining slots hold the caller's arguments in order.
 * It returns the native integer result unchanged.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BaselineProcessing;

internal static class RtkpostRunner
{
	[DllImport("rnx2rtkp", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "rtkpost_run")]
	private static extern int rtkpost_run(int argc, string[] argv);

	public static int Run(IReadOnlyList<string> args)
	{
		string[] argv = new string[args.Count + 1];
		argv[0] = "rfx2rtkp";
		for (int i = 0; i < args.Count; i++)
			argv[i + 1] = args[i];
		return rtkpost_run(argv.Length, argv);
	}
}
