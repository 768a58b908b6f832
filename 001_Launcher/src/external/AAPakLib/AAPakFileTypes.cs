/*
 * Defines an enum with four kinds of pak file.
 */
namespace ObmeLor.Commons.Utils.AAPak
{
    public enum PakFileType
    {
        /// <summary>
        /// As the first member, it is zero and the default value.
        /// </summary>
        TypeA,
        TypeB,
        CSV,
        TypeF,
    } 
}
