/*
 * Holds the numeric version code and the display version name as mutable static fields.
 */
namespace NortaRio
{
    public static class Config
    {
        public static int VERSION_CODE = 10;
        public static string VERSION_NAME = "1.1.1";
    }
}
