using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Options of the ARM64 back end
    /// </summary>
    public class Options : IRiscOptions
    {
        /// <summary>
        /// True if the target uses big endian (Motorola) byte order
        /// </summary>
        public bool MotorolaByteOrder { get; set; }
    }
}
