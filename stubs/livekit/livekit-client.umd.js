// Stand-in for the LiveKit media server together with its client SDK (livekit-client), which
// cannot run on these machines. It defines the global LivekitClient with only the members the
// project's interop script (Zalbero.UI/wwwroot/js/livekit.js) uses. No media flows: a room is a
// BroadcastChannel named after it, shared by the tabs of one browser, which carries membership and
// microphone state so that each tab sees the others' join, leave, mute and unmute as the real
// room's events. Identity and name come from the access token. The start command for this machine
// serves this file in place of the real package's script.
(() => {
    const RoomEvent = {
        ParticipantConnected: 'participantConnected',
        ParticipantDisconnected: 'participantDisconnected',
        TrackSubscribed: 'trackSubscribed',
        TrackUnsubscribed: 'trackUnsubscribed',
        TrackMuted: 'trackMuted',
        TrackUnmuted: 'trackUnmuted',
        ActiveSpeakersChanged: 'activeSpeakersChanged',
        Disconnected: 'disconnected'
    };
    const Track = {
        Kind: { Audio: 'audio', Video: 'video' },
        Source: { Microphone: 'microphone' }
    };
    // How long connect waits for the tabs already in the room to answer.
    const AnswerWaitMs = 200;

    // A silent audio element stands for the remote microphone's media.
    class RemoteAudioTrack {
        kind = Track.Kind.Audio;

        attach() {
            this.element = document.createElement('audio');
            return this.element;
        }

        detach() {
            return [this.element];
        }
    }

    class Participant {
        constructor({ identity, name, micPublished = false, isMicrophoneEnabled = false }) {
            this.identity = identity;
            this.name = name;
            this.micPublished = micPublished;
            this.isMicrophoneEnabled = isMicrophoneEnabled;
            this.isCameraEnabled = false;
            this.isScreenShareEnabled = false;
        }

        get state() {
            return { identity: this.identity, name: this.name, micPublished: this.micPublished, isMicrophoneEnabled: this.isMicrophoneEnabled };
        }

        get microphone() {
            return { source: Track.Source.Microphone, kind: Track.Kind.Audio, isMuted: !this.isMicrophoneEnabled };
        }
    }

    class LocalParticipant extends Participant {
        constructor(room, claims) {
            super({ identity: claims.sub, name: claims.name });
            this.room = room;
        }

        async setMicrophoneEnabled(enabled) {
            const first = !this.micPublished;
            this.micPublished = true;
            this.isMicrophoneEnabled = enabled;
            // A publication's mute and unmute reach its own room as well as the others.
            if (!first)
                this.room.emit(enabled ? RoomEvent.TrackUnmuted : RoomEvent.TrackMuted, this.microphone, this);
            this.room.post({ type: 'mic', participant: this.state, first });
        }

        async setCameraEnabled(enabled) {
            this.isCameraEnabled = enabled;
        }

        async setScreenShareEnabled(enabled) {
            this.isScreenShareEnabled = enabled;
        }
    }

    class Room {
        constructor() {
            this.remoteParticipants = new Map();
            this.handlers = {};
        }

        on(event, handler) {
            (this.handlers[event] ??= []).push(handler);
            return this;
        }

        emit(event, ...args) {
            (this.handlers[event] ?? []).forEach(handler => handler(...args));
        }

        post(message) {
            this.channel.postMessage(message);
        }

        async connect(url, token) {
            const payload = token.split('.')[1].replace(/-/g, '+').replace(/_/g, '/');
            const claims = JSON.parse(atob(payload));
            this.localParticipant = new LocalParticipant(this, claims);
            this.channel = new BroadcastChannel('livekit-room-' + claims.video.room);
            this.channel.onmessage = event => this.receive(event.data);
            this.leaveOnPageHide = () => this.disconnect();
            window.addEventListener('pagehide', this.leaveOnPageHide);
            this.post({ type: 'join', participant: this.localParticipant.state });
            await new Promise(resolve => setTimeout(resolve, AnswerWaitMs));
        }

        async disconnect() {
            if (!this.channel)
                return;
            this.post({ type: 'leave', identity: this.localParticipant.identity });
            this.channel.close();
            this.channel = null;
            window.removeEventListener('pagehide', this.leaveOnPageHide);
            this.remoteParticipants.clear();
            this.emit(RoomEvent.Disconnected);
        }

        receive(message) {
            const known = this.remoteParticipants.get(message.participant?.identity ?? message.identity);
            switch (message.type) {
                case 'join': {
                    const participant = new Participant(message.participant);
                    this.remoteParticipants.set(participant.identity, participant);
                    this.emit(RoomEvent.ParticipantConnected, participant);
                    this.post({ type: 'present', participant: this.localParticipant.state, to: participant.identity });
                    break;
                }
                case 'present':
                    // Those already in the room are there before connect returns, with no event.
                    if (message.to === this.localParticipant.identity)
                        this.remoteParticipants.set(message.participant.identity, new Participant(message.participant));
                    break;
                case 'mic':
                    if (!known)
                        break;
                    known.micPublished = true;
                    known.isMicrophoneEnabled = message.participant.isMicrophoneEnabled;
                    if (message.first) {
                        known.track = new RemoteAudioTrack();
                        this.emit(RoomEvent.TrackSubscribed, known.track, known.microphone, known);
                    }
                    else
                        this.emit(known.isMicrophoneEnabled ? RoomEvent.TrackUnmuted : RoomEvent.TrackMuted, known.microphone, known);
                    break;
                case 'leave':
                    if (!known)
                        break;
                    this.remoteParticipants.delete(known.identity);
                    if (known.track)
                        this.emit(RoomEvent.TrackUnsubscribed, known.track, known.microphone, known);
                    this.emit(RoomEvent.ParticipantDisconnected, known);
                    break;
            }
        }
    }

    window.LivekitClient = { Room, RoomEvent, Track };
})();
