namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Remembers which data area, and which base address in it, the global data pointer holds
    /// </summary>
    public class GlobalDataInfo
    {
        /// <summary>
        /// Area loaded in the global data pointer, -1 if none
        /// </summary>
        public int CurrentLoadedArea { get; private set; } = -1;

        /// <summary>
        /// Base address loaded in the global data pointer
        /// </summary>
        public int CurrentLoadedAddress { get; private set; }

        /// <summary>
        /// True if the global data pointer holds an address of the given area
        /// </summary>
        /// <param name="iArea"></param>
        /// <returns></returns>
        public bool IsAreaValid(int iArea)
        {
            return CurrentLoadedArea >= 0 && CurrentLoadedArea == iArea;
        }

        /// <summary>
        /// Records the address and area just loaded
        /// </summary>
        /// <param name="nAddress"></param>
        /// <param name="iArea"></param>
        public void SetCurrent(int nAddress, int iArea)
        {
            CurrentLoadedAddress = nAddress;
            CurrentLoadedArea = iArea;
        }

        /// <summary>
        /// The global data pointer holds nothing known any more
        /// </summary>
        public void Invalidate()
        {
            CurrentLoadedArea = -1;
            CurrentLoadedAddress = 0;
        }
    }
}
