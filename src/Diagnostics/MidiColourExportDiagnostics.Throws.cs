namespace TORLARIA.Core.MidiX.Diagnostics;

internal static partial class MidiColourExportDiagnostics
{
	/// <summary>True when the action throws an exception of type T (or one derived from it).</summary>
	private static bool Throws<T>(Action action) where T : Exception
	{
		try { action(); }
		catch (T) { return true; }
		catch (Exception) { return false; }
		return false;
	}
}
