/*
 * One element of ImagesResponse.data, made of four strings: PictureUrl, Name, Title and Extension.
 */
namespace TelleTo.Domain
{
    public class ImageJSON
    {
        public string PictureUrl { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
    }
}
