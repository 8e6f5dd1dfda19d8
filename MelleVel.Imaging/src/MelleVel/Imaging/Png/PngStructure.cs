namespace MelleVel.Imaging.Png
{
    /// <summary>The chunks of a PNG that decoding needs.</summary>
    internal sealed class PngStructure
    {
        public PngHeader Header { get; set; }
        public byte[] CompressedData { get; set; }
        public byte[] Palette { get; set; }
        public byte[] Transparency { get; set; }
    }
}
