/*
 * Connects .NET to a browser-side LiveKit script. Joining posts to a token endpoint, registers
 * this object with the script, connects, and seeds a local participant list from the connect
 * result. The script then calls the JSInvokable handlers as participants join, leave, mute, speak
 * or the room drops; each handler updates that one shared list and raises events. The toggle
 * methods store whatever state the script returns. Disposal disconnects and releases the .NET
 * reference.
 */
using System.Net.Http.Json;
using Zalbero.Shared.Interfaces;
using Zalbero.Shared.Models;
using Microsoft.JSInterop;

namespace Zalbero.UI.Services;

public class CallService : ICallService, IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private readonly HttpClient _httpClient;
    private DotNetObjectReference<CallService>? _dotNetRef;
    /// <summary>
    /// Changed both by join and leave and by script callbacks; every handler finds entries by
    /// matching UserId.
    /// </summary>
    private readonly List<CallParticipant> _participants = new();
    private bool _isConnected;

    public CallService(IJSRuntime jsRuntime, HttpClient httpClient)
    {
        _jsRuntime = jsRuntime;
        _httpClient = httpClient;
    }

    public DotNetObjectReference<CallService> GetDotNetReference()
    {
        // Created once and reused, so this method and JoinCallAsync give the script the same
        // reference object, which DisposeAsync releases.
        _dotNetRef ??= DotNetObjectReference.Create(this);
        return _dotNetRef;
    }

    public async Task JoinCallAsync(string channelId)
    {
        // Each join sends a freshly generated identity, so joining twice produces two different
        // identities.
        var response = await _httpClient.PostAsJsonAsync("api/LiveKit/token", new
        {
            identity = Guid.NewGuid().ToString(),
            name = "CurrentUser",
            roomName = channelId
        });

        // Throws before any script call, so a failed token request leaves the connection state and
        // participant list untouched.
        if (!response.IsSuccessStatusCode)
            throw new Exception("Failed to get LiveKit token");

        var tokenData = await response.Content.ReadFromJsonAsync<LiveKitTokenResponse>();
        if (tokenData == null || string.IsNullOrEmpty(tokenData.Token))
            throw new Exception("Invalid token response");

        _dotNetRef ??= DotNetObjectReference.Create(this);

        // The callback target is set before connect is invoked.
        await _jsRuntime.InvokeVoidAsync("livekit.setDotNetHelper", _dotNetRef);

        var result = await _jsRuntime.InvokeAsync<LiveKitConnectResult>(
            "livekit.connect", tokenData.Url, tokenData.Token, channelId);

        if (!result.Success)
            throw new Exception($"Failed to connect to LiveKit: {result.Error}");

        _isConnected = true;
        // Clearing before refilling replaces anything left from an earlier call; JoinedAt records
        // the local join time rather than when each participant entered the room.
        _participants.Clear();

        foreach (var p in result.Participants)
        {
            _participants.Add(new CallParticipant
            {
                UserId = p.Identity,
                Username = p.Name,
                IsMuted = p.IsMuted,
                JoinedAt = DateTime.UtcNow
            });
        }

        OnParticipantsChanged?.Invoke();
    }

    public async Task LeaveCallAsync(string channelId)
    {
        await _jsRuntime.InvokeVoidAsync("livekit.disconnect");
        _isConnected = false;
        _participants.Clear();
        // These flags are reset locally without asking the script, unlike the toggles, which take
        // the script's answer.
        IsMuted = false;
        IsVideoEnabled = false;
        IsScreenSharing = false;
        OnParticipantsChanged?.Invoke();
    }

    public async Task ToggleMuteAsync()
    {
        // The returned bool becomes the stored state.
        IsMuted = await _jsRuntime.InvokeAsync<bool>("livekit.toggleMute");
    }

    public async Task ToggleDeafenAsync()
    {
        // The script silences the remote audio and restores it on the next call.
        await _jsRuntime.InvokeVoidAsync("livekit.toggleDeafen");
    }

    public async Task ToggleVideoAsync()
    {
        IsVideoEnabled = await _jsRuntime.InvokeAsync<bool>("livekit.toggleVideo");
    }

    public async Task StartScreenShareAsync(StreamType type)
    {
        // The type argument is not passed to the script; the flag is set straight from its result.
        IsScreenSharing = await _jsRuntime.InvokeAsync<bool>("livekit.startScreenShare");
    }

    public async Task StopScreenShareAsync()
    {
        var stopped = await _jsRuntime.InvokeAsync<bool>("livekit.stopScreenShare");
        // A true result means sharing stopped, so the flag becomes false; a false result leaves it
        // true.
        IsScreenSharing = !stopped;
    }

    public IEnumerable<CallParticipant> GetParticipants(string channelId)
    {
        // channelId is not used; this returns the single list for the current connection, not a
        // copy.
        return _participants.AsEnumerable();
    }

    // LiveKit event handlers called from JS via DotNetObjectReference

    [JSInvokable]
    public void OnParticipantConnected(string identity, string name, bool isMuted)
    {
        var participant = new CallParticipant
        {
            UserId = identity,
            Username = name,
            IsMuted = isMuted,
            JoinedAt = DateTime.UtcNow
        };
        _participants.Add(participant);
        OnParticipantJoined?.Invoke(identity, participant);
        OnParticipantsChanged?.Invoke();
    }

    [JSInvokable]
    public void OnParticipantDisconnected(string identity)
    {
        // An identity with no matching entry is ignored and no event fires.
        var participant = _participants.FirstOrDefault(p => p.UserId == identity);
        if (participant != null)
        {
            _participants.Remove(participant);
            OnParticipantLeft?.Invoke(identity, participant);
            OnParticipantsChanged?.Invoke();
        }
    }

    [JSInvokable]
    public void OnParticipantMuted(string identity, string kind)
    {
        var participant = _participants.FirstOrDefault(p => p.UserId == identity);
        if (participant != null)
        {
            // kind is not checked, so a mute of any kind sets IsMuted.
            participant.IsMuted = true;
            OnParticipantsChanged?.Invoke();
        }
    }

    [JSInvokable]
    public void OnParticipantUnmuted(string identity, string kind)
    {
        var participant = _participants.FirstOrDefault(p => p.UserId == identity);
        if (participant != null)
        {
            participant.IsMuted = false;
            OnParticipantsChanged?.Invoke();
        }
    }

    [JSInvokable]
    public void OnRoomDisconnected()
    {
        // Clears the connection and the list as leaving does, but IsMuted, IsVideoEnabled and
        // IsScreenSharing keep their values.
        _isConnected = false;
        _participants.Clear();
        OnDisconnected?.Invoke();
        OnParticipantsChanged?.Invoke();
    }

    [JSInvokable]
    public void OnActiveSpeakersChanged(string[] identities)
    {
        // Every flag is recomputed: with identities ["a"] and participants a and b, a becomes true
        // and b false; an empty array clears them all.
        foreach (var p in _participants)
            p.IsSpeaking = identities.Contains(p.UserId);
        OnParticipantsChanged?.Invoke();
    }

    public bool IsConnected => _isConnected;

    public event Action<string, CallParticipant>? OnParticipantJoined;
    public event Action<string, CallParticipant>? OnParticipantLeft;
    public event Action? OnParticipantsChanged;
    public event Action? OnDisconnected;
    public bool IsMuted { get; private set; }
    public bool IsVideoEnabled { get; private set; }
    public bool IsScreenSharing { get; private set; }

    public IEnumerable<CallParticipant> Participants => _participants.AsEnumerable();

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Runs even if no call was joined; the two caught exceptions cover a JS runtime that
            // is gone or not ready, so the reference below is still released.
            await _jsRuntime.InvokeVoidAsync("livekit.disconnect");
        }
        catch (JSDisconnectedException)
        {
            // JS runtime already gone, ignore
        }
        catch (InvalidOperationException)
        {
            // JS runtime not initialized or already gone
        }
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
