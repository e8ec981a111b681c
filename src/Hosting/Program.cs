/*
 * Picks a mode from the first argument: diagnostics, the GPU probe child or the prepared host each
 * return their own exit code. Otherwise the launcher runs and the exit code is 0.
 */
namespace TORLARIA.Core.MidiX.Hosting;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == Diagnostics.MidiDiagnostics.Argument)
            return Diagnostics.MidiDiagnostics.Run().Failures.Count == 0 ? 0 : 1;
        if (args.Length > 0 && args[0] == MidiXGpuProbe.Argument)
            return MidiXGpuProbe.RunChild();
        if (args.Length > 0 && args[0] == MidiXAppHost.HostArgument)
            return MidiXAppHost.Run(args[1..], preparedChild: true);
        new MidiXLauncher().Execute(args);
        return 0;
    }
}
