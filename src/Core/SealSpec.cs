namespace LeMatrix.Core
{
    /// <summary>
    /// One blocker placed to seal a doorway.
    /// </summary>
    public sealed class SealSpec
    {
        public int Tile, Door;      // the room door the seal belongs to
        public byte Kind;
        public int Index;           // asset index
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Blocker = ""; // what we saw, for logs
    }
}
