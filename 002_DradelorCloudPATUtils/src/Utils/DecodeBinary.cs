/*
 * Turns raw byte buffers into text. EncTran decodes UTF-8 and drops characters outside a printable
 * range, keeping line breaks, while EncTranDate splits NUL-separated parts and reorders the first
 * three.
 */
using System;
using System.IO.Ports;
using System.Text;
using Dradelor.CloudPAT.Utils.Utils;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Utils
{
    class DecodeBinary
    {
        public string EncTran(byte[] x)
        {
            System.Text.UTF8Encoding en = new UTF8Encoding();
            string readstr = en.GetString(x);
            int i = 0;
            char b;
            StringBuilder tr = new StringBuilder();
            while (i < readstr.Length)
            {
                b = readstr[i];
                // Keeps codes 32 to 252 plus CR and LF; a tab (9), a euro sign (8364) and the
                // U+FFFD that decoding puts in place of invalid bytes are dropped.
                if ((b >= 32 && b < 253) || b == 13 || b == 10)
                {
                    tr.Append(b);
                }
                i++;
            }

            return tr.ToString();
        }

        public string EncTranDate(byte[] x)
        {
            System.Text.UTF8Encoding en = new UTF8Encoding();
            string readstr = en.GetString(x);
            string[] words = readstr.Split('\0');
            // Parts "A\0B\0C" become "B/C/A"; fewer than three parts throw
            // IndexOutOfRangeException.
            return words[1] + "/" + words[2] + "/" + words[0];
        }

    }
}
