/*
 * Flag bits that SidePanel combines with bitwise OR.
 */
namespace TorteLin
{
    public enum Role
    {
        Main = 0x1,
        Redundancy = 0x2
    }
}
