/*
 * Blazor page at /app that draws a chat client with a hand-built render tree. It shows a username
 * prompt first, then a channel sidebar and a chat area, plus a call panel while a voice call is
 * active. A username comes from the join form or, on first render, from a JS global or local
 * storage. After that the page selects the first text channel and connects the chat service.
 * Messages live in one list shared by the renderer, the chat service's receive event and
 * background load tasks, and every change to that list is made under a lock on the list itself.
 * Sent messages are added at once with a client-made Id and marked confirmed when a message with
 * that Id comes back from the chat service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Zalbero.Shared.Models;
using Zalbero.Shared.Interfaces;
using Zalbero.UI.Services;
using System.Net.Http.Json;

namespace Zalbero.UI.Pages;

/// <summary>
/// Routable at /app. The markup is produced by BuildRenderTree below rather than by Razor, and
/// IDisposable lets the page detach its service event handlers.
/// </summary>
[Route("/app")]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings. The framework assigns [Inject]
    /// properties before OnInitializedAsync runs.
    /// </summary>
    [Inject] private ILocalChatStorage LocalStorage { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IServerService ServerService { get; set; } = null!;
    [Inject] private ICallService CallService { get; set; } = null!;
    [Inject] private IChatService ChatService { get; set; } = null!;

    /// <summary>
    /// Shared by rendering, OnMessageReceived, SendMessage and the background tasks started in
    /// ConnectChatServiceInBackground. Code that changes or enumerates it locks on this list
    /// object.
    /// </summary>
    private List<ChatMessage> messages = new();
    private string newMessage = string.Empty;
    /// <summary>
    /// Name shown in the user panel and stamped on sent messages. Messages whose Username equals it
    /// get the sending or confirmed icon.
    /// </summary>
    private string username = "CurrentUser";
    /// <summary>
    /// Holds what is typed in the prompt, separate from username, so editing the prompt changes
    /// nothing else until JoinServer trims and copies it.
    /// </summary>
    private string usernameInputField = string.Empty;
    private List<CallParticipant> participants = new();
    private Server? selectedServer;
    private Channel? selectedChannel;
    private bool isInCall = false;
    private bool isDeafened = false;
    private bool hasEnteredUsername = false;
    /// <summary>
    /// The injected ICallService cast to its concrete type in OnInitializedAsync. Rendering and
    /// every call handler read mute, video and screen-share state from it.
    /// </summary>
    private Zalbero.UI.Services.CallService callService = null!;
    private bool isCreatingChannel = false;
    private string newChannelName = string.Empty;
    private ChannelType newChannelType = ChannelType.Text;
    private string joinError = string.Empty;
    /// <summary>
    /// Text for the debug strip under the messages. SendMessage and HandleKeyPress overwrite it at
    /// each step.
    /// </summary>
    private string lastAction = string.Empty;
    /// <summary>
    /// True only while JoinServer is between its guard and its UI switch. It disables the join
    /// button and blocks a second concurrent join.
    /// </summary>
    private bool isJoining = false;
    /// <summary>
    /// Shown next to "Joining..." on the button. Every join path shown resets it to 0.
    /// </summary>
    private int joinTimer = 0;

    /// <summary>
    /// Until a username is entered, only the prompt is rendered. Sequence numbers are constants per
    /// call site and stay distinct across the helper methods (prompt 0–47, shell 48–49, sidebar
    /// 50–142, chat 144–195, call panel 196–261), so the diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning early means no sidebar, chat or call panel exists while the prompt is up,
        // whatever isInCall or selectedChannel hold.
        if (!hasEnteredUsername)
        {
            BuildUsernamePrompt(builder);
            return;
        }

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "app-container");
        BuildChannelSidebar(builder);
        BuildChatArea(builder);
        // The call panel is rendered only while isInCall is true. JoinVoiceChannel sets it, and
        // LeaveCall or a failed join clears it.
        if (isInCall)
        {
            BuildCallPanel(builder);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a full-screen overlay with an optional error line, a username input and Join and
    /// Cancel buttons.
    /// </summary>
    private void BuildUsernamePrompt(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "username-modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "username-modal");
        builder.AddMarkupContent(4, "<h2>Welcome to Zalbero</h2>\n");
        builder.AddMarkupContent(5, "<p>Enter your username to join the server</p>");

        // The error div appears only when JoinServer or a failed join has set joinError.
        // CancelJoin and a new join attempt clear it.
        if (!string.IsNullOrEmpty(joinError))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "error-message");
            builder.AddAttribute(8, "style", "color: var(--danger); margin-bottom: 1rem;");
            builder.AddContent(9, joinError);
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "username-form");

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "text");
        builder.AddAttribute(14, "id", "username-input");
        builder.AddAttribute(15, "class", "username-input");
        builder.AddAttribute(16, "placeholder", "Username");
        builder.AddAttribute(17, "autocomplete", "username");
        builder.AddAttribute(18, "autocapitalize", "none");
        builder.AddAttribute(19, "autocorrect", "off");
        // onchange and oninput both write usernameInputField. oninput keeps it current per
        // keystroke, so Enter in HandleUsernameKeyPress sees the full text.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameChanged));
        builder.AddAttribute(21, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleUsernameKeyPress));
        // FormatValue plus the binder on oninput form a two-way binding. SetUpdatesAttributeName
        // tells the renderer that this handler updates "value", so the browser's value and the
        // field stay in step.
        builder.AddAttribute(22, "value", BindConverter.FormatValue(usernameInputField));
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => usernameInputField = value ?? string.Empty, usernameInputField));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "button-group");
        builder.AddAttribute(27, "style", "display: flex; gap: 8px; margin-top: 12px;");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "id", "join-button");
        // While isJoining is true, the button gets the extra "joining" class, a spinner and the
        // timer, and is disabled.
        builder.AddAttribute(31, "class", "btn-primary btn-join " + (isJoining ? "joining" : ""));
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JoinServer));
        builder.AddAttribute(33, "disabled", isJoining);
        builder.AddAttribute(34, "style", "flex: 1;");
        if (isJoining)
        {
            builder.AddMarkupContent(35, "<span class=\"spinner\"></span>\n");
            builder.OpenElement(36, "span");
            builder.AddContent(37, "Joining... ");
            builder.AddContent(38, joinTimer);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(39, "Join Server");
        }
        builder.CloseElement();

        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "id", "cancel-button");
        builder.AddAttribute(44, "class", "btn-secondary");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelJoin));
        builder.AddAttribute(46, "style", "padding: 8px 16px;");
        builder.AddContent(47, "Cancel");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the server header, the optional inline create-channel form, the text and voice
    /// channel lists, and the user panel at the bottom.
    /// </summary>
    private void BuildChannelSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "channel-sidebar");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "channel-header");
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "style", "flex: 1; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
        // Falls back to "Zalbero" as the header when no server is set. The add-channel icon
        // appears only with a server.
        builder.AddContent(56, selectedServer?.Name ?? "Zalbero");
        builder.CloseElement();
        if (selectedServer != null)
        {
            builder.OpenElement(57, "i");
            builder.AddAttribute(58, "class", "bi bi-plus-lg");
            builder.AddAttribute(59, "style", "cursor: pointer; padding: 4px;");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateChannel));
            builder.AddAttribute(61, "title", "Add Channel");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The inline form is shown while isCreatingChannel is true. ShowCreateChannel opens it,
        // and CreateChannel on success or CancelCreateChannel closes it.
        if (isCreatingChannel)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "create-channel-inline");

            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "type", "text");
            builder.AddAttribute(66, "class", "new-channel-input");
            builder.AddAttribute(67, "placeholder", "Channel name");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(newChannelName));
            // Bound on onchange rather than oninput, so newChannelName is updated when the browser
            // fires change for the input, not per keystroke.
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, value => newChannelName = value ?? string.Empty, newChannelName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(71, "select");
            builder.AddAttribute(72, "class", "new-channel-select");
            builder.AddAttribute(73, "value", BindConverter.FormatValue(newChannelType));
            // The options carry ChannelType values. The typed binder converts the selected
            // option's value back into a ChannelType for newChannelType.
            builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder<ChannelType>(this, value => newChannelType = value, newChannelType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(75, "option");
            builder.AddAttribute(76, "value", ChannelType.Text);
            builder.AddContent(77, "Text");
            builder.CloseElement();
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", ChannelType.Voice);
            builder.AddContent(81, "Voice");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "style", "display: flex; gap: 4px; margin-top: 8px;");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn-primary");
            builder.AddAttribute(87, "style", "flex: 1; padding: 4px;");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateChannel));
            builder.AddContent(89, "Create");
            builder.CloseElement();
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "btn-secondary");
            builder.AddAttribute(93, "style", "flex: 1; padding: 4px;");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCreateChannel));
            builder.AddContent(95, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "channel-list");
        builder.AddAttribute(98, "style", "flex: 1; overflow-y: auto;");
        if (selectedServer != null)
        {
            builder.AddMarkupContent(99, "<div style=\"padding: 8px; color: var(--text-secondary); font-size: 0.75rem; text-transform: uppercase; display: flex; justify-content: space-between; align-items: center;\">Text Channels</div>");

            // Each iteration reuses the same sequence numbers. Without @key, rows are matched by
            // position between renders.
            foreach (var channel in selectedServer.Channels.Where(c => c.Type == ChannelType.Text))
            {
                builder.OpenElement(100, "div");
                // A text row is highlighted when its Id matches the selected channel, whether or
                // not a call is active.
                builder.AddAttribute(101, "class", "channel-item " + (selectedChannel?.Id == channel.Id ? "active" : ""));
                // The foreach variable is a new variable each iteration, so each lambda captures
                // its own channel.
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectChannel(channel)));
                builder.AddMarkupContent(103, "<i class=\"bi bi-hash\"></i>\n");
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "style", "flex: 1;");
                builder.AddContent(106, channel.Name);
                builder.CloseElement();
                builder.OpenElement(108, "i");
                builder.AddAttribute(109, "class", "bi bi-x channel-delete-icon");
                // Stopping propagation keeps a click on the delete icon from also reaching the
                // row's handler, which would select or join the channel being deleted.
                builder.AddEventStopPropagationAttribute(110, "onclick", true);
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteChannel(channel)));
                builder.AddAttribute(112, "title", "Delete Channel");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(113, "<div style=\"margin-top: 16px; padding: 8px; color: var(--text-secondary); font-size: 0.75rem; text-transform: uppercase;\">Voice Channels</div>");

            if (selectedServer?.Channels != null)
            {
                foreach (var channel in selectedServer.Channels.Where(c => c.Type == ChannelType.Voice))
                {
                    builder.OpenElement(114, "div");
                    // A voice row is highlighted only while in a call and while it is the selected
                    // channel. Selecting it through JoinVoiceChannel does both.
                    builder.AddAttribute(115, "class", "channel-item " + (isInCall && selectedChannel?.Id == channel.Id ? "active" : ""));
                    // Clicking a voice row joins its call, not just selects it. See
                    // JoinVoiceChannel.
                    builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JoinVoiceChannel(channel)));
                    builder.AddMarkupContent(117, "<i class=\"bi bi-speaker\"></i>\n");
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "style", "flex: 1;");
                    builder.AddContent(120, channel.Name);
                    builder.CloseElement();
                    builder.OpenElement(122, "i");
                    builder.AddAttribute(123, "class", "bi bi-x channel-delete-icon");
                    builder.AddEventStopPropagationAttribute(124, "onclick", true);
                    builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteChannel(channel)));
                    builder.AddAttribute(126, "title", "Delete Channel");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "user-panel");
        builder.AddMarkupContent(130, "<div class=\"user-avatar\"><i class=\"bi bi-person\"></i></div>");
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "user-info");
        builder.OpenElement(133, "div");
        // A blank username displays as "CurrentUser".
        builder.AddContent(134, string.IsNullOrWhiteSpace(username) ? "CurrentUser" : username);
        builder.CloseElement();
        builder.AddMarkupContent(136, "<div class=\"user-status\">● Online</div>");
        builder.CloseElement();
        builder.OpenElement(138, "div");
        builder.OpenElement(139, "i");
        builder.AddAttribute(140, "class", "bi bi-gear");
        builder.AddAttribute(141, "style", "cursor: pointer;");
        // The gear reopens the username prompt via ChangeUsername.
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeUsername));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the selected channel's header, messages, the debug strip and the input row. With no
    /// channel selected, it shows a placeholder.
    /// </summary>
    private void BuildChatArea(RenderTreeBuilder builder)
    {
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "chat-main");
        if (selectedChannel != null)
        {
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "chat-header");
            builder.OpenElement(148, "div");
            builder.AddMarkupContent(149, "<i class=\"bi bi-hash\"></i>\n");
            builder.AddContent(150, selectedChannel.Name);
            builder.CloseElement();
            builder.AddMarkupContent(152, "<div><i class=\"bi bi-bell\" style=\"margin-right: 16px; cursor: pointer;\"></i>\n<i class=\"bi bi-pin\" style=\"margin-right: 16px; cursor: pointer;\"></i>\n<i class=\"bi bi-people\" style=\"cursor: pointer;\"></i></div>");
            builder.CloseElement();

            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "chat-messages");
            List<ChatMessage> snapshot;
            // The list is copied under the lock so background tasks that Clear or Add during a
            // render cannot change it while it is being enumerated.
            lock (messages)
            {
                snapshot = messages.ToList();
            }
            foreach (var message in snapshot)
            {
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "message");
                builder.AddMarkupContent(157, "<div class=\"message-avatar\"></div>");
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "message-content");
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "message-header");
                builder.OpenElement(162, "span");
                builder.AddAttribute(163, "class", "message-username");
                builder.AddContent(164, message.Username);
                builder.CloseElement();
                builder.AddMarkupContent(165, "\n");
                builder.OpenElement(166, "span");
                builder.AddAttribute(167, "class", "message-timestamp");
                // Formats with a 12-hour clock and an AM/PM designator, using the current
                // culture's month abbreviations.
                builder.AddContent(168, message.Timestamp.ToString("MMM dd, yyyy hh:mm tt"));
                builder.CloseElement();
                // The status icon appears only on messages whose Username equals this user's name:
                // a check when confirmed, a clock while still unconfirmed.
                if (message.Username == username)
                {
                    if (message.IsConfirmed)
                    {
                        builder.AddMarkupContent(169, "<i class=\"bi bi-check2-all\" style=\"color: var(--success); font-size: 0.8rem; margin-left: 4px;\" title=\"Confirmed\"></i>");
                    }
                    else
                    {
                        builder.AddMarkupContent(170, "<i class=\"bi bi-clock\" style=\"color: var(--text-secondary); font-size: 0.7rem; margin-left: 4px;\" title=\"Sending...\"></i>");
                    }
                }
                builder.CloseElement();
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "message-text");
                builder.AddContent(174, message.Content);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Shown only when lastAction is non-empty, which after the first send attempt or Enter
            // key stays true.
            if (!string.IsNullOrEmpty(lastAction))
            {
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "style", "padding: 4px 16px; font-size: 0.7rem; color: var(--accent); background: rgba(233, 69, 96, 0.1);");
                builder.AddMarkupContent(177, "Debug: ");
                builder.AddContent(178, lastAction);
                builder.CloseElement();
            }

            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "message-input-container");
            builder.OpenElement(181, "input");
            builder.AddAttribute(182, "type", "text");
            builder.AddAttribute(183, "class", "message-input");
            builder.AddAttribute(184, "placeholder", "Message #" + selectedChannel.Name);
            // Keydown reaches HandleKeyPress on every key. Only Enter sends.
            builder.AddAttribute(185, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
            builder.AddAttribute(186, "value", BindConverter.FormatValue(newMessage));
            // oninput keeps newMessage current per keystroke, so SendMessage sees everything typed
            // even when triggered by Enter before any change event.
            builder.AddAttribute(187, "oninput", EventCallback.Factory.CreateBinder(this, value => newMessage = value ?? string.Empty, newMessage));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(189, "button");
            builder.AddAttribute(190, "type", "button");
            builder.AddAttribute(191, "class", "send-button");
            builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
            builder.AddAttribute(193, "title", "Send Message");
            builder.AddMarkupContent(194, "<i class=\"bi bi-send-fill\" style=\"font-size: 1.2rem;\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(195, "<div style=\"display: flex; justify-content: center; align-items: center; height: 100%;\"><div style=\"text-align: center;\"><h2 style=\"color: var(--text-secondary);\">Select a channel to start chatting</h2></div></div>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the call header with a close icon, an optional video grid, the participant list and
    /// the control buttons, reading state from callService and the participants copy.
    /// </summary>
    private void BuildCallPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "call-panel");

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "call-header");
        builder.AddMarkupContent(200, "<i class=\"bi bi-speaker\"></i>\n");
        builder.AddContent(201, selectedChannel?.Name);
        builder.AddMarkupContent(202, "\n");
        builder.OpenElement(203, "i");
        builder.AddAttribute(204, "class", "bi bi-x");
        builder.AddAttribute(205, "style", "float: right; cursor: pointer;");
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveCall));
        builder.CloseElement();
        builder.CloseElement();

        // The grid is rendered when this user has video or screen share on, or any participant
        // does. Only participants with one of those get a tile, so the grid can be empty when only
        // this user is sharing.
        if (callService.IsVideoEnabled || callService.IsScreenSharing || participants.Any(p => p.IsVideoEnabled || p.IsScreenSharing))
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "video-grid");
            foreach (var participant in participants.Where(p => p.IsVideoEnabled || p.IsScreenSharing))
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "video-container");
                // Each tile's element id is built from the participant's UserId.
                builder.AddAttribute(211, "id", "video-container-" + participant.UserId);
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "video-label");
                builder.AddContent(214, participant.Username);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "participants-list");
        foreach (var participant in participants)
        {
            builder.OpenElement(217, "div");
            // Speaking participants get the "speaking" class and an extra indicator div.
            builder.AddAttribute(218, "class", "participant-item " + (participant.IsSpeaking ? "speaking" : ""));
            builder.AddMarkupContent(219, "<div class=\"participant-avatar\"><i class=\"bi bi-person\"></i></div>");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "style", "flex: 1;");
            builder.AddContent(222, participant.Username);
            builder.CloseElement();
            if (participant.IsMuted)
            {
                builder.AddMarkupContent(223, "<i class=\"bi bi-mic-mute\" style=\"color: var(--danger);\"></i>");
            }
            else
            {
                builder.AddMarkupContent(224, "<i class=\"bi bi-mic\"></i>");
            }
            if (participant.IsSpeaking)
            {
                builder.AddMarkupContent(225, "<div class=\"speaking-indicator\"></div>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "call-controls");

        builder.OpenElement(229, "button");
        builder.AddAttribute(230, "class", "call-btn " + (callService.IsMuted ? "active" : ""));
        builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMute));
        builder.AddAttribute(232, "title", "Mute");
        builder.OpenElement(233, "i");
        // The icon name switches between "bi-mic" and "bi-mic-mute" with callService.IsMuted.
        builder.AddAttribute(234, "class", "bi bi-mic" + (callService.IsMuted ? "-mute" : ""));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(236, "button");
        // Deafen state is read from the page's own isDeafened flag, which ToggleDeafen flips, not
        // from callService.
        builder.AddAttribute(237, "class", "call-btn " + (isDeafened ? "active" : ""));
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDeafen));
        builder.AddAttribute(239, "title", "Deafen");
        builder.OpenElement(240, "i");
        builder.AddAttribute(241, "class", "bi bi-headphones" + (isDeafened ? "-slash" : ""));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(243, "button");
        builder.AddAttribute(244, "class", "call-btn " + (callService.IsVideoEnabled ? "active" : ""));
        builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleVideo));
        builder.AddAttribute(246, "title", "Video");
        builder.OpenElement(247, "i");
        // Inverse of the mute icon: "-off" is appended when video is disabled.
        builder.AddAttribute(248, "class", "bi bi-camera-video" + (callService.IsVideoEnabled ? "" : "-off"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "class", "call-btn " + (callService.IsScreenSharing ? "active" : ""));
        builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleScreenShare));
        builder.AddAttribute(253, "title", "Screen Share");
        builder.AddMarkupContent(254, "<i class=\"bi bi-display\"></i>");
        builder.CloseElement();

        builder.OpenElement(256, "button");
        builder.AddAttribute(257, "class", "call-btn");
        builder.AddAttribute(258, "style", "background-color: var(--danger);");
        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveCall));
        builder.AddAttribute(260, "title", "Leave Call");
        builder.AddMarkupContent(261, "<i class=\"bi bi-telephone-x\"></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// JS interop runs here because it is only guaranteed to be available once the component has
    /// rendered. The work runs on the first render only.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Reads a window-level zalberoUsername through eval, with '' when undefined. Any
                // failure is swallowed so auto-join still runs.
                var globalUsername = await JS.InvokeAsync<string>("eval", "window.zalberoUsername || ''");
                if (!string.IsNullOrEmpty(globalUsername))
                {
                    username = globalUsername;
                    usernameInputField = globalUsername;
                }
            }
            catch { }
            
            // Runs after the global read, so a stored username overwrites the one just taken from
            // window.
            await AutoJoinIfUsernameStored();
            
            // Force state to update after async initialization
            await InvokeAsync(StateHasChanged);
        }
        
        // Changes made in OnAfterRenderAsync do not re-render by themselves, which is why
        // StateHasChanged is invoked above before this call.
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Runs before the first render, so callService and selectedServer are set before
    /// BuildRenderTree or auto-join read them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Throws InvalidCastException if the registered ICallService is not this concrete
        // CallService.
        callService = (Zalbero.UI.Services.CallService)CallService;
        // Both subscriptions are undone in Dispose.
        callService.OnParticipantsChanged += OnParticipantsChanged;
        ChatService.OnMessageReceived += OnMessageReceived;
        
        // Initialize demo server with channels (username prompt shows first)
        selectedServer = new Server
        {
            Id = "1",
            Name = "Demo Server",
            Channels = new List<Channel>
            {
                new Channel { Id = "1", Name = "general", Type = ChannelType.Text, ServerId = "1" },
                new Channel { Id = "2", Name = "random", Type = ChannelType.Text, ServerId = "1" },
                new Channel { Id = "3", Name = "Gaming", Type = ChannelType.Voice, ServerId = "1" },
                new Channel { Id = "4", Name = "Lounge", Type = ChannelType.Voice, ServerId = "1" }
            }
        };
        
        // The hard-coded server has four channels: two text and two voice. FirstOrDefault on Text
        // channels therefore picks "general".
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// With a stored username, skips the prompt by setting hasEnteredUsername, selects the first
    /// text channel and awaits the connection directly. Without one, nothing changes and the prompt
    /// stays.
    /// </summary>
    private async Task AutoJoinIfUsernameStored()
    {
        try
        {
            // Errors from storage or the connection are only logged, which leaves the prompt in
            // place if they happen before hasEnteredUsername is set.
            var storedUsername = await LocalStorage.GetUsernameAsync();
            if (!string.IsNullOrEmpty(storedUsername))
            {
                Console.WriteLine($"[AUTO-JOIN] Found stored username: {storedUsername}");
                
                username = storedUsername;
                usernameInputField = storedUsername;
                
                hasEnteredUsername = true;
                
                // The null-conditional makes the comparison false when there is no server or
                // channel list, so no channel is selected and nothing connects.
                if (selectedServer?.Channels?.Count > 0)
                {
                    selectedChannel = selectedServer.Channels.FirstOrDefault(c => c.Type == ChannelType.Text);
                    await ConnectChatServiceInBackground();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AUTO-JOIN] Error: {ex.Message}");
        }
    }

    /// <summary>
    /// async void because it is an event handler. It may be raised off the renderer's context,
    /// hence InvokeAsync around StateHasChanged.
    /// </summary>
    private async void OnMessageReceived(ChatMessage message)
    {
        // Messages for any channel other than the selected one are ignored, including when none is
        // selected.
        if (selectedChannel != null && message.ChannelId == selectedChannel.Id)
        {
            lock (messages)
            {
                // An Id match means this is the server's copy of a message SendMessage already
                // added. It is marked confirmed rather than added twice. For example, SendMessage
                // adds Id X with IsConfirmed false (clock icon), and the echo of X flips it to
                // true (check icon).
                var existing = messages.FirstOrDefault(m => m.Id == message.Id);
                if (existing != null)
                {
                    existing.IsConfirmed = true;
                    Console.WriteLine($"[CHAT] Confirmed local message: {message.Id}");
                }
                else
                {
                    // Messages not already in the list arrive from elsewhere and count as
                    // confirmed on arrival.
                    message.IsConfirmed = true;
                    messages.Add(message);
                    Console.WriteLine($"[CHAT] Message received from server: {message.Username}: {message.Content}");
                }
            }
            
            // After each received message, the whole current list is cached under the selected
            // channel's Id.
            await LocalStorage.SaveMessagesAsync(selectedChannel.Id, messages.ToList());
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Copies the service's participants so the render iterates its own list.
    /// </summary>
    private async void OnParticipantsChanged()
    {
        participants = callService.Participants.ToList();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Resets the prompt's input, error and joining state. hasEnteredUsername is untouched, so the
    /// prompt stays.
    /// </summary>
    private void CancelJoin()
    {
        Console.WriteLine("[DEBUG] Cancel button clicked");
        usernameInputField = string.Empty;
        joinError = string.Empty;
        isJoining = false;
        joinTimer = 0;
        StateHasChanged();
    }

    private void OnUsernameChanged(ChangeEventArgs e)
    {
        usernameInputField = e.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Validates the input, switches the page to the main view, then connects in the background.
    /// The chat connection is started without being awaited, so the main view appears before the
    /// server answers.
    /// </summary>
    private async Task JoinServer()
    {
        Console.WriteLine($"[JOIN] JoinServer clicked! usernameInputField='{usernameInputField}', isJoining={isJoining}, hasEnteredUsername={hasEnteredUsername}");
        
        // Whitespace-only input is rejected with an error message. The re-render comes from the
        // event callback that invoked this method.
        if (string.IsNullOrWhiteSpace(usernameInputField))
        {
            Console.WriteLine("[JOIN] JoinServer aborted: username is empty");
            joinError = "Please enter a username";
            return;
        }
        
        // Guards against a second concurrent join, for example Enter in the input and a button
        // click together.
        if (isJoining)
        {
            Console.WriteLine("[JOIN] JoinServer aborted: already joining");
            return; // Already joining, prevent multiple clicks
        }
        
        // Immediately set joining state and show full-screen overlay
        isJoining = true;
        // The state set here shows the spinner and disables the button until the UI switch below.
        joinTimer = 0;
        joinError = string.Empty;
        Console.WriteLine("[JOIN] Starting join process...");
        
        // Force state change immediately
        await InvokeAsync(StateHasChanged);
        
        try
        {
            // Stored and used trimmed: "  ana " becomes "ana".
            username = usernameInputField.Trim();
            Console.WriteLine("[JOIN] Username set to: " + username);
            // Saving the username is what lets AutoJoinIfUsernameStored skip the prompt on a later
            // load.
            await LocalStorage.SaveUsernameAsync(username);
            
            // Set default channel if server is loaded
            if (selectedServer?.Channels != null && selectedServer.Channels.Count > 0)
            {
                selectedChannel = selectedServer.Channels.FirstOrDefault(c => c.Type == ChannelType.Text);
                Console.WriteLine($"[JOIN] Auto-selected channel: {selectedChannel?.Name}");
            }
            
            // Setting the flag before the background connection means the main view shows whether
            // or not the chat server is reachable.
            hasEnteredUsername = true;
            isJoining = false;
            joinTimer = 0;
            Console.WriteLine($"[JOIN] UI updated - hasEnteredUsername = {hasEnteredUsername}, isJoining = {isJoining}");
            
            // Force state change to show main app
            await InvokeAsync(StateHasChanged);
            Console.WriteLine("[JOIN] StateHasChanged called after setting hasEnteredUsername");
            
            // Connect to chat server in background (non-blocking)
            _ = Task.Run(async () =>
            {
                // Failures in the background connection are logged only, and the UI stays in the
                // main view.
                try
                {
                    await ConnectChatServiceInBackground();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[JOIN] Background connection failed: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            // This path covers failures before the UI switch, such as saving the username. It
            // shows joinError and re-enables the button.
            Console.WriteLine($"[JOIN] Failed to join server: {ex.Message}");
            Console.WriteLine($"[JOIN] Stack trace: {ex.StackTrace}");
            joinError = "Failed to connect: " + ex.Message;
            isJoining = false;
            joinTimer = 0;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Points the chat service at the current user and channel and starts connecting. Meanwhile it
    /// loads cached messages, then fetches the server's list in a separate task. Once connected, it
    /// joins the selected channel. It is called on join, auto-join, channel switch and voice join.
    /// </summary>
    private async Task ConnectChatServiceInBackground()
    {
        try
        {
            Console.WriteLine("Connecting to ChatService in background...");
            
            // Set username and channel
            ChatService.SetUsername(username);
            // With no channel selected, no channel is set, no messages load and no channel is
            // joined. Only the connection is made.
            if (selectedChannel != null)
            {
                ChatService.SetCurrentChannel(selectedChannel.Id);
            }

            // Start connecting while cached messages are loaded
            var connectTask = ChatService.ConnectAsync();

            // Load from local storage FIRST - this is INSTANT and shows messages immediately
            if (selectedChannel != null)
            {
                // The loads below belong to this channel. The user may switch while they run, and
                // then their messages must neither be shown nor cached under the new channel.
                var channel = selectedChannel;
                // Errors from the local cache are caught here so the method still goes on to await
                // the connection and join the channel.
                try
                {
                    var localMessages = await LocalStorage.GetMessagesAsync(channel.Id);
                    
                    // An empty cache leaves the list as it is. The cache is also ignored if the
                    // user has switched channels while it loaded.
                    if (localMessages.Count > 0 && selectedChannel?.Id == channel.Id)
                    {
                        Console.WriteLine($"[LOAD] Loaded {localMessages.Count} messages from localStorage");
                        lock (messages)
                        {
                            messages.Clear();
                            foreach (var msg in localMessages)
                            {
                                messages.Add(msg);
                            }
                        }
                        await InvokeAsync(StateHasChanged);
                    }
                    
                    // Load from server in background
                    _ = Task.Run(async () =>
                    {
                        // Runs as a separate task without being awaited. Its failures are logged
                        // and never reach the caller.
                        try
                        {
                            Console.WriteLine($"[LOAD] Starting server message fetch for {channel.Id}...");
                            var serverMessages = await ChatService.GetMessagesAsync(channel.Id).ToListAsync();
                            Console.WriteLine($"[LOAD] Server returned {serverMessages.Count} messages for {channel.Id}");
                            
                            // Only update if the message count or the last message differs
                            bool needsUpdate = false;
                            // Replaces the list only when the counts differ or the last Ids
                            // differ. For example, 3 local messages ending in Id A against 3
                            // server messages ending in B gives an update, 3 against 4 gives an
                            // update, and equal counts with the same last Id give none.
                            lock (messages)
                            {
                                needsUpdate = messages.Count != serverMessages.Count;
                                if (!needsUpdate && serverMessages.Count > 0)
                                {
                                    // Check if last message is different (for replacing optimistic with real ID)
                                    var localLast = messages.LastOrDefault()?.Id;
                                    var serverLast = serverMessages.LastOrDefault()?.Id;
                                    needsUpdate = localLast != serverLast;
                                    Console.WriteLine($"[LOAD] Comparing last messages: local={localLast}, server={serverLast}. needsUpdate={needsUpdate}");
                                }
                            }
                            
                            if (needsUpdate)
                            {
                                Console.WriteLine("[LOAD] UI update required, updating messages list...");
                                lock (messages)
                                {
                                    // Checked under the lock that a switch clears the list under,
                                    // so none slips in between check and replace.
                                    if (selectedChannel?.Id != channel.Id)
                                        return;
                                    // A server answer with zero messages against a non-empty list
                                    // differs in count, so the list is cleared.
                                    messages.Clear();
                                    foreach (var serverMsg in serverMessages)
                                    {
                                        messages.Add(serverMsg);
                                    }
                                }
                                await InvokeAsync(StateHasChanged);
                                // Caches the server's list under the captured channel, not the
                                // current selection.
                                await LocalStorage.SaveMessagesAsync(channel.Id, serverMessages);
                                Console.WriteLine("[LOAD] UI update complete.");
                            }
                            else
                            {
                                Console.WriteLine("[LOAD] UI already up to date with server.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[LOAD] Server message load failed: {ex.Message}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading messages: {ex.Message}");
                }
            }

            // Wait for connection
            await connectTask;
            Console.WriteLine("ChatService connected successfully");

            // Join the current channel
            if (selectedChannel != null)
            {
                // Joins whichever channel is selected once the connection finishes. A failed join
                // is logged and the connection is kept.
                try
                {
                    await ChatService.JoinChannelAsync(selectedChannel.Id);
                    Console.WriteLine($"Joined channel: {selectedChannel.Id}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to join channel: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Background ChatService connection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Enter joins only with non-blank input. JoinServer repeats both the blank and the
    /// already-joining checks.
    /// </summary>
    private async Task HandleUsernameKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(usernameInputField))
        {
            await JoinServer();
        }
    }

    /// <summary>
    /// Reopens the prompt prefilled with the current name and removes the stored name, so the next
    /// load shows the prompt instead of auto-joining.
    /// </summary>
    private async Task ChangeUsername()
    {
        usernameInputField = username;
        hasEnteredUsername = false;
        await LocalStorage.ClearUsernameAsync();
    }

    /// <summary>
    /// Reselecting the current channel does nothing. A different channel clears the list,
    /// re-renders, then reloads and rejoins through ConnectChatServiceInBackground.
    /// </summary>
    private async Task SelectChannel(Channel channel)
    {
        if (selectedChannel?.Id == channel.Id)
            return;

        Console.WriteLine($"[CHANNEL] Switching to channel: {channel.Name} ({channel.Id})");
        
        // Clear displayed messages for smoother transition
        selectedChannel = channel;
        // Clearing under the lock pairs with the background loader's check under the same lock.
        // Once the switch has cleared the list, a stale server result for the old channel is
        // discarded.
        lock (messages)
        {
            messages.Clear();
        }
        await InvokeAsync(StateHasChanged);
        
        // Connect and load messages for new channel
        await ConnectChatServiceInBackground();
    }

    private async Task JoinVoiceChannel(Channel channel)
    {
        // Joining a voice channel also makes it the selected channel. The chat area then shows it
        // and messages filter on its Id, so the previous channel's messages are cleared here and
        // this channel's are loaded below, as in SelectChannel.
        selectedChannel = channel;
        // The chat list is cleared before the call is joined, so the call panel and chat area
        // update together at the StateHasChanged below.
        lock (messages)
        {
            messages.Clear();
        }
        // Set before the join so a successful join renders the call panel at once. The catch
        // clears it again if the join throws.
        isInCall = true;
        try
        {
            await callService.JoinCallAsync(channel.Id);
            participants = callService.Participants.ToList();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to join call: {ex.Message}");
            isInCall = false;
        }
        // Not awaited: with the chat server down, its reconnects would hold the call panel's
        // update back.
        _ = ConnectChatServiceInBackground();
    }

    /// <summary>
    /// With no selected channel, the call service is not called, but the page still leaves call
    /// mode and empties its participant copy.
    /// </summary>
    private async Task LeaveCall()
    {
        if (selectedChannel != null)
        {
            await callService.LeaveCallAsync(selectedChannel.Id);
        }
        isInCall = false;
        participants.Clear();
    }

    /// <summary>
    /// Adds the message to the list at once with a new GUID, then sends it with that same Id so
    /// OnMessageReceived can confirm it. On a send failure the message is removed and the error is
    /// shown in the debug strip.
    /// </summary>
    private async Task SendMessage()
    {
        // Each stage is written to lastAction, the .NET console and the browser console through JS
        // interop.
        lastAction = $"SendMessage start: '{newMessage}'";
        Console.WriteLine($"[CHAT] {lastAction}");
        await JS.InvokeVoidAsync("console.log", $"[Zalbero] {lastAction}");
        
        // Blank text or no selected channel skips sending and only records why.
        if (!string.IsNullOrWhiteSpace(newMessage) && selectedChannel != null)
        {
            try
            {
                // The text is captured before the input is cleared. The input stays empty even if
                // sending later fails.
                var messageToSend = newMessage;
                newMessage = string.Empty; // Clear input immediately
                
                // Generate unique message ID
                var messageId = Guid.NewGuid().ToString();
                
                lastAction = $"Sending to API: {messageToSend}";
                Console.WriteLine($"[CHAT] {lastAction}");
                await JS.InvokeVoidAsync("console.log", $"[Zalbero] {lastAction}");
                
                // Add message to local list immediately (optimistic UI)
                var optimisticMessage = new ChatMessage
                {
                    Id = messageId,
                    ChannelId = selectedChannel.Id,
                    UserId = "current",
                    Username = username,
                    Content = messageToSend,
                    Timestamp = DateTime.UtcNow,
                    Type = MessageType.Text,
                    IsConfirmed = false
                };
                
                // Added only if no message with this Id is in the list yet, so a copy already
                // present is never duplicated.
                lock (messages)
                {
                    if (!messages.Any(m => m.Id == messageId))
                    {
                        messages.Add(optimisticMessage);
                    }
                }
                await InvokeAsync(StateHasChanged);
                
                // A failed send removes the message by reference and rethrows, so the outer catch
                // records the error.
                try
                {
                    // Send to API
                    await ChatService.SendMessageAsync(selectedChannel.Id, messageToSend, messageId);
                }
                catch (Exception)
                {
                    lock (messages)
                    {
                        messages.Remove(optimisticMessage);
                    }
                    throw;
                }
                
                lastAction = $"Message sent successfully";
                await InvokeAsync(StateHasChanged);
                Console.WriteLine($"[CHAT] {lastAction}");
                await JS.InvokeVoidAsync("console.log", $"[Zalbero] {lastAction}");
            }
            catch (Exception ex)
            {
                lastAction = "Error: " + ex.Message;
                Console.WriteLine("[CHAT] " + lastAction);
                await JS.InvokeVoidAsync("console.error", "[Zalbero] " + lastAction);
            }
        }
        else 
        {
            lastAction = "SendMessage skipped: Empty message or no channel selected";
            Console.WriteLine($"[CHAT] {lastAction}");
        }
    }

    /// <summary>
    /// Accepts a match on either Key or Code, so Enter sends whichever of the two reports it.
    /// </summary>
    private async Task HandleKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" || e.Code == "Enter")
        {
            lastAction = $"Enter detected (Code={e.Code})";
            Console.WriteLine($"[CHAT] {lastAction}");
            await JS.InvokeVoidAsync("console.log", $"[Zalbero] {lastAction}");
            await SendMessage();
        }
    }

    /// <summary>
    /// The mute icon and button class are read from callService.IsMuted on the next render.
    /// </summary>
    private async Task ToggleMute()
    {
        await callService.ToggleMuteAsync();
    }

    private async Task ToggleDeafen()
    {
        // The local flag is flipped before the service call. It is the only deafen state the call
        // panel reads.
        isDeafened = !isDeafened;
        await callService.ToggleDeafenAsync();
    }

    private async Task ToggleVideo()
    {
        await callService.ToggleVideoAsync();
    }

    /// <summary>
    /// Stops the share if one is active; otherwise starts sharing the screen.
    /// </summary>
    private async Task ToggleScreenShare()
    {
        if (callService.IsScreenSharing)
        {
            await callService.StopScreenShareAsync();
        }
        else
        {
            await callService.StartScreenShareAsync(StreamType.Screen);
        }
    }

    /// <summary>
    /// Each opening resets the form to an empty name and Text type, discarding anything typed
    /// earlier.
    /// </summary>
    private void ShowCreateChannel()
    {
        isCreatingChannel = true;
        newChannelName = string.Empty;
        newChannelType = ChannelType.Text;
    }

    private void CancelCreateChannel()
    {
        isCreatingChannel = false;
    }

    /// <summary>
    /// Needs a server and a non-blank name, and sends the name trimmed. The returned channel is
    /// appended to the local list so the sidebar shows it, and the form closes only after a
    /// successful create.
    /// </summary>
    private async Task CreateChannel()
    {
        if (selectedServer != null && !string.IsNullOrWhiteSpace(newChannelName))
        {
            var channel = await ServerService.CreateChannelAsync(selectedServer.Id, newChannelName.Trim(), newChannelType);
            selectedServer.Channels.Add(channel);
            isCreatingChannel = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Deletes through the server service first, then removes the same Channel instance from the
    /// local list. If it was selected, any call is left and the chat area falls back to the
    /// placeholder.
    /// </summary>
    private async Task DeleteChannel(Channel channel)
    {
        if (selectedServer != null)
        {
            await ServerService.DeleteChannelAsync(channel.Id);
            selectedServer.Channels.Remove(channel);
            if (selectedChannel?.Id == channel.Id)
            {
                // LeaveCall leaves the selected channel's call, so the selection is cleared
                // only after it.
                if (isInCall)
                {
                    await LeaveCall();
                }
                selectedChannel = null;
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Detaches both handlers so the services no longer call into this component after it is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        callService.OnParticipantsChanged -= OnParticipantsChanged;
        ChatService.OnMessageReceived -= OnMessageReceived;
    }
}
