using Avalonia.Controls;
using TORLARIA.Core.MidiX.MPP;

namespace TORLARIA.Core.MidiX.UI;

/// <summary>The room list of the connected multiplayer piano server.</summary>
internal sealed class MppRoomsWindow : Window
{
    public MppRoomsWindow(MppSession session) =>
        throw new NotImplementedException("MPP live: join a multiplayer piano room and watch the other players");
}
