/*
 * Turns a preset code into a WizardSelectedPreset. A 4-character code is replaced by its long form
 * from a table that CoreDesktop supplies, and a longer code is cut to 16 characters. The long form
 * must be all digits and pass a check-digit test before its fixed-position fields are read, with
 * four two-digit pairs mapped to analysis types. Init must run first, because ParseCode and
 * GetShortCode both read the tables it builds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WizardCodeParser
{
    Dictionary<string, string> shortCodeAlias;
    Dictionary<string, CompletedTests.AnalizType> codeToAnaliz;

    public void Init()
    {
        shortCodeAlias = CoreDesktop.Self.GetShortCodes();

        codeToAnaliz = new Dictionary<string, CompletedTests.AnalizType>();
        codeToAnaliz.Add("00", CompletedTests.AnalizType.none);
        codeToAnaliz.Add("01", CompletedTests.AnalizType.IPC);
        codeToAnaliz.Add("02", CompletedTests.AnalizType.covid);
        codeToAnaliz.Add("03", CompletedTests.AnalizType.fluA);
        codeToAnaliz.Add("04", CompletedTests.AnalizType.fluB);
        codeToAnaliz.Add("05", CompletedTests.AnalizType.GBS);
        codeToAnaliz.Add("06", CompletedTests.AnalizType.CT);
        codeToAnaliz.Add("07", CompletedTests.AnalizType.NG);
        codeToAnaliz.Add("08", CompletedTests.AnalizType.MG);
        codeToAnaliz.Add("09", CompletedTests.AnalizType.MTB);
    }

    /// <summary>
    /// Layout by position: 0-2 threshold, 3 zabType, 4-11 analysis codes for channels 4 down to 1,
    /// 12 a flag digit, 13-14 ampTime, 15 the check digit. For example, 1001010203040406 gives
    /// threshold 100, zabType 1, channels IPC, covid, fluA and fluB, both flags false and ampTime
    /// 40. The method returns false for lengths 0-3 and 5-15, unknown aliases, failed checks and
    /// unknown pairs.
    /// </summary>
    public bool ParseCode(string code, out WizardSelectedPreset preset)
    {
        preset = new WizardSelectedPreset();

        if ((code.ToString().Length == 4) || (code.ToString().Length >= 16))
        {
            string sCode = code;

            if (code.Length == 4)
            {
                if (shortCodeAlias.ContainsKey(code))
                {
                    sCode = shortCodeAlias[code];
                } else
                {
                    return false;
                }
            } else if (sCode.Length > 16)
            {
                sCode = sCode.Substring(0, 16);
            }

            preset.code = sCode;
            char[] ch = sCode.ToCharArray();

            if (CheckValidity(ch))
            {
                // CheckValidity has already required every character here to be a digit.
                preset.threshold = int.Parse(sCode.Substring(0,3));

                preset.zabType = int.Parse(sCode.Substring(3, 1));

                // All four pairs are checked before any channel is assigned, so an unknown pair
                // returns false with no channel set.
                if (new[] { 4, 6, 8, 10 }.Any(i => !codeToAnaliz.ContainsKey(sCode.Substring(i, 2))))
                {
                    return false;
                }
                preset.channel4 = codeToAnaliz[sCode.Substring(4, 2)];
                preset.channel3 = codeToAnaliz[sCode.Substring(6, 2)];
                preset.channel2 = codeToAnaliz[sCode.Substring(8, 2)];
                preset.channel1 = codeToAnaliz[sCode.Substring(10, 2)];

                switch (sCode.Substring(12, 1))
                {
                    case "0":
                        preset.isDirect = false;
                        preset.isProkol = false;
                        break;
                    case "1":
                        preset.isDirect = true;
                        preset.isProkol = false;
                        break;
                    case "2":
                        preset.isDirect = false;
                        preset.isProkol = true;
                        break;
                    case "3":
                        preset.isDirect = true;
                        preset.isProkol = true;
                        break;
                    // Digits 4 to 9 leave both flags as the new preset holds them.
                    default:
                        break;
                }

                preset.ampTime = int.Parse(sCode.Substring(13, 2));
                return true;
            } else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }
    
    /// <summary>
    /// Reverse lookup: returns the first alias whose long form equals the truncated code, or an
    /// empty string when none does.
    /// </summary>
    public string GetShortCode(string longCode)
    {
        if (longCode.Length > 16)
        {
            longCode = longCode.Substring(0, 16);
        }
        if (shortCodeAlias.ContainsValue(longCode))
        {
          return shortCodeAlias.FirstOrDefault(x => x.Value == longCode).Key;
        } 
        return "";
    }

    /// <summary>
    /// Sums every digit except the last and, when that sum has two digits, keeps only its last
    /// digit. The final character must equal the result. In the example above the first fifteen
    /// digits sum to 16, so the check digit is 6. A sum of 100 or more is compared whole, so it
    /// never matches a single digit.
    /// </summary>
    public bool CheckValidity(char[] ch) 
    { 
        if (ch.Length == 0) return false;

        int summ = 0, n;
        bool isCorrect = true;
        for (int i = 0; i < ch.Length - 1; i++)
        {
            if (int.TryParse(ch[i].ToString(), out n))
            {
                summ += n;
            } else
            {
                isCorrect = false;
                break;
            }
        }
        if (!isCorrect) return false;

        if (!int.TryParse(ch[ch.Length - 1].ToString(), out int code))
        {
            return false;
        }

        int graceCode = summ;
        if (summ.ToString().Length == 2)
        {
            graceCode = 0;
            char[] chSumm = summ.ToString().ToCharArray();
            bool isError = false;

            if (!int.TryParse(chSumm[1].ToString(), out n))
            {
                isError = true;
            }
            else
            {
                graceCode = n;
            }
            if (isError) return false;
        }

        // In manual mode any final digit is accepted, but every character must still be a digit.
        if (MainDataStorage.self.basicParamsData.isManual)
        {
            graceCode = code;
        }

        if (graceCode!=code)
        {
            return false;
        }
        return true; 
    }
}
