/*
 * Implements the reversal contract by reversing the input's UTF-16 chars in an array and building
 * a new string; a null input throws.
 */
using System;
using StringReversalLibrary.Contract;

namespace StringReversalLibrary {
    public class ReverseStringTools : IReverseString {
        public string ReverseString(string value) {
            char[] chars = value.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
