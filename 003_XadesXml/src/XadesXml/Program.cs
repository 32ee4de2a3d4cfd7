/*
 * Picks a command and its path, address or file arguments, then runs it. Main first fills four
 * strings (command, cSend, cFile, cOut) from one of the numbered built-in presets. Positional
 * command-line arguments then replace them one by one. CERTPRIV and CERTBIN are run directly when
 * their input file exists, and GETCERT and GETVAT are always run directly; every other command,
 * unknown ones included, goes to the Okno form. The shared static nRetCode ends up as the process
 * exit code.
 */
using System;
using System.IO;

namespace XadesXml
{

    static class Program
    {
        #region Fields
        /// <summary>
        /// Public and static so other classes can set it while the command runs. Main returns
        /// whatever value it holds at the end; it starts at 0.
        /// </summary>
        public static int nRetCode = 0;
        #endregion Fields

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, which Main runs on.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // What cSend, cFile and cOut hold depends on cType. It can be a folder, an input file,
            // a service URL, a reference number or an output path.
            string cType = "";
            string cSend = "";
            string cFile = "";
            string cOut = "";
            // Only preset 3 sets lToken, and no argument can set it. So whenever arguments are
            // given it stays false.
            bool lToken = false;
            // nAct picks one of the numbered presets below. Its value 0 matches none of them, so
            // all strings stay empty until the arguments are read.
            int nAct = 0;
            // The presets are reached only when there are no arguments and lCheck is true; in that
            // case nAct becomes 25.
            bool lCheck = false;

            // Z wywołań
            if (args.Length == 0 && lCheck)   // Wszystko w argumentach
            {
                nAct = 25;
            }

            // Lokalny podpis dokumentu
            if (nAct == 1)
            {
                // Each preset only assigns strings. The same dispatch further down runs for
                // presets and for command-line arguments alike.
                cType = "Cert";
                cSend = @"C:\TEMP\";
                cFile = "Fv370P.Xml";
                cOut = "Wynik.Xml";
            }

            // Wysyłka dokumentu
            if (nAct == 2)
            {
                cType = "Send";
                cSend = "https://test-bramka.edeklaracje.gov.pl/uslugi/dokumenty";
                cFile = @"C:\TEMP\Aa.Xml";
                cOut = @"C:\TEMP\Aa_Ret.Xml";
            }

            // Odbiór UPO
            if (nAct == 3)
            {
                cType = "Get";
                cSend = "https://test-bramka.edeklaracje.gov.pl/uslugi/dokumenty";
                cFile = @"49c9eddd49c86d1e3e10790a7f1088f5";         // numer referencyjny 
                cOut = @"D:\TEMP\Upo.Xml";
                lToken = true;
            }

            // Test
            if (nAct == 4)
            {
                cType = "Test";
            }

            // Podpis dokumentu z osadzonym certyfikatem
            if (nAct == 5)
            {
                cType = "CertEmb";
                cSend = @"C:\TEMP\";
                cFile = "Fv370P.Xml";
                cOut = "Wynik.Xml";
            }

            // Podpis Binarny
            if (nAct == 6)
            {
                cType = "CertBin";
                cSend = @"D:\TEMP\";
                cFile = "Fv370P.Xml";
                // This later cFile assignment replaces the one just above, so only this value is
                // used.
                cFile = "SprFk_1.Xml";
                cOut = "Wynik.Xml";
            }

            if (nAct == 7)
            {
                cType = "PitXml";
                cSend = @"C:\TEMP\PitXml_1.Xml";
            }

            if (nAct == 8)
            {
                cType = "PitSend";
                cSend = @"D:\TEMP\PitSnd_2.Xml";
            }

            if (nAct == 9)
            {
                cType = "CertOut";
                cSend = @"D:\TEMP\";
                cFile = "Fv25459_Org.Xml";
                cFile = "SprFk_1.Xml";
                cOut = "Fv25459_Sign.Xml";
            }

            // Wysyłka JPK
            if (nAct == 10)
            {
                cType = "SendJpk";
                cSend = @"D:\TEMP\JpkSend_1.Xml";
            }

            // Odbiór UPO JPK
            if (nAct == 11)
            {
                cType = "JpkGet";
                cSend = "https://test-e-dokumenty.mf.gov.pl";
                cFile = "21a2647d01e7f18c00000047439914ae";         // numer referencyjny 
                cOut = @"D:\TEMP\Upo.Xml";
            }

            // Test
            if (nAct == 12)
            {
                cType = "CheckJpk";
                cSend = @"D:\TEMP\JpkSend_2.Xml";
            }

            // Weryfikacja dokumentu
            if (nAct == 13)
            {
                cType = "CheckXml";
                cSend = @"D:\TEMP\SignedXml_5.Xml";
            }

            // Wysyłka zlecenia do banku
            if (nAct == 14)
            {
                cType = "SendPko";
                cSend = @"D:\TEMP\Przelew_1.Xml";
            }

            // Pobranie listy cetricat użytkownika
            if (nAct == 15)
            {
                cType = "GetCert";
                cSend = @"D:\TEMP\CertList.Xml";
            }

            // Pobranie wyciągu z rachunku użytkownika
            if (nAct == 16)
            {
                cType = "GetPko";
                cSend = @"D:\TEMP\Wyciag_1.Xml";
                cFile = @"D:\TEMP\WyciagWynik_1.Xml";
            }

            // Sprawdzenie numerów VAT KE
            if (nAct == 17)
            {
                cType = "CheckVat";
                cSend = @"D:\TEMP\CheckVat_3.Xml";
            }

            if (nAct == 18)
            {
                cType = "GetVat";
                cSend = @"D:\TEMP\CheckVat_3.Xml";
            }

            // Podpisanie pliku metryki i wyslanie do systemu ESPR
            if (nAct == 19)
            {
                cType = "SendSpr";
                cSend = @"D:\TEMP\eSPR_metrics_1.Xml";
            }

            // Odebranie UPO sprawozdania
            if (nAct == 20)
            {
                cType = "SprGet";
                cSend = "https://e-sprawozdania-tst.mf.gov.pl/dmz/api/espr/";
                cFile = "a79f1592b321425c98ff366f331dd88b";         // numer referencyjny 
                cOut = @"D:\TEMP\Upo.Xml";
            }

            // Podpisanie dokumentu Xml
            if (nAct == 21)
            {
                cType = "SignXml";
                cSend = @"D:\TEMP\SprFk_2.Xml";
                cFile = @"D:\TEMP\SprFk_2_Signed.Xml";
            }

            // Podpisanie dokumentu Xml
            if (nAct == 22)
            {
                cType = "SignXml";
                // The second assignment replaces the first, so cType ends as SignXades.
                cType = "SignXades";
                cSend = @"C:\TEMP\Sprawozdanie.Xml";
                cFile = @"C:\TEMP\SprawozdanieSigned.Xml";
            }

            // Sprawdzenie Xml z użyciem schemat XML 
            if (nAct == 23)
            {
                cType = "CheckXsd";
                cSend = @"D:\TEMP\eKsef.Xml";
                cFile = @"D:\TEMP\schemat_Fa_2.xsd";
            }

            // Test regex
            if (nAct == 24)
            {
                cType = "PitTest";
                cSend = @"D:\TEMP\PitSnd_1.Xml";
            }

            // Sprawdzenie Xml FA KSeF
            if (nAct == 25)
            {
                cType = "CheckKSeF";
                // As above, only the later cType value is kept.
                cType = "CheckFvKSeF";
                cSend = @"D:\TEMP\eKsef.Xml";
                cFile = @"D:\TEMP\JPK\KSeF\schemat_Fa_2.xsd";
            }

            // Test zapisu PFX
            if (nAct == 26)
            {
                cType = "ImportPem";
                cSend = @"D:\TEMP\MyCert.Pfx";
                cFile = "<password>";
            }

            if (nAct == 27)
            {
                cType = "CertUsb";
            }


            // Przyjmowanie argumentów bezpośrednio
            if (args.Length != 0)
            {
                // Arguments override presets by position: args[0] is the command, args[1] is
                // cSend, args[2] is cFile and args[3] is cOut. Missing ones keep the preset or
                // empty value, and extra ones are ignored.
                cType = args[0];
            }

            if (args.Length > 1)
            {
                cSend = args[1];
            }

            if (args.Length > 2)
            {
                cFile = args[2];
            }

            if (args.Length > 3)
            {
                cOut = args[3];
            }

            // Both calls must run before any window is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // The log records the command, address and file, but not cOut.
            Util.SaveLog("XadesXml : cmd:" + cType + ", adres:" + cSend + ", cPath:" + cFile);
            // Commands match case-insensitively through ToUpper. Paths are built by plain
            // concatenation, so cSend must end with a separator: cSend "D:\TEMP\" and cFile
            // "a.xml" give "D:\TEMP\a.xml". If the file is missing, the chain falls through, and a
            // CERTPRIV or CERTBIN command ends up in the Okno form.
            if (cType.ToUpper() == "CERTPRIV" && File.Exists(cSend + cFile))
            {
                var oCert = new SignPriv();
                oCert.SignXml(cSend + cFile, cSend + cOut);
            }
            else if (cType.ToUpper() == "CERTBIN" && File.Exists(cSend + cFile))
            {
                var oCert = new SignPriv();
                oCert.SignBin(cSend + cFile, cSend + cOut);
            }
            else if (cType.ToUpper() == "GETCERT")
            {
                // GETCERT and GETVAT take only cSend; cFile and cOut are not passed.
                CertProc.SaveCert(cSend);
            }
            else if (cType.ToUpper() == "GETVAT")
            {
                CheckVat.GetVat(cSend);
            }
            else {
                // Run blocks until the form closes. This is the only place lToken is handed on.
                System.Windows.Forms.Application.Run(new Okno(cType, cSend, cFile, cOut, lToken));
            }
            // The ExitCode property and the return value both carry nRetCode, so the caller sees
            // the same code either way.
            Environment.ExitCode = Program.nRetCode;

            return Program.nRetCode;
         }
    }
}
