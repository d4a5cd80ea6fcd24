/*
 * Plain data holder for one print job, carrying a bitmap for display, the raw bytes and a copy
 * count side by side.
 */
using System.Windows.Media.Imaging;

namespace CalroLin
{
    public class PrintJob
    {
        public string Id { get; set; }
        public string MediaName { get; set; }
        public string DeviceName { get; set; }
        public string PrintedAt { get; set; }
        public BitmapImage DisplayImage { get; set; }
        public byte[] RawData { get; set; }
        public int Copies { get; set; }
    }
}
