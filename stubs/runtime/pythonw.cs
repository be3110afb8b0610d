// Stand-in for pythonw.exe, the windowless Python interpreter of the runtime package (outside code):
// it runs this machine's python3 with the same arguments and returns its exit code.
using System.Diagnostics;
using System.Linq;

internal static class Pythonw {
    private static int Main(string[] args) {
        ProcessStartInfo start = new ProcessStartInfo("python3",
            string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
        using (Process python = Process.Start(start)) {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
