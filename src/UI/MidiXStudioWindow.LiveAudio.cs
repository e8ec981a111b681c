/*
 * Switches the live audio output used by the MPP Live preview. It rejects overlapping operations
 * and unsupported modes, stops any running preview, reconfigures the engine's audio, stores a copy
 * of the settings, and restarts the preview if one was running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TORLARIA.Core.MidiX.Audio;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;

namespace TORLARIA.Core.MidiX.UI;

public partial class MidiXStudioWindow : Window
{
    private async Task ApplyLiveAudioSettingsAsync(MidiAudioSettings settings)
    {
        // Throws instead of queueing, so a conflicting request fails at once.
        if (_updatingAudioSettings || _startingPreview || _windowClosing)
        {
            throw new InvalidOperationException("Wait for the current audio operation to finish.");
        }

        if (settings.Mode is not
            (MidiAudioMode.Kdmapi or MidiAudioMode.Silent or MidiAudioMode.SystemMidi))
        {
            throw new InvalidOperationException("MPP Live supports Silent, KDMAPI or System MIDI Output.");
        }

        _updatingAudioSettings = true;
        RefreshLoadedState();
        // Captured before the preview is closed so it can be restarted afterwards.
        var restart = _livePreview;

        try
        {
            CloseLivePreview();

            await _fileAudioRelease.WaitAsync(TimeSpan.FromSeconds(15));
            try
            {
                // Live audio is released in the finally block even when configuration throws or
                // times out.
                await _mpp.Engine.ConfigureAudioAsync(settings)
                    .WaitAsync(TimeSpan.FromSeconds(15));
            }
            finally
            {
                _mpp.Engine.ReleaseLiveAudio();
            }

            if (!_mpp.Connected)
            {
                throw new InvalidOperationException("MPP disconnected while changing output.");
            }

            // Stores a copy, so later changes to the caller's object are not picked up.
            _audioSettings = settings.Clone();
            UpdateAudioOutputStatus();
        }
        finally
        {
            _updatingAudioSettings = false;
            if (!_windowClosing)
            {
                RefreshLoadedState();
            }
        }

        // Reached only on success, because any exception above skips the restart.
        if (restart)
        {
            await StartLivePreviewAsync();
        }
    }
}
