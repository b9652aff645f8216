// Stand-in for Photon Voice: framed local voices whose pushed frames run through their post-processors.
using System;
using System.Collections.Generic;

namespace Photon.Voice
{
    /// <summary>Takes a frame and returns the frame to pass on (null drops it).</summary>
    public interface IProcessor<T> : IDisposable
    {
        T[] Process(T[] buf);
    }

    public struct VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
    }

    public class LocalVoice
    {
        public VoiceInfo Info { get; }

        public LocalVoice(VoiceInfo info)
        {
            Info = info;
        }
    }

    /// <summary>A local voice fed with frames of samples (float or short), as the microphone delivers them.</summary>
    public class LocalVoiceFramed<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> _postProcessors = new List<IProcessor<T>>();

        public LocalVoiceFramed(VoiceInfo info) : base(info) { }

        public void AddPostProcessor(params IProcessor<T>[] processors)
        {
            _postProcessors.AddRange(processors);
        }

        /// <summary>Runs one captured frame through the post-processors in the order they were added
        /// and returns what would be sent (null when a processor dropped it).</summary>
        public T[] PushData(T[] frame)
        {
            foreach (IProcessor<T> processor in _postProcessors.ToArray())
            {
                if (frame == null) break;
                frame = processor.Process(frame);
            }
            return frame;
        }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>What the voice recorder hands over when it has created the local voice.</summary>
    public class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice { get; set; }
    }
}
