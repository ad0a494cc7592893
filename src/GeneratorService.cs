/*
 * Builds random passwords, passphrases and usernames, drawing every random choice from a
 * cryptographic generator through NextInt, which redraws out-of-range values so each index is
 * equally likely. Password generation validates its options, draws the required minimum digits and
 * specials first, fills the rest from the union of the chosen character sets and then shuffles so
 * the required characters can land anywhere. Passphrases and usernames pick from the shared Words
 * list independently, so a word can repeat within one passphrase. Each public method creates and
 * disposes its own generator, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace Toolbox
{
    internal static class GeneratorService
    {
        /// <summary>
        /// Character pools for the password option flags; each goes through WithoutAmbiguous before
        /// use.
        /// </summary>
        private const string UppercaseCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string LowercaseCharacters = "abcdefghijklmnopqrstuvwxyz";
        private const string NumberCharacters = "0123456789";
        private const string SpecialCharacters = "!@#$%^&*()-_=+[]{};:,.?/";
        /// <summary>
        /// Removed from every pool when avoidAmbiguous is set; for example the digits shrink from
        /// ten to 23456789.
        /// </summary>
        private const string AmbiguousCharacters = "O0o1lI|";

        /// <summary>
        /// RemoveEmptyEntries keeps doubled spaces from producing empty words. Each entry has the
        /// same chance of being picked, so no word is listed twice.
        /// </summary>
        private static readonly string[] Words =
            "able acid actor adapt admit adobe adult after again agent agile alarm album alert alien alive allow alone alpha altar amber amend among angel angry apart apple apply arena argue arise armed armor army arrow aside asset audio audit avoid award aware awful badge baker basic basin beach begin belly below bench berry birth black blade blame blank blast blaze blend bless blind block blood bloom blue board boast bonus brain brave bread break brick brief bring broad brush brown build cabin cable canoe carry catch cause cedar chain chair chalk charm chase cheap cheer chief child chili choice claim class clean clear clerk clever click climb clock close cloud coast color comic coral couch count court cover craft crane crash crazy cream creek crisp crown cycle daily dairy dance datum dawn death debug decay delay delta dense depot depth diary diesel digit dinner dirty dizzy doctor dodge domain donor draft drama dream dress drift drill drink drive eager eagle early earth ebony editor eight elbow elder elect elite email empty enact enjoy enter equal equip error event every exact exotic expand extra fabric fairy faith fancy fatal favor feast fence ferry fever fiber field fierce fifth fifty fight final flame flash fleet float flour flower focus forge formal fossil frame fresh fried front frost fruit funny gamma garden garlic giant given glance glass globe glory glove grace grade grain grand grant grape graph grass green greet grief grind group guard guest guide habit happy harbor harsh haste haven hazel heart heavy hello honey honor horse hotel human humor hurry ideal image imply inbox index indoor infer input ivory jacket jelly jewel joint judge juice junior karma kayak knee knock label labor laser later laugh layer learn legal lemon level light limit linen liquid llama local logic loyal lunar magic mango maple march marble match maybe medal mercy metal meter micro might minor model money month motor mouse movie music naive nasty nerve never nexus noble noise north novel nurse ocean offer olive omega onion opera orbit order organ other ounce outer owner paint palace panel panic paper party patch patrol peace pearl penny people pepper phase piano piece pilot pinch pizza place plain plane plant plate plaza point polar porch power praise press price pride prime print prize proof proud pulse pupil puppy radar radio raise rally ranch range rapid ratio ready realm rebel recall recipe record recycle relax reply rescue reset river rocky roast robot royal rural salsa salty sauce scale scare scene scope score scout scrap screen screw script search season secret seed serve shadow shape share shark sharp sheep sheet shelf shift shine shirt shock shore short shout silver simple since skill skirt sleep slice slide slope smart smile smoke snack snake solar solid solve sorry sound south space spare speak speed spell spice spike spiral sport spray square stable staff stage stair stamp stand start state steam steel stick still stock stone storm story straw study style sugar sunny super supply sure swamp sweet table teach tiger timber today token tomato topic total touch tower toxic trace track trade train treat tribe trick trust truth tulip tunnel turbo turtle uncle under union unity upset urban usage usual valid value vapor vault video vinyl viola visit vivid vocal voice voter wagon water whale wheat wheel where which whisper white whole windy winner winter wisdom woman world worry worth wrist writer wrong yacht year young zebra zone".Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Throws before any randomness is drawn unless length is 5 to 128, both minimums are
        /// non-negative with a sum no larger than length, at least one type is selected and each
        /// requested minimum belongs to an enabled type. For length 12 with two numbers and one
        /// special required, two digits and one special are drawn first, nine more come from the
        /// combined pool and all twelve are shuffled.
        /// </summary>
        internal static string GeneratePassword(
            int length,
            bool includeUppercase,
            bool includeLowercase,
            bool includeNumbers,
            bool includeSpecials,
            int minimumNumbers,
            int minimumSpecials,
            bool avoidAmbiguous)
        {
            if (length < 5 || length > 128)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Password length must be between 5 and 128.");
            }

            if (minimumNumbers < 0 || minimumSpecials < 0 || minimumNumbers + minimumSpecials > length)
            {
                throw new ArgumentException("The minimum character counts exceed the password length.");
            }

            var availableSets = new List<string>();
            if (includeUppercase)
            {
                availableSets.Add(WithoutAmbiguous(UppercaseCharacters, avoidAmbiguous));
            }

            if (includeLowercase)
            {
                availableSets.Add(WithoutAmbiguous(LowercaseCharacters, avoidAmbiguous));
            }

            if (includeNumbers)
            {
                availableSets.Add(WithoutAmbiguous(NumberCharacters, avoidAmbiguous));
            }

            if (includeSpecials)
            {
                availableSets.Add(WithoutAmbiguous(SpecialCharacters, avoidAmbiguous));
            }

            // Drops any pool that filtering emptied so it never reaches Choose, which throws on an
            // empty set.
            availableSets.RemoveAll(string.IsNullOrEmpty);

            if (availableSets.Count == 0)
            {
                throw new ArgumentException("Select at least one character type.");
            }

            // Checked before drawing, so a requested minimum never draws from a type that was
            // turned off.
            if (minimumNumbers > 0 && !includeNumbers)
            {
                throw new ArgumentException("Enable numbers before requiring minimum numbers.");
            }

            if (minimumSpecials > 0 && !includeSpecials)
            {
                throw new ArgumentException("Enable special characters before requiring minimum specials.");
            }

            using (
                RandomNumberGenerator random = RandomNumberGenerator.Create()
            )
            {
                var passwordCharacters = new List<char>(length);
                // Built with the same filter, so the required characters also follow the ambiguity
                // setting.
                var numberSet = WithoutAmbiguous(NumberCharacters, avoidAmbiguous);
                var specialSet = WithoutAmbiguous(SpecialCharacters, avoidAmbiguous);

                for (int index = 0; index < minimumNumbers; index++)
                {
                    passwordCharacters.Add(Choose(random, numberSet));
                }

                for (int index = 0; index < minimumSpecials; index++)
                {
                    passwordCharacters.Add(Choose(random, specialSet));
                }

                // The pools are joined rather than picked by type, so every character has the same
                // chance and larger pools weigh more: with all four types and no filtering, a
                // filler character is a letter 52 times in 86.
                string allCharacters = string.Concat(availableSets);
                while (passwordCharacters.Count < length)
                {
                    passwordCharacters.Add(Choose(random, allCharacters));
                }

                // Without the shuffle the required digits and specials would always open the
                // password.
                Shuffle(random, passwordCharacters);
                return new string(passwordCharacters.ToArray());
            }
        }

        /// <summary>
        /// Accepts 3 to 20 words; a null separator joins the words with nothing. With three words,
        /// separator "-", capitalize and includeNumber the result looks like Maple-River-Stone-07:
        /// the number follows its own separator and always has two digits, 00 to 99.
        /// </summary>
        internal static string GeneratePassphrase(
            int wordCount,
            string separator,
            bool capitalize,
            bool includeNumber)
        {
            if (wordCount < 3 || wordCount > 20)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(wordCount),
                    "Choose between 3 and 20 words."
                );
            }

            separator = separator ?? string.Empty;

            using (
                RandomNumberGenerator random = RandomNumberGenerator.Create()
            )
            {
                var words = new string[wordCount];
                for (int wordIndex = 0; wordIndex < words.Length; wordIndex++)
                {
                    string word = Words[NextInt(random, Words.Length)];
                    words[wordIndex] = capitalize ? Capitalize(word) : word;
                }

                string passphrase = string.Join(separator, words);

                if (includeNumber)
                {
                    passphrase += separator + NextInt(random, 100).ToString("00", CultureInfo.InvariantCulture);
                }

                return passphrase;
            }
        }

        /// <summary>
        /// Returns one list word with an optional three-digit suffix from 000 to 999 that keeps its
        /// leading zeros, for example Cedar042.
        /// </summary>
        internal static string GenerateUsername(bool capitalize, bool includeNumber)
        {
            using (
                RandomNumberGenerator random = RandomNumberGenerator.Create()
            )
            {
                string word = Words[NextInt(random, Words.Length)];
                return
                    (capitalize ? Capitalize(word)
                        : word)
                    + (includeNumber
                        ? NextInt(random, 1000).ToString(
                              "000",
                              CultureInfo.InvariantCulture
                          )
                        : string.Empty);
            }
        }

        /// <summary>
        /// Returns the input unchanged when filtering is off; otherwise the remaining characters
        /// keep their order.
        /// </summary>
        private static string WithoutAmbiguous(string characters, bool removeAmbiguous)
        {
            if (!removeAmbiguous)
            {
                return characters;
            }

            var filtered = new List<char>(characters.Length);
            foreach (char character in characters)
            {
                if (AmbiguousCharacters.IndexOf(character) >= 0)
                {
                    continue;
                }

                filtered.Add(character);
            }

            return new string(filtered.ToArray());
        }

        /// <summary>
        /// Throws on a null or empty set, since NextInt cannot pick from zero choices.
        /// </summary>
        private static char Choose(RandomNumberGenerator random, string characters)
        {
            if (string.IsNullOrEmpty(characters))
            {
                throw new ArgumentException("The selected character set is empty.");
            }

            return characters[NextInt(random, characters.Length)];
        }

        /// <summary>
        /// Returns a uniform value from 0 to exclusiveMaximum - 1 built from four random bytes. A
        /// plain modulo of the 2^32 possible values would favour small results, so values at or
        /// above the largest multiple of exclusiveMaximum are redrawn. For 10, 2^32 mod 10 is 6,
        /// the limit is 4294967290 and only the top six values are redrawn; for 1 the limit is 2^32
        /// and every draw is kept. Callers pass positive values; zero would fail in the modulo.
        /// </summary>
        private static int NextInt(RandomNumberGenerator random, int exclusiveMaximum)
        {
            // Held as a ulong because 2^32 does not fit in a uint.
            ulong maximum = uint.MaxValue + 1UL;
            ulong rejectionLimit = maximum - (maximum % (uint)exclusiveMaximum);
            byte[] bytes = new byte[sizeof(uint)];

            while (true)
            {
                random.GetBytes(bytes);
                uint value = BitConverter.ToUInt32(bytes, 0);
                if (value < rejectionLimit)
                {
                    return (int)(value % (uint)exclusiveMaximum);
                }
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle: walking from the end, each position swaps with a random position
        /// at or before it, which gives every order the same chance. A list of zero or one
        /// character is left unchanged.
        /// </summary>
        private static void Shuffle(RandomNumberGenerator random, IList<char> characters)
        {
            for (int index = characters.Count - 1; index > 0; index--)
            {
                int replacement = NextInt(random, index + 1);
                char current = characters[index];
                characters[index] = characters[replacement];
                characters[replacement] = current;
            }
        }

        /// <summary>
        /// Uppercases only the first character using invariant rules, so the result does not depend
        /// on the user's culture; null or empty input is returned as it is.
        /// </summary>
        private static string Capitalize(string word)
        {
            return string.IsNullOrEmpty(word)
                ? word
                : char.ToUpperInvariant(word[0]) + word.Substring(1);
        }
    }
}
