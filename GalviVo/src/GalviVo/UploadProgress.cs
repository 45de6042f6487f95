/*
 * Plain data holder pairing a file and path with an integer percent.
 */
namespace GalviVo
{
    public class UploadProgress
    {
        public string file;
        public string path;
        public int percent;
    }
}
