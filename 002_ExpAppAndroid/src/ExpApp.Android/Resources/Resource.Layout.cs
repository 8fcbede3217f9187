/*
 * Integer resource IDs for the tabs and toolbar layouts.
 */
namespace ExpApp.Droid
{
    public partial class Resource
    {
        public class Layout
        {
            public const int tabs = 0x7f0b0070;
            public const int toolbar = 0x7f0b0071;
        }
    }
}
