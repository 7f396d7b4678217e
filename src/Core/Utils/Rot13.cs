namespace IXVEVO.PdsmqManaged.Core.Utils
{
    /// <summary>The ROT13 letter rotation that the settings file stores the authentication token in.</summary>
    public static class Rot13
    {
        /// <summary>Rotates the ASCII letters of <paramref name="value"/> by 13 and leaves all else.</summary>
        public static string ToRot13(string value)
        {
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                if (c >= 'a' && c <= 'z')
                {
                    chars[i] = (char)('a' + (c - 'a' + 13) % 26);
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    chars[i] = (char)('A' + (c - 'A' + 13) % 26);
                }
            }

            return new string(chars);
        }
    }
}
