using System;
using System.IO;

namespace App
{
    public static class StringArrayFactory { public static string[] CreateArray(int length) { return new string[length]; } }
    public static class IntArrayFactory { public static int[] CreateArray(int length) { return new int[length]; } }
    public static class ElementArrayFactory { public static ElementType[] CreateArray(int length) { return new ElementType[length]; } }
    public static class StringArrayConcat { public static string Concat(string[] parts) { return string.Concat(parts); } }
    public static class StringConcatenation { public static string Concat(string a, string b) { return string.Concat(a, b); } }
    public static class StringConcatThree { public static string Concat(string a, string b, string c) { return string.Concat(a, b, c); } }
    public static class StringConcatFour { public static string Concat(string a, string b, string c, string d) { return string.Concat(a, b, c, d); } }
    /// <summary>
    /// Ordinal and case-sensitive; two nulls are equal.
    /// </summary>
    public static class StringEquality { public static bool AreEqual(string a, string b) { return string.Equals(a, b); } }
    public static class StringArrayLength { public static int GetLength(string[] array) { return array.Length; } }
    public static class ByteArrayLength { public static int GetLength(byte[] array) { return array.Length; } }
    /// <summary>
    /// Throws InvalidCastException unless value is a boxed int.
    /// </summary>
    public static class IntUnbox { public static int ToInt(object value) { return (int)value; } }
    public static class UiEvents { public static readonly EventArgs EmptyArgs = EventArgs.Empty; }

    public static class ArraySlicer
    {
        public static T[] Slice<T>(T[] array, int start, int count)
        {
            T[] slice = new T[count];
            // Throws if start plus count runs past the array end; a count of 0 gives an empty
            // array.
            Array.Copy(array, start, slice, 0, count);
            return slice;
        }
    }

    public static class AppPaths
    {
        /// <summary>
        /// Under the application's own directory, so it does not depend on the working directory.
        /// </summary>
        public static readonly string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
    }
}
