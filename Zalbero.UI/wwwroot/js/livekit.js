// Joins CallService to a LiveKit room through the livekit-client package (its UMD build's global
// LivekitClient). CallService calls these functions by name and gets the room's events back
// through its [JSInvokable] methods on the helper it hands over first.
(() => {
    let room = null;
    let dotNetHelper = null;
    // Deafen outlives a call, as Home's isDeafened does, so both follow the same clicks.
    let deafened = false;

    const isMicrophone = publication => publication.source === LivekitClient.Track.Source.Microphone;
    const describe = participant => ({
        identity: participant.identity,
        name: participant.name,
        isMuted: !participant.isMicrophoneEnabled
    });
    const setRemoteAudioMuted = () =>
        document.querySelectorAll('audio.livekit-remote').forEach(element => element.muted = deafened);

    window.livekit = {
        setDotNetHelper(helper) {
            dotNetHelper = helper;
        },

        async connect(url, token, roomName) {
            const { Room, RoomEvent, Track } = LivekitClient;
            try {
                room = new Room();
                room
                    .on(RoomEvent.ParticipantConnected, participant =>
                        dotNetHelper.invokeMethodAsync('OnParticipantConnected', participant.identity, participant.name, !participant.isMicrophoneEnabled))
                    .on(RoomEvent.ParticipantDisconnected, participant =>
                        dotNetHelper.invokeMethodAsync('OnParticipantDisconnected', participant.identity))
                    .on(RoomEvent.TrackMuted, (publication, participant) => {
                        if (isMicrophone(publication))
                            dotNetHelper.invokeMethodAsync('OnParticipantMuted', participant.identity, publication.kind);
                    })
                    .on(RoomEvent.TrackUnmuted, (publication, participant) => {
                        if (isMicrophone(publication))
                            dotNetHelper.invokeMethodAsync('OnParticipantUnmuted', participant.identity, publication.kind);
                    })
                    .on(RoomEvent.Disconnected, () => dotNetHelper.invokeMethodAsync('OnRoomDisconnected'))
                    .on(RoomEvent.ActiveSpeakersChanged, speakers =>
                        dotNetHelper.invokeMethodAsync('OnActiveSpeakersChanged', speakers.map(speaker => speaker.identity)))
                    // Remote audio is attached to the page so the call is heard. A microphone
                    // published after its owner joined arrives here, not as an unmute.
                    .on(RoomEvent.TrackSubscribed, (track, publication, participant) => {
                        if (track.kind !== Track.Kind.Audio)
                            return;
                        const element = track.attach();
                        element.classList.add('livekit-remote');
                        element.muted = deafened;
                        document.body.appendChild(element);
                        if (isMicrophone(publication) && !publication.isMuted)
                            dotNetHelper.invokeMethodAsync('OnParticipantUnmuted', participant.identity, publication.kind);
                    })
                    .on(RoomEvent.TrackUnsubscribed, track => track.detach().forEach(element => element.remove()));

                await room.connect(url, token);
                await room.localParticipant.setMicrophoneEnabled(true);
                const participants = [room.localParticipant, ...room.remoteParticipants.values()].map(describe);
                return { success: true, participants };
            } catch (error) {
                return { success: false, error: error.message, participants: [] };
            }
        },

        async disconnect() {
            if (room) {
                const leaving = room;
                room = null;
                await leaving.disconnect();
            }
        },

        async toggleMute() {
            const local = room.localParticipant;
            await local.setMicrophoneEnabled(!local.isMicrophoneEnabled);
            return !local.isMicrophoneEnabled;
        },

        toggleDeafen() {
            deafened = !deafened;
            setRemoteAudioMuted();
        },

        async toggleVideo() {
            const local = room.localParticipant;
            await local.setCameraEnabled(!local.isCameraEnabled);
            return local.isCameraEnabled;
        },

        async startScreenShare() {
            await room.localParticipant.setScreenShareEnabled(true);
            return room.localParticipant.isScreenShareEnabled;
        },

        async stopScreenShare() {
            await room.localParticipant.setScreenShareEnabled(false);
            return !room.localParticipant.isScreenShareEnabled;
        }
    };
})();
