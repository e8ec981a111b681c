/*
 * Lists MPP servers from the catalog and lets the user join one, disconnect, or add a custom
 * ws/wss endpoint that is saved to the catalog. CreateServerEntry builds each list item and stores
 * its status text and buttons in _entries. Refresh then rewrites those controls, the details pane
 * and the status line from the shared MppSession. Session change events are merged into one posted
 * Refresh on the UI thread. The window's _connecting flag and the session's Busy flag together
 * block joining and adding during a connection attempt. MppWindowTheme supplies the shared size,
 * palette and button styles.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.MPP;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TORLARIA.Core.MidiX.UI;

internal static class MppWindowTheme
{
    /// <summary>
    /// Sets a 620×510 window with a 420×360 minimum, a dark background, and buttons whose
    /// background fades over 140 ms to a lighter colour on hover.
    /// </summary>
    internal static void Apply(Window window)
    {
        window.Width=620;window.Height=510;
        window.MinWidth=420;window.MinHeight=360;
        window.WindowStartupLocation=WindowStartupLocation.CenterOwner;
        window.Background=new SolidColorBrush(Color.Parse("#0B0615"));
        window.Foreground=Brushes.White;
        window.Styles.Add(new Style(x=>x.OfType<Button>())
        {
            Setters=
            {
                new Setter(TemplatedControl.BackgroundProperty,new SolidColorBrush(Color.Parse("#382057"))),
                new Setter(TemplatedControl.ForegroundProperty,Brushes.White),
                new Setter(TemplatedControl.CornerRadiusProperty,new Avalonia.CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty,new Thickness(14,9)),
                new Setter(Animatable.TransitionsProperty,new Transitions{
                    new BrushTransition
                    {
                        Property=TemplatedControl.BackgroundProperty,
                        Duration=TimeSpan.FromMilliseconds(140)
                    }
                })
            }
        });
        window.Styles.Add(new Style(x=>x.OfType<Button>().Class(":pointerover"))
        {
            Setters=
            {
                new Setter(TemplatedControl.BackgroundProperty,new SolidColorBrush(Color.Parse("#593487")))
            }
        });
    }

    /// <summary>
    /// Wrapping TextBlock used for labels and messages.
    /// </summary>
    internal static TextBlock Text(string text="")=>new(){Text=text,TextWrapping=TextWrapping.Wrap};
}

internal sealed class MppServersWindow:Window
{
    private readonly MppSession _session;
    private readonly ListBox _servers=new();
    /// <summary>
    /// Loaded once from the catalog; later additions arrive only through AddServer.
    /// </summary>
    private readonly ObservableCollection<MppServer> _serverItems=new(
        MppServerCatalog.Load());
    private readonly TextBox _customEndpoint=new()
    {
        PlaceholderText="wss://piano.example.org/ws",MaxLength=2048
    };
    private readonly Button _addServer=new(){Content="Add Server"};
    private readonly TextBlock _customMessage=MppWindowTheme.Text();
    private readonly TextBlock _details=MppWindowTheme.Text();
    private readonly TextBlock _status=MppWindowTheme.Text();
    /// <summary>
    /// Keyed by server so Refresh can update each item's controls directly; a recreated item
    /// overwrites its server's tuple.
    /// </summary>
    private readonly Dictionary<MppServer,(TextBlock Status,Button Connect,Button Disconnect)> _entries=new();
    /// <summary>
    /// Endpoint text at the moment the message was shown; once the box no longer matches it, the
    /// message is hidden.
    /// </summary>
    private string? _customMessageInput;
    private bool _closed,_connecting;
    /// <summary>
    /// 1 while a posted Refresh is pending; SessionChanged uses it as an atomic flag.
    /// </summary>
    private int _refreshPending;

    internal MppServersWindow(MppSession session)
    {
        _session=session;
        Title="MPP Servers";
        MppWindowTheme.Apply(this);
        // Taller than the theme default to fit the list and the custom-server form.
        Height=640;MinHeight=500;
        _servers.ItemTemplate=new FuncDataTemplate<MppServer>((server,_)=>CreateServerEntry(server));
        _servers.ItemsSource=_serverItems;
        // Preselecting the first server means the details pane is filled from the start.
        _servers.SelectedIndex=0;
        _servers.SelectionChanged+=(_,_)=>Refresh();
        AutomationProperties.SetName(_customEndpoint,"Custom server URI");
        _customEndpoint.TextChanged+=(_,_)=>
        {
            // A message stays while the text it refers to is unchanged and disappears after the
            // user edits.
            if(_customEndpoint.Text!=_customMessageInput)_customMessage.IsVisible=false;
            Refresh();
        };
        _customEndpoint.KeyDown+=(_,e)=>
        {
            // Enter only acts when the button is enabled, so it follows the same idle and
            // non-empty rules.
            if(e.Key==Key.Enter&&_addServer.IsEnabled)
            {
                AddServer();
                e.Handled=true;
            }
        };
        _addServer.Click+=(_,_)=>AddServer();
        Grid.SetColumn(_addServer,1);
        var custom=new Grid
        {
            ColumnDefinitions=new("*,Auto"),
            ColumnSpacing=8,
            Children={_customEndpoint,_addServer}
        };
        var customEntry=new StackPanel
        {
            Spacing=7,
            Children={
                MppWindowTheme.Text("Custom server URI (ws:// or wss://)"),
                custom,
                _customMessage
            }
        };
        _customMessage.IsVisible=false;
        var details=new ScrollViewer
        {
            Content=_details,MaxHeight=110,
            HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        var close=new Button
        {
            Content="Close"
        };
        close.Click+=(_,_)=>Close();
        var buttons=new StackPanel
        {
            Orientation=Orientation.Horizontal,
            Spacing=10,
            Children={close}
        };
        // The server list takes the one star row; the other rows size to their content.
        Grid.SetRow(_servers,1);
        Grid.SetRow(customEntry,2);
        Grid.SetRow(details,3);
        Grid.SetRow(_status,4);
        Grid.SetRow(buttons,5);
        var content=new Grid
        {
            Margin=new(20),
            RowDefinitions=new("Auto,*,Auto,Auto,Auto,Auto"),
            RowSpacing=12,
            Children={
                new TextBlock
                {
                    Text="MPP Servers",FontSize=23,FontWeight=FontWeight.SemiBold
                },
                _servers,
                customEntry,
                details,
                _status,
                buttons
            }
        };
        Content=content;
        _session.Changed+=SessionChanged;
        // Unsubscribing stops the session from holding the closed window; _closed stops posted
        // refreshes and failure dialogs from touching it.
        Closed+=(_,_)=>{_closed=true;_session.Changed-=SessionChanged;};
        Refresh();
    }

    private Control? CreateServerEntry(MppServer server)
    {
        // A null item yields no control.
        if(server is null)return null;
        var status=MppWindowTheme.Text("Disconnected");
        var connect=new Button{Content="Join Server"};
        var disconnect=new Button{Content="Disconnect",IsVisible=false};
        connect.Click+=async(_,_)=>
        {
            // Selects this server first because ConnectAsync connects to the selected item.
            _servers.SelectedItem=server;
            await ConnectAsync();
        };
        // Refresh shows this button only on the current server's entry and labels it "Cancel
        // connection" while busy.
        disconnect.Click+=async(_,_)=>await _session.DisconnectAsync();
        _entries[server]=(status,connect,disconnect);
        // Name and host so stacked entries read as separate servers.
        var entry=new StackPanel
        {
            Spacing=5,
            Margin=new(3,5),
            Children={
                new TextBlock
                {
                    Text=server.Name,
                    FontWeight=FontWeight.SemiBold,
                    FontSize=16
                },
                MppWindowTheme.Text(server.Website.Host),
                status,
                new StackPanel
                {
                    Orientation=Orientation.Horizontal,
                    Spacing=8,
                    Children={connect,disconnect}
                }
            }
        };
        // Brings the new item's status and buttons in line with the session immediately instead of
        // leaving the defaults above.
        Refresh();
        return entry;
    }

    private void AddServer()
    {
        // Adding is refused during a connection attempt, matching the rule that disables the
        // button.
        if(_connecting||_session.Busy)return;
        if(!MppServerCatalog.TryCreateCustom(
            _customEndpoint.Text,out var server,out var error))
        {
            ShowCustomMessage(error,true);
            return;
        }
        // A duplicate is an existing entry with an equal endpoint Uri; names are not compared.
        var duplicate=_serverItems.FirstOrDefault(x=>x.Endpoint==server!.Endpoint);
        if(duplicate is not null)
        {
            // Guide the user to the existing entry instead of silently
            // appending an identical catalog row.
            _servers.SelectedItem=duplicate;
            _servers.ScrollIntoView(duplicate);
            ShowCustomMessage("This server is already listed.");
            return;
        }
        if(_serverItems.Count>=MppServerCatalog.MaximumServers)
        {
            ShowCustomMessage(
                $"The server list is full ({MppServerCatalog.MaximumServers} servers).",true);
            return;
        }
        try
        {
            // The list is saved with the new server before the collection changes, so a failed
            // save leaves the visible list as it was.
            MppServerCatalog.SaveCustomServers(_serverItems.Append(server!));
        }
        catch(Exception ex) when(ex is IOException or InvalidDataException
            or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            ShowCustomMessage("Could not save server: "+ex.Message,true);
            return;
        }
        _serverItems.Add(server!);
        _servers.SelectedItem=server;
        _servers.ScrollIntoView(server!);
        // ShowCustomMessage then records the empty text, so the success message stays until the
        // user types again.
        _customEndpoint.Text="";
        ShowCustomMessage("Server saved. Choose Join Server to connect.");
    }

    private void ShowCustomMessage(string text,bool error=false)
    {
        _customMessageInput=_customEndpoint.Text;
        _customMessage.Text=text;
        _customMessage.Foreground=error?Brushes.LightCoral:Brushes.LightGray;
        _customMessage.IsVisible=true;
    }

    private void SessionChanged()
    {
        // Absorb the connection's high update rate; only display the newest state.
        if(Interlocked.Exchange(ref _refreshPending,1)!=0)return;
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _refreshPending,0);
            if(!_closed)Refresh();
        });
    }

    private void Refresh()
    {
        // The button needs an idle session and non-blank text; actual validation happens in
        // AddServer.
        _addServer.IsEnabled=!_connecting&&!_session.Busy&&
            !string.IsNullOrWhiteSpace(_customEndpoint.Text);
        foreach(var (server,ui) in _entries)
        {
            var isCurrent=_session.Server==server;
            ui.Status.Text=isCurrent?_session.Status+(_session.CurrentRoom is null?"":" — "+_session.CurrentRoom):"Disconnected";
            // Joining is disabled while connecting or busy; for the current server it is disabled
            // only once connected.
            ui.Connect.IsEnabled=!_connecting&&!_session.Busy&&(!isCurrent||!_session.Connected);
            // Disconnect appears only on the current server's entry, while a connection is in
            // progress or established.
            ui.Disconnect.IsVisible=isCurrent&&(_session.Busy||_session.Connected);
            ui.Disconnect.Content=_session.Busy?"Cancel connection":"Disconnect";
        }
        if(_servers.SelectedItem is MppServer selected)
        {
            // Website, a description for the default server only, the WebSocket address reduced to
            // scheme, host, port and path, and the default room.
            _details.Text=
                $"{selected.Website}\n"+
                (selected==MppServer.Default?"Multiplayer Piano — Online multiplayer piano\n":"")+
                "WebSocket: "+selected.Endpoint.GetComponents(
                    UriComponents.Scheme|UriComponents.Host|UriComponents.Port|UriComponents.Path,
                    UriFormat.UriEscaped)+"\n"+
                "MPP-compatible WebSocket • Default room: "+selected.DefaultRoom;
            var isCurrent=_session.Server==selected;
            // The status line follows the selection, so selecting another server shows
            // "Disconnected" even while the session is connected elsewhere.
            _status.Text=isCurrent?_session.Status+(_session.CurrentRoom is null?"":" — Room: "+_session.CurrentRoom):"Disconnected";
        }
    }

    private async Task ConnectAsync()
    {
        // Re-entry during an attempt is ignored, as is a call with nothing selected.
        if(_connecting||_servers.SelectedItem is not MppServer selected)return;
        _connecting=true;
        Refresh();
        // Set after Refresh, which would otherwise overwrite it; the next session update replaces
        // this text.
        _status.Text="Connecting...";
        try{await _session.ConnectAsync(selected);}
        catch(OperationCanceledException){}
        catch(Exception ex)
        {
            // The server or network can disappear after this window closes.
            if(!_closed)await MidiXDialogWindow.ShowAsync(this,"MPP connection failed",ex.Message);
        }
        finally{_connecting=false;if(!_closed)Refresh();}
    }
}
