/*
 * Declares an empty class with no members or behavior.
 */
namespace ColorRegUtil
{
    class USB_PJL
    {
    }
}
