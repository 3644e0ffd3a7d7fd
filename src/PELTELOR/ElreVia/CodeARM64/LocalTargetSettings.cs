using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// The target settings the ARM64 back end reads, with their defaults
    /// </summary>
    public class LocalTargetSettings
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="provider">The host's target settings provider</param>
        public LocalTargetSettings(ITargetSettingsProvider provider)
        {
            MotorolaByteOrder = provider.GetSetting("MotorolaByteOrder", false);
            StackAlignment = provider.GetSetting("StackAlignment", 16);
            ExternalLinkage = provider.GetSetting("ExternalLinkage", "");
        }

        /// <summary>
        /// Big endian byte order (bool, default false)
        /// </summary>
        public ITargetSetting MotorolaByteOrder { get; }

        /// <summary>
        /// Stack alignment in bytes (int, default 16)
        /// </summary>
        public ITargetSetting StackAlignment { get; }

        /// <summary>
        /// Comma-separated list of operations that call external functions (string, default empty)
        /// </summary>
        public ITargetSetting ExternalLinkage { get; }
    }
}
