// Stand-in for the program's hidden-string table. The real table hides the program's own texts and
// is not part of this source; this stand-in decodes nothing and holds no text. Every lookup returns a
// non-empty placeholder made from the key alone (key 521 gives "#521"), so code that tests a string
// for emptiness behaves as it would with the real table.
namespace App
{
    public static class Messages
    {
        public static string GetText(int key)
        {
            return "#" + key;
        }

        public static string Get(int key)
        {
            return GetText(key);
        }

        public static string GetString(int key)
        {
            return GetText(key);
        }

        public static string c3bceccc6d0e1649748d532a885b15ccd(int key)
        {
            return GetText(key);
        }
    }
}
