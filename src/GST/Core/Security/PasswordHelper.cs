/*
 * Checks a candidate password against enOptionsPasswords flags, a symbols switch and a length
 * range, all fixed at construction. It also generates random passwords from a cryptographic random
 * source. Validate checks length first, then each flagged rule through Require. It stops at the
 * first broken rule with an ArgumentException whose message is in Spanish.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace GST.Core.Security
{
    /// <summary>Checks a new password against the rules it is given, and makes random ones.</summary>
    public class PasswordHelper
    {
        private readonly enOptionsPasswords options;
        private readonly bool mustHaveSymbols;
        private readonly int minLength;
        private readonly int maxLength;

        public PasswordHelper(enOptionsPasswords options, bool mustHaveSymbols, int minLength, int maxLength)
        {
            this.options = options;
            this.mustHaveSymbols = mustHaveSymbols;
            this.minLength = minLength;
            this.maxLength = maxLength;
        }

        /// <summary>Throws when the password breaks one of the rules.</summary>
        public void Validate(string password)
        {
            password = password ?? string.Empty;
            // Both bounds are inclusive. Null is checked as the empty string, so it fails whenever
            // minLength is above zero.
            if (password.Length < minLength || password.Length > maxLength)
                throw new ArgumentException(string.Format("La clave debe tener entre {0} y {1} caracteres", minLength, maxLength));
            // Rejects a password made of one repeated character, such as "aaaa"; an empty password
            // also fails here because it has no distinct characters.
            Require(enOptionsPasswords.BeNotEqual, password.Distinct().Count() > 1, "La clave no puede repetir un solo caracter");
            Require(enOptionsPasswords.MustHaveLetters, password.Any(char.IsLetter), "La clave debe contener letras");
            // Either flag of a pair turns the rule on, so Numbers alone acts like MustHaveNumbers;
            // the same holds for Upper and Lower.
            Require(enOptionsPasswords.MustHaveNumbers | enOptionsPasswords.Numbers, password.Any(char.IsDigit), "La clave debe contener números");
            Require(enOptionsPasswords.MustHaveUpperCase | enOptionsPasswords.Upper, password.Any(char.IsUpper), "La clave debe contener mayúsculas");
            Require(enOptionsPasswords.MustHaveLowerCase | enOptionsPasswords.Lower, password.Any(char.IsLower), "La clave debe contener minúsculas");
            Require(enOptionsPasswords.ValidateBreaks, !password.Any(char.IsWhiteSpace), "La clave no puede contener espacios");
            // A symbol is any character that is neither a letter nor a digit, so a space counts as
            // one.
            if (mustHaveSymbols && password.All(char.IsLetterOrDigit))
                throw new ArgumentException("La clave debe contener símbolos");
        }

        private void Require(enOptionsPasswords rule, bool ok, string message)
        {
            // A rule is enforced only when at least one of its flags is set in options.
            if ((options & rule) != 0 && !ok)
                throw new ArgumentException(message);
        }

        /// <summary>A password of the given length with upper and lower case letters and digits.</summary>
        public static string GenerateRandomPassword(int length)
        {
            // The sets leave out I, O, l, o, 0 and 1, which gives 24 upper case letters, 24 lower
            // case letters and 8 digits.
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", lower = "abcdefghijkmnpqrstuvwxyz", digits = "23456789";
            string all = upper + lower + digits;
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // Each random byte is taken modulo the 56 characters of all. For example, byte 200
            // gives all[200 % 56] = all[32], which is lower[8], the letter 'i'.
            char[] result = bytes.Select(b => all[b % all.Length]).ToArray();
            // For length 3 or more, the first three characters are replaced by an upper case
            // letter, a lower case letter and a digit, reusing their bytes. Shorter passwords may
            // lack one of these classes.
            if (length >= 3)
            {
                result[0] = upper[bytes[0] % upper.Length];
                result[1] = lower[bytes[1] % lower.Length];
                result[2] = digits[bytes[2] % digits.Length];
            }
            return new string(result);
        }
    }
}
