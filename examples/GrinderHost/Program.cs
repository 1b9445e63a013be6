// Example host: does the batch translator's part, loading the add-in and translating one document.
//   GrinderHost <input> <output> <pair> <style> [open]
using System;
using GrinderLib;
using SupportTaro;

namespace GrinderHost
{
    class PrintingProgress : IGrinderProgress
    {
        public int IsCancel() { return 0; }

        public void NoteTotalSize(int size) { Console.WriteLine("NoteTotalSize " + size); }

        public void NoteProcessed(int size) { Console.WriteLine("NoteProcessed " + size); }

        public void Done(int result) { Console.WriteLine("Done " + result); }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: GrinderHost <input> <output> <pair> <style> [open]");
                return 1;
            }
            var addin = new SupportTaroClass();
            addin.Init();
            addin.TranslateTaroDocumet(args[0], args[1], args[2], args[3], new PrintingProgress(),
                                       args.Length > 4 && args[4] == "open");
            addin.Term();
            return 0;
        }
    }
}
