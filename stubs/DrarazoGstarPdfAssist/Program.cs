// Stand-in for DrarazoGstarPdfAssist.exe, the helper the plug-in starts (found through DRARAZO_GSTAR_ASSIST or beside
// the plug-in) just before it queues the host's PDFIMPORT. The real helper fills the host's PDF import dialog with
// the file, page and scale, then ends. This one takes the same arguments,
//   --pdf "file.pdf" --page N --scale S --timeout SECONDS [--trigger]
// says what it would fill in and ends: 0 when the arguments are usable, 2 when not. The plug-in only waits for it to end.
using System;
using System.Globalization;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string pdf = null, page = null, scale = null, timeout = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--pdf") pdf = args[++i];
            else if (args[i] == "--page") page = args[++i];
            else if (args[i] == "--scale") scale = args[++i];
            else if (args[i] == "--timeout") timeout = args[++i];
        }
        bool ok = pdf != null && File.Exists(pdf)
            && int.TryParse(page, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) && p >= 1
            && double.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0
            && int.TryParse(timeout, NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) && t > 0;
        if (!ok)
        {
            Console.Error.WriteLine("DrarazoGstarPdfAssist: usage: --pdf \"file.pdf\" --page N --scale S --timeout SECONDS [--trigger]");
            return 2;
        }
        Console.WriteLine("DrarazoGstarPdfAssist (stand-in): PDFIMPORT dialog <- " + Path.GetFileName(pdf) + ", page " + page + ", scale " + scale);
        return 0;
    }
}
