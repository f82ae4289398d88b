// Stand-in for the maker's Torritix.Obviria assembly: which brand of the client program runs.
namespace Torritix.Obviria
{
    public enum BrandType
    {
        Generic,
        TorritixCMA,
        Partner
    }

    public static class ClientInfo
    {
        /// <summary>
        /// The brand of the running client program; the program sets it.
        /// </summary>
        public static BrandType Brand { get; set; }
    }
}
