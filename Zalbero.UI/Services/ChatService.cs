/*
 * Receives live chat events over a server-sent-event stream and sends chat actions to a chat API
 * as JSON HTTP calls. ConnectAsync opens the stream on a second HttpClient, hands the response to
 * a background reader, then waits until that reader sees a "Connected" event, whose id is later
 * sent in join and leave requests. The reader parses "event:" and "data:" lines, deserializes each
 * payload and raises the matching C# event. A closed stream or a failure leads to
 * HandleReconnectAsync, which retries ConnectAsync with growing delays. One
 * CancellationTokenSource is shared by the reader, pending reconnects and outgoing requests, and
 * DisconnectAsync cancels it after leaving the current channel.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Zalbero.Shared.Models;
using Microsoft.Extensions.Logging;
using Zalbero.Shared.Interfaces;


namespace Zalbero.UI.Services;

public class ChatService : IChatService, IAsyncDisposable
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ChatService>? _logger;
    private readonly string _sseUrl;
    private readonly string _apiUrl;
    /// <summary>
    /// Random per-instance id, sent as ConnectionId in join and leave requests until a "Connected"
    /// event has filled _connectionId.
    /// </summary>
    private readonly string _clientId = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Client owned by this class and used only for the stream; it is recreated on every
    /// ConnectAsync and disposed on disconnect, while the injected _httpClient is never disposed
    /// here.
    /// </summary>
    private HttpClient? _sseClient;
    /// <summary>
    /// Replaced on each ConnectAsync; cancelling it ends the stream reader, makes a pending
    /// reconnect give up after its delay, and aborts in-flight API calls that were passed its
    /// token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _connectionId;
    private string? _currentChannelId;
    private bool _isConnected;
    private string? _username;
    
    /// <summary>
    /// Number of failed attempts since the last stream that opened with a success status;
    /// ConnectAsync resets it to zero at that point.
    /// </summary>
    private int _reconnectAttempts;
    private const int MaxReconnectAttempts = 5;
    private const int BaseReconnectDelaySeconds = 3;
    private const int MaxReconnectDelaySeconds = 60;
    /// <summary>
    /// Completed by the reader when "Connected" arrives, or faulted by it on a stream error;
    /// ConnectAsync awaits it to know the handshake finished.
    /// </summary>
    private TaskCompletionSource<string>? _connectionTcs;

    /// <summary>
    /// Handlers run on the background reader's thread-pool thread, not on the caller's context, and
    /// one that throws ends the reader.
    /// </summary>
    public event Action<ChatMessage>? OnMessageReceived;
    public event Action<ChatMessage>? OnMessageUpdated;
    public event Action<ChatMessage>? OnMessageDeleted;
    public event Action<string>? OnConnectionEstablished;
    public event Action<string>? OnUserJoined;
    public event Action<string>? OnUserLeft;

    public ChatService(HttpClient httpClient, ILogger<ChatService>? logger = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        // Both paths are relative, so they resolve against the injected client's BaseAddress,
        // which the stream client copies.
        _sseUrl = "/api/Sse/stream";
        _apiUrl = "/api/Chat";
    }

    public async Task ConnectAsync()
    {
        // A repeated call while the stream is live and confirmed does nothing; JoinChannelAsync
        // clears _isConnected first to force a new stream.
        if (_isConnected && !string.IsNullOrEmpty(_connectionId))
            return;

        // A reconnect replaces the previous connection, so its stream reader is stopped and its
        // client released; otherwise both streams would deliver every event.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // A fresh completion source per attempt, so a result left over from an earlier stream
        // cannot satisfy this attempt's wait.
        _connectionTcs = new TaskCompletionSource<string>();

        _sseClient?.Dispose();
        _sseClient = new HttpClient
        {
            BaseAddress = _httpClient.BaseAddress,
            Timeout = TimeSpan.FromMinutes(30)
        };
        // Copies the shared client's default headers so the stream request carries the same
        // headers as the API calls.
        foreach (var header in _httpClient.DefaultRequestHeaders)
        {
            _sseClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        }

        try
        {
            // With a channel set, the stream is opened for that channel, e.g.
            // "/api/Sse/stream?channelId=abc"; without one the bare path is used.
            var url = string.IsNullOrEmpty(_currentChannelId) 
                ? _sseUrl 
                : $"{_sseUrl}?channelId={_currentChannelId}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));

            // ResponseHeadersRead makes SendAsync return once headers arrive instead of buffering
            // a body that never ends.
            var response = await _sseClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            response.EnsureSuccessStatusCode();

            // Marked connected on a success status, before the "Connected" event; a failed wait
            // below clears the flag again.
            _isConnected = true;
            _reconnectAttempts = 0;

            // The reader must be running before the wait, because only it completes
            // _connectionTcs. If no confirmation comes within 10 seconds, WaitAsync throws
            // TimeoutException, which the general catch turns into a reconnect.
            _ = Task.Run(() => ProcessStreamAsync(response, _cts.Token), _cts.Token);

            // Wait for connection confirmation or timeout
            await _connectionTcs.Task.WaitAsync(TimeSpan.FromSeconds(10), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from DisconnectAsync or a newer ConnectAsync, so no reconnect is
            // scheduled here.
            _logger?.LogDebug("SSE connection cancelled");
            _isConnected = false;
        }
        catch (Exception ex)
        {
            // Reached on a non-success status, a network failure, the 10-second timeout, or an
            // error the reader put into _connectionTcs.
            _logger?.LogError(ex, "SSE connection error");
            _isConnected = false;
            _connectionTcs?.TrySetException(ex);
            await HandleReconnectAsync();
        }
    }

    private async Task HandleReconnectAsync()
    {
        // After five failed attempts in a row, retrying stops until a caller invokes ConnectAsync
        // again.
        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            _logger?.LogError("Max reconnection attempts ({MaxAttempts}) reached. Giving up.", MaxReconnectAttempts);
            return;
        }

        // Exponential backoff with jitter
        var baseDelay = Math.Min(BaseReconnectDelaySeconds * Math.Pow(2, _reconnectAttempts), MaxReconnectDelaySeconds);
        // NextDouble lies in [0,1), so the factor lies in (−1,1]. At attempt count 2 the base is 3
        // × 2² = 12 s and the delay falls between 9.6 and 14.4 s. The five bases are 3, 6, 12, 24
        // and 48 s, so the 60 s cap is not reached with the current limit.
        var jitter = baseDelay * 0.2 * (1 - 2 * Random.Shared.NextDouble()); // ±20%
        var delay = baseDelay + jitter;
        
        // Counted before waiting. If the ConnectAsync below fails, it calls back here with the
        // higher count, so failures chain until the limit.
        _reconnectAttempts++;

        _logger?.LogWarning("Attempting to reconnect in {DelaySeconds:F1} seconds (attempt {Attempt}/{MaxAttempts})", 
            delay, _reconnectAttempts, MaxReconnectAttempts);

        // The delay does not observe the token, so a disconnect during the wait is only noticed by
        // the check after it.
        await Task.Delay(TimeSpan.FromSeconds(delay));
        
        if (_cts != null && !_cts.Token.IsCancellationRequested)
        {
            try
            {
                await ConnectAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Reconnection attempt {Attempt} failed", _reconnectAttempts);
            }
        }
    }

    private async Task ProcessStreamAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Disposing the reader and stream here closes the response body when the loop ends for
            // any reason.
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(stream);

            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                // A null line means the server closed the stream. It is lost as on an error, so a
                // reconnect starts.
                if (line == null)
                {
                    _isConnected = false;
                    await HandleReconnectAsync();
                    break;
                }
                // Blank lines only separate SSE events and carry no data.
                if (string.IsNullOrEmpty(line))
                    continue;

                // The payload is expected on the very next line; if that line is not "data: ",
                // both lines are dropped.
                if (line.StartsWith("event: "))
                {
                    var eventType = line[7..];

                    var dataLine = await reader.ReadLineAsync(cancellationToken);
                    if (dataLine?.StartsWith("data: ") == true)
                    {
                        var data = dataLine[6..];
                        await ProcessSseEventAsync(eventType, data);
                    }
                }
                else if (line.StartsWith("data: "))
                {
                    // A bare data line is treated as type "message", which the switch handles in
                    // its default branch, so it is only logged.
                    var data = line[6..];
                    await ProcessSseEventAsync("message", data);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug("SSE stream processing cancelled");
        }
        catch (HttpRequestException ex)
        {
            // A network failure mid-stream does not fault _connectionTcs, so a ConnectAsync still
            // waiting on it only ends at its 10-second timeout.
            _logger?.LogError(ex, "SSE stream HTTP error");
            _isConnected = false;
            await HandleReconnectAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SSE stream processing error");
            _isConnected = false;
            // Before "Connected", the ConnectAsync still waiting gets the error and reconnects, so
            // this reader starts no second reconnect.
            if (_connectionTcs?.TrySetException(ex) != true)
                await HandleReconnectAsync();
        }
    }

    /// <summary>
    /// Only JsonException is caught here; an exception thrown by an event handler reaches the
    /// reader's general catch and ends the stream.
    /// </summary>
    private async Task ProcessSseEventAsync(string eventType, string data)
    {
        try
        {
            switch (eventType)
            {
                case "Connected":
                    // The id assigned by the server replaces the _clientId fallback in later join
                    // and leave requests.
                    var connectionData = JsonSerializer.Deserialize<ConnectionData>(data);
                    if (connectionData != null)
                    {
                        _connectionId = connectionData.ConnectionId;
                        _logger?.LogInformation("SSE connected with real ID: {ConnectionId}", _connectionId);
                        // подтверждение подключения  
                        _connectionTcs?.TrySetResult(_connectionId);
                        OnConnectionEstablished?.Invoke(_connectionId);
                    }
                    break;

                case "ReceiveMessage":
                    var message = JsonSerializer.Deserialize<ChatMessage>(data);
                    if (message != null)
                    {
                        _logger?.LogDebug("Message received: {MessageId} from {Username}", message.Id, message.Username);
                        OnMessageReceived?.Invoke(message);
                    }
                    break;

                case "MessageEdited":
                    var editData = JsonSerializer.Deserialize<EditData>(data);
                    if (editData != null)
                    {
                        // Only Id, Content and IsEdited are set, so subscribers must find their
                        // existing message by Id and merge these fields.
                        OnMessageUpdated?.Invoke(new ChatMessage 
                        { 
                            Id = editData.MessageId, 
                            Content = editData.NewContent,
                            IsEdited = true
                        });
                    }
                    break;

                case "MessageDeleted":
                    var deleteData = JsonSerializer.Deserialize<DeleteData>(data);
                    if (deleteData != null)
                    {
                        // Carries only the Id; other fields keep their defaults.
                        OnMessageDeleted?.Invoke(new ChatMessage { Id = deleteData.MessageId });
                    }
                    break;

                case "UserJoined":
                    var joinData = JsonSerializer.Deserialize<JoinLeaveData>(data);
                    if (joinData != null)
                        OnUserJoined?.Invoke(joinData.ConnectionId);
                    break;

                case "UserLeft":
                    var leaveData = JsonSerializer.Deserialize<JoinLeaveData>(data);
                    if (leaveData != null)
                        OnUserLeft?.Invoke(leaveData.ConnectionId);
                    break;

                default:
                    _logger?.LogDebug("Unknown SSE event type: {EventType}", eventType);
                    break;
            }
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "Error parsing SSE event {EventType}: {Data}", eventType, data);
        }
    }

    /// <summary>
    /// Only records the channel; it affects the stream URL at the next ConnectAsync and is not sent
    /// to the server.
    /// </summary>
    public void SetCurrentChannel(string? channelId)
    {
        if (string.IsNullOrEmpty(channelId))
            throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));
        
        _currentChannelId = channelId; 
        _logger?.LogDebug("Current channel set to: {ChannelId}", channelId);
    }

    public async Task DisconnectAsync()
    {
        // Leaving first, while the token is still live, lets the server drop this connection from
        // the channel; a failure is only logged so teardown still runs.
        if (_currentChannelId != null)
        {
            try
            {
                await LeaveChannelAsync(_currentChannelId);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error leaving channel during disconnect");
            }
        }

        // Cancelling stops the stream reader and any pending reconnect. It comes after the leave,
        // which is sent with this token.
        _cts?.Cancel();

        _sseClient?.Dispose();
        _sseClient = null;
        _isConnected = false;
        // Clearing the id makes later join or leave calls fall back to _clientId until a new
        // "Connected" event arrives.
        _connectionId = null;
    }

    public async Task JoinChannelAsync(string channelId)
    {
        if (string.IsNullOrEmpty(channelId))
            throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));

        // Set before the POST so that the reconnect below opens the stream for this channel.
        _currentChannelId = channelId;

        var request = new JoinChannelRequest
        {
            ConnectionId = _connectionId ?? _clientId,
            ChannelId = channelId
        };

        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");

        // Uses the shared token, so a pending join is aborted by DisconnectAsync; with no
        // connection yet, the call cannot be cancelled.
        var response = await _httpClient.PostAsync($"{_apiUrl}/join/{channelId}", content, _cts?.Token ?? CancellationToken.None);
        response.EnsureSuccessStatusCode();
        
        // If connected, reconnect to switch channel
        if (_isConnected)
        {
            // The stream URL is bound to the channel when the connection is made, so changing
            // channels requires reopening the connection. ConnectAsync drops the old one; a
            // DisconnectAsync here would leave the channel just joined.
            _isConnected = false;
            await ConnectAsync();
        }
    }

    public async Task LeaveChannelAsync(string channelId)
    {
        if (string.IsNullOrEmpty(channelId))
            throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));

        var request = new LeaveChannelRequest
        {
            ConnectionId = _connectionId ?? _clientId,
            ChannelId = channelId
        };

        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");

        try
        {
            var response = await _httpClient.PostAsync($"{_apiUrl}/leave/{channelId}", content, _cts?.Token ?? CancellationToken.None);
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "Error leaving channel {ChannelId}", channelId);
            throw;
        }
        
        // Cleared only if this was the current channel; leaving some other channel keeps the
        // current one.
        if (_currentChannelId == channelId)
            _currentChannelId = null;
    }

    public void SetUsername(string username)
    {
        if (string.IsNullOrEmpty(username))
            throw new ArgumentException("Username cannot be null or empty", nameof(username));
        
        _username = username;
        _logger?.LogDebug("Username set to: {Username}", username);
    }

    public async Task SendMessageAsync(string? channelId, string content, string? id = null)
    {
        if (string.IsNullOrEmpty(channelId))
            throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));
        if (string.IsNullOrEmpty(content))
            throw new ArgumentException("Content cannot be null or empty", nameof(content));
    
        // Username is null until SetUsername has been called, and a null Id is sent as it is.
        var request = new SendMessageRequest 
        { 
            Id = id,
            ChannelId = channelId, 
            Content = content,
            Username = _username
        };

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync($"{_apiUrl}/send", jsonContent, _cts?.Token ?? CancellationToken.None);
        response.EnsureSuccessStatusCode();
    }
    
    public async Task EditMessageAsync(string messageId, string newContent)
    {
        if (string.IsNullOrEmpty(messageId))
            throw new ArgumentException("Message ID cannot be null or empty", nameof(messageId));
        if (string.IsNullOrEmpty(newContent))
            throw new ArgumentException("New content cannot be null or empty", nameof(newContent));
        
        // Only the new text goes in the body; the message id travels in the URL path.
        var request = new EditMessageRequest { NewContent = newContent };
        
        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json");
        
        var response = await _httpClient.PutAsync($"{_apiUrl}/edit/{messageId}", content, _cts?.Token ?? CancellationToken.None);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteMessageAsync(string messageId)
    {
        if (string.IsNullOrEmpty(messageId))
            throw new ArgumentException("Message ID cannot be null or empty", nameof(messageId));
        
        var response = await _httpClient.DeleteAsync($"{_apiUrl}/delete/{messageId}", _cts?.Token ?? CancellationToken.None);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// As an async iterator, the argument check runs on the first MoveNextAsync, not at the call.
    /// The whole list is downloaded and deserialized before the first item is yielded.
    /// </summary>
    public async IAsyncEnumerable<ChatMessage> GetMessagesAsync(string channelId)
    {
        if (string.IsNullOrEmpty(channelId))
            throw new ArgumentException("Channel ID cannot be null or empty", nameof(channelId));
        
        // No cancellation token is passed, so this request is not aborted by DisconnectAsync.
        var response = await _httpClient.GetAsync($"{_apiUrl}/channel/{channelId}");
        response.EnsureSuccessStatusCode();

        var messages = await response.Content.ReadFromJsonAsync<List<ChatMessage>>();
        
        if (messages != null)
        {
            foreach (var message in messages)
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Disconnect errors are logged rather than thrown, so disposal always reaches the finally
    /// block that releases the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await DisconnectAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error during disposal");
        }
        finally
        {
            _cts?.Dispose();
        }
    }
    
}
