namespace SymeVex.Content.FFmpeg
{
    // ffmpeg video-codec arguments for one encoder (inserted between the input and the pixel format).
    public sealed class EncoderProfile
    {
        public string Name { get; }
        public string Arguments { get; }

        public EncoderProfile(string name, string arguments)
        {
            Name = name;
            Arguments = arguments;
        }
    }

    public static class EncoderProfileFactory
    {
        // H.264 for sharing: plays everywhere, good quality at a moderate size.
        public static EncoderProfile CreateSharingProfile()
        {
            return new EncoderProfile("libx264", "-c:v libx264 -preset veryfast -crf 20 -profile:v high");
        }
    }
}
