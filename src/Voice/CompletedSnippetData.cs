/*
 * One finished utterance as PlayerVoiceCaptureBuffer hands it over: the trimmed, normalised mono
 * samples, their rate and the quality score. VoiceSnippetManager.TickMainThread drains these and
 * turns each into a VoiceSnippet with a clip ID and speaker.
 */
namespace RepoMimicMod.Voice
{
    /// <summary>
    /// Immutable after construction. The sample array is kept, not copied, so the buffer must not
    /// touch it after queueing.
    /// </summary>
    public sealed class CompletedSnippetData
    {
        public float[] Samples { get; }
        public int SampleRate { get; }
        public float QualityScore { get; }

        public CompletedSnippetData(float[] samples, int sampleRate, float qualityScore)
        {
            Samples = samples;
            SampleRate = sampleRate;
            QualityScore = qualityScore;
        }
    }
}
