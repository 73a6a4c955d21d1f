namespace LibRebirth
{
    /// <summary>
    /// Class representing an entry in a .cat file.
    /// </summary>
    public class CatEntry
    {
        /// <summary>
        /// OwningCat holds the cat file name without extension. The matching .dat file is found by
        /// adding ".dat" to it in the root directory.
        /// </summary>
        public string OwningCat;
        public string AssetPath;
        public int Size;
        public int Timestamp;
        public long ByteOffset;
        public string MD5Hash;
    }
}
