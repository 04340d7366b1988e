using System;
using System.Security.Cryptography;
using System.Text;

namespace DrareTor.Services
{
    public static class EncryptString
    {
        public static string FastEncrypt(string InputString)
        {
            // the salt is part of the hash, and when i change the salt i need to reset all the users
            string Solt = "<SALT_PLACEHOLDER>";
            // The output is deterministic. The same input and salt always give the same
            // 20-character string, so stored values compare by equality.
            SHA1 sha1 = SHA1.Create();

            // first we add the sold for increasing the lenght of the string
            byte[] ByteToConvert = Encoding.UTF32.GetBytes(InputString + Solt);

            // this variable stored the hashed string in bytes, we then convert it to string
            byte[] hashBytes = sha1.ComputeHash(ByteToConvert);

            // the hashing will resulte the result in base 64 string, 
            InputString = Convert.ToBase64String(hashBytes).ToUpper();
            // we then limit the size of the resulted string into 20 character,
            if (InputString.Length > 20)
                InputString = InputString.Substring(0, 20);


            // finaly we replace all the characters that could be parsed by the json serializer 
            if (InputString.IndexOf('+') != -1)
            {
                // These replacements must stay in this order and keep these letters. Otherwise
                // previously stored values no longer match.
                InputString = InputString.Replace("+", "D");
            }
            if (InputString.IndexOf('=') != -1)
            {
                InputString = InputString.Replace("=", "H");
            }
            if (InputString.IndexOf('\\') != -1)
            {
                InputString = InputString.Replace("\\", "N");
            }
            if (InputString.IndexOf('-') != -1)
            {
                InputString = InputString.Replace("-", "Q");
            }
            if (InputString.IndexOf('/') != -1)
            {
                InputString = InputString.Replace("/", "B");
            }
            return InputString;
        }
    }
}
