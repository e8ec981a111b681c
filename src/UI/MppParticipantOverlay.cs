/*
 * Draws a coloured chip with each live participant's name over the view, placed left to right and
 * wrapped into rows. A 16 ms timer copies the participants from the note source and keeps one
 * cached NameTag per participant id. A tag's text and brush are rebuilt only when the name or
 * colour changes. Tags missed in the current pass are dropped by comparing a generation counter.
 * Tick computes positions and content height, and Render only reads the tags, lifting each chip
 * briefly after that participant's latest note. The timer runs only while the control is attached
 * to the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.MPP;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TORLARIA.Core.MidiX.UI;

internal sealed class MppParticipantOverlay:Control
{
    private readonly MppLiveNoteSource _source;
    /// <summary>
    /// Reused buffer that CopyParticipants fills each tick, so a visible frame allocates no new
    /// list.
    /// </summary>
    private readonly List<MppParticipantView> _snapshot=new(512);
    private readonly Dictionary<string,NameTag> _tags=new(StringComparer.Ordinal);
    private readonly List<string> _removed=new();
    private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromMilliseconds(16)};
    /// <summary>
    /// Bumped once per visible tick; any tag whose Seen differs after the loop belongs to a
    /// participant who is gone.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Whether the previous tick showed names; it gates the one-time clear on hide and whether new
    /// notes may pop.
    /// </summary>
    private bool _wasVisible;
    /// <summary>
    /// Height reported to layout; a measure pass is requested only when it changes.
    /// </summary>
    private double _contentHeight;

    internal MppParticipantOverlay(MppLiveNoteSource source)
    {
        _source=source;
        // Pointer input passes through to the controls beneath the overlay.
        IsHitTestVisible=false;
        ClipToBounds=true;
        _timer.Tick+=(_,_)=>Tick();
        AttachedToVisualTree+=(_,_)=>_timer.Start();
        DetachedFromVisualTree+=(_,_)=>
        {
            _timer.Stop();
            // Dropping the cache on detach makes a reattached overlay rebuild every chip from
            // current data.
            _tags.Clear();
        };
    }

    private void Tick()
    {
        if(!_source.ShowParticipantNames)
        {
            // Keep the timer cheap while the option is off; hiding clears stale
            // names without copying the participant snapshot every frame.
            if(_wasVisible)
            {
                _tags.Clear();
                _contentHeight=0;
                InvalidateMeasure();
                InvalidateVisual();
            }
            _wasVisible=false;
            return;
        }
        _source.CopyParticipants(_snapshot);
        var width=Bounds.Width;
        const double left=12,gap=7,rowHeight=33;
        const double top=16; // Room for the pop above the chip.
        double x=left,y=top;
        _generation++;
        foreach(var participant in _snapshot)
        {
            if(!_tags.TryGetValue(participant.Id,out var tag))_tags.Add(participant.Id,tag=new());
            // Packs the colour as 0xRRGGBB, e.g. (255,128,0) becomes 0xFF8000, so a colour change
            // is one integer comparison.
            var rgb=(uint)participant.Colour.R<<16|(uint)participant.Colour.G<<8|participant.Colour.B;
            var name=participant.Name.Length==0?"Anonymous":participant.Name;
            // Text and brush are rebuilt only for a new tag or a changed name or colour; size and
            // position are recomputed every tick.
            if(tag.Text is null||tag.Name!=name||tag.Rgb!=rgb)
            {
                tag.Name=name;
                tag.Rgb=rgb;
                var sanitized=MppProtocol.SafeText(name,4096);
                // C# strings are UTF-16, so cap the chip by rendered characters
                // rather than code units. Emoji and ZWJ sequences remain whole.
                var graphemes=StringInfo.ParseCombiningCharacters(sanitized);
                // ParseCombiningCharacters gives the start index of each text element, so
                // graphemes[32] is where the 33rd begins and the slice keeps exactly 32.
                if(graphemes.Length>32)
                {
                    sanitized=sanitized[..graphemes[32]]+"…";
                }
                // Rec. 709 luminance on 0–255 channels picks the text colour: yellow (255,255,0)
                // gives about 236.6, so black text; pure blue gives about 18.4, so white.
                var lum=0.2126*participant.Colour.R+0.7152*participant.Colour.G+0.0722*participant.Colour.B;
                tag.Background=new SolidColorBrush(Color.FromRgb(participant.Colour.R,participant.Colour.G,participant.Colour.B));
                tag.Text=new(
                sanitized,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),13,lum>155?Brushes.Black:Brushes.White)
                {
                    MaxTextWidth=230,MaxLineCount=1,
                    Trimming=TextTrimming.CharacterEllipsis
                };
            }
            // Text width plus 18 of padding, at least 28 and at most the row width inside both
            // margins; e.g. 100-wide text in a 400-wide overlay gives 118.
            tag.Width=Math.Min(Math.Max(28,tag.Text.Width+18),Math.Max(28,width-left*2));
            // A chip that would cross the right margin starts a new row, unless it is already
            // first in its row, so an overwide chip sits alone instead of leaving an empty row.
            if(x+tag.Width>width-left&&x>left)
            {
                x=left;
                y+=rowHeight;
            }
            tag.X=x;tag.Y=y;tag.Seen=_generation;
            // Chips only pop for notes seen while the names were already shown.
            tag.LastAttack=_wasVisible?participant.LastNoteUs:-1;
            x+=tag.Width+gap;
        }
        _removed.Clear();
        // Ids are collected before removal because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach(var pair in _tags)if(pair.Value.Seen!=_generation)_removed.Add(pair.Key);
        foreach(var id in _removed)_tags.Remove(id);
        // Bottom of the last row less 4; with two rows y is 49, so the height is 78. With no chips
        // the overlay collapses to 0.
        var height=_tags.Count>0?y+rowHeight-4:0;
        if(height!=_contentHeight)
        {
            _contentHeight=height;
            InvalidateMeasure();
        }
        _wasVisible=true;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
        =>new(double.IsFinite(availableSize.Width)?availableSize.Width:640,_contentHeight);

    public override void Render(DrawingContext context)
    {
        if(!_source.ShowParticipantNames)return;
        var now=_source.ElapsedUs;
        foreach(var tag in _tags.Values)
        {
            // A subtle 280 ms decelerating pop when the player starts playing.
            var age=(now-tag.LastAttack)/280000.0;
            // Quadratic ease-out from 11 pixels: 140 ms in, age 0.5 gives 2.75. A tag with
            // LastAttack -1, or outside the window, stays put.
            var pop=(tag.LastAttack>=0&&age>=0&&age<1)?11*(1-age)*(1-age):0;
            var r=new Rect(tag.X,tag.Y-pop,tag.Width,25);
            // The clip keeps text that overruns the width-capped chip from drawing outside its
            // rounded box.
            using var clip=context.PushClip(r);
            context.DrawRectangle(tag.Background,null,r,5,5);
            context.DrawText(tag.Text,new(r.X+9,r.Y+3));
        }
    }

    private sealed class NameTag
    {
        internal string Name="";
        internal uint Rgb;
        internal IBrush Background=Brushes.Purple;
        internal FormattedText? Text;
        internal double X,Y,Width;
        internal int Seen;
        /// <summary>Microsecond time of the player's latest attack, or -1.</summary>
        internal long LastAttack=-1;
    }
}
