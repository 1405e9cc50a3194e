/*
 * Call data: CallParticipant holds one member's state in a room, LiveKitTokenResponse carries the
 * token and server address the chat API returns, and LiveKitConnectResult with its participant
 * list is what the interop script's connect answers.
 */
namespace Zalbero.Shared.Models;

public enum StreamType
{
    Screen
}

public class CallParticipant
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public bool IsMuted { get; set; }
    public bool IsSpeaking { get; set; }
    public bool IsVideoEnabled { get; set; }
    public bool IsScreenSharing { get; set; }
    public DateTime JoinedAt { get; set; }
}

public class LiveKitTokenResponse
{
    public string Token { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// What the interop script's connect returns.
/// </summary>
public class LiveKitConnectResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<LiveKitParticipantInfo> Participants { get; set; } = new();
}

public class LiveKitParticipantInfo
{
    public string Identity { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsMuted { get; set; }
}
