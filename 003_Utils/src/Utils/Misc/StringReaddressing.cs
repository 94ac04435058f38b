using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTANEX.VALRIBEX.Utils.ImportExport
{
    /// <summary>
    /// Replace user passwords with administrative password.
    /// </summary>
    public struct ReplacePassword
    {
        public byte[] roleA;
        public byte[] roleB;
        public byte[] roleC;
        public byte[] roleD;
        public byte[] admin;

        public string ReplacePasswordAction(List<string> inputStrings)
        {
            Regex userPasswordsPattern = new Regex(VenueSearchReplace.UserPasswords, RegexOptions.Compiled);

            StringBuilder builder = new StringBuilder();

            bool didOnce = false;
            int index = 0;

            foreach (string str in inputStrings)
            {
                index++;

                if (!userPasswordsPattern.IsMatch(str))
                {
                    if (index < inputStrings.Count)
                        builder.AppendFormat("{0}\n", str);
                    else
                        builder.AppendFormat("{0}", str);
                }
                else
                {
                    if (!didOnce)
                    {
                        didOnce = true;

                        builder.AppendFormat("\t\t\t\t\t\t<AdminPassword Len=\"{0}\">{1}</AdminPassword>\n",
                            admin.Length, Convert.ToBase64String(admin));
                    }
                }
            }

            return builder.ToString();
        }
    }
}
