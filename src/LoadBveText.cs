/*
 * Helpers that normalize one line of BVE-style text in place through a ref parameter. One removes
 * everything from the first comment mark. The other trims whitespace at both ends. Null or empty
 * input is left unchanged.
 */
using System;


namespace AtsPlugin
{
    class LoadBveText
    {
        // BVE用テキストの行の途中に「;」もしくは「#」があったら、そこから文字を削除する
        public static void cleanUpBveStr(ref string StrIn)
        {
            if (!String.IsNullOrEmpty(StrIn))
            {
                char[] chars = { '#', ';' };
                // Cuts at whichever of '#' or ';' comes first, so "a=1 ; x # y" becomes "a=1 ".
                int index = StrIn.IndexOfAny(chars);
                if (index != -1)
                {
                    StrIn = StrIn.Remove(index);
                }
            }
        }

        // 文字列から空白（スペースもしくはタブ）を削除する
        public static void eraseSpace(ref String _src)
        {
            if (!String.IsNullOrEmpty(_src))
            {
                // Char.IsWhiteSpace also matches line breaks and other Unicode spaces. The empty
                // check inside the loop stops the next index-0 test on an empty string, which
                // would throw. "  a b\t" becomes "a b".
                while (Char.IsWhiteSpace(_src, 0))
                {
                    _src = _src.Remove(0, 1);
                    if (String.IsNullOrEmpty(_src)) break;
                }
            }
            if (!String.IsNullOrEmpty(_src))
            {
                while (Char.IsWhiteSpace(_src[_src.Length - 1]))
                {
                    _src = _src.Remove(_src.Length - 1);
                    if (String.IsNullOrEmpty(_src)) break;
                }
            }
        }
    }
}
