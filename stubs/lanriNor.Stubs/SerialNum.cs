// Stand-in for the pen maker's licence-key check, which can't be had. The licence stays in
// force: no key is accepted.
namespace DRP_ATE
{
    public static class SerialNum
    {
        public static bool ValidNumber(string key)
        {
            return false;
        }
    }
}
