// Stand-in for the licence library (LiME). The real one checks this PC's licence with a licence server,
// which is not on these machines: this stand-in always refuses.
namespace Talvavan.CommonUtils
{
    public static class LicenseManager
    {
        public static bool InitializeLime(string userName, string password)
        {
            return false;
        }

        public static void DestroyLime()
        {
        }
    }
}
