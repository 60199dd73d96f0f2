/*
 * Declares class Conf, which holds no state and whose public constructor does nothing.
 */
namespace TorteLin
{
    public class Conf
    {
        public Conf()
        {
        }
    }
}
