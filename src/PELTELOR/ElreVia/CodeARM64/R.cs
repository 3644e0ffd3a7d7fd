namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Numbers of the general purpose registers that the code generator names directly
    /// </summary>
    public enum R
    {
        R0 = 0,
        R8 = 8,
        R9 = 9
    }
}
