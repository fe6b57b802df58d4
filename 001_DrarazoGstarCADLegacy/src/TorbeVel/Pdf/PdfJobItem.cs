/*
 * A plain data holder for one PDF file's path, name, byte size, total page count and a start and
 * end page.
 */
namespace TorbeVel.Pdf
{
    public class PdfJobItem
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public int TotalPages { get; set; }
        public int StartPage { get; set; }
        public int EndPage { get; set; }
        public long FileSize { get; set; }
    }
}
