/*
 * Null, empty and whitespace-only strings all count as empty.
 */
namespace DrareTor.Services
{
    public static class StringServices
    {
        public static bool IsStringEmpty(string Text)
        {
            if (string.IsNullOrEmpty(Text) || string.IsNullOrWhiteSpace(Text))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Extension form, so text.IsStringEmpty() works; the unused flag only separates its
        /// signature from the static overload.
        /// </summary>
        public static bool IsStringEmpty(this string Text, bool _ = false) => IsStringEmpty(Text);
    }
}
