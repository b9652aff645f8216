/*
 * Keeps mimic enemies and their borrowed voice clips in step across Photon clients, using three
 * custom event codes. One shared instance is registered as a Photon callback target. Senders raise
 * an unreliable state event, or raise reliable chunk events that carry a clip encoded by
 * ImaAdpcmCodec and then a play event that names the clip. Receivers dispatch on the event code
 * and rebuild each clip from its chunks by clip ID. The rebuilt clip is decoded and handed to
 * VoiceSnippetManager, and any play events that arrived before the clip was complete are then
 * replayed. All three caches belong to one room and are emptied when it is left.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using RepoMimicMod.Mimic;
using RepoMimicMod.Voice;

namespace RepoMimicMod.Network
{
    public sealed class MimicNetworkSync : IOnEventCallback, IMatchmakingCallbacks
    {
        /// <summary>
        /// The only instance, since the constructor is private, so every caller shares one set of
        /// caches and one callback registration.
        /// </summary>
        public static MimicNetworkSync Instance { get; } = new MimicNetworkSync();

        /// <summary>
        /// These codes must be the same on every client. Photon reserves codes 200 and above, so
        /// custom codes stay below that.
        /// </summary>
        public const byte EventMimicState = 174;
        public const byte EventVoiceChunk = 175;
        public const byte EventVoicePlay = 176;

        /// <summary>
        /// Keeps Register and Unregister idempotent, so the target is never added twice or removed
        /// when absent.
        /// </summary>
        private bool _registered = false;
        /// <summary>
        /// Upper size of one chunk event's payload. For example, a 14000-byte encoding goes out as
        /// chunks of 6000, 6000 and 2000 bytes.
        /// </summary>
        private const int MaxChunkBytes = 6000;

        /// <summary>
        /// Partial state for one incoming clip, keyed by clip ID in _incomingClips. ReceivedCount
        /// counts distinct chunk indices, not events.
        /// </summary>
        private sealed class PendingClipAssembly
        {
            public int TotalChunks;
            public int ReceivedCount;
            public Dictionary<int, byte[]> Chunks;
            public string SpeakerSteamId;
            public string SpeakerName;
        }

        private readonly Dictionary<int, PendingClipAssembly> _incomingClips = new Dictionary<int, PendingClipAssembly>();
        /// <summary>
        /// Clips this client has already sent in full, so repeat plays of the same clip send only
        /// the play event.
        /// </summary>
        private readonly HashSet<int> _broadcastedClipIds = new HashSet<int>();
        /// <summary>
        /// Play events whose clip was not yet assembled when they arrived, held per clip ID with at
        /// most four each.
        /// </summary>
        private readonly Dictionary<int, List<object[]>> _deferredVoicePlays = new Dictionary<int, List<object[]>>();

        private MimicNetworkSync() { }

        public void Register()
        {
            if (_registered) return;
            PhotonNetwork.AddCallbackTarget(this);
            _registered = true;
        }

        public void Unregister()
        {
            if (!_registered) return;
            PhotonNetwork.RemoveCallbackTarget(this);
            _registered = false;
        }

        public void ClearSessionCaches()
        {
            _incomingClips.Clear();
            _broadcastedClipIds.Clear();
            _deferredVoicePlays.Clear();
        }

        // Clip IDs and clips belong to one room: a later room starts with none.
        public void OnLeftRoom()
        {
            ClearSessionCaches();
            VoiceSnippetManager.Instance.ClearAll();
        }

        /// <summary>
        /// Empty members required by IMatchmakingCallbacks; only OnLeftRoom does anything.
        /// </summary>
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinedRoom() { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }

        public void BroadcastState(int mimicViewId, byte aiState, string disguiseSteamId, int disguisePlayerViewId, byte postureFlags, Vector3 lookTarget)
        {
            // Does nothing in single player or for a view ID of zero or less.
            if (!SemiFunc.IsMultiplayer() || mimicViewId <= 0) return;

            // Slot order must match the indices read in HandleMimicStateEvent. A null disguise ID
            // travels as an empty string, and the look target travels as three floats in slots 5
            // to 7.
            object[] data = new object[]
            {
                mimicViewId,
                aiState,
                disguiseSteamId ?? string.Empty,
                disguisePlayerViewId,
                postureFlags,
                lookTarget.x,
                lookTarget.y,
                lookTarget.z
            };

            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // Sent unreliably, so a lost update is not resent.
            PhotonNetwork.RaiseEvent(EventMimicState, data, options, SendOptions.SendUnreliable);
        }

        public void BroadcastVoicePlay(int mimicViewId, VoiceSnippet snippet, float pitch, bool distorted)
        {
            if (!SemiFunc.IsMultiplayer() || !MimicConfig.SyncVoiceOverNetwork.Value || snippet == null || mimicViewId <= 0) return;

            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            // Only the first play of a clip sends its audio data.
            if (!_broadcastedClipIds.Contains(snippet.ClipId))
            {
                byte[] encoded = ImaAdpcmCodec.Encode(snippet.Samples, snippet.SampleRate, 12000);
                // An empty encoding sends no chunks and leaves the ID unmarked, so a later play
                // tries again.
                if (encoded.Length > 0)
                {
                    // Ceiling division. For 13000 bytes, (13000 + 5999) / 6000 = 3 chunks.
                    int totalChunks = (encoded.Length + MaxChunkBytes - 1) / MaxChunkBytes;
                    for (int i = 0; i < totalChunks; i++)
                    {
                        int offset = i * MaxChunkBytes;
                        // Only the last chunk can be short. With 13000 bytes, chunk 2 starts at
                        // offset 12000 and copies 1000 bytes.
                        int count = Math.Min(MaxChunkBytes, encoded.Length - offset);
                        byte[] chunk = new byte[count];
                        Buffer.BlockCopy(encoded, offset, chunk, 0, count);

                        // Slot order must match the indices read in HandleVoiceChunkEvent. Each
                        // chunk repeats the total count and the speaker, so whichever chunk
                        // arrives first can open the assembly.
                        object[] chunkData = new object[]
                        {
                            snippet.ClipId,
                            totalChunks,
                            i,
                            snippet.SpeakerSteamId ?? string.Empty,
                            snippet.SpeakerName ?? "Teammate",
                            chunk
                        };
                        PhotonNetwork.RaiseEvent(EventVoiceChunk, chunkData, options, SendOptions.SendReliable);
                    }
                    // The clip is marked only after every chunk has been raised.
                    _broadcastedClipIds.Add(snippet.ClipId);
                }
            }

            // Sent on every call, even when no chunks went out. Receivers without the clip then
            // defer it.
            object[] playData = new object[]
            {
                mimicViewId,
                snippet.ClipId,
                snippet.SpeakerSteamId ?? string.Empty,
                pitch,
                distorted
            };
            PhotonNetwork.RaiseEvent(EventVoicePlay, playData, options, SendOptions.SendReliable);
        }

        public void OnEvent(EventData photonEvent)
        {
            // Codes other than the three above fall through the switch and are ignored. CustomData
            // that is not an object[] arrives as null and is rejected by each handler.
            if (photonEvent == null) return;

            switch (photonEvent.Code)
            {
                case EventMimicState:
                    HandleMimicStateEvent(photonEvent.CustomData as object[]);
                    break;
                case EventVoiceChunk:
                    HandleVoiceChunkEvent(photonEvent.CustomData as object[]);
                    break;
                case EventVoicePlay:
                    HandleVoicePlayEvent(photonEvent.CustomData as object[]);
                    break;
            }
        }

        private void HandleMimicStateEvent(object[] data)
        {
            // Convert is used so that boxed numeric types are accepted. A failed conversion throws
            // and is logged rather than escaping the callback.
            if (data == null || data.Length < 8) return;
            try
            {
                int viewId = Convert.ToInt32(data[0]);
                byte state = Convert.ToByte(data[1]);
                string steamId = data[2] as string ?? string.Empty;
                int playerViewId = Convert.ToInt32(data[3]);
                byte flags = Convert.ToByte(data[4]);
                float x = Convert.ToSingle(data[5]);
                float y = Convert.ToSingle(data[6]);
                float z = Convert.ToSingle(data[7]);

                // Returns early when the view or its EnemyMimic is not present on this client.
                PhotonView view = PhotonView.Find(viewId);
                if (view == null) return;

                // Passing true also finds a mimic on an inactive child.
                EnemyMimic mimic = view.GetComponentInChildren<EnemyMimic>(true);
                if (mimic == null) return;

                Vector3 lookTarget = new Vector3(x, y, z);
                mimic.ApplyNetworkState(state, steamId, playerViewId, flags, lookTarget);
            }
            catch (Exception ex)
            {
                MimicPlugin.Log?.LogWarning($"[MimicNetworkSync] Failed to handle state event: {ex.Message}");
            }
        }

        private void HandleVoiceChunkEvent(object[] data)
        {
            if (data == null || data.Length < 6) return;
            try
            {
                int clipId = Convert.ToInt32(data[0]);
                int totalChunks = Convert.ToInt32(data[1]);
                int chunkIndex = Convert.ToInt32(data[2]);
                string speakerSteamId = data[3] as string ?? string.Empty;
                string speakerName = data[4] as string ?? "Teammate";
                byte[] chunk = data[5] as byte[];

                // Rejects a chunk with a bad index or no bytes before any assembly is created.
                if (totalChunks <= 0 || chunkIndex < 0 || chunkIndex >= totalChunks || chunk == null) return;

                // The first chunk seen fixes TotalChunks and the speaker for this clip. Later
                // chunks cannot change them.
                if (!_incomingClips.TryGetValue(clipId, out PendingClipAssembly assembly))
                {
                    assembly = new PendingClipAssembly
                    {
                        TotalChunks = totalChunks,
                        Chunks = new Dictionary<int, byte[]>(),
                        SpeakerSteamId = speakerSteamId,
                        SpeakerName = speakerName
                    };
                    _incomingClips[clipId] = assembly;
                }

                // Checked again against the stored total, because a later chunk may claim a larger
                // total than the first.
                if (chunkIndex >= assembly.TotalChunks) return;

                // A repeated chunk index is ignored so that ReceivedCount cannot reach the total
                // early.
                if (!assembly.Chunks.ContainsKey(chunkIndex))
                {
                    assembly.Chunks[chunkIndex] = chunk;
                    assembly.ReceivedCount++;
                }

                if (assembly.ReceivedCount >= assembly.TotalChunks)
                {
                    // Removed before concatenation, so a clip ID arriving again later starts a new
                    // assembly.
                    _incomingClips.Remove(clipId);

                    int fullLength = 0;
                    for (int i = 0; i < assembly.TotalChunks; i++)
                    {
                        if (!assembly.Chunks.TryGetValue(i, out byte[] part) || part == null) return; // Guard against incomplete assembly
                        // A checked sum, so an overflowing length throws and is logged instead of
                        // allocating a wrong buffer.
                        fullLength = checked(fullLength + part.Length);
                    }

                    byte[] fullEncoded = new byte[fullLength];
                    int offset = 0;
                    for (int i = 0; i < assembly.TotalChunks; i++)
                    {
                        byte[] part = assembly.Chunks[i];
                        Buffer.BlockCopy(part, 0, fullEncoded, offset, part.Length);
                        offset += part.Length;
                    }

                    // The sample rate is read back out of the encoded data, not from the event.
                    float[] decoded = ImaAdpcmCodec.Decode(fullEncoded, out int sampleRate);
                    VoiceSnippetManager.Instance.RegisterRemoteSnippet(clipId, assembly.SpeakerSteamId, assembly.SpeakerName, sampleRate, decoded);

                    // Process any deferred play events waiting for this clip
                    if (_deferredVoicePlays.TryGetValue(clipId, out List<object[]> deferred))
                    {
                        // Removed before replaying. If the snippet still cannot be found, each
                        // replay re-defers itself into a fresh list.
                        _deferredVoicePlays.Remove(clipId);
                        foreach (var earlyPlay in deferred)
                        {
                            HandleVoicePlayEvent(earlyPlay);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MimicPlugin.Log?.LogWarning($"[MimicNetworkSync] Failed to handle voice chunk: {ex.Message}");
            }
        }

        private void HandleVoicePlayEvent(object[] data)
        {
            // Data from the network and deferred data replayed from HandleVoiceChunkEvent both
            // pass through here.
            if (data == null || data.Length < 5) return;
            try
            {
                int mimicViewId = Convert.ToInt32(data[0]);
                int clipId = Convert.ToInt32(data[1]);
                // data[2] speaker steam id
                float pitch = Convert.ToSingle(data[3]);
                bool distorted = Convert.ToBoolean(data[4]);

                VoiceSnippet snippet = VoiceSnippetManager.Instance.GetSnippetById(clipId);
                // No snippet for this ID yet, meaning its chunks have not all arrived, so the
                // event is parked until assembly completes.
                if (snippet == null)
                {
                    if (!_deferredVoicePlays.TryGetValue(clipId, out List<object[]> deferred))
                    {
                        deferred = new List<object[]>();
                        _deferredVoicePlays[clipId] = deferred;
                    }
                    // Keeps at most four waiting plays per clip. Further ones are dropped.
                    if (deferred.Count < 4)
                    {
                        deferred.Add(data);
                    }
                    return;
                }

                // Plays only if the mimic's view and a MimicVoiceEmitter, including an inactive
                // one, exist on this client.
                PhotonView view = PhotonView.Find(mimicViewId);
                if (view == null) return;

                MimicVoiceEmitter emitter = view.GetComponentInChildren<MimicVoiceEmitter>(true);
                if (emitter == null) return;

                emitter.PlaySnippet(snippet, pitch, distorted);
            }
            catch (Exception ex)
            {
                MimicPlugin.Log?.LogWarning($"[MimicNetworkSync] Failed to handle voice play: {ex.Message}");
            }
        }
    }
}
