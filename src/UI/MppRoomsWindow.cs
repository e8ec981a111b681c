using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.MPP;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TORLARIA.Core.MidiX.UI;

/// <summary>The room list of the connected multiplayer piano server.</summary>
internal sealed class MppRoomsWindow:Window
{
    private readonly MppSession _session;
    private readonly ListBox _rooms=new();
    private readonly Button _join=new(){Content="Join Room"};
    private readonly TextBlock _status=MppWindowTheme.Text();
    private MppRoom[] _roomItems=[];
    private bool _closed,_joining;
    private int _refreshPending;

    internal MppRoomsWindow(MppSession session)
    {
        _session=session;
        Title="MPP Rooms";
        MppWindowTheme.Apply(this);
        _rooms.ItemsSource=_roomItems;
        _rooms.SelectionChanged+=(_,_)=>Refresh();
        _join.Click+=async(_,_)=>await JoinAsync();
        var close=new Button{Content="Close"};
        close.Click+=(_,_)=>Close();
        var buttons=new StackPanel
        {
            Orientation=Orientation.Horizontal,
            Spacing=10,
            Children={_join,close}
        };
        Grid.SetRow(_rooms,1);
        Grid.SetRow(_status,2);
        Grid.SetRow(buttons,3);
        Content=new Grid
        {
            Margin=new(20),
            RowDefinitions=new("Auto,*,Auto,Auto"),
            RowSpacing=12,
            Children={
                new TextBlock
                {
                    Text="MPP Rooms",FontSize=23,FontWeight=FontWeight.SemiBold
                },
                _rooms,
                _status,
                buttons
            }
        };
        _session.Changed+=SessionChanged;
        // The server sends the list and its later changes only while the window is subscribed.
        Opened+=async(_,_)=>
        {
            try{await _session.SubscribeRoomsAsync(true);}
            catch(Exception ex)
            {
                if(!_closed)await MidiXDialogWindow.ShowAsync(this,"MPP room list failed",ex.Message);
            }
        };
        Closed+=(_,_)=>
        {
            _closed=true;
            _session.Changed-=SessionChanged;
            _=UnsubscribeAsync();
        };
        Refresh();
    }

    private async Task UnsubscribeAsync()
    {
        // The connection may already be gone; nothing is left to unsubscribe from then.
        try{await _session.SubscribeRoomsAsync(false);}
        catch(Exception ex){MppProtocol.Log("Could not stop the room list: "+ex.Message);}
    }

    private void SessionChanged()
    {
        // Folds a burst of changes into one UI pass, as MppServersWindow does.
        if(Interlocked.Exchange(ref _refreshPending,1)!=0)return;
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _refreshPending,0);
            if(_closed)return;
            // The list belongs to the connection it was subscribed on, so the window closes with
            // it, and a later connection starts with a new window.
            if(!_session.Connected)Close();
            else Refresh();
        });
    }

    private void Refresh()
    {
        var rooms=_session.Rooms;
        if(!rooms.SequenceEqual(_roomItems))
        {
            // A new array replaces the items, so the selection is carried over by room id.
            var selected=(_rooms.SelectedItem as MppRoom)?.Id;
            _roomItems=rooms;
            _rooms.ItemsSource=rooms;
            _rooms.SelectedItem=rooms.FirstOrDefault(x=>x.Id==selected);
        }
        var busy=_joining||_session.Busy;
        _rooms.IsEnabled=!busy;
        _join.IsEnabled=!busy&&_session.Connected&&
            _rooms.SelectedItem is MppRoom room&&room.Id!=_session.CurrentRoom;
        _status.Text=_session.Status+(_session.CurrentRoom is null?"":" — Room: "+_session.CurrentRoom);
    }

    private async Task JoinAsync()
    {
        if(_joining||_rooms.SelectedItem is not MppRoom room)return;
        _joining=true;
        Refresh();
        _status.Text="Joining "+room.Id+"...";
        try{await _session.JoinRoomAsync(room.Id);}
        catch(Exception ex)
        {
            if(!_closed)await MidiXDialogWindow.ShowAsync(this,"MPP room join failed",ex.Message);
        }
        finally{_joining=false;if(!_closed)Refresh();}
    }
}
