/*
 * Interface whose single method turns a float size into a platform-native size.
 */
using ExpApp;

namespace ExpApp
{
    public interface IPlatformSpecUtils
    {
        float GetNativeSize(float size);
    }
}
