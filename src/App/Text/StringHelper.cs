/*
 * Tests strings for blankness, trims and optionally lower-cases hash strings, and rewrites text by
 * replacing parts that match environment variable values with %name% tokens. Normalize and
 * NormalizeTrimmed use IsNullOrBlank to map null or whitespace input to null.
 * ReplaceEnvironmentValues lower-cases its whole input and tries longer variable values first. It
 * replaces a value only where it is a whole quoted segment or word, starts the text, ends the
 * text, or sits between non-alphanumeric characters. If any exception occurs, it returns the
 * lower-cased input.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace App.Text
{
    class StringHelper
    {
        public static bool IsNullOrBlank(string sStr)
        {
            // Null, empty and whitespace-only strings all count as blank.
            return sStr == null || sStr == String.Empty || sStr.Trim() == String.Empty;
        }

        /// <summary>
        /// 파일 해시값을 표준으로 변경.
        /// (null 또는 공백 문자열이라면 null을 반환함)
        /// </summary>
        /// <param name="sOrgHash"></param>
        /// <param name="toLower"></param>
        /// <returns></returns>
        public static string Normalize(string sOrgHash, bool toLower)
        {
            string result = null;

            if (IsNullOrBlank(sOrgHash))
            {
                return null;
            }

            // With toLower false, " AbC " becomes "AbC"; with true, it becomes "abc".
            if (toLower == false)
            {
                result = sOrgHash.Trim();
            }
            else
            {
                result = sOrgHash.Trim().ToLower();
            }

            return result;
        }

        public static string NormalizeTrimmed(string sOrgHash)
        {
            // Trims but keeps the original letter case.
            return Normalize(sOrgHash, false);
        }


        /// <summary>
        /// 원본 문자열에서 환경변수 값과 일치하는 부분을 %환경변수명% 형태로 치환함.
        /// (※ 적당히 치환한 문자열이기에 정확할 수는 없습니다.)
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string ReplaceEnvironmentValues(string inputString)
        {
            // Null, empty or whitespace input returns null rather than the input itself.
            if (string.IsNullOrWhiteSpace(inputString))
                return null;

            // Both copies are lower-cased, so even the fallback in the catch returns lower-case
            // text, not the caller's casing.
            string outputString = inputString.ToLower();
            string orgString = inputString.ToLower();
            // delimiters splits only on single and double quotes, giving whole quoted segments.
            // subDelimiters also splits on spaces, backslashes and commas, giving words and path
            // components. Both lists come from the input before any replacement.
            List<string> delimiters = outputString.Split(@"'""".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> subDelimiters = outputString.Split(@" '""\,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();

            Dictionary<string, string> dic = new Dictionary<string, string>();
            List<string> etcValue = new List<string>();

            try
            {
                // A variable is kept only if its value is non-blank and longer than three
                // characters and its name is not "path" in any case.
                foreach (DictionaryEntry pair in Environment.GetEnvironmentVariables())
                {
                    if (pair.Key != null
                        && pair.Value != null
                        && !pair.Value.ToString().Trim().Equals(String.Empty)
                        && !pair.Key.ToString().ToLower().Equals("path")
                        && pair.Value.ToString().Length > 3)
                    {
                        dic.Add((String)pair.Key, (String)pair.Value);
                        etcValue.Add(pair.Key.ToString().ToLower());
                    }
                }

                foreach (KeyValuePair<string, string> obj in dic.OrderByDescending(xv => xv.Value.Length))
                {
                    if (outputString.ToLower().Contains(obj.Value.ToLower()))
                    {
                        // A value equal to a whole quoted segment, or to a whole word or path
                        // part, is replaced everywhere without checking neighbouring characters.
                        if (delimiters.FirstOrDefault(x => x == obj.Value.ToLower()) != null
                        || subDelimiters.FirstOrDefault(x => x == obj.Value.ToLower()) != null)
                        {
                            outputString = outputString.Replace(obj.Value.ToLower(), "%" + obj.Key + "%");
                            outputString = outputString.ToLower();
                        }
                        else if (
                            outputString.ToLower().TrimStart("'\"".ToCharArray()).IndexOf(obj.Value.ToLower()) == 0
                            )
                        {
                            // Reached when the value begins the text once leading quotes are
                            // skipped, for example "c:\windows" in "\"c:\windows\x.exe".
                            outputString = outputString.Replace(obj.Value.ToLower(), "%" + obj.Key + "%");
                            outputString = outputString.ToLower();
                        }
                        else
                        {
                            // Only the first occurrence decides the case, but each Replace call
                            // rewrites every occurrence.
                            int index = outputString.ToLower().IndexOf(obj.Value.ToLower());
                            char preLetter = '\0'; //Null
                            char nextLatter = '\0'; //Null
                            bool bexistPreLetter = false;
                            bool bexistNextLetter = false;
                            if (index != -1)
                            {
                                string sRemainLetters = null;
                                try { sRemainLetters = outputString.ToLower().Substring(index + obj.Value.ToLower().Length); }
                                catch { }
                                // An empty remainder means the first occurrence ends the text, so
                                // it is replaced without looking at the character before it.
                                if (sRemainLetters != null
                                    && (sRemainLetters == String.Empty)
                                    )
                                {
                                    outputString = outputString.Replace(obj.Value.ToLower(), "%" + obj.Key + "%");
                                    outputString = outputString.ToLower();
                                }
                                else
                                {
                                    try
                                    {
                                        // At index 0 this read throws, bexistPreLetter stays false
                                        // and nothing is replaced here.
                                        preLetter = outputString.ToLower()[index - 1];
                                        bexistPreLetter = true;
                                    }
                                    catch { }

                                    try
                                    {
                                        nextLatter = outputString.ToLower()[index + obj.Value.ToLower().Length];
                                        bexistNextLetter = true;
                                    }
                                    catch { }

                                    // Both neighbours must exist and be non-alphanumeric. For
                                    // example, "c:\tmp" inside "(c:\tmp)" is replaced, but not
                                    // inside "xc:\tmpy".
                                    if (bexistPreLetter && !char.IsLetterOrDigit(preLetter))
                                    {
                                        if (bexistNextLetter && !char.IsLetterOrDigit(nextLatter))
                                        {
                                            outputString = outputString.Replace(obj.Value.ToLower(), "%" + obj.Key + "%");
                                            outputString = outputString.ToLower();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure discards partial replacements and falls back to the lower-cased
                // input.
                outputString = orgString;
            }

            return outputString; ;
        }
    }
}
