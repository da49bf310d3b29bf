/*
 * Prints the erase dialog's texts to the console as a plain-text mock-up: caption and prompt, the
 * selection line, the erase radio buttons, the eject checkbox, two status lines and the cancel
 * button. An optional first argument sets Texts.Culture before any text is read, so every later
 * property lookup uses that culture.
 */
using System;
using System.Globalization;
using Texts = StringsResourccesFile.StringsResourccesFile;

namespace StringsResourccesFile.Example
{
    /// <summary>
    /// Prints the erase dialog's texts; an optional argument names the culture to look them up in.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
                Texts.Culture = new CultureInfo(args[0]);

            // UTF-8 output lets any non-ASCII characters in the looked-up texts print on consoles
            // whose default encoding lacks them.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine("[{0}] {1}", Texts.IDD_DLG_ERASECD_CAPTION, Texts.IDD_DLG_ERASECD);
            Console.WriteLine(Texts.IDD_DLG_ERASECD_LTEXT_1);
            Console.WriteLine("{0} {1}", Texts.IDD_DLG_ERASECD_SEL, Texts.IDD_VIEW_NOTAVALIBLE);
            Console.WriteLine(Texts.IDD_DLG_ERASECD_GROUPBOX);
            Console.WriteLine("  ( ) {0}", Texts.IDC_QUICKERASE);
            Console.WriteLine("  ( ) {0}", Texts.IDC_FULLERASE);
            Console.WriteLine("  [ ] {0}", Texts.IDC_CHECK_EJECT);
            Console.WriteLine("{0} {1}", Texts.IDS_STR_STATUS, Texts.IDS_CD_ERASEWAIT_1);
            Console.WriteLine("{0} {1}", Texts.IDS_STR_STATUS, Texts.IDS_ERASE_COMPLETED_1);
            Console.WriteLine(Texts.IDS_ERASEANOTHERONE);
            Console.WriteLine("[{0}]", Texts.IDS_BTN_CANCEL);
        }
    }
}
