/*
 * Turns numbers and money amounts into Polish words. GetSlownie splits a decimal into whole units
 * and hundredths and spells each through LiczbaSlownie. LiczbaSlownie builds the text from
 * three-digit groups using the word arrays, and the currency name is picked in the form that
 * matches the count. OldGetSlownie reaches a similar text by another route: T6, T3 and T1 cascade
 * from millions down to units. Each of them fills string fragments through A1, A2, A3 and GetTxt,
 * and the caller joins what they leave in LK.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZaldaRex {
    public static class Slownie {
        #region Literki
        /// <summary>
        /// L1 to L9 are digit words and L0 is empty, so a zero digit adds nothing. L10 to L16 are
        /// teen stems joined to L18, and L19 to L21 are tens endings. L22 to L25 are hundreds words
        /// and endings, and L26 to L31 are the space-padded thousand and million forms.
        /// </summary>
        private static string L0 = "";
        private static string L1 = "jeden";
        private static string L2 = "dwa";
        private static string L3 = "trzy";
        private static string L4 = "cztery";
        private static string L5 = "pięć";
        private static string L6 = "sześć";
        private static string L7 = "siedem";
        private static string L8 = "osiem";
        private static string L9 = "dziewięć";
        private static string L10 = "jede";
        private static string L11 = "dwa";
        private static string L12 = "trzy";
        private static string L13 = "czter";
        private static string L14 = "pięt";
        private static string L15 = "szes";
        private static string L16 = "dziewięt";
        private static string L17 = "dziesięć";
        private static string L18 = "naście";
        private static string L19 = "dzieścia";
        private static string L20 = "dzieści";
        private static string L21 = "dziesiąt";
        private static string L22 = "sto";
        private static string L23 = "dwieście";
        private static string L24 = "sta";
        private static string L25 = "set";
        private static string L26 = " tysiąc ";
        private static string L27 = " tysiące ";
        private static string L28 = " tysięcy ";
        private static string L29 = " milion ";
        private static string L30 = " miliony ";
        private static string L31 = " milionów ";
        #endregion
        /// <summary>
        /// Scratch state shared by the Old* routines through static fields. Only LT3 and LT6 are
        /// reset on entry, and nothing is synchronized, so concurrent calls can mix in fragments
        /// of each other.
        /// </summary>
        private static string LK = "";
        private static string LT3 = "";
        private static string LT6 = "";
        private static string LB1 = "";
        private static string LB2 = "";
        private static string LB3 = "";
        /// <summary>
        /// SA holds the whole amount being spelled and S holds the group in progress, which A1
        /// truncates. S2 and S3 hold the last two and the last three digits of S.
        /// </summary>
        private static decimal SA = 0;
        private static decimal S = 0;
        private static decimal S2 = 0;
        private static decimal S3 = 0;
        private static decimal Grosze = 0;

        /// <summary>
        /// Returned only when the whole value is 0; a zero group inside a larger number adds no
        /// word.
        /// </summary>
        static string zero = "zero";

        // oddzielnie jednostki, dziesiątki, setki
        static string[] jednosci = { "", " jeden ", " dwa ", " trzy ", " cztery ", " pięć ", " sześć ", " siedem ", " osiem ", " dziewięć " };
        /// <summary>
        /// Each array is indexed by one digit, and its entries are padded with spaces on both
        /// sides, which is why LiczbaSlownie collapses double spaces and trims.
        /// </summary>
        static string[] dziesiatki = { "", " dziesięć ", " dwadzieścia ", " trzydzieści ", " czterdzieści ", " pięćdziesiąt ", " sześćdziesiąt ", " siedemdziesiąt ", " osiemdziesiąt ", " dziewięćdziesiąt " };
        /// <summary>
        /// Indexed by the units digit of 11 to 19. Entry 0 is read only for higher groups ending in
        /// 10, as in 10,000, which gives dziesięć tysięcy.
        /// </summary>
        static string[] nascie = { "dziesięć", " jedenaście ", " dwanaście ", " trzynaście ", " czternaście ", " piętnaście ", " szesnaście ", " siedemnaście ", " osiemnaście ", " dziewiętnaście " };
        static string[] setki = { "", " sto ", " dwieście ", " trzysta ", " czterysta ", " pięćset ", " sześćset ", " siedemset ", " osiemset ", " dziewięćset " };

        /// <summary>
        /// Rows are thousands, millions and billions. Columns are the forms for one, for counts
        /// ending in 2 to 4, and for the rest. Three rows reach the int maximum of 2,147,483,647.
        /// </summary>
        static string[,] rzedy = {
    { " tysiąc ", " tysiące ",  " tysięcy "},
    { " milion ", " miliony ",  " milionów "},
    { " miliard ", " miliardy ",  " miliardów "},
  };

        /// <summary>
        /// Only these three codes are declined. WalutaSlownie writes any other code as it is.
        /// </summary>
        private static Dictionary<string, string[]> Waluty = new Dictionary<string, string[]>
{
    { "PLN", new[] { "złoty", "złote", "złotych" } },
    { "RUB", new[] { "rubel", "ruble", "rubli" } },
    { "USD", new[] { "dolar", "dolary", "dolarów" } }
};

        public static string LiczbaSlownie(int liczba)
        {
            // The padded words leave double spaces where they meet, and these are replaced and the
            // ends trimmed, so 1234 returns tysiąc dwieście trzydzieści cztery.
            return LiczbaSlownieBase(liczba).Replace("  "," ").Trim();
        }

        public static string WalutaSlownie(int liczba, string kodWaluty)
        {
            // The index comes from DeklinacjaWalutyIndex, for example 1 gives "złoty", 22 gives
            // "złote" and 25 gives "złotych".
            // A code outside the table is written as it is, as in the fraction format.
            return Waluty.ContainsKey(kodWaluty) ? Waluty[kodWaluty][DeklinacjaWalutyIndex(liczba)] : kodWaluty;
        }

        /// <summary>
        /// Builds the text right to left: the lowest three digits first, then one pass per higher
        /// group of three, each inserting its words and order name at the front. A negative value
        /// gives negative remainders and so a negative array index, so callers pass the magnitude;
        /// GetSlownie removes the sign first.
        /// </summary>
        private static string LiczbaSlownieBase(int wartosc)
        {
            StringBuilder sb = new StringBuilder();

            // Zero is caught here because the group logic below writes nothing for a zero digit.
            if (wartosc == 0) return zero;

            int jedn = wartosc % 10;
            int dzies = wartosc % 100;
            int setk = (wartosc % 1000) / 100;

            // The lowest group spells 11 to 19 as one word. 10 goes to the else branch, where
            // jednosci[0] is empty and dziesiatki[1] gives dziesięć.
            if (dzies > 10 && dzies < 20) sb.Insert(0, nascie[jedn]);
            else
            {
                sb.Insert(0, jednosci[jedn]);
                sb.Insert(0, dziesiatki[dzies / 10]);
            }

            // For 1234 the low group reads dwieście trzydzieści cztery, with tens inserted before
            // units and hundreds before both. The loop then sees a thousands group of 1.
            sb.Insert(0, setki[setk]);
            wartosc /= 1000;
            int pozycja = 0;
            // pozycja picks the rzedy row: 0 for thousands, 1 for millions, 2 for billions.
            for (; wartosc > 0; wartosc /= 1000)
            {
                jedn = wartosc % 10;
                dzies = wartosc % 100;
                setk = (wartosc % 1000) / 100;
                bool niezero = (wartosc % 1000) != 0;
                // A group below 10 keeps only its units digit. A 1 gives the bare order name
                // without jeden, so 1000 reads tysiąc. 2 to 4 give the digit word with the few
                // form, and 5 to 9 give the many form. A 0 gives nothing at all, so 1,000,000
                // carries no tysięcy.
                if ((wartosc % 1000) / 10 == 0)
                {
                    if (jedn == 1) sb.Insert(0, rzedy[pozycja, 0]);
                    else if (jedn >= 2 && jedn <= 4) sb.Insert(0, rzedy[pozycja, 1]);
                    else if (niezero) sb.Insert(0, rzedy[pozycja, 2]);
                    if (jedn > 1) sb.Insert(0, jednosci[jedn]);
                }
                else
                {
                    // From 10 up, a teen ending always takes the many form, as 15,000 gives
                    // piętnaście tysięcy. Otherwise a units digit of 2 to 4 takes the few form, so
                    // 22,000 reads dwadzieścia dwa tysiące while 21,000 reads dwadzieścia jeden
                    // tysięcy.
                    if (dzies >= 10 && dzies < 20)
                    {
                        sb.Insert(0, rzedy[pozycja, 2]);
                        sb.Insert(0, nascie[dzies % 10]);
                    }
                    else
                    {
                        // The niezero test matters when the last two digits are 00: 300,000 still
                        // takes tysięcy, then gets trzysta from setki.
                        if (jedn >= 2 && jedn <= 4) sb.Insert(0, rzedy[pozycja, 1]);
                        else if (niezero) sb.Insert(0, rzedy[pozycja, 2]);
                        sb.Insert(0, jednosci[jedn]);
                        sb.Insert(0, dziesiatki[dzies / 10]);
                    }
                    sb.Insert(0, setki[setk]);
                }
                pozycja++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the column of a Waluty entry: 0 only for exactly 1, 2 when the last two digits
        /// are 10 to 19, and 1 for a last digit of 2 to 4. Anything else returns 2. So 12 and 112
        /// give 2, 0 and 101 give 2, and 1002 gives 1.
        /// </summary>
        private static int DeklinacjaWalutyIndex(int liczba)
        {
            if (liczba == 1)
                return 0;

            int lastTwoDigits = liczba % 100;
            if (lastTwoDigits >= 10 && lastTwoDigits < 20)
                return 2;

            int lastDigit = liczba % 10;
            if (lastDigit >= 2 && lastDigit <= 4)
                return 1;

            return 2;
        }

        /// <summary>
        /// Spells the whole part and the hundredths separately. With lGrosze, the hundredths follow
        /// in words after the declined currency name, which is PLN when none is given, and groszy
        /// is added only when no currency was given. For example, 2.05 with no currency gives dwa
        /// złote pięć groszy.
        /// </summary>
        public static string GetSlownie(decimal nSuma, string cWaluta, bool lGrosze)
        {
            string cRet = "";
            bool lMinu = false;
            if (nSuma < 0)
            {
                nSuma = nSuma * -1;
                lMinu = true;
            }
            // Convert.ToInt32 throws OverflowException when the whole part lies outside the int
            // range.
            int nZlote = Convert.ToInt32(Math.Floor(nSuma));
            // The fraction is rounded to two places before scaling, for example 12.345 gives 0.34
            // and then 34. A fraction that rounds up to 1.00 is carried, so 12.999 is 13.
            int nGrosze = Convert.ToInt32(Math.Round(nSuma - Math.Floor(nSuma), 2) * 100);
            // Math.Round rounds midpoints to even by default, so a fraction of 0.125 gives 12
            // hundredths and 0.135 gives 14. A rounding up to 100 is folded back here.
            if (nGrosze == 100)
            {
                nGrosze = 0;
                nZlote++;
            }
            if (lGrosze)
            {
                // Zero hundredths are still written out, as zero groszy. Double spaces from padded
                // words are removed at the end.
                cRet = Slownie.LiczbaSlownie(nZlote) + " " + Slownie.WalutaSlownie(nZlote, cWaluta != "" ? cWaluta : "PLN") + " " + Slownie.LiczbaSlownie(nGrosze);
                if( cWaluta == "" ) {
                    cRet += " groszy";
                }
            }
            else
            {
                // The hundredths print as digits without padding, so 100.05 gives sto i 5/100,
                // followed by the currency code as given.
                cRet = Slownie.LiczbaSlownie(nZlote) + " i " + nGrosze.ToString().Trim() + "/100";
                if (cWaluta != "")
                {
                    cRet += " " + cWaluta;
                }
            }
            // The sign returns only as a word prefix, so -2.05 reads minus dwa złote pięć groszy.
            cRet = (lMinu ? "minus " : "") + cRet.Replace("  ", " ");
            return cRet;
        }

        /// <summary>
        /// Takes the same inputs as GetSlownie, but the currency is not declined: a code is
        /// appended as given, and the default unit is always złotych. One is spelled with its digit
        /// word, so 1234.50 with no currency gives jeden tysiąc dwieście trzydzieści cztery złotych
        /// pięćdziesiąt groszy.
        /// </summary>
        public static string OldGetSlownie(decimal nSuma, string cWaluta, bool lGrosze)
        {
            string cRet = "";
            bool lMinu = false;
            if (nSuma < 0)
            {
                nSuma = nSuma * -1;
                lMinu = true;
            }
            // SA is floored while the fraction uses Truncate. The two agree because the value was
            // made non-negative above. The thousands and millions text of an earlier call is cleared.
            Slownie.SA = Math.Floor(nSuma);
            Slownie.LT3 = "";
            Slownie.LT6 = "";

            Slownie.Grosze = Math.Round(nSuma - Math.Truncate(nSuma), 2);
            if (Slownie.Grosze == 1M)
            {
                Slownie.Grosze = 0;
                Slownie.SA++;
            }

            // Only the top routine for the size of the amount is called. T6 ends by calling T3 and
            // T3 ends by calling T1, so each lower group is spelled once, and LK ends up holding
            // the whole text.
            if (Slownie.SA >= 1000000M)
            {
                Slownie.T6();
            }
            else
            {
                if (Slownie.SA >= 1000M)
                {
                    Slownie.T3();
                }
                else
                {
                    Slownie.S = Slownie.SA;
                    Slownie.T1();
                }
            }

            // A zero amount leaves every fragment empty, so zero is written explicitly; 0.40 gives
            // zero złotych czterdzieści groszy.
            if (Slownie.SA == 0)
            {
                Slownie.LK = "zero";
            }

            if (lGrosze)
            {
                if (cWaluta != "")
                {
                    Slownie.LK = Slownie.LK + " " + cWaluta + " ";
                }
                else
                {
                    Slownie.LK += " złotych ";
                }

                cRet = Slownie.LK;
                Slownie.L0 = "";
                Slownie.LK = "";

                // The hundredths go through T2 as a fresh amount. LT3 is cleared because T2 puts
                // it in front of the hundredths words, which would otherwise repeat the thousands
                // text of the whole part.
                Slownie.Grosze *= 100;
                Slownie.LT3 = "";
                Slownie.LT6 = "";
                Slownie.SA = Slownie.Grosze;
                Slownie.S = Slownie.Grosze;
                Slownie.T2();
                cRet += Slownie.LK;
                if( cWaluta == "" ) {
                    // S holds the truncated hundredths after T2, so zero hundredths produce empty
                    // words, and zero groszy is written instead.
                    if( Slownie.S > 0 ) {
                        cRet += " groszy";
                    } else {
                        cRet += " zero groszy";
                    }
                }
            }
            else
            {
                Slownie.Grosze *= 100;
                // The hundredths are written as digits over 100 with no leading zero, and the code
                // follows as given.
                cRet = Slownie.LK + " i " + Math.Round(Slownie.Grosze, 0).ToString("").Trim() + "/100";
                if (cWaluta != "")
                {
                    cRet += " " + cWaluta;
                }
            }
            cRet = (lMinu ? "minus " : "") + cRet.Replace("  ", " ");
            return cRet;
        }
        /// <summary>
        /// Spells a value below 100. S is taken modulo 100 and rounded to two places, then A1 gives
        /// the units or teen word and A2 the tens. A3 is not called, so LB3 stays empty. For 47
        /// hundredths, LB2 is czterdzieści and LB1 is siedem.
        /// </summary>
        private static void T2()
        {
            Slownie.LB1 = "";
            Slownie.LB2 = "";
            Slownie.LB3 = "";
            Slownie.S = Slownie.SA % 100M;
            Slownie.S = Math.Round(Slownie.S, 2);
            Slownie.A1();
            Slownie.A2();
            Slownie.LK = Slownie.LT3 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1;
        }
        /// <summary>
        /// Spells the lowest three digits of SA and puts LT3, which carries any million and
        /// thousand words, in front, leaving the full text in LK. The three fragments are reset
        /// first because A1 to A3 set them only when their digits call for a word.
        /// </summary>
        private static void T1()
        {
            Slownie.LB1 = "";
            Slownie.LB2 = "";
            Slownie.LB3 = "";
            Slownie.S = Slownie.SA % 1000M;
            Slownie.A1();
            Slownie.A2();
            Slownie.A3();
            Slownie.LK = Slownie.LT3 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1;
        }
        /// <summary>
        /// Spells the thousands group. S is SA divided by 1000 with its fraction, which A1
        /// truncates, and the A routines look only at the last three digits, so for 2,345,678 the
        /// group is 345. The group words and thousand form go after LT6, and T1 then adds the
        /// lowest group.
        /// </summary>
        private static void T3()
        {
            Slownie.LT3 = "";
            Slownie.LB1 = "";
            Slownie.LB2 = "";
            Slownie.LB3 = "";
            Slownie.S = Slownie.SA / 1000M;
            Slownie.A1();
            Slownie.A2();
            Slownie.A3();

            // An all-zero thousands group adds no word, so 2,000,500 reads dwa miliony pięćset
            // with no tysięcy.
            if( Slownie.LB1.Length == 0 && Slownie.LB2.Length == 0 && Slownie.LB3.Length == 0 ) {
                Slownie.LT3 = Slownie.LT6;
            } else {
                // Math.Truncate(S) is the whole number of thousands including millions, so tysiąc
                // is chosen only for amounts from 1000 to 1999. Otherwise a last digit of 2 to 4
                // outside 12 to 14 takes tysiące, as in 3000 or 24,000, and the rest take tysięcy.
                if (Math.Truncate(Slownie.S) == 1M){
                    Slownie.LT3 = Slownie.LT6 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L26;
                } else { 
                    if ((Slownie.S % 10M > 1M) && (Slownie.S % 10M < 5M)){
                        if( Slownie.S % 100M < 10M || Slownie.S % 100M > 20M ){
                            Slownie.LT3 = Slownie.LT6 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L27;
                        } else {
                            Slownie.LT3 = Slownie.LT6 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L28;
                        }
                    } else {
                        Slownie.LT3 = Slownie.LT6 + Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L28;
                    }
                }
            }
            Slownie.T1();
        }
        /// <summary>
        /// Spells the millions count the same way T3 spells thousands, using milion, miliony or
        /// milionów. It stores the result in LT6, which T3 puts in front.
        /// </summary>
        private static void T6()
        {
            Slownie.LT6 = "";
            Slownie.LB1 = "";
            Slownie.LB2 = "";
            Slownie.LB3 = "";
            Slownie.S = Slownie.SA / 1000000M;
            Slownie.A1();
            Slownie.A2();
            Slownie.A3();

            // For 1,500,000, S truncates to 1 and LT6 becomes jeden milion. For 5,000,000 the last
            // branch gives pięć milionów.
            if (Math.Truncate(Slownie.S) == 1M){
                Slownie.LT6 = Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L29;
            } else {
                if ((Slownie.S % 10M > 1M) && (Slownie.S % 10M < 5M)){
                    if (Slownie.S % 100M < 10M || Slownie.S % 100M > 20M) {
                        Slownie.LT6 = Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L30;
                    } else {
                        Slownie.LT6 = Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L31;
                    }
                } else {
                    Slownie.LT6 = Slownie.LB3 + Slownie.LB2 + Slownie.LB1 + Slownie.L31;
                }
            }
            Slownie.T3();
        }
        /// <summary>
        /// Sets LB1 to the units or teen word of S, looking only at its last two digits. Below 10
        /// or above 20, the plain digit word comes from L0 to L9, empty for 0, and 10 gives
        /// dziesięć. Exactly 20 matches no test and leaves LB1 empty, so A2 alone writes
        /// dwadzieścia. Truncating S here also affects A2, A3 and the form tests after them.
        /// </summary>
        private static void A1()
        {
            Slownie.S = Math.Truncate(Slownie.S);
            if ((Slownie.S % 10M <= 9M) && (Slownie.S % 100M < 10M) || (Slownie.S % 10M <= 9M) && (Slownie.S % 100M > 20M))
            {
                Slownie.LB1 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S % 10M).ToString());
                return;
            }
            if (Slownie.S % 100M == 10M)
            {
                Slownie.LB1 = Slownie.L17;
                return;
            }
            // 11 to 16 take stems L10 to L15 via S % 20 - 1, for example 14 gives "czter" + "naście".
            // These steps run in order, so the 17-to-19 cases only get here when the value is 17
            // or more.
            if (Slownie.S % 100M <= 16M)
            {
                // S % 20 equals the last two digits here because 100 is a multiple of 20, so 111
                // and 211 also reach L10 and read jedenaście.
                Slownie.LB1 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S % 20M - 1M).ToString()) + Slownie.L18;
                return;
            }
            // 17 and 18 use the full digit words siedem and osiem as stems; 19 needs the separate
            // stem L16.
            if ((Slownie.S % 100M == 18M) || (Slownie.S % 100M == 17M))
            {
                Slownie.LB1 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S % 10M).ToString()) + Slownie.L18;
                return;
            }
            if (Slownie.S % 100M == 19M)
            {
                Slownie.LB1 = Slownie.L16 + Slownie.L18;
            }
        }

        /// <summary>
        /// Sets LB2 to the tens word from the last two digits of S. It leaves LB2 alone below 20,
        /// where A1 covers the teens. From 50 up, the tens digit word takes dziesiąt, so 70 gives
        /// siedemdziesiąt. The 40s, 30s and 20s are built from the stems czter, trzy and dwa with
        /// dzieści or dzieścia. Each word ends in a space before the units.
        /// </summary>
        private static void A2()
        {
            Slownie.S2 = Slownie.S % 100M;
            if (Slownie.S2 >= 50M)
            {
                Slownie.LB2 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S2 / 10M).ToString()) + Slownie.L21 + " ";
                return;
            }
            if (Slownie.S2 >= 40M)
            {
                Slownie.LB2 = Slownie.L13 + Slownie.L20 + " ";
                return;
            }
            if (Slownie.S2 >= 30M)
            {
                Slownie.LB2 = Slownie.L3 + Slownie.L20 + " ";
                return;
            }
            if (Slownie.S2 >= 20M)
            {
                Slownie.LB2 = Slownie.L2 + Slownie.L19 + " ";
            }
        }

        /// <summary>
        /// Sets LB3 from the last three digits. 500 and up take the digit word plus set, as in
        /// pięćset, and 300 and 400 take sta, as in trzysta and czterysta. 200 and 100 are fixed as
        /// dwieście and sto, and below 100 LB3 keeps its reset value.
        /// </summary>
        private static void A3()
        {
            Slownie.S3 = Slownie.S % 1000M;
            if (Slownie.S3 >= 500M)
            {
                Slownie.LB3 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S3 / 100M).ToString()) + Slownie.L25 + " ";
                return;
            }
            if (Slownie.S3 >= 300M)
            {
                Slownie.LB3 = Slownie.GetTxt("L" + Math.Truncate(Slownie.S3 / 100M).ToString()) + Slownie.L24 + " ";
                return;
            }
            if (Slownie.S3 >= 200M)
            {
                Slownie.LB3 = Slownie.L23 + " ";
                return;
            }
            if (Slownie.S3 >= 100M)
            {
                Slownie.LB3 = Slownie.L22 + " ";
            }
        }

        /// <summary>
        /// Maps a name built from L and a number to the field of that name, L0 to L31; any other
        /// string is returned unchanged. The callers build only names from L0 to L15, from single
        /// digits or from S % 20 - 1.
        /// </summary>
        private static string GetTxt(string cTxt)
        {
            string cRet = "";
            if (cTxt == "L0")
            {
                cRet = Slownie.L0;
            }
            else
            {
                if (cTxt == "L1")
                {
                    cRet = Slownie.L1;
                }
                else
                {
                    if (cTxt == "L2")
                    {
                        cRet = Slownie.L2;
                    }
                    else
                    {
                        if (cTxt == "L3")
                        {
                            cRet = Slownie.L3;
                        }
                        else
                        {
                            if (cTxt == "L4")
                            {
                                cRet = Slownie.L4;
                            }
                            else
                            {
                                if (cTxt == "L5")
                                {
                                    cRet = Slownie.L5;
                                }
                                else
                                {
                                    if (cTxt == "L6")
                                    {
                                        cRet = Slownie.L6;
                                    }
                                    else
                                    {
                                        if (cTxt == "L7")
                                        {
                                            cRet = Slownie.L7;
                                        }
                                        else
                                        {
                                            if (cTxt == "L8")
                                            {
                                                cRet = Slownie.L8;
                                            }
                                            else
                                            {
                                                if (cTxt == "L9")
                                                {
                                                    cRet = Slownie.L9;
                                                }
                                                else
                                                {
                                                    if (cTxt == "L10")
                                                    {
                                                        cRet = Slownie.L10;
                                                    }
                                                    else
                                                    {
                                                        if (cTxt == "L11")
                                                        {
                                                            cRet = Slownie.L11;
                                                        }
                                                        else
                                                        {
                                                            if (cTxt == "L12")
                                                            {
                                                                cRet = Slownie.L12;
                                                            }
                                                            else
                                                            {
                                                                if (cTxt == "L13")
                                                                {
                                                                    cRet = Slownie.L13;
                                                                }
                                                                else
                                                                {
                                                                    if (cTxt == "L14")
                                                                    {
                                                                        cRet = Slownie.L14;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (cTxt == "L15")
                                                                        {
                                                                            cRet = Slownie.L15;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (cTxt == "L16")
                                                                            {
                                                                                cRet = Slownie.L16;
                                                                            }
                                                                            else
                                                                            {
                                                                                if (cTxt == "L17")
                                                                                {
                                                                                    cRet = Slownie.L17;
                                                                                }
                                                                                else
                                                                                {
                                                                                    if (cTxt == "L18")
                                                                                    {
                                                                                        cRet = Slownie.L18;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        if (cTxt == "L19")
                                                                                        {
                                                                                            cRet = Slownie.L19;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            if (cTxt == "L20")
                                                                                            {
                                                                                                cRet = Slownie.L20;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                if (cTxt == "L21")
                                                                                                {
                                                                                                    cRet = Slownie.L21;
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    if (cTxt == "L22")
                                                                                                    {
                                                                                                        cRet = Slownie.L22;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        if (cTxt == "L23")
                                                                                                        {
                                                                                                            cRet = Slownie.L23;
                                                                                                        }
                                                                                                        else
                                                                                                        {
                                                                                                            if (cTxt == "L24")
                                                                                                            {
                                                                                                                cRet = Slownie.L24;
                                                                                                            }
                                                                                                            else
                                                                                                            {
                                                                                                                if (cTxt == "L25")
                                                                                                                {
                                                                                                                    cRet = Slownie.L25;
                                                                                                                }
                                                                                                                else
                                                                                                                {
                                                                                                                    if (cTxt == "L26")
                                                                                                                    {
                                                                                                                        cRet = Slownie.L26;
                                                                                                                    }
                                                                                                                    else
                                                                                                                    {
                                                                                                                        if (cTxt == "L27")
                                                                                                                        {
                                                                                                                            cRet = Slownie.L27;
                                                                                                                        }
                                                                                                                        else
                                                                                                                        {
                                                                                                                            if (cTxt == "L28")
                                                                                                                            {
                                                                                                                                cRet = Slownie.L28;
                                                                                                                            }
                                                                                                                            else
                                                                                                                            {
                                                                                                                                if (cTxt == "L29")
                                                                                                                                {
                                                                                                                                    cRet = Slownie.L29;
                                                                                                                                }
                                                                                                                                else
                                                                                                                                {
                                                                                                                                    if (cTxt == "L30")
                                                                                                                                    {
                                                                                                                                        cRet = Slownie.L30;
                                                                                                                                    }
                                                                                                                                    else
                                                                                                                                    {
                                                                                                                                        if (cTxt == "L31")
                                                                                                                                        {
                                                                                                                                            cRet = Slownie.L31;
                                                                                                                                        }
                                                                                                                                        else
                                                                                                                                        {
                                                                                                                                            cRet = cTxt;
                                                                                                                                        }
                                                                                                                                    }
                                                                                                                                }
                                                                                                                            }
                                                                                                                        }
                                                                                                                    }
                                                                                                                }
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return cRet;
        }
        /// <summary>
        /// Always spells the hundredths in words.
        /// </summary>
        public static string GetSlownie(decimal nKwota, string cWaluta)
        {
            return Slownie.GetSlownie(nKwota, cWaluta, true);
        }

        /// <summary>
        /// With no currency, the PLN forms are used and groszy is added.
        /// </summary>
        public static string GetSlownie(decimal nKwota)
        {
            return Slownie.GetSlownie(nKwota, "");
        }
    }
}
