/*
 * Builds random pronounceable passwords from a cryptographic random source: the first part
 * alternates consonants and vowels, starting with an upper-case consonant, and the rest is digits.
 * NextIndex turns random bytes into an unbiased index for each character picked, and
 * GenerateMultiple repeats GenerateSingle lazily.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Misadex.ActiveDirectory.PasswordManager
{
    public class PronounceablePasswordGenerator
    {
        readonly RandomNumberGenerator _rnd;

        public PronounceablePasswordGenerator()
        {
            _rnd = RandomNumberGenerator.Create();
        }

        private int NextIndex(int maxExclusive)
        {
            var buffer = new byte[4];
            // maxExclusive must be at least 1. Values at or above limit are redrawn, so every
            // index is equally likely; for 6, limit is 4294967292, an exact multiple of 6.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxExclusive);
            uint value;
            do
            {
                _rnd.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxExclusive);
        }

        public string GenerateSingle(int length)
        {
            StringBuilder sb = new StringBuilder();
            bool useLetters = true;
            bool doConsonant = true;
            bool firstLetter = true;
            int counter = length / 2;
            while (0 < length--)
            {
                // length now counts the characters still to append, so letters fill the first
                // length minus length/2 places and digits the rest; 7 gives four letters, then
                // three digits.
                if (length < counter) useLetters = false;
                if (useLetters)
                {
                    char x = doConsonant ? "bcdfghjklmnpqrstvwxz"[NextIndex("bcdfghjklmnpqrstvwxz".Length)] : "aeiouy"[NextIndex("aeiouy".Length)];
                    if (firstLetter)
                    {
                        // Only the first letter is upper-cased, and it is always a consonant
                        // because doConsonant starts true.
                        x = x.ToString().ToUpper()[0];
                        firstLetter = false;
                    }
                    sb.Append(x);
                    doConsonant = !doConsonant;
                }
                else
                {
                    sb.Append("1234567890"[NextIndex("1234567890".Length)]);
                }

            }
            return sb.ToString();
        }

        public IEnumerable<string> GenerateMultiple(int length, int quantity)
        {
            for (int i = 0; i < quantity; i++)
            {
                yield return GenerateSingle(length);
            }
        }

    }
}
