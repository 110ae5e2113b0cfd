/*
 * Reply of getProductImages: a success flag and an errorMessage beside a list of ImageJSON that
 * stays null until set.
 */
using System.Collections.Generic;

namespace TelleTo.Domain
{
    public class ImagesResponse
    {
        public bool success { get; set; }
        public List<ImageJSON> data { get; set; }
        public string extraImagesOnDevice { get; set; }
        public string errorMessage { get; set; }
    }
}
